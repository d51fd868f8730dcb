/*
 * Settings window of a parental-control program, built on WPF. LoadFromDisk reads the stored
 * configuration through the administration object and turns it into the Schedule and Filter edit
 * models, then binds the window to them. It also hooks change tracking, so edits raise the shared
 * _hasUnsavedChanges flag. Navigation radio buttons show one page at a time and refresh that page
 * from the administration object. Save checks both models before writing anything, then writes the
 * schedule, then the filter, and reloads _saved. Other pages act on the service, the PIN, the
 * blocklists and phone pairing directly. Cloud pairing polls a ticket with a timer that lives only
 * while a code is shown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Cloud;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Editing;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Supervision;
using ParentalControl.Windows;

namespace ParentalControl.Admin;

public partial class MainWindow : Window
{
    /// <summary>Conventions françaises (07:00, vendredi…) indépendamment de la langue de Windows.</summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Every read and write of configuration, service state, journal and pairing goes through this
    /// object. It is assigned once in the constructor.
    /// </summary>
    private readonly ParentalControlAdministration _administration;

    /// <summary>Dernière configuration enregistrée.</summary>
    private StoredConfiguration? _saved;

    /// <summary>
    /// Set by the TrackChange handlers whenever a bound edit model changes, and cleared after
    /// LoadFromDisk and after a successful Save. It is read when closing and before running the
    /// wizard. PIN, blocklist and pairing actions never touch it, because they write immediately.
    /// </summary>
    private bool _hasUnsavedChanges;

    /// <summary>Vrai pendant le chargement des sections liées au service, pour ignorer les événements.</summary>
    private bool _refreshingSecurity;

    /// <summary>
    /// Exists only while a pairing code is displayed, and is null otherwise. The tick handler stops
    /// it for the length of each asynchronous poll and restarts it afterwards, so polls never
    /// overlap.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _cloudPoll;

    /// <summary>
    /// StopCloudPairing clears this ticket, and that is what keeps the tick handler from restarting
    /// the timer after a poll in flight.
    /// </summary>
    private CloudPairingTicket? _cloudTicket;

    /// <summary>
    /// The initializer runs before the constructor body, so InitializeComponent already binds to
    /// default models. LoadFromDisk later replaces the instance, and since this property raises no
    /// change notification, LoadFromDisk resets DataContext to rebind.
    /// </summary>
    public ScheduleEditModel Schedule { get; private set; } = ScheduleEditModel.FromConfig(null);

    public WebFilterEditModel Filter { get; private set; } = WebFilterEditModel.FromConfig(null);

    /// <summary>Action du bouton « accueil » selon la situation (redémarrer le service, réactiver…).</summary>
    private ProtectionAction _protectionAction;

    /// <summary>
    /// RefreshHome chooses one of these values and stores it in _protectionAction.
    /// OnProtectionActionClick later carries it out.
    /// </summary>
    private enum ProtectionAction
    {
        /// <summary>
        /// Hides the home action button.
        /// </summary>
        None,
        StartService,
        EndEmergencyStop,
        OpenAdvanced
    }

    /// <summary>
    /// Both the data directory and the optional online endpoint are resolved from the service's
    /// appsettings.json. That file sits beside this program's install folder.
    /// </summary>
    public MainWindow() : this(new ParentalControlAdministration(DefaultDataDirectory()) { Cloud = DefaultCloud() })
    {
    }

    /// <summary>Constructeur avec une administration fournie.</summary>
    public MainWindow(ParentalControlAdministration administration)
    {
        // Must run before any named control is touched, because LoadFromDisk already writes to
        // ChildAccountBox, StatusText and the banners.
        InitializeComponent();
        _administration = administration;
        Title = "Drarotec – Réglages";
        ProductNameText.Text = "Drarotec";
        VersionText.Text = $"Version {typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?"}";
        // Loading comes before NavHome is checked, because checking it raises OnNavChecked and so
        // RefreshHome, which reads _saved.
        LoadFromDisk();
        Closing += OnWindowClosing;
        NavHome.IsChecked = true;
    }

    /// <summary>
    /// Répertoire des données partagé avec le service (inscrit dans appsettings.json au moment de l'installation).
    /// </summary>
    internal static string DefaultDataDirectory() => ParentalControlAdministration.ResolveDataDirectory(ServiceAppSettings);

    /// <summary>Serveur Drarotec en ligne, s'il est inscrit dans l'installation.</summary>
    internal static CloudEndpoint? DefaultCloud() => ParentalControlAdministration.ResolveCloud(ServiceAppSettings);

    /// <summary>
    /// Climbs one level from the executable folder into a sibling "Service" folder. For example,
    /// &lt;install&gt;\Admin\ resolves to &lt;install&gt;\Admin\..\Service\appsettings.json.
    /// </summary>
    private static string ServiceAppSettings => Path.Combine(AppContext.BaseDirectory, "..", "Service", "appsettings.json");

    /// <summary>Charge l'état enregistré dans les modèles d'écran.</summary>
    private void LoadFromDisk()
    {
        // Only unreadable data is caught here. In that case _saved stays null and every screen
        // starts from defaults. Any other exception from Load propagates out of the constructor.
        try { _saved = _administration.Load(); }
        catch (InvalidDataException ex) { ShowError($"La configuration enregistrée est illisible : {ex.Message}"); _saved = null; }

        // Des horaires sans compte enfant repartent des valeurs par défaut.
        var savedSchedule = _saved?.Schedule is { ChildAccount.UserName.Length: > 0 } schedule ? schedule : null;
        // FromConfig(null) yields the default schedule.
        Schedule = ScheduleEditModel.FromConfig(savedSchedule);
        Filter = WebFilterEditModel.FromConfig(_saved?.WebFilter);

        // Must follow the Filter assignment, because the category statuses are applied to the new
        // Filter instance.
        RefreshBlocklists();
        // Runs before TrackChanges, so auto-selecting the only available account is not counted as
        // an unsaved edit.
        FillChildAccounts();
        // Reassigning the same instance raises no change, so DataContext goes through null first.
        // This forces WPF to re-evaluate every binding against the new Schedule and Filter.
        DataContext = null;
        DataContext = this;
        // Subscribes to the freshly created models. It must come after they are assigned, or edits
        // would go unnoticed.
        TrackChanges();
        // Cleared after the subscriptions so that nothing raised during loading counts as a user
        // change.
        _hasUnsavedChanges = false;
        RefreshPinState();
    }

    /// <summary>Propose les comptes Windows réels : plus d'erreur de frappe sur le nom d'utilisateur.</summary>
    private void FillChildAccounts()
    {
        // Only non-administrator local accounts are offered as the child account.
        var accounts = LocalAccounts.List().Where(a => !a.IsAdministrator).Select(a => a.UserName).ToList();
        // Un compte configuré qui a disparu reste visible pour ne pas le perdre d'un enregistrement à l'autre.
        if (Schedule.ChildUserName.Length > 0 && !accounts.Contains(Schedule.ChildUserName, StringComparer.OrdinalIgnoreCase))
        {
            accounts.Insert(0, Schedule.ChildUserName);
        }

        ChildAccountBox.ItemsSource = accounts;
        // With no candidate account, the status bar points to the guided setup instead.
        if (accounts.Count == 0)
        {
            SetStatus("Aucun compte standard trouvé : lancez « Refaire la configuration guidée » (Accueil) pour créer le compte de l'enfant.");
        }
        else if (Schedule.ChildUserName.Length == 0 && accounts.Count == 1)
        {
            // Auto-selection happens only when no account is configured and exactly one candidate
            // exists.
            Schedule.ChildUserName = accounts[0];
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

    /// <summary>Enregistre toutes les sections. Renvoie false, sans rien écrire, si une section est incomplète.</summary>
    private bool Save()
    {
        // ToConfig merges the edits into the previously saved section and returns a Config
        // together with a list of Errors.
        var schedule = Schedule.ToConfig(_saved?.Schedule);
        var filter = Filter.ToConfig(_saved?.WebFilter, out _);

        // Errors from both sections are gathered before anything is written, so a bad filter never
        // leaves a freshly written schedule behind. A message reads, for example, "Sites web – …".
        var errors = schedule.Errors.Select(e => $"Horaires – {e}").Concat(filter.Errors.Select(e => $"Sites web – {e}")).ToList();
        if (errors.Count > 0)
        {
            ShowError($"Rien n'a été enregistré. Corrigez d'abord :\n\n• {string.Join("\n• ", errors)}");
            return false;
        }

        try
        {
            var messages = new List<string>();

            // Config is taken as non-null because Errors was empty.
            var scheduleResult = _administration.SaveSchedule(schedule.Config!);
            // Messages from each successful step are collected and shown together in the final
            // status.
            messages.AddRange(scheduleResult.Messages);
            // The schedule is written first. If it fails, the filter is never attempted.
            if (!scheduleResult.Success)
            {
                ShowError($"Horaires non enregistrés :\n\n{string.Join("\n", scheduleResult.Messages)}");
                return false;
            }

            // If neither an edited nor a previously saved filter exists, the filter step is
            // skipped. If only a saved one exists, SaveWebFilter receives null.
            if (filter.Config is not null || _saved?.WebFilter is not null)
            {
                var filterResult = _administration.SaveWebFilter(filter.Config);
                messages.AddRange(filterResult.Messages);
                // By this point the schedule has already been written, so a failure here leaves
                // the new schedule with the old filter.
                if (!filterResult.Success)
                {
                    ShowError($"Filtrage non enregistré :\n\n{string.Join("\n", filterResult.Messages)}");
                    return false;
                }
            }

            // Reloading makes _saved match the disk. _saved is the base for the next ToConfig and
            // the source for the home page and PIN banner.
            _saved = _administration.Load();
            _hasUnsavedChanges = false;
            RefreshBlocklists();
            RefreshHome();
            // The French culture gives a 24-hour time, such as "14:05", whatever the Windows
            // language.
            SetStatus($"✔ Enregistré à {DateTime.Now.ToString("HH:mm", French)}. {string.Join(" ", messages)} Le service applique les changements sous 15 secondes.");
            RefreshPinState();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowError($"Enregistrement impossible : {ex.Message}");
            return false;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closing proceeds silently when nothing is pending.
    /// </summary>
    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (!_hasUnsavedChanges)
        {
            return;
        }

        var answer = MessageBox.Show("Des modifications ne sont pas enregistrées. Les enregistrer avant de fermer ?",
            Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // && binds tighter than ||. Closing is cancelled on Cancel, or on Yes when Save fails. No
        // closes without saving.
        if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && !Save())
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Runs on each Checked event of a navigation radio button, including the NavHome check made in
    /// the constructor.
    /// </summary>
    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton nav)
        {
            return;
        }

        // Une seule page visible à la fois.
        var pages = new Dictionary<RadioButton, FrameworkElement>
        {
            [NavHome] = PageHome,
            [NavSchedule] = PageSchedule,
            [NavSites] = PageSites,
            [NavHistory] = PageHistory,
            [NavPhone] = PagePhone,
            [NavPin] = PagePin,
            [NavAdvanced] = PageAdvanced
        };
        // Every page except the one paired with the checked button is collapsed.
        foreach (var (button, page) in pages)
        {
            page.Visibility = ReferenceEquals(button, nav) ? Visibility.Visible : Visibility.Collapsed;
        }

        PageScroller.ScrollToTop();

        // « Terminé » n'enregistre rien : le bouton Enregistrer n'a de sens que sur les pages qui ont des changements à sauvegarder.
        var hasSave = ReferenceEquals(nav, NavSchedule) || ReferenceEquals(nav, NavSites) || ReferenceEquals(nav, NavAdvanced);
        SaveButton.Visibility = hasSave ? Visibility.Visible : Visibility.Collapsed;
        // Without Save, the close button loses its spacing so it sits flush.
        CloseButton.Margin = hasSave ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        // The status is kept when changes are pending, so the unsaved warning or the last save
        // result survives page switches.
        if (!hasSave && !_hasUnsavedChanges)
        {
            SetStatus(string.Empty);
        }
        else if (hasSave && StatusText.Text.Length == 0)
        {
            // Shown only when the status is empty, so an existing message is not overwritten.
            SetStatus("Les changements de cette page s'appliquent en cliquant sur « Enregistrer ».");
        }

        // Only pages that read live state are refreshed here. The schedule, sites and PIN pages
        // are bound to models or refreshed on save.
        if (ReferenceEquals(nav, NavHome))
        {
            RefreshHome();
        }
        else if (ReferenceEquals(nav, NavHistory))
        {
            RefreshJournal();
        }
        else if (ReferenceEquals(nav, NavAdvanced))
        {
            RefreshSecurity();
        }
        else if (ReferenceEquals(nav, NavPhone))
        {
            RefreshRelay();
        }
    }

    /// <summary>Boutons « Aller à l'onglet … » de l'accueil et des actions à faire : Tag = nom du bouton radio.</summary>
    private void OnGoToPageClick(object sender, RoutedEventArgs e)
    {
        // Tag carries the radio button's x:Name, such as "NavSchedule". FindName resolves it, and
        // unknown names are ignored.
        if (sender is FrameworkElement { Tag: string navName } && FindName(navName) is RadioButton nav)
        {
            nav.IsChecked = true;
        }
    }

    /// <summary>Ouvre directement une page.</summary>
    public void ShowPage(string navName)
    {
        // Same lookup as the home buttons, for callers outside the window. Checking the button
        // triggers the page refresh.
        if (FindName(navName) is RadioButton nav)
        {
            nav.IsChecked = true;
        }
    }

    /// <summary>Construit l'accueil : état de la protection, temps du jour, semaine, notes.</summary>
    private void RefreshHome()
    {
        // Uses the saved account, not unsaved edits, so the home page reflects what is applied.
        var child = _saved?.Schedule.ChildAccount.UserName;
        var childName = string.IsNullOrEmpty(child) ? null : child;

        HomeTitle.Text = childName is null ? "Bienvenue dans Drarotec" : "Bonjour !";
        HomeSubtitle.Text = childName is null
            ? "Commencez par la configuration guidée : elle prend deux minutes."
            : $"Voici où en est le compte de {childName} aujourd'hui.";

        // --- Protection ---
        var state = ParentalControlAdministration.GetServiceState();
        var emergency = _administration.IsEmergencyStopActive();
        var devMode = ParentalControlAdministration.IsDevelopmentMode();
        // Cases are tried in order: emergency stop wins over any service state, then a missing
        // service, then any non-running state, then a missing child, then trial mode. For example,
        // an active emergency stop while the service is stopped shows "suspendue" with
        // "Réactiver".
        var (title, text, action, actionLabel) = (emergency, state) switch
        {
            (true, _) => (
                "Protection suspendue (arrêt d'urgence)",
                "Aucune règle ne s'applique pour l'instant.",
                ProtectionAction.EndEmergencyStop,
                "Réactiver"),
            (_, ServiceState.NotInstalled) => (
                "Protection non installée",
                "Réinstallez Drarotec avec son programme d'installation.",
                ProtectionAction.None,
                string.Empty),
            (_, not ServiceState.Running) => (
                "Protection arrêtée",
                "Le service de protection ne fonctionne pas : aucune règle ne s'applique.",
                ProtectionAction.StartService,
                "Démarrer"),
            _ when childName is null => (
                "Protection en attente",
                "Aucun compte enfant n'est encore configuré.",
                ProtectionAction.None,
                string.Empty),
            _ when devMode => (
                "Protection active – mode essai",
                $"Les règles s'appliquent au compte {childName}, mais sa session n'est jamais réellement fermée.",
                ProtectionAction.OpenAdvanced,
                "Passer en mode réel"),
            _ => (
                "Protection active",
                $"Les horaires et le filtrage s'appliquent au compte {childName}. Votre compte n'est jamais limité.",
                ProtectionAction.None,
                string.Empty)
        };

        // Protection counts as active only when no emergency stop is on, the service runs and a
        // child is configured. Trial mode stays active but is styled differently.
        var active = !emergency && state == ServiceState.Running && childName is not null;
        ProtectionTitle.Text = title;
        ProtectionText.Text = text;
        // The brand gradient is reserved for real active protection. Active trial mode and
        // inactive states each get their own solid colour.
        ProtectionCard.Background = active && !devMode
            ? (Brush)FindResource("BrandGradientBrush")
            : new SolidColorBrush(active ? Color.FromRgb(0x5C, 0x6B, 0xC0) : Color.FromRgb(0xB2, 0x4A, 0x3A));
        ProtectionGlyph.Text = active ? "\uEA18" : "\uE7BA";
        // Remembered for OnProtectionActionClick. The button is hidden when the action is None.
        _protectionAction = action;
        ProtectionActionButton.Content = actionLabel;
        ProtectionActionButton.Visibility = action == ProtectionAction.None ? Visibility.Collapsed : Visibility.Visible;

        // --- Temps du jour : les mêmes chiffres que le panneau du service. ---
        var usage = _administration.GetUsageOverview();
        UsageTodayText.Text = FormatDuration(usage.ConsumedToday);
        // The remainder is clamped at zero. With a quota of 60 min and 75 min consumed, it reads
        // "reste 0 min" rather than a negative value.
        UsageQuotaText.Text = usage.QuotaToday is { } quota
            ? $"sur {FormatDuration(quota)} autorisées aujourd'hui · reste {FormatDuration(quota > usage.ConsumedToday ? quota - usage.ConsumedToday : TimeSpan.Zero)}"
            : "pas de limite de durée aujourd'hui (seules les plages horaires comptent)";
        // Dividing one TimeSpan by another yields a double, capped at 1. For example, 30 min of
        // 120 gives 0.25. A missing or zero quota gives 0, which avoids a division by zero.
        var ratio = usage.QuotaToday is { TotalMinutes: > 0 } q ? Math.Min(1, usage.ConsumedToday / q) : 0.0;
        // Before layout the parent width is 0, so 360 is used instead. With a 400-wide parent and
        // a ratio of 0.25, the bar is 100 wide.
        UsageBar.Width = Math.Max(0, ((UsageBar.Parent as FrameworkElement)?.ActualWidth is > 0 and var width ? width : 360) * ratio);

        // --- Téléphone ---
        var relay = _administration.GetRelaySettings();
        var cloud = _administration.GetCloudLink();
        // An online link takes precedence over a relay in the summary text.
        PhoneSummaryTitle.Text = cloud is not null || relay is not null ? "Relié" : "Non relié";
        PhoneSummaryText.Text = cloud is not null
            ? $"Compte Drarotec, depuis le {cloud.PairedAtUtc.ToLocalTime():dd/MM/yyyy}"
            : relay is not null
                ? $"Depuis le {relay.PairedAtUtc.ToLocalTime():dd/MM/yyyy} · {relay.ServerUrl}"
                : "Reliez votre téléphone pour recevoir les demandes de temps.";

        // --- Ce qu'il reste à faire ---
        var todo = new List<TodoItem>();
        if (childName is null)
        {
            todo.Add(new("Choisir le compte Windows de l'enfant et ses horaires.", "Horaires", nameof(NavSchedule)));
        }
        if (_saved?.AdminPin is null)
        {
            todo.Add(new("Définir le code parent, pour accorder du temps sur l'écran de l'enfant.", "Choisir le code", nameof(NavPin)));
        }
        if (_saved?.WebFilter is null)
        {
            todo.Add(new("Activer le filtrage des sites web.", "Sites web", nameof(NavSites)));
        }
        if (relay is null && cloud is null)
        {
            todo.Add(new("Relier votre téléphone (facultatif).", "Téléphone", nameof(NavPhone)));
        }
        // Hardening is suggested only for a running service outside trial mode.
        if (state == ServiceState.Running && !devMode && !ParentalControlAdministration.IsHardened())
        {
            todo.Add(new("Activer la protection renforcée du service.", "Avancé", nameof(NavAdvanced)));
        }

        TodoList.ItemsSource = todo;
        TodoCard.Visibility = todo.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // --- Graphique de la semaine (7 derniers jours, aujourd'hui le plus à droite). ---
        var days = Enumerable.Range(0, 7).Select(i => DateOnly.FromDateTime(DateTime.Now).AddDays(i - 6)).ToList();
        // Days absent from usage.LastDays count as 0 minutes.
        var minutes = days.Select(d => usage.LastDays.FirstOrDefault(u => u.Day == d)?.Minutes ?? 0).ToList();
        // The scale never drops below 60 minutes, so a 30-minute day fills half the height rather
        // than all of it. If the busiest day is 120 min, that day is the 100% bar.
        var max = Math.Max(60, minutes.Max());
        var brand = (Brush)FindResource("BrandBrush");
        var soft = (Brush)FindResource("BrandSoftBrush");
        // Height is a percentage of max, floored at 4 so empty days still show a stub. The last
        // bar, today, uses the strong brand brush.
        WeekChart.ItemsSource = days.Select((d, i) => new UsageBarItem(
            d.ToString("ddd", French),
            minutes[i] == 0 ? "–" : FormatDuration(TimeSpan.FromMinutes(minutes[i])),
            Math.Max(4, 100.0 * minutes[i] / max),
            i == days.Count - 1 ? brand : soft)).ToList();
    }

    /// <summary>Bouton principal du panneau.</summary>
    private void OnProtectionActionClick(object sender, RoutedEventArgs e)
    {
        // StartService reuses the restart handler. OpenAdvanced returns early because navigating
        // already refreshes the target page.
        switch (_protectionAction)
        {
            case ProtectionAction.StartService:
                OnRestartServiceClick(sender, e);
                break;
            case ProtectionAction.EndEmergencyStop:
                Report(_administration.SetEmergencyStop(false));
                break;
            case ProtectionAction.OpenAdvanced:
                NavAdvanced.IsChecked = true;
                return;
        }

        // Rebuilds the card so it shows the new service or emergency state.
        RefreshHome();
    }

    /// <summary>Relance la configuration guidée depuis la fenêtre déjà ouverte.</summary>
    private void OnRunWizardClick(object sender, RoutedEventArgs e)
    {
        // Asks only when edits are pending. Any answer but Yes keeps the window as it is.
        if (_hasUnsavedChanges && MessageBox.Show(this,
            "Des modifications ne sont pas enregistrées : elles seront perdues. Continuer ?",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var wizard = new SetupWizardWindow(_administration) { Owner = this };
        // The wizard runs against the same administration object. When it succeeds, everything is
        // reloaded from disk, which also discards pending edits.
        if (wizard.ShowDialog() == true)
        {
            LoadFromDisk();
            RefreshHome();
            SetStatus("✔ Configuration guidée terminée.");
        }
    }

    internal static string FormatDuration(TimeSpan duration)
    {
        // Rounds to whole minutes, using banker's rounding for exact halves. For example, 89.6 min
        // becomes 90, giving "1 h 30", and 59.7 min becomes 60, giving "1 h 00". Below 60 it
        // gives, say, "45 min".
        var minutes = (int)Math.Round(duration.TotalMinutes);
        return minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00}";
    }

    /// <summary>Une action à faire depuis l'accueil.</summary>
    private sealed record TodoItem(string Text, string ActionLabel, string Page);

    /// <summary>Une barre du graphique de la semaine.</summary>
    private sealed record UsageBarItem(string Label, string ValueText, double BarHeight, Brush BarBrush);

    /// <summary>S'abonne aux changements de tous les modèles pour afficher « non enregistré ».</summary>
    private void TrackChanges()
    {
        // Days and categories are subscribed individually because collection-level events alone
        // would not report edits inside an item.
        Schedule.PropertyChanged += TrackChange;
        foreach (var day in Schedule.Days)
        {
            day.PropertyChanged += TrackChange;
            TrackRanges(day);
        }

        Filter.PropertyChanged += TrackChange;
        // Adding or removing a domain marks the window unsaved.
        Filter.BlockedDomains.CollectionChanged += TrackChange;
        Filter.AllowedDomains.CollectionChanged += TrackChange;
        foreach (var category in Filter.Categories)
        {
            // Only a change of IsSelected counts. Any other property raised by a category is
            // ignored.
            category.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(CategoryChoice.IsSelected)) { _hasUnsavedChanges = true; } };
        }
    }

    private void TrackChange(object? sender, EventArgs e) => _hasUnsavedChanges = true;

    /// <summary>
    /// Existing ranges are subscribed directly. The collection handler below subscribes ranges
    /// added later.
    /// </summary>
    private void TrackRanges(DayEditModel day)
    {
        foreach (var range in day.Ranges)
        {
            range.PropertyChanged += TrackChange;
        }

        day.Ranges.CollectionChanged += (_, args) =>
        {
            _hasUnsavedChanges = true;
            // NewItems is null for removals and resets, so the empty array keeps the loop safe.
            // Removed ranges are not unsubscribed.
            foreach (TimeRangeEditModel range in args.NewItems?.OfType<TimeRangeEditModel>() ?? Array.Empty<TimeRangeEditModel>())
            {
                range.PropertyChanged += TrackChange;
            }
        };
    }

    private void OnAddRangeClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DayEditModel day })
        {
            day.AddRange();
        }
    }

    private void OnRemoveRangeClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: TimeRangeEditModel range })
        {
            // Each range belongs to exactly one day. The owning day is found by searching for the
            // range, and a range not found is ignored.
            Schedule.Days.FirstOrDefault(d => d.Ranges.Contains(range))?.Ranges.Remove(range);
        }
    }

    /// <summary>
    /// Copies Monday onto the other school days. Wednesday is left out here, unlike the weekdays
    /// copy below.
    /// </summary>
    private void OnCopySchoolDaysClick(object sender, RoutedEventArgs e)
        => CopyDay(DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Friday);

    private void OnCopyWeekdaysClick(object sender, RoutedEventArgs e)
        => CopyDay(DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday);

    private void OnCopyWeekendClick(object sender, RoutedEventArgs e)
        => CopyDay(DayOfWeek.Saturday, DayOfWeek.Sunday);

    private void CopyDay(DayOfWeek source, params DayOfWeek[] targets)
    {
        // Copying only changes the model, and the tracking handlers mark the window unsaved.
        Schedule.CopyDay(source, targets);
        // For example, copying Monday to Tuesday and Friday yields a status listing the lowercased
        // target names.
        SetStatus($"{FrenchDays.Name(source)} recopié sur : {string.Join(", ", targets.Select(t => FrenchDays.Name(t).ToLowerInvariant()))}. Pensez à enregistrer.");
    }

    private void OnAddBlockedClick(object sender, RoutedEventArgs e) => AddDomain(BlockedInput, Filter.BlockedDomains);

    private void OnAddAllowedClick(object sender, RoutedEventArgs e) => AddDomain(AllowedInput, Filter.AllowedDomains);

    private void OnBlockedInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddDomain(BlockedInput, Filter.BlockedDomains);
            e.Handled = true;
        }
    }

    private void OnAllowedInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddDomain(AllowedInput, Filter.AllowedDomains);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Blank input is ignored. TryAddDomain returns null on success or a message explaining the
    /// rejection.
    /// </summary>
    private void AddDomain(TextBox input, ObservableCollection<string> list)
    {
        if (string.IsNullOrWhiteSpace(input.Text))
        {
            return;
        }

        var problem = WebFilterEditModel.TryAddDomain(list, input.Text);
        if (problem is null)
        {
            // The box is cleared only on success, so a rejected entry stays editable.
            input.Clear();
            SetStatus("Site ajouté. Pensez à enregistrer.");
        }
        else
        {
            SetStatus(problem);
        }

        // Focus returns to the box so several domains can be typed in a row.
        input.Focus();
    }

    private void OnRemoveBlockedClick(object sender, RoutedEventArgs e) => RemoveDomain(sender, Filter.BlockedDomains);

    private void OnRemoveAllowedClick(object sender, RoutedEventArgs e) => RemoveDomain(sender, Filter.AllowedDomains);

    private void RemoveDomain(object sender, ObservableCollection<string> list)
    {
        // Tag holds the domain string of the clicked row. A button without a string Tag does
        // nothing.
        if (sender is FrameworkElement { Tag: string domain })
        {
            list.Remove(domain);
            SetStatus($"« {domain} » retiré. Pensez à enregistrer.");
        }
    }

    // --- Listes de sites ---

    /// <summary>Affiche l'état des listes publiques et de la liste importée.</summary>
    private void RefreshBlocklists()
    {
        // Statuses are requested for the saved categories, not the unsaved selection. An empty
        // list is passed when no filter is saved.
        try
        {
            Filter.ApplyStatuses(_administration.GetCategoryStatuses(_saved?.WebFilter?.Categories ?? []));
            var imported = _administration.GetImportedBlocklist();
            ImportedListText.Text = imported?.Status ?? "Aucune liste importée.";
            RemoveImportedButton.IsEnabled = imported is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On error, the category statuses and the remove button keep their previous state.
            ImportedListText.Text = $"État des listes illisible : {ex.Message}";
        }
    }

    private void OnImportListClick(object sender, RoutedEventArgs e)
    {
        // The "hosts" pattern matches a file literally named hosts, which has no extension.
        var dialog = new OpenFileDialog
        {
            Title = "Choisir une liste de sites à bloquer",
            Filter = "Listes de sites (*.txt;*.csv;*.list;hosts)|*.txt;*.csv;*.list;hosts|Tous les fichiers (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The wait cursor is restored in finally even if ImportBlocklist throws. That exception is
        // not caught here.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Report(_administration.ImportBlocklist(dialog.FileName));
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Refreshes so the new list's status and the remove button appear.
        RefreshBlocklists();
    }

    private void OnRemoveImportedListClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Retirer la liste importée ? Les sites qu'elle contient ne seront plus bloqués.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removal is reported, then the status text and button state are refreshed.
        Report(_administration.RemoveImportedBlocklist());
        RefreshBlocklists();
    }

    private void OnJournalPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while XAML sets the initial selection. The journal is loaded
        // only once the window exists.
        if (IsLoaded)
        {
            RefreshJournal();
        }
    }

    private void OnRefreshJournalClick(object sender, RoutedEventArgs e) => RefreshJournal();

    /// <summary>Sites bloqués sur la période choisie.</summary>
    private void RefreshJournal()
    {
        // Tag holds the period in days, parsed with the invariant culture, so a Tag of "30" means
        // the last 30 days. With no selection, the period defaults to 7 days.
        var days = JournalPeriodBox.SelectedItem is ComboBoxItem { Tag: string d } ? int.Parse(d, CultureInfo.InvariantCulture) : 7;
        try
        {
            var entries = _administration.GetBlockedSites(days);
            JournalEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each entry is projected into display strings. An entry with no List name comes from
            // the parent's own domain lists, shown as "Vos sites".
            JournalGrid.ItemsSource = entries.Select(entry => new
            {
                Day = entry.Day.ToString("dddd d MMMM", French),
                entry.Domain,
                Origin = entry.List ?? "Vos sites",
                entry.Count,
                Last = entry.LastBlockedUtc.ToLocalTime().ToString("HH:mm", French)
            }).ToList();
        }
        catch (InvalidDataException ex)
        {
            ShowError($"Journal illisible : {ex.Message}");
        }
    }

    // --- Code parent ---

    private void RefreshPinState()
    {
        // Reflects _saved, so it changes only after a reload.
        var defined = _saved?.AdminPin is not null;
        PinStateText.Text = defined
            ? "Un code parent est défini. Vous pouvez le changer ci-dessous."
            : "Aucun code parent n'est défini : vous ne pouvez pas accorder de temps sur l'écran de l'enfant.";
        PinStateBanner.Style = (Style)FindResource(defined ? "SuccessBanner" : "WarningBanner");
    }

    private void OnSavePinClick(object sender, RoutedEventArgs e)
    {
        // Both boxes are cleared whatever the outcome, so a PIN never lingers in the window.
        var result = _administration.SetPin(PinBox.Password, PinConfirmBox.Password);
        PinBox.Clear();
        PinConfirmBox.Clear();
        if (!result.Success)
        {
            ShowError(string.Join("\n", result.Messages));
            return;
        }

        // Reloaded so _saved.AdminPin, and with it the banner and home to-do list, reflect the new
        // PIN.
        _saved = _administration.Load();
        RefreshPinState();
        SetStatus($"✔ {string.Join(" ", result.Messages)}");
    }

    // --- Accès à distance depuis les téléphones des parents ---

    private void RefreshRelay()
    {
        var relay = _administration.GetRelaySettings();
        var cloud = _administration.GetCloudLink();
        // An online link takes precedence over a relay in the text.
        RelayStateText.Text = cloud is not null
            ? $"Ce PC est relié à votre compte Drarotec depuis le {cloud.PairedAtUtc.ToLocalTime():dd/MM/yyyy à HH\\:mm}."
            : relay is null
                ? "Ce PC n'est relié à aucun téléphone pour l'instant."
                : $"Relié au serveur {relay.ServerUrl} depuis le {relay.PairedAtUtc.ToLocalTime():dd/MM/yyyy à HH\\:mm}.";
        RelayStateBanner.Style = (Style)FindResource(relay is null && cloud is null ? "InfoBanner" : "SuccessBanner");
        // Only a relay can be unpaired here. The online link has its own unlink button.
        UnpairRelayButton.IsEnabled = relay is not null;
        if (relay is not null && RelayAddressBox.Text is "" or "https://")
        {
            RelayAddressBox.Text = relay.ServerUrl;
        }

        var paired = cloud is not null;
        CloudLinkedPanel.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        CloudNotLinkedPanel.Visibility = paired ? Visibility.Collapsed : Visibility.Visible;
        // The null-forgiving operator is backed by paired being true.
        CloudLinkedText.Text = paired ? $"Ordinateur « {cloud!.PcName} » : les demandes de temps arrivent sur les téléphones de votre famille Drarotec." : string.Empty;
        // Without a configured endpoint, online pairing cannot start.
        CloudStartButton.IsEnabled = _administration.Cloud is not null;
        if (_administration.Cloud is null)
        {
            CloudIntroText.Text = "Drarotec en ligne n'est pas configuré dans cette installation : utilisez « Mon propre serveur » ci-dessous.";
        }
    }

    private async void OnCloudStartClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the request runs, to prevent starting two pairings.
        CloudStartButton.IsEnabled = false;
        try
        {
            ShowCloudTicket(await _administration.StartCloudPairingAsync());
        }
        catch (CloudException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Re-enabled afterwards only if an endpoint is configured. Only CloudException is
            // turned into a message.
            CloudStartButton.IsEnabled = _administration.Cloud is not null;
        }
    }

    /// <summary>Affiche le QR code et attend que les parents scannent avec l'appareil photo de leur téléphone.</summary>
    internal void ShowCloudTicket(CloudPairingTicket ticket)
    {
        // The ticket is stored for the tick handler. Displaying a new ticket replaces any previous
        // one.
        _cloudTicket = ticket;
        CloudQrImage.Source = QrImage(ticket.QrPayload);
        CloudCodeText.Text = ticket.Code;
        CloudPairingStatus.Text = $"En attente du scan… (code valable jusqu'à {ticket.ExpiresAtUtc.ToLocalTime():HH\\:mm})";
        CloudCodePanel.Visibility = Visibility.Visible;
        CloudStartButton.Visibility = Visibility.Collapsed;
        // Any earlier timer is stopped before being replaced, so two timers never poll at once.
        _cloudPoll?.Stop();
        _cloudPoll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _cloudPoll.Tick += OnCloudPollTick;
        _cloudPoll.Start();
    }

    private async void OnCloudPollTick(object? sender, EventArgs e)
    {
        // The ticket is captured before the await, because cancelling during the poll nulls the
        // field.
        var ticket = _cloudTicket;
        if (ticket is null || _cloudPoll is null)
        {
            return;
        }

        // Stopped during the asynchronous poll, so a slow reply cannot overlap the next tick.
        _cloudPoll.Stop();
        try
        {
            var result = await _administration.PollCloudPairingAsync(ticket);
            // Paired and Failed end the wait. Any other state falls through to the restart below.
            switch (result.State)
            {
                case CloudPairingState.Paired:
                    StopCloudPairing();
                    RefreshRelay();
                    // On success, the timer is dropped, the page refreshed and the outcome
                    // reported.
                    SetStatus($"✔ {result.Message} Le service s'y connecte dans les 30 secondes.");
                    return;
                case CloudPairingState.Failed:
                    StopCloudPairing();
                    ShowError(result.Message);
                    return;
            }
        }
        catch (CloudException ex)
        {
            // A CloudException is shown in the pairing status while the wait continues.
            CloudPairingStatus.Text = ex.Message;
        }

        // Pas encore scanné : on réessaie (les erreurs réseau passagères ne doivent pas stopper l'attente).
        if (_cloudTicket is not null)
        {
            // The timer restarts only if the ticket was not cleared by a cancel or a result during
            // the await.
            _cloudPoll.Start();
        }
    }

    private void OnCloudCancelClick(object sender, RoutedEventArgs e) => StopCloudPairing();

    /// <summary>
    /// Clearing both fields stops the timer chain. The start button is shown again.
    /// </summary>
    private void StopCloudPairing()
    {
        _cloudPoll?.Stop();
        _cloudPoll = null;
        _cloudTicket = null;
        CloudCodePanel.Visibility = Visibility.Collapsed;
        CloudStartButton.Visibility = Visibility.Visible;
    }

    private async void OnCloudUnlinkClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Délier ce PC de votre compte Drarotec ?\n\nLes demandes de temps n'arriveront plus sur vos téléphones. Les règles continuent de s'appliquer sur ce PC.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The page is refreshed and the messages are shown whatever the result.
        var result = await _administration.UnlinkCloudAsync();
        RefreshRelay();
        MessageBox.Show(this, string.Join("\n\n", result.Messages), Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static System.Windows.Media.Imaging.BitmapImage QrImage(string text)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Uses error-correction level M.
        using var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Eight pixels per module, with a dark RGB foreground on a white background, encoded as
        // PNG bytes.
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(8, [0x28, 0x35, 0x93], [255, 255, 255]);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad decodes the whole PNG during EndInit, so the stream can be disposed when the
        // method returns.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the image read-only, so WPF can use it from any thread.
        image.Freeze();
        return image;
    }

    private async void OnPairRelayClick(object sender, RoutedEventArgs e)
    {
        // The button and status show progress while the relay request runs.
        PairRelayButton.IsEnabled = false;
        SetStatus("Connexion au serveur relais…");
        try
        {
            var result = await _administration.PairRelayAsync(RelayAddressBox.Text, RelayCodeBox.Text);
            if (!result.Success)
            {
                SetStatus(string.Empty);
                ShowError(string.Join("\n", result.Messages));
                return;
            }

            // The one-time code is cleared only after a successful pairing.
            RelayCodeBox.Clear();
            SetStatus($"✔ {string.Join(" ", result.Messages)}");
        }
        finally
        {
            // Runs after success, failure or exception, so the button is always re-enabled and the
            // page refreshed.
            PairRelayButton.IsEnabled = true;
            RefreshRelay();
        }
    }

    private void OnUnpairRelayClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Délier ce PC du serveur relais ?\n\nLes demandes de temps n'arriveront plus sur votre téléphone, et vous ne pourrez plus agir à distance sur ce PC. Les règles continuent de s'appliquer sur le PC.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Called only after an explicit Yes.
        var result = _administration.UnpairRelay();
        RefreshRelay();
        MessageBox.Show(this, string.Join("\n\n", result.Messages), Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // --- Avancé : service, mode d'essai, arrêt d'urgence ---

    private void RefreshSecurity()
    {
        // Set while the checkboxes are updated in code. The three checkbox handlers return early
        // while it is true.
        _refreshingSecurity = true;
        var state = ParentalControlAdministration.GetServiceState();
        ServiceStateText.Text = state switch
        {
            ServiceState.Running => "Le service fonctionne.",
            ServiceState.NotInstalled => "Le service n'est pas installé : relancez le programme d'installation de Drarotec.",
            ServiceState.Stopped => "Le service est arrêté : aucune règle n'est appliquée.",
            ServiceState.StartPending => "Le service démarre…",
            ServiceState.StopPending => "Le service s'arrête…",
            _ => "État du service inconnu."
        };

        // Ces réglages n'ont de sens que si le service est installé.
        var serviceAvailable = state != ServiceState.NotInstalled;
        // Both options are disabled when the service is missing, but still show their current
        // values.
        DevelopmentModeBox.IsEnabled = serviceAvailable;
        HardenedBox.IsEnabled = serviceAvailable;
        DevelopmentModeBox.IsChecked = ParentalControlAdministration.IsDevelopmentMode();
        HardenedBox.IsChecked = ParentalControlAdministration.IsHardened();
        EmergencyStopBox.IsChecked = _administration.IsEmergencyStopActive();
        // Cleared only after every box is set. An exception before this line would leave the flag
        // true.
        _refreshingSecurity = false;
    }

    private void OnRestartServiceClick(object sender, RoutedEventArgs e)
    {
        // The wait cursor is restored in finally. RefreshSecurity then shows the service state
        // after the restart.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Report(ParentalControlAdministration.RestartService());
        }
        finally
        {
            Mouse.OverrideCursor = null;
            RefreshSecurity();
        }
    }

    private void OnDevelopmentModeClick(object sender, RoutedEventArgs e)
    {
        if (_refreshingSecurity)
        {
            return;
        }

        // Entering trial mode needs no confirmation. Leaving it is confirmed, and a No resets the
        // box through RefreshSecurity.
        var enabling = DevelopmentModeBox.IsChecked == true;
        if (!enabling && MessageBox.Show("En mode réel, la session de l'enfant sera réellement fermée à la fin du temps autorisé. Continuer ?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            RefreshSecurity();
            return;
        }

        // The restart only happens when this change is reported as successful.
        var result = ParentalControlAdministration.SetDevelopmentMode(enabling);
        Report(result);
        if (result.Success)
        {
            // Le service est relancé pour que le changement prenne effet.
            OnRestartServiceClick(sender, e);
            // The advice is appended to the status the restart just wrote, and only when real mode
            // is now on without hardening.
            if (!enabling && !ParentalControlAdministration.IsHardened())
            {
                SetStatus($"{StatusText.Text} Conseil : activez aussi la « Protection renforcée ».");
            }
        }
    }

    private void OnHardenedClick(object sender, RoutedEventArgs e)
    {
        if (_refreshingSecurity)
        {
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The checkbox state decides the request. The box is then re-read from the system in
            // finally.
            Report(ParentalControlAdministration.SetHardened(HardenedBox.IsChecked == true));
        }
        finally
        {
            Mouse.OverrideCursor = null;
            RefreshSecurity();
        }
    }

    private void OnEmergencyStopClick(object sender, RoutedEventArgs e)
    {
        if (_refreshingSecurity)
        {
            return;
        }

        try
        {
            // An IOException or UnauthorizedAccessException is turned into a message. The box is
            // then re-read either way.
            Report(_administration.SetEmergencyStop(EmergencyStopBox.IsChecked == true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }

        RefreshSecurity();
    }

    /// <summary>
    /// Success messages are joined with spaces into the status bar. Failure messages are joined
    /// with newlines into a dialog.
    /// </summary>
    private void Report(AdminResult result)
    {
        if (result.Success)
        {
            SetStatus($"✔ {string.Join(" ", result.Messages)}");
        }
        else
        {
            ShowError(string.Join("\n", result.Messages));
        }
    }

    private void SetStatus(string message) => StatusText.Text = message;

    private void ShowError(string message)
    {
        // The status bar is one line, so newlines become spaces there. The dialog keeps the
        // original line breaks.
        SetStatus(message.Replace('\n', ' '));
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
