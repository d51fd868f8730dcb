/*
 * Starts the settings app: builds one administration object on the default data directory and
 * cloud, runs the setup wizard first when asked on the command line or when no child account is
 * stored, then opens the main window on that same object.
 */
using System;
using System.Linq;
using System.Windows;
using ParentalControl.Windows;

namespace ParentalControl.Admin;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "Une erreur inattendue s'est produite :\n\n" + args.Exception.Message,
                "Kidaura – Réglages", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app running after the message.
            args.Handled = true;
        };

        base.OnStartup(e);

        var administration = new ParentalControlAdministration(ParentalControl.Admin.MainWindow.DefaultDataDirectory())
        {
            Cloud = ParentalControl.Admin.MainWindow.DefaultCloud()
        };

        bool firstInstallRequested = e.Args.Contains("--premiere-installation", StringComparer.OrdinalIgnoreCase);
        // A configuration rejected as invalid data counts as no child account, so the wizard runs.
        bool hasChildAccount       = !string.IsNullOrEmpty(SafeLoad(administration)?.Schedule.ChildAccount.UserName);

        if (firstInstallRequested || !hasChildAccount)
        {
            var wizard = new SetupWizardWindow(administration);
            // A cancelled wizard, or one finished without requesting the settings, ends the app
            // here.
            if (wizard.ShowDialog() != true || !wizard.OpenSettingsAfterwards)
            {
                Shutdown();
                return;
            }
        }

        var mainWindow = new MainWindow(administration);
        mainWindow.Closed += (_, _) => Shutdown();
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private static ParentalControl.Core.Configuration.StoredConfiguration? SafeLoad(
        ParentalControlAdministration administration)
    {
        try { return administration.Load(); }
        catch (System.IO.InvalidDataException) { return null; }
    }
}
