/*
 * Runs a first-launch wizard that steps through seven panels to pick or create the child's
 * account, choose an age group and set the parent PIN. The step index in _current drives which
 * panel is visible, the navigation buttons and the step list. OnNextClick validates the current
 * step before moving on. At the summary step, Apply creates the account if needed, then saves the
 * schedule, the web filter and the PIN in that order, stopping at the first failure. The dialog
 * result is true only if the window closes on the final step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Security;
using ParentalControl.Core.Setup;
using ParentalControl.Windows;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace ParentalControl.Admin;

/// <summary>
/// First-launch wizard.  Small steps, one decision each, in plain French.
/// </summary>
public partial class SetupWizardWindow : Window
{
    private readonly ParentalControlAdministration _administration;
    /// <summary>
    /// Panel order must match _stepLabels and the literal indices 0, 5 and 6 used in ShowStep and
    /// OnNextClick.
    /// </summary>
    private readonly FrameworkElement[] _steps;
    private readonly string[] _stepLabels =
        { "Bienvenue", "Compte de l'enfant", "Âge", "Code parent", "Téléphone", "Récapitulatif", "Terminé" };
    private int _current;
    /// <summary>
    /// Stays null until an age radio is checked, which ValidateAge requires before leaving step 2.
    /// </summary>
    private AgeGroupChoice? _age;
    private readonly bool _hasExistingPin;

    public SetupWizardWindow(ParentalControlAdministration administration)
    {
        InitializeComponent();
        _administration = administration;
        _steps = new FrameworkElement[] { StepWelcome, StepAccount, StepAge, StepPin, StepPhone, StepSummary, StepDone };

        Title = "Kidaura – Configuration";
        ProductNameText.Text = "Kidaura";
        TaglineText.Text = "Le temps d'écran, en douceur et en confiance.";
        WelcomeTitle.Text = "Bienvenue dans Kidaura";

        StoredConfiguration? stored = SafeLoad();
        // SafeLoad returns null for unreadable data, so a damaged configuration counts as having
        // no PIN and a new one becomes mandatory.
        _hasExistingPin = stored?.AdminPin is not null;
        PinKeepHint.Visibility = _hasExistingPin ? Visibility.Visible : Visibility.Collapsed;

        var accounts = SafeListStandardAccounts();
        ExistingAccountBox.ItemsSource = accounts;
        string? configured = stored?.Schedule.ChildAccount.UserName;
        // Preselects the configured child, matched case-insensitively, else the first standard
        // account; with an empty list nothing is selected.
        ExistingAccountBox.SelectedItem = accounts.FirstOrDefault(a =>
            string.Equals(a, configured, StringComparison.OrdinalIgnoreCase)) ?? accounts.FirstOrDefault();
        // With no standard accounts, creating one is the only possible choice.
        UseExistingChoice.IsEnabled = accounts.Count > 0;
        (accounts.Count > 0 ? UseExistingChoice : CreateChoice).IsChecked = true;

        AgeChoices.ItemsSource = SetupPresets.AgeGroups;
        ShowStep(0);
        // Closed from the title bar once applied: still done, so the caller reloads what was saved.
        Closing += (_, _) => DialogResult = _current == _steps.Length - 1;
    }

    /// <summary>
    /// Set only by Next on the final step, so closing by the close button or title bar leaves it
    /// false.
    /// </summary>
    public bool OpenSettingsAfterwards { get; private set; }

    /// <summary>Displays one step directly, for screen captures.</summary>
    public void ShowStepForCapture(int index) => ShowStep(index);

    private void ShowStep(int index)
    {
        _current = index;
        for (int i = 0; i < _steps.Length; i++)
            _steps[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;

        HideError();
        bool done = index == _steps.Length - 1;
        // Hidden rather than Collapsed keeps the back button's space, so the other buttons do not
        // shift between steps.
        BackButton.Visibility = index == 0 || done ? Visibility.Hidden : Visibility.Visible;
        CloseButton.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = index switch { 0 => "Commencer", 5 => "Terminer", 6 => "Ouvrir les réglages", _ => "Suivant" };

        // Rebuilt on each visit to step 5 so the summary reflects edits made after going back.
        // AgeGroups[1] is the fallback when no age was chosen, as when a step is shown directly
        // for capture.
        if (index == 5)
            SummaryList.ItemsSource = SetupPlan.Summary(
                ChildName,
                CreateChoice.IsChecked == true,
                (_age ?? SetupPresets.AgeGroups[1]).Group,
                PinBox.Password.Length > 0);

        RefreshStepList();
    }

    /// <summary>
    /// Example with _current = 2: steps 0 and 1 show the icon-font glyph, step 2 shows "3" in bold
    /// with the brand ring, and steps 3 to 6 are faded at alpha 85.
    /// </summary>
    private void RefreshStepList()
    {
        var white = WpfBrushes.White;
        var faded = new SolidColorBrush(WpfColor.FromArgb(85, 255, 255, 255));
        var brand = (WpfBrush)FindResource("BrandBrush");
        var icons = (FontFamily)FindResource("IconFont");
        var text = (FontFamily)FindResource("TextFont");

        StepList.ItemsSource = _stepLabels.Select((label, i) => new
        {
            Label = label,
            Marker = i < _current ? "\uE73E" : (i + 1).ToString(CultureInfo.InvariantCulture),
            MarkerFont = i < _current ? icons : text,
            Dim = i <= _current ? white : faded,
            Ring = i <= _current ? brand : white,
            Marked = i <= _current ? white : new SolidColorBrush(WpfColor.FromArgb(170, 255, 255, 255)),
            Bold = i == _current ? FontWeights.SemiBold : FontWeights.Normal
        }).ToList();
    }

    // --- Navigation -------------------------------------------------------

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_current > 0) ShowStep(_current - 1);
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        // A validation case that passes falls out of the switch and advances. Cases without a
        // guard, such as 0 and 4, always advance.
        switch (_current)
        {
            case 1 when !ValidateAccount(): return;
            case 2 when !ValidateAge(): return;
            case 3 when !ValidatePin(): return;
            // Apply advances to the final step itself, only on success.
            case 5:
                Apply();
                return;
            case 6:
                OpenSettingsAfterwards = true;
                // Setting DialogResult closes the window. The Closing handler then recomputes it
                // as true because _current is the last step.
                DialogResult = true;
                return;
        }

        ShowStep(_current + 1);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // --- Steps --------------------------------------------------------------

    private string ChildName => CreateChoice.IsChecked == true
        ? NewAccountNameBox.Text.Trim()
        : ExistingAccountBox.SelectedItem as string ?? string.Empty;

    private void OnAccountChoiceChanged(object sender, RoutedEventArgs e)
    {
        // Returns early while either control is still null, so the handler tolerates being raised
        // before those fields are set.
        if (CreatePanel is null || ExistingAccountBox is null) return;
        CreatePanel.IsEnabled = CreateChoice.IsChecked == true;
        ExistingAccountBox.IsEnabled = UseExistingChoice.IsChecked == true;
    }

    private bool ValidateAccount()
    {
        if (CreateChoice.IsChecked == true)
        {
            // The name is checked against every local account, administrators included. The
            // password match is tested only once the name passes.
            string? reason = ChildAccountName.Validate(NewAccountNameBox.Text, SafeListAllAccounts());
            if (reason is null && NewAccountPasswordBox.Password != NewAccountPasswordConfirmBox.Password)
                reason = "Les deux mots de passe sont différents.";
            return Check(reason);
        }

        return Check(ExistingAccountBox.SelectedItem is null ? "Choisissez le compte de votre enfant dans la liste." : null);
    }

    private void OnAgeChecked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AgeGroupChoice choice })
        {
            _age = choice;
            HideError();
        }
    }

    private bool ValidateAge()
    {
        return Check(_age is null ? "Choisissez la tranche d'âge de votre enfant." : null);
    }

    private bool ValidatePin()
    {
        // Both boxes empty keeps the stored code. If only one box is filled, the format check
        // below rejects it or reports the mismatch.
        if (PinBox.Password.Length == 0 && PinConfirmBox.Password.Length == 0 && _hasExistingPin)
            return Check(null);                         // keep the current code

        if (!PinFormat.IsValid(PinBox.Password))
            return Check(PinFormat.Description);
        return Check(PinBox.Password != PinConfirmBox.Password ? "Les deux codes sont différents." : null);
    }

    /// <summary>
    /// A null message means success and clears the banner. Otherwise the message is shown and false
    /// is returned, so callers can write if (!Check(...)) return.
    /// </summary>
    private bool Check(string? error)
    {
        if (error is null) { HideError(); return true; }
        ErrorText.Text = error;
        ErrorBanner.Visibility = Visibility.Visible;
        return false;
    }

    private void HideError() => ErrorBanner.Visibility = Visibility.Collapsed;

    // --- Applying ------------------------------------------------------------

    private void Apply()
    {
        // Disabling Next blocks a second Apply while this one runs. The finally block restores the
        // button and the cursor on every path.
        NextButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            string child = ChildName;

            // The account is created only if absent, so retrying after a later step failed does
            // not try to create it again.
            if (CreateChoice.IsChecked == true && !SafeListAllAccounts().Contains(child, StringComparer.OrdinalIgnoreCase))
            {
                AdminResult created = ParentalControlAdministration.CreateChildAccount(child, NewAccountPasswordBox.Password);
                if (!Check(created.Success ? null : string.Join(" ", created.Messages))) return;
            }

            // Reloaded here so the builders receive the current schedule and filter, which may
            // have changed since the constructor ran.
            StoredConfiguration? existing = SafeLoad();

            // _age is non-null here because leaving step 2 required ValidateAge.
            AdminResult schedule = _administration.SaveSchedule(SetupPlan.BuildSchedule(child, _age!.Group, existing?.Schedule));
            if (!Check(schedule.Success ? null : "Horaires : " + string.Join(" ", schedule.Messages))) return;

            AdminResult filter = _administration.SaveWebFilter(SetupPlan.BuildWebFilter(_age!.Group, existing?.WebFilter));
            if (!Check(filter.Success ? null : "Sites web : " + string.Join(" ", filter.Messages))) return;

            // An empty PIN means the existing code is kept, as ValidatePin allowed.
            if (PinBox.Password.Length > 0)
            {
                AdminResult pin = _administration.SetPin(PinBox.Password, PinConfirmBox.Password);
                if (!Check(pin.Success ? null : string.Join(" ", pin.Messages))) return;
            }

            // Secrets are cleared only after every save succeeded, so a failed attempt can be
            // retried without retyping them.
            PinBox.Clear();
            PinConfirmBox.Clear();
            NewAccountPasswordBox.Clear();
            NewAccountPasswordConfirmBox.Clear();

            DoneTitle.Text = "Kidaura protège maintenant le compte de " + child;
            DoneText.Text = "Les horaires et le filtrage s'appliquent dans les secondes qui viennent. Les listes de sites se téléchargent en arrière-plan (quelques minutes).";
            ShowStep(_steps.Length - 1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only I/O, access and invalid-data errors become a banner; any other exception
            // propagates out of the click handler.
            Check("Enregistrement impossible : " + ex.Message);
        }
        finally
        {
            NextButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    // --- Safe wrappers -------------------------------------------------------

    private StoredConfiguration? SafeLoad()
    {
        // Only InvalidDataException is absorbed here; other exceptions from Load propagate to the
        // caller.
        try { return _administration.Load(); }
        catch (InvalidDataException) { return null; }
    }

    private static List<string> SafeListStandardAccounts()
    {
        // Only non-administrator accounts are offered as the child's account.
        return SafeAccounts().Where(a => !a.IsAdministrator).Select(a => a.UserName).ToList();
    }

    private static List<string> SafeListAllAccounts()
    {
        return SafeAccounts().Select(a => a.UserName).ToList();
    }

    private static IReadOnlyList<LocalAccount> SafeAccounts()
    {
        // When the native account API cannot be loaded, an empty list is returned. The wizard then
        // disables the existing-account choice and skips the duplicate-name check against real
        // accounts.
        try { return LocalAccounts.List(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return Array.Empty<LocalAccount>();
        }
    }
}
