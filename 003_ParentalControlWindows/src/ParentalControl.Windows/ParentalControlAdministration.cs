/*
 * Gathers the administration actions shared by the graphical dashboard and the terminal; most of
 * them report expected failures as an AdminResult carrying user-facing messages instead of
 * throwing. The main configuration sits in one encrypted JSON store in the data directory, and
 * every save reloads it first, changes one part and writes it back, with no cached copy between
 * calls. Schedule and web-filter saves then push browser rules to the child account straight away.
 * Other actions go through files in the data directory (blocklists, relay and online links, an
 * emergency-stop marker), the service's registry key or the service controller. The data directory
 * must be the one the running service reads, which ResolveDataDirectory takes from the installed
 * appsettings.json.
 */
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Cloud;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Security;
using ParentalControl.Core.Sessions;
using ParentalControl.Core.Setup;
using ParentalControl.Core.Storage;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Windows;

/// <summary>
/// Opérations d'administration communes au tableau de bord graphique et au terminal.
/// </summary>
public sealed class ParentalControlAdministration
{
    /// <summary>
    /// Reuses the registration name, so the service controller calls and the registry key below all
    /// refer to the installed service.
    /// </summary>
    public const string ServiceName = ServiceRegistration.ServiceName;
    public const string BlockLogFileName = "blocages.dat";
    /// <summary>
    /// Path under HKEY_LOCAL_MACHINE; IsDevelopmentMode reads and SetDevelopmentMode writes its
    /// Environment value.
    /// </summary>
    private const string ServiceRegistryKey =
        @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
    /// <summary>
    /// The single line stored in the REG_MULTI_SZ Environment value; it is matched
    /// case-insensitively when read back.
    /// </summary>
    private const string DevelopmentEnvironment = "DOTNET_ENVIRONMENT=Development";

    /// <summary>Plafond anti-explosion mémoire lors d'un import.</summary>
    public const int MaxImportedDomains = 1_000_000;

    /// <summary>Fichier d'import refusé au-delà, sans même le lire.</summary>
    public const long MaxImportFileBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Loaded again on every operation rather than kept in memory, so each save starts from what is
    /// currently on disk.
    /// </summary>
    private readonly ProtectedJsonStore<StoredConfiguration> _store;

    public ParentalControlAdministration(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        // The directory is created before the store is built, so the first Save has a folder to
        // write into.
        SecureDataDirectory.EnsureCreated(dataDirectory);
        _store = new ProtectedJsonStore<StoredConfiguration>(
            Path.Combine(dataDirectory, FileSupervisorStorage.ConfigurationFileName),
            new DpapiProtector());
    }

    public string DataDirectory { get; }

    /// <summary>
    /// Coordonnées Drarotec en ligne, lues dans la configuration du service.
    /// </summary>
    public CloudEndpoint? Cloud { get; init; }

    /// <summary>
    /// Lit les coordonnées en ligne dans la configuration du service.
    /// </summary>
    public static CloudEndpoint? ResolveCloud(string? serviceAppSettingsPath)
    {
        // A null path or a missing file yields no endpoint; if Cloud is left null,
        // StartCloudPairingAsync and PollCloudPairingAsync throw CloudException.
        if (serviceAppSettingsPath is null || !File.Exists(serviceAppSettingsPath)) return null;
        try
        {
            // Comments and trailing commas are tolerated so a hand-edited settings file still
            // parses; only JsonException is turned into a null result.
            using var document = JsonDocument.Parse(File.ReadAllText(serviceAppSettingsPath), new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!document.RootElement.TryGetProperty(ServiceOptions.SectionName, out var section)) return null;
            // An absent property reads as null, and CloudEndpoint.TryCreate then decides whether
            // the pair is usable.
            string? Read(string name) =>
                section.TryGetProperty(name, out var value) ? value.GetString() : null;
            // Insecure loopback is refused here, so only the URL forms that TryCreate accepts
            // under that flag produce an endpoint.
            return CloudEndpoint.TryCreate(Read(nameof(ServiceOptions.CloudUrl)), Read(nameof(ServiceOptions.CloudAnonKey)), allowInsecureLoopback: false);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Où le service stocke ses données, lu dans la configuration installée
    /// (<c>appsettings.json</c> du service). Une tâche planifiée et le tableau de bord
    /// doivent utiliser ce même emplacement, faute de quoi les modifications seraient
    /// écrites ailleurs que là où le service les lit.
    /// </summary>
    public static string ResolveDataDirectory(string? serviceAppSettingsPath)
    {
        if (serviceAppSettingsPath is not null && File.Exists(serviceAppSettingsPath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(serviceAppSettingsPath), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                // Only a non-empty string counts: an absent or empty DataDirectory, like
                // unparsable JSON, falls through to the default.
                if (document.RootElement.TryGetProperty(ServiceOptions.SectionName, out var section)
                    && section.TryGetProperty(nameof(ServiceOptions.DataDirectory), out var value)
                    && value.GetString() is { Length: > 0 } configured)
                {
                    return configured;
                }
            }
            catch (JsonException)
            {
                // Configuration illisible : on retombe sur l'emplacement par défaut.
            }
        }
        // The default is whatever a freshly constructed ServiceOptions holds, the same value the
        // service uses when nothing is configured.
        return new ServiceOptions().DataDirectory;
    }

    /// <summary>
    /// Tests the current process token; under UAC an administrator running without elevation
    /// reports false.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The result can be null; the save methods below then start from a new StoredConfiguration.
    /// </summary>
    public StoredConfiguration? Load() => _store.Load();

    public AdminResult SaveSchedule(ScheduleConfig schedule)
    {
        // Validation comes first, so nothing is stored when any error is found.
        var errors = ScheduleConfigValidator.Validate(schedule).ToList();
        if (errors.Count > 0) return AdminResult.Fail(errors);

        // The user name must resolve to a SID on this machine; the SID, not the name, is what
        // ApplyBrowserPoliciesNow uses later.
        var sid = AccountResolver.TryTranslate(schedule.ChildAccount.UserName);
        if (sid is null)
            return AdminResult.Fail(
                [$"Le compte Windows « {schedule.ChildAccount.UserName} » n'existe pas sur cet ordinateur."]);

        using var current = WindowsIdentity.GetCurrent();
        // SIDs are compared case-insensitively with the user running this process, which stops the
        // parent from choosing their own account as the child account.
        if (sid.Equals(current.User?.Value, StringComparison.OrdinalIgnoreCase))
            return AdminResult.Fail(
                ["Le compte enfant ne peut pas être le compte administrateur que vous utilisez actuellement."]);

        // Looked up by name in the local accounts. When the name is not listed, account is null,
        // the administrator check is skipped and the save goes ahead.
        var account = LocalAccounts.List().FirstOrDefault(
            a => a.UserName.Equals(schedule.ChildAccount.UserName, StringComparison.OrdinalIgnoreCase));
        if (account is not null && account.IsAdministrator)
            return AdminResult.Fail(
                [$"Le compte « {schedule.ChildAccount.UserName} » est administrateur : il ne serait jamais verrouillé. " + "Choisissez un compte « Utilisateur standard »."]);

        // The resolved SID is written into the caller's schedule object, which then replaces the
        // stored schedule as a whole.
        schedule.ChildAccount.Sid = sid;
        var configuration = _store.Load() ?? new StoredConfiguration();
        // Fallback order for the time zone: the incoming value, then the previously stored
        // schedule's, then the machine's local zone. For example, a schedule sent with no zone
        // onto a store that already has one keeps the stored zone.
        schedule.TimeZoneId ??= configuration.Schedule.TimeZoneId ?? TimeZoneInfo.Local.Id;
        configuration.Schedule = schedule;
        _store.Save(configuration);

        var messages = new List<string> { $"Horaires enregistrés pour le compte « {schedule.ChildAccount.UserName} »." };
        // Only a warning: the schedule is already saved when no parent PIN exists.
        if (configuration.AdminPin is null)
            messages.Add("Attention : aucun code parent n'est encore défini.");
        // Browser rules are re-applied only when a web filter is stored, so they follow the SID
        // that was just saved.
        if (configuration.WebFilter is not null)
            messages.Add(ApplyBrowserPoliciesNow(configuration, configuration.WebFilter));
        return new AdminResult(true, messages);
    }

    /// <summary>
    /// A null filter means removing web filtering; validation runs only on a non-null filter.
    /// </summary>
    public AdminResult SaveWebFilter(WebFilterConfig? filter)
    {
        if (filter is not null)
        {
            var errors = WebFilterValidator.Validate(filter);
            if (errors.Count > 0) return AdminResult.Fail(errors);
        }

        var configuration = _store.Load() ?? new StoredConfiguration();
        // Read before overwriting, so the message can tell a real removal from a no-op; browser
        // rules are cleared only on a real removal.
        var wasActive = configuration.WebFilter is not null;
        configuration.WebFilter = filter;
        _store.Save(configuration);

        if (filter is null)
        {
            return wasActive
                ? AdminResult.Ok(
                    "Filtrage web retiré. Le DNS d'origine de Windows sera rétabli par le service dans les 15 secondes.",
                    ApplyBrowserPoliciesNow(configuration, null))
                : AdminResult.Ok("Aucun filtrage web n'est configuré.");
        }

        // Any mode other than Allowlist is reported as a blocklist.
        var mode = filter.Mode == FilterMode.Allowlist ? "liste blanche" : "liste noire";
        // With no category selected the sentence is left out entirely; otherwise each key is shown
        // through its catalog label.
        var categories = filter.Categories.Count == 0
            ? string.Empty
            : $" Catégories bloquées : {string.Join(", ", filter.Categories.Select(BlocklistCatalog.LabelOf))}" + " (les listes manquantes sont téléchargées par le service dans les minutes qui suivent).";
        return AdminResult.Ok(
            $"Filtrage enregistré ({mode}) : {filter.BlockedDomains.Count} site(s) bloqué(s), {filter.AllowedDomains.Count} autorisé(s).{categories}",
            ApplyBrowserPoliciesNow(configuration, filter));
    }

    /// <summary>
    /// Static: it needs neither the data directory nor the configuration, only the local account
    /// list.
    /// </summary>
    public static AdminResult CreateChildAccount(string userName, string password)
    {
        // The name is checked against the existing local user names before anything is created; a
        // non-null result is the error to show.
        var nameError = ChildAccountName.Validate(
            userName,
            LocalAccounts.List().Select(a => a.UserName));
        if (nameError is not null) return AdminResult.Fail([nameError]);

        // A null return means success; a non-null one is the message shown. The success text trims
        // the name, so " child1 " is reported as "child1".
        var passwordError = LocalAccounts.CreateStandardUser(userName, password);
        return passwordError is null
            ? AdminResult.Ok($"Compte « {userName.Trim()} » créé. L'enfant le trouvera sur l'écran de connexion de Windows.")
            : AdminResult.Fail([passwordError]);
    }

    public UsageOverview GetUsageOverview()
    {
        try
        {
            // A separate storage object with a null logger reads the state file the service
            // writes, using the same protector type as the configuration.
            var storage = new FileSupervisorStorage(
                DataDirectory,
                new DpapiProtector(),
                Microsoft.Extensions.Logging.Abstractions.NullLogger<FileSupervisorStorage>.Instance);
            var state = storage.LoadState();
            var today = DateOnly.FromDateTime(DateTime.Now);
            // Time consumed counts only when the stored usage is dated today; a state last written
            // yesterday shows zero rather than yesterday's total.
            var consumed = state.Usage.Day == today ? state.Usage.Consumed : TimeSpan.Zero;
            var configuration = _store.Load();
            // Quota for today's weekday. It is null when there is no configuration, no entry for
            // this day or no quota set, and is then passed on as a null limit.
            var quotaMinutes = configuration?.Schedule.Days.GetValueOrDefault(
                DateTime.Now.DayOfWeek)?.DailyQuotaMinutes;

            // Historique consigné par le service ; on y ajoute aujourd'hui tel qu'il est
            // déjà calculé, sans attendre la fin de journée.
            var recent = state.UsageHistory
                .Where(d => d.Day != today)
                .Append(new DailyUsage { Day = today, Minutes = (int)consumed.TotalMinutes })
                .OrderByDescending(d => d.Day)
                .Take(7)
                .ToList();
            // The recent list holds at most seven days, newest first. Any stored entry for today
            // is replaced by the live figure, and minutes are truncated: 95.7 minutes consumed
            // appears as 95.
            return new UsageOverview(
                consumed,
                quotaMinutes is null ? null : TimeSpan.FromMinutes(quotaMinutes.Value),
                recent);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
            // Fichier pas encore écrit ou illisible pour l'instant : on l'indique plutôt
            // que d'afficher un temps restant inventé.
            return new UsageOverview(TimeSpan.Zero, null, Array.Empty<DailyUsage>());
        }
    }

    /// <summary>
    /// Evaluated on every access, so each call works on a new BlocklistLibrary over the current
    /// data directory.
    /// </summary>
    private BlocklistLibrary Blocklists => BlocklistLibrary.InDataDirectory(DataDirectory);

    /// <summary>
    /// État de chaque catégorie cochée.
    /// </summary>
    public IReadOnlyList<BlocklistStatusItem> GetCategoryStatuses(IReadOnlyCollection<string> selected) =>
        BlocklistStatus.ForCategories(Blocklists, selected);

    /// <summary>La liste fichier de la famille, avec ses propres chiffres.</summary>
    public BlocklistStatusItem GetImportedBlocklist() => BlocklistStatus.ForImported(Blocklists);

    /// <summary>
    /// Importe un fichier hosts, liste AdBlock ou liste de domaines.
    /// </summary>
    public AdminResult ImportBlocklist(string filePath)
    {
        BlocklistParseResult result;
        try
        {
            // The size is checked before the file is opened, so oversized files are refused
            // unread. The limit is 100 × 1024 × 1024 bytes, shown as "100 Mo".
            var size = new FileInfo(filePath).Length;
            if (size > MaxImportFileBytes)
                return AdminResult.Fail([$"Le fichier est trop volumineux (maximum {MaxImportFileBytes / (1024 * 1024)} Mo)."]);
            // Encoding is taken from a byte-order mark when one is present.
            using var stream = new StreamReader(new FileInfo(filePath).FullName, detectEncodingFromByteOrderMarks: true);
            // The parser receives the domain cap; its Truncated flag and invalid-line count are
            // reported to the user below.
            result = BlocklistParser.Parse(stream, maxDomains: MaxImportedDomains);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return AdminResult.Fail([$"Impossible de lire le fichier : {exception.Message}"]);
        }

        // An empty result is refused before saving, so the previously imported list stays in
        // place.
        if (result.Domains.Count == 0)
        {
            return AdminResult.Fail(
                ["Aucun site trouvé dans ce fichier. Formats acceptés : un site par ligne (exemple.com), fichier hosts (0.0.0.0 exemple.com) ou règles AdBlock (||exemple.com^)."]);
        }

        // Un même fichier importé remplace le précédent.
        Blocklists.Save(BlocklistCatalog.ImportedKey, result.Domains, new BlocklistInfo
        {
            UpdatedUtc = DateTimeOffset.UtcNow,
            Source = Path.GetFileName(filePath),
            InvalidLines = result.InvalidLines,
            Truncated = result.Truncated,
        });

        // The counts go through FormatCount so large figures are shown in the same format as the
        // status screens.
        var messages = new List<string>
        {
            $"Liste importée : {BlocklistStatus.FormatCount(result.Domains.Count)} site(s). Elle s'applique dans la minute (mode liste noire).",
        };
        if (result.InvalidLines > 0)
            messages.Add($"{BlocklistStatus.FormatCount(result.InvalidLines)} ligne(s) illisible(s) ignorée(s).");
        if (result.Truncated)
            messages.Add($"Le fichier dépasse {BlocklistStatus.FormatCount(MaxImportedDomains)} sites : la fin a été ignorée.");
        return AdminResult.Ok([.. messages]);
    }

    public AdminResult RemoveImportedBlocklist()
    {
        try
        {
            // Read or permission errors during deletion become a failure message instead of an
            // exception.
            Blocklists.Delete(BlocklistCatalog.ImportedKey);
            return AdminResult.Ok("Liste importée retirée. Le changement s'applique dans la minute.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return AdminResult.Fail([$"Impossible de retirer la liste : {exception.Message}"]);
        }
    }

    public AdminResult SetPin(string pin, string confirmation)
    {
        // The format is checked before the confirmation is compared, so an invalid PIN gets the
        // format description even when both entries match.
        if (!PinFormat.IsValid(pin))
            return AdminResult.Fail([PinFormat.Description]);
        if (pin != confirmation)
            return AdminResult.Fail(["Les deux saisies sont différentes. Aucun changement."]);

        var configuration = _store.Load() ?? new StoredConfiguration();
        // Only the hash is stored, and it replaces any previous PIN.
        configuration.AdminPin = PinHasher.Hash(pin);
        _store.Save(configuration);
        return AdminResult.Ok("Code parent enregistré (seule son empreinte chiffrée est conservée).");
    }

    /// <summary>
    /// Sites bloqués par le filtrage web depuis <paramref name="days"/> jours.
    /// </summary>
    public IReadOnlyList<BlockLogEntry> GetBlockedSites(int days)
    {
        // A fresh store over the block log file that the service writes in the data directory.
        var store = new ProtectedJsonStore<BlockLogData>(
            Path.Combine(DataDirectory, BlockLogFileName),
            new DpapiProtector());
        // Uses the system clock, so the window of days is counted back from now.
        return new BlockLog(
            TimeProvider.System,
            store,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<BlockLog>.Instance)
            .GetEntries(days);
    }

    public static ServiceState GetServiceState()
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            // Statuses without a case of their own, such as paused, map to Other.
            return controller.Status switch
            {
                System.ServiceProcess.ServiceControllerStatus.Running => ServiceState.Running,
                System.ServiceProcess.ServiceControllerStatus.Stopped => ServiceState.Stopped,
                System.ServiceProcess.ServiceControllerStatus.StartPending => ServiceState.StartPending,
                System.ServiceProcess.ServiceControllerStatus.StopPending => ServiceState.StopPending,
                _ => ServiceState.Other,
            };
        }
        catch (InvalidOperationException)
        {
            // ServiceController throws InvalidOperationException when no service has this name,
            // which is read here as not installed.
            return ServiceState.NotInstalled;
        }
    }

    public static AdminResult RestartService()
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            // The service is stopped only when it is running, and the wait for Stopped is capped
            // at 30 seconds. In any other state it goes straight to Start.
            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                controller.Stop();
                controller.WaitForStatus(
                    System.ServiceProcess.ServiceControllerStatus.Stopped,
                    TimeSpan.FromSeconds(30));
            }
            controller.Start();
            // Waits up to 30 seconds; a TimeoutException from the wait, like an
            // InvalidOperationException from the controller, becomes a failure message.
            controller.WaitForStatus(
                System.ServiceProcess.ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(30));
            return AdminResult.Ok("Service redémarré.");
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ServiceProcess.TimeoutException)
        {
            return AdminResult.Fail([$"Impossible de redémarrer le service : {exception.Message}"]);
        }
    }

    /// <summary>
    /// Lit l'environnement déclaré pour le service Windows (valeur <c>Environment</c> de
    /// sa clé de registre, format REG_MULTI_SZ).
    /// </summary>
    public static bool IsDevelopmentMode()
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServiceRegistryKey);
        // Only a string array counts: a missing key, a missing value or another value kind gives
        // false.
        return key?.GetValue("Environment") is string[] lines
               && lines.Contains(DevelopmentEnvironment, StringComparer.OrdinalIgnoreCase);
    }

    public static AdminResult SetDevelopmentMode(bool enabled)
    {
        // Needs write access to HKEY_LOCAL_MACHINE; a null key means the service is not
        // registered.
        using var key = Registry.LocalMachine.OpenSubKey(ServiceRegistryKey, writable: true);
        if (key is null) return AdminResult.Fail(["Le service n'est pas installé."]);

        // Enabling replaces the whole Environment value with just the development line, and
        // disabling deletes the value; neither keeps other lines stored there.
        if (enabled)
            key.SetValue("Environment", new[] { DevelopmentEnvironment }, RegistryValueKind.MultiString);
        else
            key.DeleteValue("Environment", throwOnMissingValue: false);

        return AdminResult.Ok(enabled
            ? "Mode développement activé : aucun verrouillage réel."
            : "Mode réel : la session de l'enfant sera fermée à la fin du temps autorisé.");
    }

    /// <summary>Vrai si le démarrage du service en mode sans échec est déjà enregistré.</summary>
    public static bool IsHardened() => ServiceHardening.IsRegisteredForSafeMode();

    /// <summary>
    /// Active le durcissement (relance auto, droits restreints, sans échec) ou l'annule.
    /// Nécessite les droits administrateur.
    /// </summary>
    public static AdminResult SetHardened(bool hardened)
    {
        var log = new StringWriter();
        // Harden and Unharden write their diagnostics into the writer; only the returned boolean
        // decides success.
        var ok = hardened ? ServiceHardening.Harden(log) : ServiceHardening.Unharden(log);
        var reason = log.ToString().Trim();
        var message = hardened
            ? "Service durci : relance automatique, droits restreints, démarrage aussi en mode sans échec."
            : "Durcissement annulé : le service ne démarre plus en mode sans échec.";
        // On failure the diagnostic text becomes the message, with a generic text when nothing was
        // written.
        return ok ? AdminResult.Ok(message) : AdminResult.Fail([reason.Length == 0 ? "L'opération a échoué." : reason]);
    }

    /// <summary>
    /// A new store is built on each access; callers needing both Exists and Path keep one instance.
    /// </summary>
    private ProtectedJsonStore<RelayClientSettings> RelayStore => new(
        Path.Combine(DataDirectory, RelayClientSettings.FileName), new DpapiProtector());

    /// <summary>
    /// Valeurs de liaison au serveur relais de ce PC, déjà chiffrées au repos. Renvoie
    /// <c>null</c> si le fichier existe mais ne peut plus être lu (récupéré sur un autre
    /// ordinateur, par exemple).
    /// </summary>
    public RelayClientSettings? GetRelaySettings()
    {
        // Only InvalidDataException, an unreadable file, is mapped to null; any other outcome is
        // whatever Load returns.
        try { return RelayStore.Load(); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Relie l'ordinateur au serveur relais à l'aide du code affiché côté serveur. Les
    /// valeurs reçues vont directement dans l'enregistrement chiffré.
    /// </summary>
    public async Task<AdminResult> PairRelayAsync(
        string address,
        string code,
        CancellationToken cancellationToken = default)
    {
        // A short-lived client per call with a 30-second timeout, disposed once pairing ends.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The machine name is sent as the device name that the relay server records.
        var result = await new RelayPairingClient(http)
            .PairAsync(address, code, Environment.MachineName, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
            return AdminResult.Fail([result.Message]);

        // Settings is taken as present whenever Success is true, and is saved encrypted as
        // received.
        RelayStore.Save(result.Settings!);
        return AdminResult.Ok(result.Message);
    }

    private ProtectedJsonStore<CloudLink> CloudStore => new(
        Path.Combine(DataDirectory, CloudLink.FileName), new DpapiProtector());

    /// <summary>
    /// Liaison Drarotec en ligne de ce PC, déjà chiffrée au repos. <c>null</c> si le PC n'est
    /// relié à aucun compte (ou si le fichier n'est plus lisible).
    /// </summary>
    public CloudLink? GetCloudLink()
    {
        try
        {
            var link = CloudStore.Load();
            // A link that is not complete is treated the same as no link.
            return link is not null && link.IsComplete ? link : null;
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Démarre l'appairage en ligne.
    /// </summary>
    public async Task<CloudPairingTicket> StartCloudPairingAsync(CancellationToken cancellationToken = default)
    {
        // Online pairing requires Cloud to have been set; without it this throws CloudException
        // instead of returning an AdminResult.
        var endpoint = Cloud ?? throw new CloudException(
            "Drarotec en ligne n'est pas disponible dans cette installation.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        return await new CloudPairingClient(new CloudApi(http, endpoint), endpoint)
            .StartAsync(Environment.MachineName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Interroge le serveur jusqu'à la fin du code. L'appelant appelle en boucle jusqu'à
    /// obtenir <see cref="CloudPairingState.Paired"/> ou <see cref="CloudPairingState.Expired"/>.
    /// </summary>
    public async Task<CloudPairingResult> PollCloudPairingAsync(
        CloudPairingTicket ticket, CancellationToken cancellationToken = default)
    {
        var endpoint = Cloud ?? throw new CloudException(
            "Drarotec en ligne n'est pas disponible dans cette installation.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The client and HTTP connection are rebuilt for each poll; the ticket carries the state
        // between calls.
        var result = await new CloudPairingClient(new CloudApi(http, endpoint), endpoint)
            .PollAsync(ticket, cancellationToken).ConfigureAwait(false);
        // Only the Paired state changes anything on disk; other states are returned unchanged to
        // the caller's loop.
        if (result.State == CloudPairingState.Paired)
        {
            CloudStore.Save(result.Link!);
            // Remplace l'ancien lien au serveur relais.
            if (RelayStore.Exists) File.Delete(RelayStore.Path);
        }
        return result;
    }

    /// <summary>
    /// Retire cet ordinateur de la famille Drarotec : si le serveur est joignable, le PC est
    /// retiré côté compte, puis, dans tous les cas, la liaison locale est effacée.
    /// </summary>
    public async Task<AdminResult> UnlinkCloudAsync(CancellationToken cancellationToken = default)
    {
        // GetCloudLink already maps incomplete or unreadable links to null, so those cases end
        // here with a success message.
        var link = GetCloudLink();
        if (link is null) return AdminResult.Ok("Ce PC n'était relié à aucun compte Drarotec.");

        var messages = new List<string> { "Liaison retirée : le service se déconnecte dans les 30 secondes." };
        // The endpoint is rebuilt from the server URL stored in the link, with the installation's
        // anonymous key if Cloud is set. When TryCreate returns null, the remote step is skipped
        // without a message.
        var endpoint = CloudEndpoint.TryCreate(link.ServerUrl, Cloud?.AnonKey, allowInsecureLoopback: false);
        if (endpoint is not null)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var api = new CloudApi(http, endpoint);
                var session = new CloudSession(api, link, TimeProvider.System);
                // The server-side unlink is called with a null device token and an access token
                // obtained through a session built from the stored link.
                await api.RpcAsync("pc_unlink", new { p_device_token = (string?)null },
                    await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                messages.Add("L'ordinateur a aussi été retiré de votre famille Drarotec.");
            }
            catch (CloudException)
            {
                messages.Add("Drarotec en ligne est injoignable : retirez aussi cet ordinateur dans l'appli (menu ⋮ → Retirer cet ordinateur).");
            }
        }

        // The local link file is deleted on every path that reaches this point, whether or not the
        // server was contacted.
        File.Delete(CloudStore.Path);
        return AdminResult.Ok([.. messages]);
    }

    /// <summary>
    /// Retire la liaison au serveur relais côté PC : efface l'enregistrement chiffré. La
    /// machine reste connue du serveur tant qu'elle n'y est pas retirée à la main.
    /// </summary>
    public AdminResult UnpairRelay()
    {
        // One store instance, so Exists and Path refer to the same file.
        var store = RelayStore;
        if (!store.Exists)
            return AdminResult.Ok("Ce PC n'était relié à aucun serveur relais.");
        File.Delete(store.Path);
        return AdminResult.Ok([
            "Liaison retirée : le service se déconnecte dans les 30 secondes.",
            "Pensez aussi à retirer ce PC côté serveur (« list-devices » puis « revoke » dans le terminal du conteneur).",
        ]);
    }

    /// <summary>
    /// The stop is signalled by the file's presence alone; its content is not used.
    /// </summary>
    private string EmergencyFile => Path.Combine(DataDirectory, FileEmergencySwitch.FileName);

    public bool IsEmergencyStopActive() => File.Exists(EmergencyFile);

    /// <summary>
    /// Coupe (ou rétablit) le contrôle : le service rend le compte enfant utilisable et
    /// rétablit DNS web et règles de navigateur dans les 15 secondes.
    /// </summary>
    public AdminResult SetEmergencyStop(bool active)
    {
        if (active)
        {
            // An empty marker file is enough to switch control off.
            File.WriteAllText(EmergencyFile, string.Empty);
            return AdminResult.Ok("Arrêt d'urgence ACTIF : plus aucun verrouillage ni filtrage d'ici 15 secondes.");
        }
        // File.Delete does not throw when the file is already missing, so turning the stop off
        // twice also succeeds.
        File.Delete(EmergencyFile);
        return AdminResult.Ok("Arrêt d'urgence désactivé : les règles s'appliquent de nouveau.");
    }

    /// <summary>Retire immédiatement les règles de navigateur déjà appliquées.</summary>
    public AdminResult RemoveBrowserPolicies()
    {
        // With no configuration there is no child SID to clean up; otherwise the rules are rebuilt
        // from a null filter, which removes them.
        var configuration = _store.Load();
        return configuration is null
            ? AdminResult.Ok("Aucune règle de navigateur à retirer.")
            : AdminResult.Ok(ApplyBrowserPoliciesNow(configuration, null));
    }

    /// <summary>
    /// Applique tout de suite les règles de navigateur au compte enfant, même si sa session
    /// est fermée. Best effort : sans compte enfant choisi dans les horaires, il ne fait rien.
    /// </summary>
    private static string ApplyBrowserPoliciesNow(StoredConfiguration configuration, WebFilterConfig? filter)
    {
        // The SID comes from the stored schedule, filled in by SaveSchedule once the child account
        // name has been resolved.
        var sid = configuration.Schedule.ChildAccount.Sid;
        if (string.IsNullOrEmpty(sid))
            return "Note : choisissez aussi le compte enfant (horaires) pour appliquer les règles des navigateurs.";

        var log = new StringWriter();
        // Rules are built from the filter (null means none) and written for the child's SID; the
        // applier's diagnostics go into the writer.
        var applied = BrowserPolicyRegistryApplier.ApplyNowEvenIfLoggedOff(
            sid, BrowserPolicyBuilder.Build(filter), log);
        var error = log.ToString().Trim();
        var message = applied
            ? "Règles des navigateurs de l'enfant mises à jour."
            : "Les règles des navigateurs seront mises à jour par le service à la prochaine connexion de l'enfant.";
        // Diagnostics, when there are any, are appended to the message so the caller sees why the
        // immediate application failed.
        return error.Length > 0 ? $"{message} {error}" : message;
    }
}
