/*
 * Runs the Jalmera bar window and connects settings, case storage, the KIRA synchronization
 * client, the backend voice session, the updater, the phone receiver and screen-capture consent.
 * The constructor loads settings and cases, creates the KIRA and voice objects, and sets the voice
 * session's many callbacks to lambdas that read the current case, the technical panel or KIRA on
 * the dispatcher. BuildBar recreates every bar control when language, orientation, expansion or
 * scale change, and UpdateStatus then restyles those controls from the voice and capture state. A
 * screenshot needs consent: RequestVisualAsync publishes one VisualConsentRequest, and
 * AuthorizeVisual, DeclineVisual or AnswerVisualByVoice settle it. The first close is cancelled so
 * the receiver and the voice can shut down asynchronously before the window really closes.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jalmera.Platform;
using Jalmera.Presentation;
using Jalmera.Services;
using Jalmera.Services.Updates;
using Jalmera.Voice;
using System.Text;
using Jalmera.Services.Kira;
using System.ComponentModel;

namespace Jalmera;

public partial class MainWindow : Window
{
    /// <summary>
    /// False both when no consent request exists and when the current one is no longer pending.
    /// </summary>
    public bool VisualRequested => _visualRequest?.Pending ?? false;
    public Guid? VisualRequestId => _visualRequest?.Id;
    /// <summary>
    /// Copied from each completed turn's UsedScreenshot and reset to false only by CloseCaseAsync.
    /// </summary>
    public bool LastAnsweredScreenshot { get; private set; }
    public SettingsStore SettingsStore { get; }
    public UserSettings Settings { get; }
    public CaseStore Cases { get; }
    /// <summary>
    /// The case that voice turns, captures, phone transfers and photos belong to. The constructor
    /// restores it from settings only while that case is still open; SelectCaseAsync and
    /// EnsureVoiceCase set it and CloseCaseAsync clears it. Many callbacks compare a source's case
    /// with it to refuse work that belongs to a case selected earlier.
    /// </summary>
    public Guid? CurrentCase { get; private set; }
    public BackendVoiceSession Voice { get; }
    public LocalSendReceiver? Receiver { get; private set; }
    /// <summary>
    /// Stays null until the finally block of SyncKiraOnceAsync completes its first NetworkCheck.
    /// </summary>
    public NetworkReport Network { get; set; }
    public KiraSync Kira { get; }

    /// <summary>
    /// Returns a JSON status string in every path except unexpected exceptions. It first requires
    /// KIRA owner mode, then parses the arguments, where a blank or whitespace string counts as an
    /// empty object. The action defaults to "status" and budget_usd is passed only when it is a
    /// JSON number that converts to a double. Malformed JSON returns invalid-arguments instead of
    /// throwing. Voice.OwnerCommand runs it on the thread pool for the owner_dev_task tool.
    /// </summary>
    private string DevTask(string arguments)
    {
        if (!Kira.OwnerActive)
            return """{"status":"owner-session-closed","message":"Owner mode is not open in Jalmera."}""";
        try
        {
            // The document is disposed when the try block ends, so every value is read out as a
            // string or a double before _devTasks.Run returns.
            using var json = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments);
            var root = json.RootElement;
            // Missing or non-string properties read as null; for example {"action":5} yields null,
            // which the call below replaces with "status".
            string? Text(string name)
                => root.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            // Example: {"budget_usd":2.5} gives 2.5, while {"budget_usd":"2.5"} is a string and
            // gives null, so no budget is passed.
            double? budget = root.TryGetProperty("budget_usd", out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out var parsed) ? parsed : null;
            return _devTasks.Run(Text("action") ?? "status",
                Text("instructions"), Text("task"), budget);
        }
        catch (JsonException) { return """{"status":"invalid-arguments"}"""; }
    }

    /// <summary>
    /// Cancelled at the start of OnClosing and disposed last in the Closed handler; its token is
    /// passed to voice, updater, receiver, backend probe and KIRA sync calls.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    public CancellationToken Lifetime => _lifetime.Token;
    public KiraAutoSync KiraAuto { get; private set; }
    public IncomingOffer? PendingOffer { get; private set; }
    /// <summary>
    /// Moves and sizes the bar window; it is attached in the SourceInitialized handler and disposed
    /// when the window closes.
    /// </summary>
    private readonly Jalmera.Platform.BottomBarPlacement _placement;
    /// <summary>
    /// Set once in OnClosing; from then on Dispatch drops queued work, Navigate and SyncKira do
    /// nothing and SyncKiraOnceAsync returns Idle.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set only after shutdown work ends, so that the final Close call issued by OnClosing is
    /// allowed through.
    /// </summary>
    private bool _cleanupFinished;
    /// <summary>
    /// Guards VoiceActionAsync against a second press while the first is still awaiting, and
    /// disables the talk and power buttons meanwhile.
    /// </summary>
    private bool _voiceBusy;
    /// <summary>
    /// Ensures the sync opens the login or subscription page by itself at most once during this
    /// process.
    /// </summary>
    private bool _billingShown;
    public string? Receipt { get; private set; }
    public string? ReceiverError { get; private set; }
    public string? LastTranscript { get; private set; }
    public string? LastReply { get; private set; }
    public ConversationPhoto? SelectedVoicePhoto { get; private set; }
    public VoicePhoto? LastAnsweredPhoto { get; private set; }
    public bool Expanded { get; private set; }
    public VisualAssistance Visual { get; } = new();
    /// <summary>
    /// Read by UpdateTick: an installer still reported as installing two minutes after this time is
    /// marked as not stopped.
    /// </summary>
    private DateTimeOffset _installStarted;
    /// <summary>
    /// Set by a press on the update button and consumed by InstallIfRequested once the package is
    /// Ready and nothing blocks it.
    /// </summary>
    private bool _installWhenReady;
    public bool Vertical => Settings.Vertical;
    /// <summary>
    /// Reads the case file through Cases.Read each time it is evaluated.
    /// </summary>
    public string CaseLabel => CurrentCase is { } id ? Cases.Read(id).ToString()! : Presentation.Language.T("Ningún caso seleccionado", "No case selected");
    private TextBlock? _kiraState;
    private Button? _talk, _mute, _power, _pause, _visual, _menu, _volume, _update, _capture;
    private WrapPanel? _consent, _visualRow;
    private TextBlock? _consentText;
    private ComboBox? _consentScreen;
    private Popup? _volumePopup;
    private TextBlock? _status;
    private WorkspacePanel? _panel;
    private TechnicalPanel? _technical;
    /// <summary>
    /// BuildBar replaces this control on every rebuild; PlaybackChanged and UpdateStatus write
    /// frames to whichever instance is current.
    /// </summary>
    private VoiceWave _wave = new();
    private readonly DevTasks _devTasks = new(null);
    /// <summary>
    /// The first tick comes 20 seconds after the timer starts; UpdateTick then lowers the interval
    /// to one minute.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan UpdateIdle = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(6);
    /// <summary>
    /// MinValue makes the first UpdateTick run a check, since the gap to now exceeds UpdateEvery.
    /// </summary>
    private DateTimeOffset _lastUpdateCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Held as a delegate and called by CaptureForQuestion with the authorized screen.
    /// </summary>
    private Func<DesktopScreen, BitmapSource> _captureScreen = DesktopScreens.CaptureForJalmera;
    /// <summary>
    /// The last capture sent with a question. When the same case, permission revision and pixel
    /// hash come again, CaptureForQuestion returns the stored PNG and reference instead of saving
    /// another asset.
    /// </summary>
    private (Guid CaseId, long Revision, string PixelHash, byte[] Image, ScreenCaptureReference Reference)? _lastCapture;
    public JalmeraUpdater Updates { get; private set; }
    /// <summary>
    /// At most one consent request is kept; RequestVisualAsync replaces it, and
    /// FinishScreenshotPermission or TrackVisualRequest clear it only while it is still the same
    /// object.
    /// </summary>
    private VisualConsentRequest? _visualRequest;
    /// <summary>
    /// Completed by AnswerOffer for the phone transfer that is pending now; null when no offer
    /// waits.
    /// </summary>
    private TaskCompletionSource<bool>? _offerAnswer;

    /// <summary>
    /// Called once after the first backend probe in Loaded. A pending update is confirmed when the
    /// voice is configured or when its last error message is exactly backend-port or backend-busy.
    /// RestoreReady then runs in either case, and a Ready package is installed at once unless a
    /// voice session is running.
    /// </summary>
    private void ConfirmUpdate()
    {
        if (Voice.IsConfigured
            || Voice.LastError?.Message is "backend-port" or "backend-busy")
            Updates.ConfirmIfPending();
        Updates.RestoreReady();
        if (Updates.Stage == UpdateStage.Ready && !Voice.IsRunning)
            InstallUpdate();
    }

    /// <summary>
    /// Runs on each timer tick on the dispatcher: it reads the installer result, applies the
    /// two-minute installer limit, installs automatically when allowed, honours a pending button
    /// press and finally checks for a new version every six hours.
    /// </summary>
    private void UpdateTick()
    {
        // Only the first interval is 20 seconds; every later tick comes a minute after the
        // previous one.
        _updateTimer.Interval = TimeSpan.FromMinutes(1);
        Updates.ReadResult();
        // An installer that died before ever reporting would otherwise
        // freeze this barrier until the next launch.
        if (Updates.Stage == UpdateStage.Installing
            && DateTimeOffset.UtcNow - _installStarted > TimeSpan.FromMinutes(2))
            Updates.InstallerDidNotStop();
        // Automatic installation needs a Ready package, no open payment, and MayInstall's verdict
        // on the running voice, KIRA being busy, the current input idle time and the ten-minute
        // idle threshold. The method returns after starting it so no check begins in the same
        // tick.
        if (Updates.Stage == UpdateStage.Ready && !PaymentInProgress
            && JalmeraUpdater.MayInstall(Voice.IsRunning, Kira.Busy,
                JalmeraUpdater.InputIdle(), UpdateIdle))
        {
            InstallUpdate();
            return;
        }
        // When the automatic path did not install, a press recorded by PressUpdate may still
        // install if nothing blocks it.
        InstallIfRequested();
        if (DateTimeOffset.UtcNow - _lastUpdateCheck >= UpdateEvery)
            CheckUpdates(false);
    }

    /// <summary>
    /// The timestamp is taken before awaiting, so timer ticks that arrive while a check is still
    /// running do not start another one. Cancellation from the window lifetime during shutdown is
    /// ignored.
    /// </summary>
    private async void CheckUpdates(bool manual)
    {
        _lastUpdateCheck = DateTimeOffset.UtcNow;
        try { await Updates.CheckAsync(manual, _lifetime.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The manual flag is true here, while UpdateTick's periodic checks pass false.
    /// </summary>
    public void CheckForUpdates() => CheckUpdates(true);

    /// <summary>
    /// Does not look at _installWhenReady; it installs at once when no voice session and no payment
    /// are running, and InstallUpdate repeats these checks.
    /// </summary>
    public void InstallUpdateNow()
    {
        if (!Voice.IsRunning && !PaymentInProgress)
            InstallUpdate();
    }

    // An open Stripe payment blocks the update until KIRA confirms it.
    public bool PaymentInProgress => _panel?.PaymentInProgress ?? false;

    /// <summary>
    /// A running voice session is reported before an open payment; null means nothing blocks, which
    /// InstallIfRequested requires.
    /// </summary>
    public string? UpdateBlockedReason => Voice.IsRunning
        ? Presentation.Language.T("Hay una atención en curso: la actualización espera a que termine.",
            "A session is in progress: the update waits until it ends.")
        : PaymentInProgress
            ? Presentation.Language.T(
                "Hay un pago abierto en Stripe: la actualización espera a que KIRA lo confirme o pasen 10 minutos.",
                "A Stripe payment is open: the update waits until KIRA confirms it or 10 minutes pass.")
            : null;
    // Testable: a retryable failure must stay offered, otherwise the
    // button is dead until the next boot.
    public bool UpdateOffered => UpdateOfferState(
        Updates.Stage, Updates.Available, Updates.Installed);

    /// <summary>
    /// Examples: Available or Ready gives true; Failed with available 2.1 over installed 2.0 gives
    /// true; Failed with available null, or Downloading, Checking or Installing, gives false, so
    /// the button is disabled in those stages.
    /// </summary>
    public static bool UpdateOfferState(
        UpdateStage stage,
        Version? available,
        Version installed)
        => stage is UpdateStage.Available or UpdateStage.Ready
           || (stage == UpdateStage.Failed && available != null && available > installed);

    /// <summary>
    /// Rebuilds the update button's icon and label, enabled state, colours and help text from the
    /// updater; BuildBar and Updates.Changed call it, and it does nothing before the bar exists.
    /// </summary>
    private void UpdateOffer()
    {
        if (_update == null) return;
        var u = Updates;
        var offered = UpdateOffered;
        // While downloading with a known total the label shows a percentage: 512 received of 2048
        // gives "Update 25 %"; a total of zero shows plain "Update".
        var label = u.Stage switch
        {
            UpdateStage.Downloading => u.Total > 0
                ? $"Update {100.0 * u.Received / u.Total:0} %" : "Update",
            UpdateStage.Installing => Presentation.Language.T("Instalando…", "Installing…"),
            _ => "Update",
        };
        _update.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "\uE896", FontFamily = IconFont.Family, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = " " + label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        _update.IsEnabled = offered;
        // An offered retry after a failure is drawn on a brown background, an offered Available or
        // Ready version on green, and anything not offered is transparent with grey text.
        _update.Background = offered
            ? new SolidColorBrush(u.Stage == UpdateStage.Failed
                ? Color.FromRgb(138, 75, 18) : Color.FromRgb(30, 107, 58))
            : Brushes.Transparent;
        _update.Foreground = offered ? Brushes.White : Brushes.DimGray;
        // The Failed message is used only while the retry is offered; a failure without a newer
        // version falls through to the up-to-date text.
        var help = u.Stage switch
        {
            UpdateStage.Unavailable => Presentation.Language.T(
                "Esta instalación no usa el canal de actualizaciones de los talleres.",
                "This installation does not use the workshop update channel."),
            UpdateStage.Checking => Presentation.Language.T("Buscando actualizaciones…", "Checking for updates…"),
            UpdateStage.Downloading => Presentation.Language.T(
                $"Descargando la versión {u.Available}. Pulsa para ver el progreso; se instala al terminar.",
                $"Downloading version {u.Available}. Press to see the progress; it installs when finished."),
            UpdateStage.Ready => Presentation.Language.T(
                $"La versión {u.Available} está descargada y comprobada. Pulsa para instalarla; Jalmera se vuelve a abrir con tus datos y tu sesión.",
                $"Version {u.Available} is downloaded and verified. Press to install it; Jalmera reopens with your data and session."),
            UpdateStage.Installing => Presentation.Language.T(
                "Instalando; Jalmera se abrirá de nuevo.", "Installing; Jalmera will open again."),
            UpdateStage.Failed when offered => Presentation.Language.T(
                $"No se pudo descargar o comprobar la versión {u.Available}. Sigues con la {u.Installed}. Pulsa para reintentar.",
                $"Version {u.Available} could not be downloaded or verified. You keep {u.Installed}. Press to retry."),
            _ => Presentation.Language.T($"Jalmera está al día (versión {u.Installed}).",
                $"Jalmera is up to date (version {u.Installed})."),
        };
        _update.ToolTip = help;
        // The help text is the tooltip again so automation tools read the same explanation.
        AutomationProperties.SetHelpText(_update, help);
    }

    /// <summary>
    /// Does nothing unless the button is offered. It records the request and opens the app-update
    /// page; a Ready package installs now if nothing blocks, a Failed stage starts a manual check,
    /// and an Available one installs later when Updates.Changed reports Ready.
    /// </summary>
    private void PressUpdate()
    {
        if (!UpdateOffered) return;
        _installWhenReady = true;
        Navigate("app-update");
        if (Updates.Stage == UpdateStage.Ready)
            InstallIfRequested();
        else if (Updates.Stage == UpdateStage.Failed)
            CheckUpdates(true);
    }

    /// <summary>
    /// The flag is cleared only when installation really starts, so a press made while a session
    /// runs still installs once the session ends and a later tick or change event calls this again.
    /// </summary>
    private void InstallIfRequested()
    {
        if (!_installWhenReady || Updates.Stage != UpdateStage.Ready
            || UpdateBlockedReason != null)
            return;
        _installWhenReady = false;
        InstallUpdate();
    }

    /// <summary>
    /// Prepares the package on the thread pool and then starts the installer and closes the window.
    /// An UpdateRejected error passes its message to Fail; IO, invalid-operation, access and Win32
    /// errors are reported as update-install, and other exceptions are not caught here.
    /// </summary>
    private async void InstallUpdate()
    {
        try
        {
            // A payment tab was opened since the bar offered the update.
            if (PaymentInProgress) return;
            // The script returned by PreparePackage is what StartInstaller receives.
            var script = await Task.Run(Updates.PreparePackage);
            // The voice or the payment may have started while the package
            // was prepared; installing now would discard what was done.
            if (Voice.IsRunning || PaymentInProgress || _closing) return;
            // Recorded before the installer starts so UpdateTick measures its two-minute limit
            // from here.
            _installStarted = DateTimeOffset.UtcNow;
            Updates.StartInstaller(script);
            // Close goes through OnClosing, which turns off the voice and stops the receiver
            // before the window really closes.
            Close();
        }
        catch (UpdateRejected error) { Updates.Fail(error.Message); }
        catch (Exception error) when (error is IOException or InvalidOperationException
            or UnauthorizedAccessException or Win32Exception)
        { Updates.Fail("update-install"); }
    }
    public MainWindow()
    {
        InitializeComponent();
        Background = Backdrop.Brush;
        // Settings load before anything else reads them: language, last case, backend address,
        // voice options and bar position all come from this object.
        SettingsStore = new SettingsStore(SettingsStore.DefaultRoot);
        Settings = SettingsStore.Load();
        Presentation.Language.Set(Settings.Language);
        Cases = new CaseStore(SettingsStore.Root);
        // Created after Cases because KiraSync receives the case store.
        Kira = new KiraSync(SettingsStore.Root, Cases, null, null);
        // Dispatch queues the refresh on the dispatcher and drops it once closing has begun.
        Kira.Changed += () => Dispatch(() =>
        {
            _panel?.RefreshLive("connection", "login", "account");
            UpdateKiraState();
        });
        // Owner mode opening or closing, also when KIRA ends it, redraws the page that shows it.
        Kira.OwnerChanged += () => Dispatch(() => _panel?.RefreshLive("login"));
        // KiraAutoSync calls SyncKiraOnceAsync as its single sync step and acts on the Outcome it
        // returns.
        KiraAuto = new KiraAutoSync(SyncKiraOnceAsync);
        KiraAuto.Changed += () => Dispatch(() =>
        {
            _panel?.RefreshLive("connection");
            UpdateKiraState();
        });
        // A Windows network change triggers a synchronization attempt.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
            (_, e) => Dispatch(() =>
            {
                // The flag makes the next sync rerun NetworkCheck; a network that became available
                // calls NetworkAvailable, and a lost one calls Request instead.
                _networkChanged = true;
                if (e.IsAvailable) KiraAuto.NetworkAvailable();
                else KiraAuto.Request();
            });
        // The if governs the whole try: a saved case that is closed, or whose file cannot be read
        // or parsed, is forgotten instead of becoming the current case.
        if (Settings.LastCase is { } lastCase)
        try
        {
            if (Cases.Read(lastCase).ClosedAt == null) CurrentCase = lastCase;
            else Settings.LastCase = null;
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { Settings.LastCase = null; }
        // A configured backend address is used only when it is absolute, loopback and plain http;
        // anything else falls back to the fixed loopback address below.
        Uri address = Uri.TryCreate(Settings.BackendUrl, UriKind.Absolute, out var configured)
            && configured.IsLoopback && configured.Scheme == "http" ? configured
            : new Uri("http://127.0.0.1:59421/");
        // The token delegate reads and trims backend-client.token under the settings root on each
        // call. A relay access handler is given only when the deployment uses the relay, and the
        // voice timeline is written under Diagnostics.
        Voice = new BackendVoiceSession(address, () => File.ReadAllText(Path.Combine(SettingsStore.Root, "backend-client.token")).Trim(),
            null,
            Deployment.Current.Relay ? new RelayAccessHandler(Kira) : null,
            new VoiceTimeline(Path.Combine(SettingsStore.Root, "Diagnostics",
                "voice-timeline.jsonl")));
        // EnsureBackend asks a new BackendLauncher to ensure the backend at the chosen address,
        // using the settings root.
        Voice.EnsureBackend = token => new BackendLauncher().EnsureAsync(
            SettingsStore.Root, address, token);
        // The voice session may call this from another thread: RequestVisualAsync runs on the
        // dispatcher and Unwrap returns its inner Task<bool>.
        Voice.RequestScreenshot = token => Dispatcher.InvokeAsync(()
            => RequestVisualAsync(token)).Task.Unwrap();
        // A crop is allowed only while the source capture belongs to the
        // current case, its permission revision is unchanged and its
        // file still exists.
        Voice.CanCropScreenshot = source => Dispatcher.Invoke(() =>
        {
            try
            {
                // All four conditions must hold: same case, same permission revision, captures
                // usable for the case, and a capture asset that exists, is not removed and whose
                // original file is on disk. IO, format and JSON failures answer false.
                return CurrentCase == source.CaseId && Visual.Revision == source.PermissionRevision
                    && Visual.CanUse(CurrentCase)
                    && Cases.Read(source.CaseId).Assets.Any(a => a.Id == source.CaptureId
                        && !a.Removed && File.Exists(Cases.OriginalPath(a)));
            }
            catch (Exception error) when (error is IOException or InvalidDataException
                or UnauthorizedAccessException or System.Text.Json.JsonException
                or FormatException)
            { return false; }
        });
        // The crop runs off the dispatcher; the permission is checked on
        // the dispatcher before and again after it.
        Voice.CropScreenshot = async (source, region, token) =>
        {
            // The first dispatcher check also resolves the original file path; a revoked
            // permission, changed revision, different case or removed asset gives null and ends
            // the crop with not-authorized.
            var path = await Dispatcher.InvokeAsync(() =>
                Visual.CanUse(source.CaseId) && Visual.Revision == source.PermissionRevision
                && CurrentCase == source.CaseId
                && Cases.Read(source.CaseId).Assets.FirstOrDefault(a =>
                        a.Id == source.CaptureId && !a.Removed) is { } asset
                    ? Cases.OriginalPath(asset) : null);
            if (path == null)
                return new ScreenCropResult("not-authorized", null);
            // The crop reads the file and works on the thread pool with the caller's token.
            var result = await Task.Run(
                () => ScreenshotCrop.Create(path, source, region, token), token);
            // A cancellation that arrived during the crop throws instead of returning the finished
            // result.
            token.ThrowIfCancellationRequested();
            // The permission may have been revoked, its revision changed or the case switched
            // while cropping; in those cases the finished crop is discarded and not-authorized is
            // returned.
            return await Dispatcher.InvokeAsync(() =>
                Visual.CanUse(source.CaseId) && Visual.Revision == source.PermissionRevision
                && CurrentCase == source.CaseId
                    ? result
                    : new ScreenCropResult("not-authorized", null));
        };
        // Only the request created with this token is finished. The dispatcher step clears
        // _visualRequest only while it is still that same request, because a newer request may
        // already have replaced it, and then refreshes the bar.
        Voice.FinishScreenshotPermission = (token, valid) =>
        {
            var request = _visualRequest;
            if (request == null || request.Token != token) return;
            request.Finish(valid);
            Dispatch(() =>
            {
                if (ReferenceEquals(_visualRequest, request)) { _visualRequest = null; _panel?.RefreshLive("capture"); }
                UpdateStatus(); ApplySize();
            });
        };
        // The session starts from the saved settings; direct voice is on for every voice mode
        // except transcription.
        Voice.CaseId = CurrentCase; Voice.Language = Presentation.Language.Code;
        Voice.InputDevice = Settings.InputDevice; Voice.OutputDevice = Settings.OutputDevice;
        Voice.SilenceMilliseconds = Settings.SilenceMilliseconds; Voice.ManualFinish = Settings.ManualFinish;
        Voice.DirectVoice = Settings.VoiceMode != "transcription"; Voice.VoiceBargeIn = Settings.VoiceBargeIn;
        Voice.SetOutputVolume(Settings.OutputVolume);
        Voice.LocalBargeIn = Settings.SpeakerBargeIn;
        Voice.Greeting = false;
        Voice.VerifyBeforeSpeaking = true;
        // The vehicle of the current case is read synchronously on the dispatcher; with no case
        // the search gets a null vehicle.
        Voice.SearchLibrary = (query, token) => Kira.SearchLibraryAsync(query,
            Dispatcher.Invoke(() => CurrentCase is { } id
                ? KiraSync.Vehicle(Cases.Read(id).Truck) : null),
            token);
        // The gap is reported against Voice.CaseId, which may be null.
        Voice.ReportLibraryGap = (query, evidence, token) => Kira.ReportLibraryGapAsync(
            query, evidence, Voice.CaseId, token);
        Voice.ReadLibraryPage = (result, page, token) => Kira.ReadLibraryPageAsync(
            result, page, token);
        Voice.KiraKnowledge = (tool, arguments, token) => Kira.KnowledgeAsync(tool, arguments, token);
        // The developer task runs here off the calling thread; every
        // other owner tool goes to KIRA.
        Voice.OwnerCommand = (tool, arguments, words, token) => tool == "owner_dev_task"
            ? Task.Run(() => DevTask(arguments), token)
            : Kira.OwnerAsync(tool, arguments, words, token);
        // Both owner callbacks pass straight through to KIRA's owner session.
        Voice.OwnerActive = () => Kira.OwnerActive;
        Voice.OwnerStatus = token => Kira.OwnerStatusAsync(token);
        // With a case, the model's own context is used when given and otherwise
        // ScreenProgramContextAsync describes the screen, which may yield null. Without a case a
        // fixed no_case JSON tells the model to answer directly.
        Voice.KiraConsult = async (question, context, token) =>
            Voice.CaseId is { } caseId
                ? await Kira.ConsultAsync(question, caseId,
                    context ?? await ScreenProgramContextAsync(caseId, token), token)
                : """{"status":"no_case","message":"No active case: answer directly or ask the technician to open a case."}""";
        // Without a case nothing is sent to KIRA and a no_case JSON is returned.
        Voice.RecordCaseWork = (arguments, words, turn, token) => Voice.CaseId is { } caseId
            ? Kira.RecordAndAdvanceAsync(caseId, arguments, words, turn, token)
            : Task.FromResult("""{"status":"no_case","message":"No active case: nothing was recorded."}""");
        // Opening from voice creates and shows the technical panel when needed before the page is
        // opened.
        Voice.OpenTechnicalPanel = (result, page, last, token) => Dispatcher.InvokeAsync(()
            => ShowTechnicalPanel().OpenFromVoiceAsync(result, page, last)).Task.Unwrap();
        // Viewing does not create the panel; a panel never opened yields a nothing-shown failure.
        Voice.ViewTechnicalPanel = token => Dispatcher.InvokeAsync(() =>
            _technical is { } panel ? panel.ViewForModelAsync()
                : Task.FromResult(PanelVision.Failure("nothing-shown",
                    "The technical panel has not been opened: search the library and open a page first.")))
            .Task.Unwrap();
        // Cropping also needs an existing panel and otherwise yields view-not-current.
        Voice.CropTechnicalPanel = (view, x, y, w, h, token) => Dispatcher.InvokeAsync(()
            => _technical is { } panel ? panel.CropForModelAsync(view, x, y, w, h)
                : Task.FromResult(PanelVision.Failure("view-not-current",
                    "The technical panel is not open."))).Task.Unwrap();
        // The JSON lists the current case's photos together with the id of the photo the panel
        // shows, or a no_case JSON with a count of zero.
        Voice.CasePhotos = token => Dispatcher.InvokeAsync(() => CurrentCase is { } id
            ? TechnicalPanel.CasePhotosJson(Cases.Read(id), _technical?.ShownPhotoId)
            : """{"status":"no_case","count":0,"message":"No active case."}""").Task;
        // Unlike viewing the panel, viewing a case photo shows the technical panel first.
        Voice.ViewCasePhoto = (photo, token) => Dispatcher.InvokeAsync(()
            => ShowTechnicalPanel().ViewCasePhotoForModelAsync(photo)).Task.Unwrap();
        // With no panel, ActAsync is never called and the fixed view-not-current JSON is returned.
        Voice.PanelAction = (tool, arguments, token) => Dispatcher.InvokeAsync(() =>
            _technical?.ActAsync(tool, arguments)
            ?? Task.FromResult("""{"status":"view-not-current","message":"The technical panel is not open."}"""))
            .Task.Unwrap();
        Voice.TechnicalReasoning = Settings.TechnicalReasoning;
        Voice.ReasoningFallbackModel = "gpt-6.1-terra";
        // An empty string is returned when no case is selected.
        Voice.CaseContextText = () => Dispatcher.Invoke(() => CurrentCase is { } id
            ? Kira.VoiceCaseContext(Cases.Read(id)) : "");
        // When no panel exists the task result is null.
        Voice.PanelText = (view, region, token) => Dispatcher.InvokeAsync(()
            => _technical is { } panel ? panel.EvidenceTextAsync(view, region)
                : Task.FromResult<string>(null!))
            .Task.Unwrap();
        // The web search cache exists only while web search is enabled in the settings.
        Voice.WebCache = Settings.WebSearch
            ? new WebSearchCache(SettingsStore.Root, null) : null;
        // The workshop id is formatted as 32 hex digits without hyphens, or the word local when
        // there is none.
        Voice.WebWorkshop = () => Kira.State.WorkshopId?.ToString("N") ?? "local";
        // The terms are the VIN and plate of the current case's truck, or none without a case or
        // truck, followed by the workshop name and the account email.
        Voice.WebPrivateTerms = () => Dispatcher.Invoke(() => CurrentCase is { } id
                ? Cases.Read(id).Truck is { } truck ? new[] { truck.Vin, truck.Plate } : []
                : [])
            .Concat([Kira.State.WorkshopName, Kira.Email]).ToArray();
        // Token usage is appended to a local JSONL file so model costs
        // can be measured.
        Voice.ReasoningUsage += usage => ReasoningLedger.Append(
            Path.Combine(SettingsStore.Root, "Diagnostics", "reasoning-usage.jsonl"), usage);
        // An open technical panel shows what a library search found.
        Kira.LibrarySearched += outcome => Dispatch(
            () => _technical?.ShowResults(outcome));
        // Both callbacks build their result from QuestionContext; Context keeps only the text,
        // image and photo.
        Voice.ScreenshotContext = QuestionContext;
        Voice.Context = () => { var screen = QuestionContext(); return (screen.Text, screen.Image, screen.Photo); };
        // When the voice session stops, automatic captures stop too, so a screen permission does
        // not outlive its session.
        Voice.Changed += () => Dispatch(() =>
        {
            if (!Voice.IsRunning && Visual.Automatic)
                StopVisual();
            UpdateStatus(); _panel?.RefreshLive("voice", "app-update");
        });
        Voice.AnswerScreenPermission = yes => Dispatcher.Invoke(() => AnswerVisualByVoice(yes));
        // Frames from an earlier voice revision are ignored so a stale reply cannot animate the
        // wave.
        Voice.PlaybackChanged += frame => Dispatch(() => { if (frame.Revision == Voice.Revision) _wave.Frame = frame; });
        // A turn from an earlier revision is ignored; the remaining turn updates the last
        // transcript, reply and used media, is queued to KIRA and feeds learning proposals.
        Voice.TurnCompleted += (turn, revision) => Dispatch(() =>
        {
            if (revision != Voice.Revision) return;
            // A fragment without speech is not an error: the
            // conversation stays open.
            if (turn.NoSpeech)
            {
                _status!.ToolTip = Presentation.Language.T(
                    "No se reconocieron palabras en ese fragmento; la conversación sigue abierta.",
                    "No words were recognized in that fragment; the conversation remains open.");
                return;
            }
            LastTranscript = turn.Transcript;
            LastReply = turn.Reply;
            LastAnsweredPhoto = turn.UsedPhoto;
            LastAnsweredScreenshot = turn.UsedScreenshot;
            // The turn is queued for KIRA only when signed in and a case is selected; the request
            // then asks the auto-sync to send it.
            if (Kira.SignedIn && CurrentCase is { } caseId)
            {
                Kira.EnqueueTurn(caseId, Presentation.Language.Code, turn.Transcript,
                    turn.Reply, turn.UsedPhoto?.AssetId, turn.UsedScreenshot,
                    turn.Evidence);
                KiraAuto.Request();
            }
            // Learning proposals are drawn from the transcribed exchange.
            if (Kira.SignedIn && CurrentCase is { } learnCase)
                try { Kira.ProposeFromTurn(Cases.Read(learnCase), turn.Transcript, turn.Reply); }
                catch (Exception error) when (error is IOException or
                    InvalidDataException or System.Text.Json.JsonException) { }
            // Learning errors from reading the case are swallowed above, so the voice page is
            // still refreshed.
            _panel?.RefreshLive("voice");
        });
        // The bar is placed from the saved coordinates before it is shown; Attach runs once the
        // window source exists.
        _placement = new Jalmera.Platform.BottomBarPlacement(this);
        _placement.RestorePosition(Settings.BarX, Settings.BarY);
        SourceInitialized += (_, _) => _placement.Attach();
        // The install root is derived from the application base directory and the updater compares
        // against the running version.
        Updates = new JalmeraUpdater(SettingsStore.Root,
            JalmeraUpdater.InstallRootOf(AppContext.BaseDirectory), JalmeraUpdater.CurrentVersion);
        // Each updater change refreshes the button and the update page and may start an
        // installation the user already asked for.
        Updates.Changed += () => Dispatch(() => { UpdateOffer(); _panel?.RefreshLive("app-update"); InstallIfRequested(); });
        _updateTimer.Tick += (_, _) => UpdateTick();
        // The bar is built first, then auto-sync starts and any settings load error is shown. The
        // update timer starts only after the backend probe returns, so ConfirmUpdate always sees
        // the first backend contact; cancellation during shutdown is ignored.
        Loaded += async (_, _) =>
        {
            BuildBar();
            KiraAuto.Start();
            if (SettingsStore.LoadError != null) ShowError(new IOException("settings"));
            try
            {
                await Voice.ProbeAsync(_lifetime.Token);
                ConfirmUpdate(); // after the first contact with the backend
                _updateTimer.Start();
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        };
        LocationChanged += (_, _) => _panel?.PlaceNearBar();
        SizeChanged += (_, _) => _panel?.PlaceNearBar();
        // The presentation window, if open, closes with the bar.
        Closed += (_, _) => _presentation?.Close();
        // Clearing the cached bar size forces ApplySize to resize the window even when the
        // measured size in device-independent units is unchanged; the step is queued at Loaded
        // priority.
        DpiChanged += (_, _) =>
        {
            if (_status != null)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    _barSize = default;
                    ApplySize();
                });
        };
        // Escape collapses the bar and closes the workspace panel unless its edits cannot be
        // flushed.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Collapse(); e.Handled = true; } };
        Closing += OnClosing;
        // Runs after OnClosing's shutdown work; the lifetime source is disposed last, after every
        // object that received its token.
        Closed += (_, _) =>
        {
            _ask?.Close();
            _technical?.CloseForShutdown();
            KiraAuto.Dispose();
            _updateTimer.Stop(); _placement.Dispose(); Voice.Dispose(); Kira.Dispose(); Updates.Dispose(); _lifetime.Dispose();
        };
    }
    private bool _networkChanged;
    /// <summary>
    /// Built by the static VoiceStatusFor so WidestVoiceStatus can measure the same texts.
    /// </summary>
    public string VoiceStatus => VoiceStatusFor(Voice.State, Voice.ProcessingStage, Voice.IsConfigured);

    /// <summary>
    /// _closing is checked when the work is queued and again when it runs, so work queued just
    /// before closing began is dropped too.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (_closing || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(() => { if (!_closing) action(); }));
    }

    /// <summary>
    /// Only requests a sync; KiraAutoSync decides when SyncKiraOnceAsync runs.
    /// </summary>
    public void SyncKira()
    {
        if (!_closing) KiraAuto.Request();
    }

    /// <summary>
    /// One synchronization pass for KiraAutoSync. It handles a pending access request and sign-in,
    /// syncs, checks the subscription when access is limited and refreshes the current case's
    /// conversation. Unexpected exceptions are logged by type name only and not rethrown, so the
    /// outcome still follows from the connection state read at the end.
    /// </summary>
    private async Task<KiraAutoSync.Outcome> SyncKiraOnceAsync(CancellationToken stop)
    {
        if (_closing) return KiraAutoSync.Outcome.Idle;
        // Either KiraAutoSync's stop token or the window lifetime cancels the pass.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop, _lifetime.Token);
        var token = linked.Token;
        try
        {
            if (!Kira.Configured) return KiraAutoSync.Outcome.Idle;
            // A KIRA operation already running makes the auto-sync try again later instead of
            // overlapping it.
            if (Kira.Busy) return KiraAutoSync.Outcome.Retry;
            // A pending access request is retried until it is approved.
            if (!Kira.SignedIn && Kira.PendingRequest() != null
                && await Kira.CheckRequestAsync(token) != "approved")
                return KiraAutoSync.Outcome.Retry;
            // Signed out: a workshop installation with no pending access request opens the login
            // page once per process; the pass then ends as Idle.
            if (!Kira.SignedIn)
            {
                if (Deployment.Current.Workshop && Kira.PendingRequest() == null && !_billingShown)
                {
                    _billingShown = true;
                    Navigate("login");
                }
                return KiraAutoSync.Outcome.Idle;
            }
            // After syncing, limited access (pending, expired or none) triggers a subscription
            // check, and an open subscription syncs again so the new access state is picked up;
            // KIRA errors from that check are ignored.
            await Kira.SyncAsync(token);
            if (Kira.AccessState is "pending" or "expired" or "none")
            {
                try
                {
                    if ((await Kira.SubscriptionAsync(token)).AccessOpen)
                        await Kira.SyncAsync(token);
                }
                catch (KiraException) { }
                // The subscription page is opened at most once per process, shared with the login
                // page through _billingShown.
                if (Deployment.Current.Workshop && Kira.AccessState != null && !_billingShown)
                {
                    _billingShown = true;
                    Navigate("subscription");
                }
            }
            // The conversation is refreshed only with a case selected and a connection that is not
            // offline.
            if (CurrentCase is { } caseId && Kira.Connection().Item1 != "offline")
                await Kira.RefreshConversationAsync(caseId, token);
        }
        catch (OperationCanceledException) { return KiraAutoSync.Outcome.Idle; }
        catch (Exception error) { Trace.TraceError("KIRA sync: {0}", error.GetType().Name); }
        finally
        {
            // The network is checked on the first pass, after a Windows network change or while
            // offline; a cancelled check leaves the previous report in place.
            if (!_closing && (Network == null || _networkChanged || Kira.Connection().Item1 == "offline"))
            {
                _networkChanged = false;
                try { Network = await NetworkCheck.CheckAsync(token, null); }
                catch (OperationCanceledException) { }
            }
            if (!_closing) UpdateKiraState();
        }
        // Examples: ok gives Done; none or access gives Idle, so no retry; offline, pending or any
        // other state gives Retry.
        return Kira.Connection().Item1 switch
        {
            "ok" => KiraAutoSync.Outcome.Done,
            "none" or "access" => KiraAutoSync.Outcome.Idle,
            _ => KiraAutoSync.Outcome.Retry,
        };
    }

    /// <summary>
    /// Draws the KIRA line only when the bar has one, which is only in workshop installations;
    /// green for ok, orange for offline or access, light grey otherwise.
    /// </summary>
    private void UpdateKiraState()
    {
        if (_kiraState == null) return;
        var (state, text) = Kira.Connection();
        _kiraState.Text = "● " + text;
        _kiraState.Foreground = state == "ok" ? Brushes.LightGreen
            : state is "offline" or "access" ? Brushes.Orange : Brushes.LightGray;
        _kiraState.ToolTip = state == "offline"
            ? Presentation.Language.T("Sin conexión con KIRA. Lo pendiente se guarda en este equipo y se envía solo al volver la conexión.",
                "No connection to KIRA. Pending items stay on this computer and are sent automatically when the connection returns.")
            : state == "pending"
                ? Presentation.Language.T("Hay datos esperando a KIRA; se envían solos.", "Data is waiting for KIRA; it is sent automatically.")
                : text;
    }

    /// <summary>
    /// A save error is shown in a dialog instead of thrown, so callers keep going with the
    /// in-memory settings.
    /// </summary>
    public void SaveSettings()
    {
        try { SettingsStore.Save(Settings); }
        catch (Exception error) { ShowError(error); }
    }

    /// <summary>
    /// The dialog is owned by the workspace panel when it is visible, so it appears over the window
    /// the user is looking at.
    /// </summary>
    public void ShowError(Exception error) => MessageBox.Show(_panel is { IsVisible: true } ? _panel : this,
        Presentation.Language.Error(error), "Jalmera", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Cancellation is silent, and other errors are shown only while the window is not closing. Run
    /// below shows every error from synchronous actions.
    /// </summary>
    public async Task RunAsync(Func<Task> action) { try { await action(); } catch (OperationCanceledException) { } catch (Exception error) { if (!_closing) ShowError(error); } }
    public void Run(Action action) { try { action(); } catch (Exception error) { ShowError(error); } }
    /// <summary>
    /// The panel is created on first use and forgotten when it closes. When its Navigate returns
    /// false the page is not shown and the panel stays as it was.
    /// </summary>
    public void Navigate(string page)
    {
        if (_closing) return;
        if (_panel == null)
        {
            _panel = new WorkspacePanel(this) { Owner = this };
            _panel.Closed += (_, _) => _panel = null;
        }
        if (!_panel.Navigate(page)) return;
        if (!_panel.IsVisible) _panel.Show();
        if (_panel.WindowState == WindowState.Minimized) _panel.WindowState = WindowState.Normal;
        _panel.PlaceNearBar();
    }

    /// <summary>
    /// Edits that cannot be flushed keep the panel open and the bar expanded.
    /// </summary>
    public void Collapse()
    {
        if (_panel != null && !_panel.FlushEdits()) return;
        _panel?.Close(); Expanded = false; BuildBar();
    }
    public void ToggleExpanded() { if (Expanded) Collapse(); else { Expanded = true; BuildBar(); } }
    /// <summary>
    /// The orientation is saved at once and the bar is rebuilt for the new layout.
    /// </summary>
    public void ToggleOrientation() { Settings.Vertical = !Settings.Vertical; SaveSettings(); BuildBar(); }

    /// <summary>
    /// Non-finite levels become full volume; others are clamped to 0–1 and rounded to hundredths,
    /// so 1.07 gives 1 and 0.456 gives 0.46. Callers that change the level continuously pass save
    /// false and save later.
    /// </summary>
    public void SetOutputVolume(double level, bool save = true)
    {
        Settings.OutputVolume = double.IsFinite(level)
            ? Math.Round(Math.Clamp(level, 0, 1), 2) : 1;
        Voice.SetOutputVolume(Settings.OutputVolume);
        UpdateVolumeButton();
        if (save) SaveSettings();
    }

    /// <summary>
    /// Example: an output volume of 0.46 reads as 46 %.
    /// </summary>
    private string VolumeLabel => Presentation.Language.T("Volumen de Jalmera", "Jalmera volume")
        + $": {Math.Round(Settings.OutputVolume * 100)} %";

    private void UpdateVolumeButton()
    {
        if (_volume == null) return;
        // One of three icon glyphs: zero, below one half, or one half and above.
        _volume.Content = Settings.OutputVolume <= 0 ? "\uE74F"
            : Settings.OutputVolume < 0.5 ? "\uE993" : "\uE767";
        _volume.ToolTip = VolumeLabel + " · " + Presentation.Language.T(
            "pulsa para ajustar; rueda del ratón: ±10 %",
            "click to adjust; mouse wheel: ±10 %");
        AutomationProperties.SetName(_volume, VolumeLabel);
        AutomationProperties.SetHelpText(_volume, (string)_volume.ToolTip);
    }

    /// <summary>
    /// The slider works in whole percent and snaps to steps of 5. Each change applies the level
    /// without saving, and the popup's close saves the settings once.
    /// </summary>
    private Popup VolumePopup(Button target)
    {
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Round(Settings.OutputVolume * 100),
            Width = 170,
            SmallChange = 5,
            LargeChange = 10,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        AutomationProperties.SetName(slider, Presentation.Language.T("Volumen de Jalmera", "Jalmera volume"));
        AutomationProperties.SetAutomationId(slider, "VolumeSlider");
        var percent = new TextBlock
        {
            Width = 44,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            Text = $"{slider.Value:0} %",
        };
        // The slider value is divided by 100 before it reaches SetOutputVolume, e.g. 35 gives
        // 0.35.
        slider.ValueChanged += (_, e) =>
        {
            SetOutputVolume(e.NewValue / 100, save: false);
            percent.Text = $"{e.NewValue:0} %";
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = "\uE767", FontFamily = IconFont.Family, FontSize = 16,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(slider);
        panel.Children.Add(percent);
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(32, 44, 52)),
                BorderBrush = Brushes.SlateGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Child = panel,
            },
        };
        // StaysOpen is false, so a click elsewhere closes the popup, and that close saves the
        // chosen volume.
        popup.Closed += (_, _) => SaveSettings();
        return popup;
    }

    /// <summary>
    /// Unflushable edits cancel the change. Otherwise the voice is turned off first, and the
    /// settings and voice session take the code that Language reports after Set.
    /// </summary>
    public async Task ChangeLanguageAsync(string language)
    {
        if (_panel != null && !_panel.FlushEdits()) return;
        await VoiceLifecycle.TurnOffAsync(Voice); Presentation.Language.Set(language); Settings.Language = Presentation.Language.Code; Voice.Language = Presentation.Language.Code; SaveSettings(); BuildBar(); _panel?.Reload();
    }
    /// <summary>
    /// Cases.Read runs first so an unreadable case throws before captures, the receiver or the
    /// voice are stopped. The chosen case is reopened if it was closed, and per-case state such as
    /// the last transcript, reply, receipt and photos is reset.
    /// </summary>
    public async Task SelectCaseAsync(Guid id)
    {
        if (_panel != null && !_panel.FlushEdits()) return;
        Cases.Read(id); StopVisual(); await StopReceiverAsync(); await VoiceLifecycle.TurnOffAsync(Voice); Cases.SetClosed(id, false);
        CurrentCase = id; Settings.LastCase = id; Voice.CaseId = id; Receipt = LastTranscript = LastReply = null;
        SelectedVoicePhoto = null; LastAnsweredPhoto = null;
        SaveSettings(); UpdateStatus(); Navigate("case");
    }
    /// <summary>
    /// Returns the current case, or creates one named with the local date and time so a voice turn
    /// never starts without a case.
    /// </summary>
    public Guid EnsureVoiceCase()
    {
        if (CurrentCase is { } id) return id;
        var caseFile = Cases.Create(Presentation.Language.T("Consulta por voz ", "Voice consultation ") + DateTime.Now.ToString("g"));
        CurrentCase = caseFile.Id; Settings.LastCase = caseFile.Id; Voice.CaseId = caseFile.Id;
        Receipt = LastTranscript = LastReply = null;
        SelectedVoicePhoto = null; LastAnsweredPhoto = null;
        SaveSettings(); _panel?.Reload(); return caseFile.Id;
    }
    /// <summary>
    /// Stops captures, the receiver and the voice before closing the case file, then clears the
    /// case everywhere it is held and opens the case list.
    /// </summary>
    public async Task CloseCaseAsync()
    {
        if (_panel != null && !_panel.FlushEdits()) return;
        var id = CurrentCase; StopVisual(); await StopReceiverAsync(); await VoiceLifecycle.TurnOffAsync(Voice);
        if (id is { } value) Cases.SetClosed(value, true);
        Settings.LastCase = CurrentCase = null; Voice.CaseId = null; SelectedVoicePhoto = null;
        LastAnsweredPhoto = null;
        LastAnsweredScreenshot = false;
        Receipt = LastTranscript = LastReply = null;
        SaveSettings(); UpdateStatus(); Navigate("cases");
    }
    /// <summary>
    /// The photo must belong to the current case, otherwise it throws photo-case. A running
    /// response is stopped before the new selection replaces the previous one, and the answered
    /// photo is reset.
    /// </summary>
    public async Task UsePhotoAsync(Guid caseId, Guid assetId, bool navigate = true)
    {
        if (CurrentCase != caseId) throw new InvalidOperationException("photo-case");
        var selection = new ConversationPhoto(caseId, assetId);
        selection.Resolve(Cases, caseId);
        if (Voice.IsRunning) await Voice.StopResponseAsync();
        SelectedVoicePhoto = selection; LastAnsweredPhoto = null;
        if (navigate)
            Navigate("voice");
        else
            _panel?.RefreshLive("voice");
    }

    /// <summary>
    /// Like UsePhotoAsync, a running response is stopped before the selection is cleared.
    /// </summary>
    public async Task ClearVoicePhotoAsync()
    {
        if (Voice.IsRunning) await Voice.StopResponseAsync();
        SelectedVoicePhoto = null; LastAnsweredPhoto = null;
        _panel?.RefreshLive("voice");
    }

    public const double MinBarScale = 0.5;
    public const double MaxBarScale = 1.0;
    public const double DefaultBarScale = 0.75;
    /// <summary>
    /// The default 0.75 applies until the user has chosen a size; a saved size is clamped to
    /// 0.5–1.0.
    /// </summary>
    public double BarScale => Math.Clamp(Settings.BarScaleChosen ? Settings.BarScale : DefaultBarScale, MinBarScale, MaxBarScale);
    /// <summary>
    /// Shows the label or the icon depending on showLabel. The click runs through Run, so an
    /// exception becomes a dialog, and the label doubles as the accessible name and help text.
    /// </summary>
    private Button BarButton(string icon, string label, Action action, bool showLabel = false)
    {
        var button = new Button
        {
            Content = showLabel ? label : icon,
            ToolTip = label,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(1.5),
            MinHeight = 32,
            MinWidth = 32,
            FontSize = showLabel ? 13 : 17,
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetHelpText(button, label);
        button.Click += (_, _) => Run(action);
        return button;
    }
    /// <summary>
    /// Recreates every control in the bar from scratch. The button fields are reassigned here, so
    /// references taken before a rebuild point to controls no longer shown; ApplySize and
    /// UpdateStatus run at the end for the new controls.
    /// </summary>
    private void BuildBar()
    {
        BarRoot.Children.Clear();
        AutomationProperties.SetName(this, Presentation.Language.T("Jalmera, barra de asistencia", "Jalmera, assistance bar"));
        _wave = new VoiceWave { IsHitTestVisible = false };
        BarRoot.Children.Add(_wave);
        var container = new DockPanel();
        BarRoot.Children.Add(container);
        // The scale is applied as a layout transform on the window content, so measuring in
        // ApplySize includes it.
        if (Content is FrameworkElement bar)
            bar.LayoutTransform = new ScaleTransform(BarScale, BarScale);
        var move = new Thumb
        {
            Width = Vertical ? double.NaN : 16,
            Height = Vertical ? 15 : double.NaN,
            Cursor = Cursors.SizeAll,
            ToolTip = Presentation.Language.T("Arrastra para mover Jalmera", "Drag to move Jalmera"),
            Background = new SolidColorBrush(Color.FromRgb(58, 64, 70)),
            Margin = new Thickness(2),
        };
        AutomationProperties.SetName(move, Presentation.Language.T("Mover Jalmera", "Move Jalmera"));
        DockPanel.SetDock(move, Vertical ? Dock.Top : Dock.Left);
        move.DragDelta += (_, e) => _placement.MoveBy(e.HorizontalChange, e.VerticalChange);
        // Once dragging ends the new position is saved and the workspace panel follows the bar.
        move.DragCompleted += (_, _) =>
        {
            var bounds = _placement.RememberPosition();
            Settings.BarX = bounds.X;
            Settings.BarY = bounds.Y;
            SaveSettings();
            _panel?.PlaceNearBar();
        };
        container.Children.Add(move);
        var body = new StackPanel();
        container.Children.Add(body);
        var controls = new StackPanel { Orientation = Vertical ? Orientation.Vertical : Orientation.Horizontal };
        controls.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(controls);
        var identity = new StackPanel { Orientation = Vertical ? Orientation.Vertical : Orientation.Horizontal };
        identity.Margin = new Thickness(4, 0, 6, 0);
        identity.VerticalAlignment = VerticalAlignment.Center;
        var logo = new Button
        {
            Width = 34,
            Height = 28,
            MinHeight = 0,
            MinWidth = 0,
            Padding = new Thickness(1),
            Content = new Image { Source = JalmeraPresentation.Image("jalmera-emblema.png"), Stretch = System.Windows.Media.Stretch.Uniform },
            ToolTip = Presentation.Language.T("Presentación de Jalmera", "Jalmera presentation"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        AutomationProperties.SetAutomationId(logo, "LogoButton");
        AutomationProperties.SetName(logo, (string)logo.ToolTip);
        logo.Click += (_, _) => Run(() => ShowPresentation());
        identity.Children.Add(logo);
        var labels = new StackPanel();
        labels.Children.Add(MetalName());
        _status = new TextBlock { FontSize = 9.5, MaxWidth = Vertical ? 230 : 96, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
        // A horizontal bar fixes the status width to the widest possible status text so the bar
        // does not change size as the status changes.
        if (!Vertical) _status.Width = _status.MaxWidth = WidestVoiceStatus(_status);
        labels.Children.Add(_status);
        if (Deployment.Current.Workshop)
        {
            // The workshop account and its connection. A standalone
            // installation has neither, so it gets no such line.
            _kiraState = new TextBlock { FontSize = 9, MaxWidth = _status.MaxWidth, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
            AutomationProperties.SetAutomationId(_kiraState, "KiraState");
            // Keyboard and a11y tools raise a disabled element's
            // ToolTip only with this property.
            ToolTipService.SetShowOnDisabled(_kiraState, true);
            labels.Children.Add(_kiraState);
            UpdateKiraState();
        }
        identity.Children.Add(labels);
        controls.Children.Add(identity);
        // Labels are shown for a horizontal bar, and for a vertical one only while expanded.
        bool detailed = !Vertical || Expanded;
        // ◉ while idle and ■ while Jalmera answers, so the same button is
        // recognizable as "stop".
        _talk = BarButton("◉", Presentation.Language.T("Hablar", "Talk"), () => VoiceActionAsync(false), detailed);
        AutomationProperties.SetAutomationId(_talk, "TalkButton");
        controls.Children.Add(_talk);
        _mute = BarButton("\uE720", Presentation.Language.T("Silenciar micrófono", "Mute microphone"),
            () => RunAsync(() => Voice.SetMicrophoneMutedAsync(!Voice.Muted, _lifetime.Token)), false);
        _mute.FontFamily = IconFont.Family; controls.Children.Add(_mute);
        // Jalmera's own speaker level lives in the bar: wheel adjusts
        // directly (10 points per notch), a click opens the slider.
        _volume = BarButton("\uE767", Presentation.Language.T("Volumen de Jalmera", "Jalmera volume"),
            () => { if (_volumePopup != null) _volumePopup.IsOpen = !_volumePopup.IsOpen; }, false);
        _volume.FontFamily = IconFont.Family;
        AutomationProperties.SetAutomationId(_volume, "VolumeButton");
        // Each wheel notch changes the level by 0.1 in its direction, and the result is saved at
        // once.
        _volume.MouseWheel += (_, e) =>
        {
            SetOutputVolume(Settings.OutputVolume + (e.Delta > 0 ? 0.1 : -0.1), save: true);
            e.Handled = true;
        };
        // A new popup is built on every rebuild, tied to the new volume button.
        _volumePopup = VolumePopup(_volume);
        UpdateVolumeButton();
        controls.Children.Add(_volume);
        _power = BarButton("\uE7E8", Presentation.Language.T("Encender / Apagar voz", "Voice On / Off"), () => VoiceActionAsync(true), false);
        _power.FontFamily = IconFont.Family; controls.Children.Add(_power);
        _pause = BarButton("Ⅱ", Presentation.Language.T("Pausar conversación", "Pause conversation"),
            () => RunAsync(() => Voice.Paused ? Voice.ResumeConversationAsync() : Voice.PauseConversationAsync()), false);
        controls.Children.Add(_pause);
        _capture = BarButton("\uE722", Presentation.Language.T("Screenshot: capturar o autorizar la pantalla", "Screenshot: capture or authorize the screen"), () => Navigate("capture"), false);
        // A collapsed vertical bar shows just the icon; other layouts add the Screenshot label.
        _capture.Content =  Vertical && !Expanded
            ? (UIElement)new TextBlock { Text = "\uE722", FontFamily = IconFont.Family }
            : new StackPanel { Orientation = Orientation.Horizontal, Children =
                { new TextBlock { Text = "\uE722", FontFamily = IconFont.Family, VerticalAlignment = VerticalAlignment.Center },
                  new TextBlock { Text = " Screenshot", FontSize = 12, VerticalAlignment = VerticalAlignment.Center } } };
        AutomationProperties.SetAutomationId(_capture, "ScreenshotButton");
        controls.Children.Add(_capture);
        var technical = BarButton("\uE7C3", Presentation.Language.T("Panel técnico: diagramas, manuales, sensores, pinouts y fotos", "Technical panel: diagrams, manuals, sensors, pinouts and photos"), ToggleTechnicalPanel, false);
        technical.FontFamily = IconFont.Family; AutomationProperties.SetAutomationId(technical, "TechnicalPanelButton");
        controls.Children.Add(technical);
        var ask = BarButton("\uE765", Presentation.Language.T("Escribir a Jalmera: preguntas por escrito, fotos y PDF", "Write to Jalmera: typed questions, photos and PDF"), ShowAskWindow, false);
        ask.FontFamily = IconFont.Family; AutomationProperties.SetAutomationId(ask, "AskButton");
        controls.Children.Add(ask);
        var connection = BarButton("\uE701", Presentation.Language.T("Conexión", "Connection"), () => Navigate("connection"), false);
        connection.FontFamily = IconFont.Family;
        connection.Foreground = Brushes.Aquamarine;
        controls.Children.Add(connection);
        _update = BarButton("\uE896", "Update", PressUpdate, false);
        AutomationProperties.SetAutomationId(_update, "UpdateButton");
        ToolTipService.SetShowOnDisabled(_update, true);
        controls.Children.Add(_update);
        UpdateOffer();
        // With a phone offer pending the menu button shows an alert and opens the phone page
        // instead of the menu.
        _menu = BarButton(PendingOffer != null ? "!" : "☰", PendingOffer != null ? Presentation.Language.T("Recibir foto", "Receive photo") : Presentation.Language.T("Menú", "Menu"),
            () => { if (PendingOffer != null) Navigate("phone"); else ShowMenu(); }, detailed);
        controls.Children.Add(_menu);
        controls.Children.Add(BarButton(Expanded ? "−" : "+", Expanded ? Presentation.Language.T("Recoger", "Collapse") : Presentation.Language.T("Ampliar", "Expand"), ToggleExpanded, detailed));
        var close = BarButton("×", Presentation.Language.T("Cerrar Jalmera completamente", "Close Jalmera completely"), Close, false);
        AutomationProperties.SetAutomationId(close, "CloseButton");
        controls.Children.Add(close);
        if (Expanded)
        {
            var options = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 4, 0, 0) };
            options.Children.Add(BarButton("🗂", Presentation.Language.T("Casos", "Cases"), () => Navigate("cases"), true));
            options.Children.Add(BarButton("📷", Presentation.Language.T("Fotos", "Photos"), () => Navigate("photos"), true));
            options.Children.Add(BarButton("⚙", Presentation.Language.T("Ajustes", "Settings"), () => Navigate("settings"), true));
            options.Children.Add(BarButton(Vertical ? "↔" : "↕", Vertical ? Presentation.Language.T("Barra horizontal", "Horizontal bar") : Presentation.Language.T("Barra vertical", "Vertical bar"), ToggleOrientation, false));
            body.Children.Add(options);
        }

        // The consent row starts hidden; UpdateStatus shows it while a consent request is pending.
        _consent = new WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 2, 2, 2) };
        _consentText = new TextBlock { FontSize = 11.5, Foreground = Brushes.Gold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = Vertical ? 150 : 330 };
        _consentScreen = new ComboBox { MinHeight = 26, FontSize = 11.5, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_consentScreen, Presentation.Language.T("Pantalla que Jalmera podrá ver", "Screen Jalmera may see"));
        AutomationProperties.SetAutomationId(_consentScreen, "ScreenChoice");
        // Picking a screen is remembered for this process, so later prompts preselect it.
        _consentScreen.SelectionChanged += (_, _) =>
        {
            if (SelectedScreen() is { } screen) _screenChoice = screen;
        };
        var identify = BarButton("", Presentation.Language.T("Identificar", "Identify"), () => IdentifyScreens(), true);
        identify.ToolTip = Presentation.Language.T("Muestra el número de cada pantalla durante unos segundos", "Shows each screen's number for a few seconds");
        AutomationProperties.SetAutomationId(identify, "ScreenIdentifyButton");
        // Allow uses the current request id, and AuthorizeVisual refuses if that request has been
        // replaced or finished meanwhile.
        var allowScreen = BarButton("", Presentation.Language.T("Permitir", "Allow"), () => { if (SelectedScreen() is { } selected) AuthorizeVisual(selected, VisualRequestId, CurrentCase, "bar"); }, true);
        AutomationProperties.SetAutomationId(allowScreen, "ScreenAllowButton");
        var denyScreen = BarButton("", Presentation.Language.T("No", "No"), () => DeclineVisual(VisualRequestId, "bar"), true);
        AutomationProperties.SetAutomationId(denyScreen, "ScreenDenyButton");
        _consent.Children.Add(_consentText);
        _consent.Children.Add(_consentScreen);
        _consent.Children.Add(identify);
        _consent.Children.Add(allowScreen);
        _consent.Children.Add(denyScreen);
        body.Children.Add(_consent);
        // This row is shown only while automatic captures are active; its first button toggles
        // between pause and resume.
        _visualRow = new WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 1, 2, 2) };
        _visual = new Button { Padding = new Thickness(3), FontSize = 11, Margin = new Thickness(1.5), MinHeight = 32, Foreground = Brushes.LightGreen, Background = new SolidColorBrush(Color.FromRgb(23, 58, 38)) };
        _visual.Click += (_, _) => { if (Visual.Paused) ResumeVisual(); else PauseVisual(); };
        var stopVisual = BarButton("", Presentation.Language.T("Detener capturas", "Stop screenshots"), StopVisual, true);
        AutomationProperties.SetAutomationId(stopVisual, "ScreenStopButton");
        _visualRow.Children.Add(_visual); _visualRow.Children.Add(stopVisual);
        body.Children.Add(_visualRow);
        // Each corner grip scales the whole bar between 50 % and 100 %.
        var corners = new (bool Right, bool Bottom)[]
        {
            (false, false), (true, false), (false, true), (true, true),
        };
        // One grip per corner, pushed 7 units outside the bar by negative margins, each carrying
        // its own drag state.
        foreach (var (right, bottom) in corners)
        {
            var grip = new Thumb
            {
                Width = 12, Height = 12, Margin = new Thickness(right ? 0 : -7, bottom ? 0 : -7, right ? -7 : 0, bottom ? -7 : 0),
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top,
                Cursor = right == bottom ? Cursors.SizeNWSE : Cursors.SizeNESW,
                ToolTip = Presentation.Language.T("Arrastra para cambiar el tamaño de la barra (50 % a 100 %)", "Drag to resize the bar (50 % to 100 %)"),
                // The template replaces Thumb's default visuals entirely,
                // so the grip is drawn in it: an L-shaped bracket on the
                // two edges meeting at this corner.
                Template = new ControlTemplate(typeof(Thumb))
                {
                    VisualTree = CornerGlyph(right, bottom),
                },
            };
            AutomationProperties.SetAutomationId(grip, "BarResizeGrip" + (bottom ? "Bottom" : "Top") + (right ? "Right" : "Left"));
            AutomationProperties.SetName(grip, (string)grip.ToolTip);
            // Captured per grip; drag deltas are measured from the mouse screen position at drag
            // start rather than from the event's own change values.
            var startMouse = default(Point);
            grip.DragStarted += (_, _) =>
            {
                startMouse = PointToScreen(Mouse.GetPosition(this));
                BeginCornerResize(right, bottom);
            };
            // Every drag step recomputes the scale from the total movement since the drag began,
            // not from the previous step.
            grip.DragDelta += (_, _) =>
            {
                var point = PointToScreen(Mouse.GetPosition(this));
                CornerResizeBy(point.X - startMouse.X, point.Y - startMouse.Y);
            };
            grip.DragCompleted += (_, _) => EndCornerResize();
            BarRoot.Children.Add(grip);
        }
        ApplySize();
        UpdateStatus();
    }

    /// <summary>
    /// Snapshot at drag start: the starting scale, window bounds and which corner is dragged.
    /// </summary>
    private (double Scale, PixelBounds Bounds, bool Right, bool Bottom)? _cornerDrag;
    /// <summary>
    /// Last size passed to the placement; ApplySize resizes only when a new measure differs from
    /// it.
    /// </summary>
    private (double Width, double Height) _barSize;

    /// <summary>
    /// If the window bounds cannot be read, no drag is recorded and CornerResizeBy does nothing.
    /// </summary>
    public void BeginCornerResize(bool right, bool bottom)
    {
        try { _cornerDrag = (BarScale, DesktopScreens.WindowBounds(this), right, bottom); }
        catch (Win32Exception) { _cornerDrag = null; }
    }

    public void CornerResizeBy(double dx, double dy)
    {
        if (_cornerDrag is not (var start, var bounds, var right, var bottom)) return;
        // Grow with the drag: rightward/downward growth counts as
        // positive even when dragging a left/top corner, whose natural
        // direction is the opposite.
        var x = (right ? dx : -dx) / Math.Max(1, bounds.Width);
        var y = (bottom ? dy : -dy) / Math.Max(1, bounds.Height);
        // Example: bounds 400 × 60, right-bottom corner, dx 100 and dy 10 give x 0.25 and y about
        // 0.17; x is larger, so the scale is 0.75 × 1.25 = 0.9375, stored as 0.94. A left corner
        // dragged 100 to the right gives x -0.25 and 0.5625, stored as 0.56.
        PreviewBarScale(start * (1 + (Math.Abs(x) >= Math.Abs(y) ? x : y)));
        try
        {
            // The corner opposite the dragged one stays fixed: a left corner keeps the right edge
            // at its start position and a top corner keeps the bottom edge.
            var current = DesktopScreens.WindowBounds(this);
            _placement.RestorePosition(
                right ? bounds.X : bounds.X + bounds.Width - current.Width,
                bottom ? bounds.Y : bounds.Y + bounds.Height - current.Height);
            _placement.Reposition();
        }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// The preview already changed the setting, so saving the position and calling SetBarScale with
    /// the current value commits it and rebuilds the bar.
    /// </summary>
    public void EndCornerResize()
    {
        if (_cornerDrag == null) return;
        _cornerDrag = null;
        try
        {
            var bounds = _placement.RememberPosition();
            Settings.BarX = bounds.X;
            Settings.BarY = bounds.Y;
        }
        catch (Win32Exception) { }
        SetBarScale(Settings.BarScale);
    }

    // The name in metallic letters: a dark shadow, a warm highlight and
    // a vertical silver gradient on top.
    private UIElement MetalName()
    {
        // Three copies of the word stacked in one grid: a shadow offset down and right, a
        // highlight offset up and the gradient letters on top, which alone take hits and tooltips.
        double size = Vertical ? 15 : 18;
        TextBlock Letters(Brush fill, double dx, double dy) => new()
        {
            Text = "JALMERA",
            FontFamily = new FontFamily("Bahnschrift"),
            FontWeight = FontWeights.Bold,
            FontSize = size,
            LineHeight = size + 1,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = fill,
            RenderTransform = new TranslateTransform(dx, dy),
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
        };
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        (byte L, double Stop)[] polish =
        {
            (250, 0.0), (217, 0.30),
            (138, 0.52), (184, 0.62),
            (242, 1.0),
        };
        // Each stop is a warm grey built from one level, e.g. 250 gives (250, 246, 240) and 138
        // gives (138, 134, 128).
        foreach (var (L, Stop) in polish)
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(L, (byte)(L - 4), (byte)(L - 10)), Stop));
        // Frozen so the brush can be shared by the text without change tracking.
        fill.Freeze();
        var wrapper = new Grid { Margin = new Thickness(0, 0, 0, 1) };
        wrapper.Children.Add(Letters(new SolidColorBrush(Color.FromArgb(224, 5, 6, 7)), 0.8, 1.2));
        wrapper.Children.Add(Letters(new SolidColorBrush(Color.FromArgb(112, 255, 226, 176)), 0, -0.6));
        var metal = Letters(fill, 0, 0);
        metal.IsHitTestVisible = true;
        metal.ToolTip = "Jalmera";
        AutomationProperties.SetName(metal, "Jalmera");
        wrapper.Children.Add(metal);
        return wrapper;
    }

    /// <summary>
    /// Builds the grip's template: an L-shaped path for the given corner inside a transparent
    /// border, and the transparent background lets the whole grip square receive the mouse.
    /// </summary>
    private static FrameworkElementFactory CornerGlyph(bool right, bool bottom)
    {
        var glyph = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        var data = !right && !bottom ? "M 10,1.5 L 1.5,1.5 L 1.5,10"
            : right && !bottom ? "M 2,1.5 L 10.5,1.5 L 10.5,10"
            : !right && bottom ? "M 1.5,2 L 1.5,10.5 L 10,10.5"
            : "M 10.5,2 L 10.5,10.5 L 2,10.5";
        glyph.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse(data));
        glyph.SetValue(System.Windows.Shapes.Shape.StrokeProperty, new SolidColorBrush(Color.FromRgb(95, 216, 202)));
        glyph.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
        var surface = new FrameworkElementFactory(typeof(Border));
        surface.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        surface.AppendChild(glyph);
        return surface;
    }

    /// <summary>
    /// Applies a scale during a drag without saving or rebuilding; EndCornerResize commits it.
    /// </summary>
    private void PreviewBarScale(double scale)
    {
        Settings.BarScale = Math.Round(Math.Clamp(scale, MinBarScale, MaxBarScale), 2);
        Settings.BarScaleChosen = true;
        if (Content is FrameworkElement bar)
            bar.LayoutTransform = new ScaleTransform(BarScale, BarScale);
        ApplySize();
    }

    /// <summary>
    /// Measures the bar content and resizes the window to fit, plus a 2-unit margin, only when the
    /// size changed; the workspace panel is then moved next to the bar.
    /// </summary>
    private void ApplySize()
    {
        if (Content is not FrameworkElement content) return;
        // Vertical-mode status labels wrap, so their height depends on
        // the width the window allows.
        var availableWidth = Vertical ? (Expanded ? 170 : 96) * BarScale : double.PositiveInfinity;
        // A vertical bar allows 96 units of width, or 170 while expanded, times the scale, e.g. 72
        // at 0.75. A horizontal one starts unbounded and is limited to the work area below.
        if (!Vertical)
        {
            try
            {
                // A horizontal bar wraps at the work area's width instead
                // of pushing the controls off the screen edge.
                var work = DesktopScreens.Nearest(DesktopScreens.WindowBounds(this)).Work;
                // The work area's pixel width is converted to device-independent units minus 24,
                // e.g. 1920 pixels at a DPI scale of 1.5 gives 1256. If the bounds cannot be read
                // the width stays unbounded.
                availableWidth = work.Width / VisualTreeHelper.GetDpi(this).DpiScaleX - 24;
            }
            catch (Win32Exception) { }
        }
        UpdateLayout();
        // The composition may not have changed since the last measure,
        // so the cached size is discarded explicitly.
        content.InvalidateMeasure();
        content.Measure(new Size(availableWidth, double.PositiveInfinity));
        var desired = content.DesiredSize;
        // An expanded vertical bar is at least 170 units times the scale wide; both sides are
        // rounded up and get 2 units more.
        double outer = Math.Ceiling(Vertical && Expanded ? Math.Max(desired.Width, 170 * BarScale) : desired.Width) + 2;
        double height = Math.Ceiling(desired.Height) + 2;
        // The window is resized only when the measured size changed.
        var previous = _barSize;
        if (previous.Width == outer && previous.Height == height)
            return;
        _barSize = (outer, height);
        _placement.SetSize(outer, height);
        _panel?.PlaceNearBar();
    }

    /// <summary>
    /// Unlike the preview, this saves the setting and rebuilds the whole bar.
    /// </summary>
    public void SetBarScale(double scale) { Settings.BarScale = Math.Round(Math.Clamp(scale, MinBarScale, MaxBarScale), 2); Settings.BarScaleChosen = true; SaveSettings(); BuildBar(); }
    /// <summary>
    /// Reuses a loaded presentation window and brings it forward; otherwise a new one opens on the
    /// bar's screen work area.
    /// </summary>
    public JalmeraPresentation ShowPresentation()
    {
        if (_presentation is { IsLoaded: true } open)
        {
            open.Activate();
            return open;
        }
        DesktopScreen screen;
        // If the bar's bounds cannot be read the primary screen is used.
        try { screen = DesktopScreens.Nearest(DesktopScreens.WindowBounds(this)); }
        catch (Win32Exception) { screen = DesktopScreens.All().First(value => value.Primary); }
        var presentation = _presentation = new JalmeraPresentation(screen.Work);
        presentation.Closed += (_, _) =>
        {
            // Only the window this handler belongs to clears the field, so a newer presentation
            // stays tracked.
            if (ReferenceEquals(_presentation, presentation)) _presentation = null;
        };
        presentation.Show();
        return presentation;
    }
    private JalmeraPresentation? _presentation;

    // An explicit consent choice belongs to this app process, not to
    // a setting restored by the user.
    private DesktopScreen? _screenChoice;

    /// <summary>
    /// Prefers the screen chosen in this process, matched by device and bounds, then the primary
    /// screen, then the first screen listed.
    /// </summary>
    private DesktopScreen DefaultScreen()
    {
        var screens = DesktopScreens.All();
        var selected = screens.FirstOrDefault(screen => _screenChoice is { } choice
            && screen.Device == choice.Device && screen.Bounds == choice.Bounds)
            ?? screens.FirstOrDefault(screen => screen.Primary) ?? screens[0];
        return selected;
    }
    private DesktopScreen? SelectedScreen() => (_consentScreen?.SelectedItem as ComboBoxItem)?.Tag as DesktopScreen;
    /// <summary>
    /// Example label: Screen 2 · primary · 2560 × 1440 · Jalmera's bar, where the last part marks
    /// the screen nearest the bar.
    /// </summary>
    private string ScreenLabel(DesktopScreen screen, int number)
    {
        var barScreenName = "";
        try { var bar = DesktopScreens.Nearest(DesktopScreens.WindowBounds(this)); if (bar != null && bar.Device == screen.Device) barScreenName = Presentation.Language.T(" · barra de Jalmera", " · Jalmera's bar"); }
        catch (Win32Exception) { }
        return Presentation.Language.T($"Pantalla {number}", $"Screen {number}") + (screen.Primary ? Presentation.Language.T(" · principal", " · primary") : "") + $" · {screen.Bounds.Width} × {screen.Bounds.Height}" + barScreenName;
    }
    /// <summary>
    /// Lists every screen with its number and preselects the one DefaultScreen returns.
    /// </summary>
    private void FillScreenChoice()
    {
        var screens = DesktopScreens.All();
        var selected = DefaultScreen();
        _consentScreen!.Items.Clear();
        for (var i = 0; i < screens.Count; i++)
        {
            var item = new ComboBoxItem { Content = ScreenLabel(screens[i], i + 1), Tag = screens[i] };
            _consentScreen.Items.Add(item);
            if (screens[i].Device == selected.Device && screens[i].Bounds == selected.Bounds) _consentScreen.SelectedItem = item;
        }
    }
    public IReadOnlyList<Window> IdentifyScreens()
    {
        // Shows each screen's number on that screen.
        var screens = DesktopScreens.All();
        var windows = new List<Window>();
        for (var i = 0; i < screens.Count; i++)
        {
            var screen = screens[i];
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowActivated = false,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(16, 42, 67)),
                BorderBrush = Brushes.Gold,
                BorderThickness = new Thickness(3),
                Width = 260,
                Height = 150,
                Content = new Viewbox { Margin = new Thickness(10), Child = new TextBlock
                {
                    Text = ScreenLabel(screen, i + 1).Replace(" · ", "\n"),
                    Foreground = Brushes.Gold,
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                } },
            };
            AutomationProperties.SetAutomationId(window, "ScreenNumber" + (i + 1));
            window.SourceInitialized += (_, _) =>
            {
                // Centred on its screen, a third of its width at most.
                var width = Math.Min(420, screen.Bounds.Width / 3);
                // Example: a 1920-pixel-wide screen gives min(420, 640) = 420 wide and 252 high,
                // centred on that screen.
                var height = width * 3 / 5;
                DesktopScreens.Place(window, new PixelBounds(screen.Bounds.X + (screen.Bounds.Width - width) / 2, screen.Bounds.Y + (screen.Bounds.Height - height) / 2, width, height), true);
            };
            window.Show(); windows.Add(window);
            // Each label closes itself after three seconds.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The timer stops itself before closing its window, so it fires once.
            timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
            timer.Start();
        }
        return windows;
    }

    private AskWindow? _ask;

    /// <summary>
    /// Keeps one ask window: the first call creates and shows it, later calls restore and activate
    /// it, and its close clears the field.
    /// </summary>
    public void ShowAskWindow()
    {
        if (_ask == null)
        {
            _ask = new AskWindow(this);
            _ask.Closed += (_, _) => _ask = null;
            _ask.Show();
            return;
        }
        if (_ask.WindowState == WindowState.Minimized)
            _ask.WindowState = WindowState.Normal;
        _ask.Activate();
    }

    /// <summary>
    /// Created on first use with the current case read through a delegate, and kept until shutdown.
    /// </summary>
    public TechnicalPanel TechnicalPanelWindow() => _technical ??= new TechnicalPanel(new TechnicalPanel.Dependencies(Kira, Cases, () => CurrentCase, Settings, SaveSettings));

    /// <summary>
    /// A visible panel is hidden rather than closed, so its state survives for the next show.
    /// </summary>
    public void ToggleTechnicalPanel()
    {
        if (_technical is { IsVisible: true })
        {
            _technical.HidePanel();
            return;
        }
        ShowTechnicalPanel();
    }

    /// <summary>
    /// The panel is placed relative to the bar, or without that reference when the bar's bounds
    /// cannot be read.
    /// </summary>
    public TechnicalPanel ShowTechnicalPanel()
    {
        var panel = TechnicalPanelWindow();
        try
        {
            panel.ShowPanel(DesktopScreens.WindowBounds(this));
        }
        catch (Win32Exception) { panel.ShowPanel(null); }

        return panel;
    }

    private void ShowMenu()
    {
        var menu = new ContextMenu();
        // Each label holds a Spanish and an English text separated by a bar, and Language.Pair
        // picks one.
        foreach (var (key, label) in new[] { ("home", "Inicio|Home"), ("cases", "Casos|Cases"), ("photos", "Fotos|Photos"), ("capture", "Screenshot|Screenshot"), ("voice", "Voz y sonido|Voice and sound"), ("connection", "Conexión|Connection"), ("account", "Mi cuenta|My account"), ("settings", "Ajustes|Settings"), ("legal", "Legal y privacidad|Legal and privacy") })
        { var item = new MenuItem { Header = Presentation.Language.Pair(label) }; item.Click += (_, _) => Navigate(key); menu.Items.Add(item); }
        var technical = new MenuItem { Header = Presentation.Language.T("Panel técnico", "Technical panel") }; technical.Click += (_, _) => ToggleTechnicalPanel(); menu.Items.Add(technical);
        var ask = new MenuItem { Header = Presentation.Language.T("Escribir a Jalmera", "Write to Jalmera") }; ask.Click += (_, _) => ShowAskWindow(); menu.Items.Add(ask);
        menu.Items.Add(new Separator());
        var orientation = new MenuItem { Header = Vertical ? Presentation.Language.T("Barra horizontal", "Horizontal bar") : Presentation.Language.T("Barra vertical", "Vertical bar") };
        orientation.Click += (_, _) => ToggleOrientation();
        menu.Items.Add(orientation);
        // Marks the scale option within 0.01 of the current scale.
        foreach (var size in new[] { 0.5, DefaultBarScale, 1.0 })
        {
            var item = new MenuItem
            {
                Header = Presentation.Language.T($"Barra al {size * 100:0} %", $"Bar at {size * 100:0} %"),
                IsCheckable = true,
                IsChecked = Math.Abs(BarScale - size) < 0.01,
            };
            item.Click += (_, _) => SetBarScale(size);
            menu.Items.Add(item);
        }
        menu.PlacementTarget = this;
        menu.Placement = Vertical ? PlacementMode.Right : PlacementMode.Top;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The power button turns a running voice off; otherwise, and for the talk button, a case is
    /// ensured and TalkAsync runs. Errors go through RunAsync, and the status is refreshed once the
    /// action ends.
    /// </summary>
    private async Task VoiceActionAsync(bool power)
    {
        if (_voiceBusy) return;
        _voiceBusy = true;
        try
        {
            await RunAsync(async () =>
            {
                if (power && Voice.IsRunning) { await VoiceLifecycle.TurnOffAsync(Voice); return; }
                EnsureVoiceCase();
                await Voice.TalkAsync(_lifetime.Token);
            });
        }
        finally { _voiceBusy = false; UpdateStatus(); }
    }
    // Static so every state's text can be measured for the label width.
    private static string VoiceStatusFor(VoiceState state, string stage, bool configured) => state switch
    {
        VoiceState.Ready => Presentation.Language.T("Respuesta detenida · pulsa Hablar", "Response stopped · press Talk"),
        VoiceState.Paused => Presentation.Language.T("Conversación pausada · sin escucha", "Conversation paused · not listening"),
        VoiceState.AwaitingVisual => Presentation.Language.T("Esperando permiso de pantalla", "Waiting for screen permission"),
        VoiceState.Responding when stage == "transcription" => Presentation.Language.T("Reconociendo tu pregunta", "Recognizing your question"),
        VoiceState.Responding when stage == "response" => Presentation.Language.T("Preparando respuesta", "Preparing reply"),
        VoiceState.Responding when stage == "speech" => Presentation.Language.T("Preparando voz", "Preparing speech"),
        VoiceState.Responding => Presentation.Language.T("Respondiendo · puedes interrumpir", "Responding · you can interrupt"),
        VoiceState.Checking => Presentation.Language.T("Conectando", "Connecting"),
        VoiceState.Listening => Presentation.Language.T("Escuchando", "Listening"),
        VoiceState.Speaking => Presentation.Language.T("Hablando · puedes interrumpir", "Speaking · you can interrupt"),
        VoiceState.Muted => Presentation.Language.T("Micrófono silenciado", "Microphone muted"),
        VoiceState.Error => Presentation.Language.T("Error · abre Voz y sonido", "Error · open Voice and sound"),
        _ => configured ? Presentation.Language.T("Listo · voz apagada", "Ready · voice off") : Presentation.Language.T("Voz sin configurar", "Voice not configured")
    };
    /// <summary>
    /// Measures every combination of voice state, the four stage values including null, and the
    /// configured flag, and returns the widest text plus 2 units.
    /// </summary>
    private double WidestVoiceStatus(TextBlock sample)
    {
        var typeface = new Typeface(sample.FontFamily, sample.FontStyle, sample.FontWeight, sample.FontStretch);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return Enum.GetValues<VoiceState>().SelectMany(state =>
            new string?[] { null, "transcription", "response", "speech" }.SelectMany(stage =>
            new[] { true, false }.Select(configured => VoiceStatusFor(state, stage, configured))))
            .Max(text => new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, sample.FontSize, Brushes.White, dpi)
                .WidthIncludingTrailingWhitespace) + 2;
    }

    public void UpdateStatus()
    {
        if (_status == null) return;
        // Outside speaking the wave is cleared, so it never stays frozen on the last frame.
        if (Voice.State != VoiceState.Speaking)
            _wave.Frame = new PlaybackFrame(false, Array.Empty<float>(), Voice.Revision, null);
        _status.Text = VoiceStatus;
        _status.ToolTip = Voice.LastError is { } error ? VoiceStatus + " · " + Presentation.Language.Error(error) : VoiceStatus;
        // Talk stays disabled while a voice action runs, the voice is not configured, the
        // conversation is paused or the backend is being checked.
        _talk!.IsEnabled = !_voiceBusy && Voice.IsConfigured && !Voice.Paused && Voice.State != VoiceState.Checking;
        // Disabled buttons normally get no tooltip; theirs explains why
        // they are disabled.
        ToolTipService.SetShowOnDisabled(_talk, true);
        // The power button also explains why it is disabled.
        ToolTipService.SetShowOnDisabled(_power, true);
        var talkName = Voice.IsAnswering ? Presentation.Language.T("Parar de hablar", "Stop speaking") : Presentation.Language.T("Hablar", "Talk");
        _talk.Content = Vertical && !Expanded ? (Voice.IsAnswering ? "■" : "◉") : talkName;
        AutomationProperties.SetName(_talk, talkName);
        _talk.ToolTip = !Voice.IsConfigured ? Voice.State == VoiceState.Checking
                ? Presentation.Language.T("Conectando con la voz…", "Connecting the voice…")
                : Presentation.Language.T("Voz sin configurar. Abre Ajustes > Voz y sonido.", "Voice is not configured. Open Settings > Voice and sound.")
            : Voice.Paused
                ? Presentation.Language.T("Conversación pausada: pulsa Reanudar", "Conversation paused: press Resume")
            : Voice.State == VoiceState.Listening
                ? Presentation.Language.T("Terminar tu turno y esperar la respuesta", "Finish your turn and wait for the reply")
                : CurrentCase == null ? Presentation.Language.T("Hablar · se abrirá un caso nuevo", "Talk · a new case will be opened")
                : Presentation.Language.T("Hablar", "Talk");
        AutomationProperties.SetHelpText(_talk, (string)_talk.ToolTip);
        if (Voice.IsAnswering)
        {
            // While Jalmera answers, the button stops the reply.
            _talk.ToolTip = Presentation.Language.T("Cortar respuesta y audio. Conserva el contexto.", "Stop response and audio. Keeps context.");
            AutomationProperties.SetHelpText(_talk, (string)_talk.ToolTip);
        }
        // Power is available to turn off a running voice even when its configuration has since
        // become invalid.
        _power!.IsEnabled = !_voiceBusy && (Voice.IsRunning || Voice.IsConfigured);
        _power.ToolTip = Voice.IsRunning ? Presentation.Language.T("Encender / Apagar voz", "Voice On / Off")
            : Voice.IsConfigured ? CurrentCase == null ? Presentation.Language.T("Encender voz · se abrirá un caso nuevo", "Turn voice on · a new case will be opened") : Presentation.Language.T("Encender / Apagar voz", "Voice On / Off")
            : (string)_talk.ToolTip;
        // Mute and pause only make sense while the voice session runs.
        _mute!.IsEnabled = Voice.IsRunning; _pause!.IsEnabled = Voice.IsRunning;
        _pause.Content = Voice.Paused ? "▶" : "Ⅱ";
        _pause.ToolTip = Voice.Paused ? Presentation.Language.T("Reanudar conversación", "Resume conversation") : Presentation.Language.T("Pausar conversación", "Pause conversation");
        AutomationProperties.SetName(_pause, (string)_pause.ToolTip);
        AutomationProperties.SetHelpText(_pause, (string)_pause.ToolTip);
        // A pending phone offer changes the menu label and tooltip to the receive action.
        _menu!.Content = PendingOffer != null ? Vertical && !Expanded ? "!" : Presentation.Language.T("Recibir foto", "Receive photo") : Vertical && !Expanded ? "☰" : Presentation.Language.T("Menú", "Menu");
        _menu.ToolTip = PendingOffer == null ? Presentation.Language.T("Menú", "Menu") : Presentation.Language.T("Envío del celular pendiente de aceptar", "Phone transfer awaiting acceptance");
        AutomationProperties.SetName(_menu, (string)_menu.ToolTip);
        var muteName = Voice.Muted ? Presentation.Language.T("Reactivar micrófono", "Unmute microphone") : Presentation.Language.T("Silenciar micrófono", "Mute microphone");
        _mute.ToolTip = muteName;
        AutomationProperties.SetName(_mute, muteName);
        // The strip is the user's "stop capturing" control and says
        // when captures were paused, how many happened and what a
        // press does next.
        _visualRow!.Visibility = Visual.Automatic ? Visibility.Visible : Visibility.Collapsed;
        _visual!.Content = Visual.Paused
            ? Presentation.Language.T("■ Capturas en pausa · Reanudar", "■ Screenshots paused · Resume")
            : Presentation.Language.T($"● Capturas automáticas ({Visual.Count}) · Pausar",
                $"● Automatic screenshots ({Visual.Count}) · Pause");
        _visual.ToolTip = Presentation.Language.T("Jalmera toma una captura de esta pantalla cuando la necesita para responder, hasta detenerlas o apagar la voz.",
            "Jalmera takes a screenshot of this screen when he needs it to answer, until stopped or the voice is turned off.");
        AutomationProperties.SetName(_visual, (string)_visual.Content);
        // Green marks active automatic captures.
        var authorized = Visual.Automatic && !Visual.Paused;
        // Only active, unpaused automatic captures colour the capture button green; otherwise its
        // foreground returns to the style default.
        if (authorized)
            _capture!.Foreground = Brushes.LightGreen;
        else
            _capture!.ClearValue(Button.ForegroundProperty);
        _capture.Tag = authorized ? "active" : null;
        // The talk button is tagged active while a turn is in progress.
        _talk.Tag = Voice.State is VoiceState.Listening or VoiceState.Responding or VoiceState.Speaking
            ? "active" : null;
        // The consent prompt shows in the bar while a request is pending.
        bool askingConsent = _visualRequest?.Pending == true;
        // The consent row is visible only while a consent request is pending.
        _consent!.Visibility = askingConsent ? Visibility.Visible : Visibility.Collapsed;
        if (askingConsent)
        {
            _consentText!.Text = _visualRequest!.Once
                ? Presentation.Language.T("Jalmera pide ver la pantalla: una captura para esta pregunta.", "Jalmera asks to see the screen: one screenshot for this question.")
                : Presentation.Language.T("Jalmera pide capturas automáticas de la pantalla durante esta sesión de voz.", "Jalmera asks for automatic screenshots during this voice session.");
            // Screens are listed once per request; with a single screen the chooser is hidden.
            // When no request is pending the list is cleared so the next request lists the screens
            // present then.
            if (_consentScreen!.Items.Count == 0) FillScreenChoice();
            _consentScreen.Visibility = _consentScreen.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        else _consentScreen?.Items.Clear();
        ApplySize();
    }

    /// <summary>
    /// Throws case-required without a case and otherwise authorizes for the current request through
    /// AuthorizeVisual, with source other.
    /// </summary>
    public void StartVisual(DesktopScreen screen, int seconds) => AuthorizeVisual(screen, VisualRequestId, CurrentCase ?? throw new InvalidOperationException("case-required"), "other");

    /// <summary>
    /// Authorizes only for the current case. With a request id the request must still be current
    /// and approve; without one, direct authorization is refused while any request exists. The
    /// screen is remembered and the permission is traced.
    /// </summary>
    public bool AuthorizeVisual(DesktopScreen screen, Guid? requestId, Guid? caseId, string source = "page")
    {
        if (caseId is not { } id || id != CurrentCase) return false;
        if (requestId is { } requested)
        {
            if (_visualRequest?.Id != requested
                || !_visualRequest.Approve(id, screen, Visual)) return false;
        }
        else
        {
            if (_visualRequest != null) return false;
            Visual.Authorize(id, screen, DateTimeOffset.UtcNow);
        }
        _screenChoice = screen;
        Voice.TraceScreenPermission(true, source, Visual.Once ? "once" : "session", screen.Device);
        ApplySize();
        UpdateStatus();
        return true;
    }

    /// <summary>
    /// Pausing also declines a pending request and stops a response that is being answered.
    /// </summary>
    public void PauseVisual()
    {
        Visual.Pause(); _visualRequest?.Decline();
        if (Voice.IsAnswering) Voice.StopResponseAsync();
        UpdateStatus();
        _panel?.RefreshLive("capture");
    }

    /// <summary>
    /// Resumes only with a case selected; without one only the status is refreshed.
    /// </summary>
    public void ResumeVisual()
    {
        if (CurrentCase is { } caseId) Visual.Resume(caseId, DateTimeOffset.UtcNow);
        UpdateStatus();
        _panel?.RefreshLive("capture");
    }

    /// <summary>
    /// Stops automatic captures, cancels any pending request and stops a running answer.
    /// </summary>
    public void StopVisual() { Visual.Stop(); _visualRequest?.Cancel(); if (Voice.IsAnswering) Voice.StopResponseAsync(); UpdateStatus(); ApplySize(); _panel?.RefreshLive("capture"); }

    /// <summary>
    /// Declines only the current pending request with the matching id; any other id does nothing.
    /// </summary>
    public void DeclineVisual(Guid? requestId, string source = "page")
    {
        if (_visualRequest is { } request && request.Id == requestId && request.Pending)
        {
            request.Decline();
            Voice.TraceScreenPermission(false, source, request.Once ? "once" : "session", null);
        }
    }

    private async Task<bool> RequestVisualAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Authorizations stay per conversation: an active one covers
        // the question, while an old or in-flight request must not
        // capture without a decision that belongs to this conversation.
        if (Visual.CanCapture(CurrentCase, DateTimeOffset.UtcNow))
        { Voice.TraceScreenPermission(true, "already-active", Visual.Once ? "once" : "session", Visual.Screen?.Device); return true; }
        // A pending request for the same case is shared, so concurrent tool calls wait on the same
        // answer.
        if (_visualRequest is { Pending: true } reusable && reusable.CaseId == CurrentCase)
            // Several tool calls can arrive at once: they share the
            // bar's one request instead of replacing it.
            return await reusable.Answer.WaitAsync(token);
        // A request from another case or one no longer pending is cancelled and replaced.
        _visualRequest?.Cancel();
        // A new request asks for one screenshot unless the voice screenshot mode is session.
        var pending = new VisualConsentRequest(CurrentCase ?? throw new InvalidOperationException("case-required"), token, Voice.ScreenshotMode != "session");
        TrackVisualRequest(pending);
        token.ThrowIfCancellationRequested();
        UpdateStatus(); ApplySize();
        // When the caller cancels, the request is cancelled before rethrowing; the bar and the
        // capture page are refreshed in every outcome.
        try { return await pending.Answer.WaitAsync(token); }
        catch (OperationCanceledException) { pending.Cancel(); throw; }
        finally { UpdateStatus(); ApplySize(); _panel?.RefreshLive("capture"); }
    }

    /// <summary>
    /// Returns false when no request is pending. No declines and traces it; yes authorizes the
    /// screen chosen in the bar, or the default screen.
    /// </summary>
    public bool AnswerVisualByVoice(bool yes)
    {
        var request = _visualRequest;
        if (request is not { Pending: true }) return false;
        if (!yes)
        {
            request.Decline();
            Voice.TraceScreenPermission(false, "voice", request.Once ? "once" : "session", null);
            UpdateStatus(); ApplySize();
            return true;
        }
        return AuthorizeVisual(SelectedScreen() ?? DefaultScreen(), request.Id, CurrentCase, "voice");
    }

    /// <summary>
    /// Makes the request current and clears it when invalidated, but only while it is still
    /// current, closing a capture page that is open. A request already cancelled before the handler
    /// was attached is handled at once.
    /// </summary>
    private void TrackVisualRequest(VisualConsentRequest pending)
    {
        _visualRequest = pending;
        void Invalidated() => Dispatch(() =>
        {
            if (!ReferenceEquals(_visualRequest, pending)) return;
            _visualRequest = null;
            if (_panel?.Page == "capture") _panel.Close();
            UpdateStatus(); ApplySize();
        });
        pending.Invalidated += Invalidated;
        if (pending.Token.IsCancellationRequested || pending.Answer.IsCanceled) Invalidated();
    }

    /// <summary>
    /// Runs synchronously on the dispatcher. A photo chosen by the user takes precedence over a
    /// screenshot; otherwise an authorized capture is attached and the text tells the model whether
    /// one is available.
    /// </summary>
    private ScreenshotContext QuestionContext() => Dispatcher.Invoke(() =>
    {
        if (CurrentCase is not { } caseId)
            return new ScreenshotContext("", null, null, null, null);
        var text = Kira.VoiceCaseContext(Cases.Read(caseId));
        if (SelectedVoicePhoto is { } selected)
        {
            var (image, photo) = selected.Prepare(Cases, caseId);
            return new ScreenshotContext(
                text + "\nImage selected by user for this question: " + photo.Name + " · " + photo.AssetId,
                image, photo, null, null);
        }
        // With ReuseScreenshot set the call may return no image, leaving the model with the
        // earlier one.
        var (screenshot, source) = CaptureForQuestion(Voice.ReuseScreenshot);
        return new ScreenshotContext(
            text + (Visual.CanCapture(caseId, DateTimeOffset.UtcNow)
                ? "\nAttached image: current authorized screenshot (context for the question only: do not read, list or describe it unless the user asks)."
                : "\nNo screenshot authorized/available for this turn."),
            screenshot, null, source, null);
    });

    /// <summary>
    /// Returns no image without a case or permission. With reuse, a capture already taken for this
    /// case and revision also yields no new image. A screen whose pixels match the last capture
    /// returns that stored result without saving another asset.
    /// </summary>
    private (byte[] Image, ScreenCaptureReference? Source) CaptureForQuestion(bool reuse = false)
    {
        if (CurrentCase is not { } caseId || !Visual.CanCapture(caseId, DateTimeOffset.UtcNow))
            return default;
        if (reuse && _lastCapture is { } previous && previous.CaseId == caseId && previous.Revision == Visual.Revision)
            return default;
        try
        {
            // The screen is read only after the permission check above, so Screen is set.
            var bitmap = _captureScreen(Visual.Screen!);
            var pixelHash = PixelHash(bitmap);
            if (_lastCapture is { } last && last.CaseId == caseId
                && last.Revision == Visual.Revision && last.PixelHash == pixelHash)
                return (last.Image, last.Reference);
            var asset = SaveCapture(bitmap, caseId, "visual");
            Visual.Captured();
            // Both axes use the width ratio: 2560 × 1440 becomes 1280 × 720, while a screen up to
            // 1280 wide keeps its size.
            var reduced = new TransformedBitmap(bitmap, new ScaleTransform(Math.Min(1, 1280.0 / bitmap.PixelWidth), Math.Min(1, 1280.0 / bitmap.PixelWidth)));
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(reduced));
            using var stream = new MemoryStream(); encoder.Save(stream);
            // A PNG above 2,000,000 bytes throws; the catch below stops automatic captures and
            // rethrows.
            if (stream.Length > 2_000_000) throw new InvalidOperationException("visual-size");
            // The reference records both the original and the sent size.
            var shared = new ScreenCaptureReference(asset.Id, caseId, Visual.Revision,
                bitmap.PixelWidth, bitmap.PixelHeight, reduced.PixelWidth,
                reduced.PixelHeight, asset.Sha256);
            // Stored so an unchanged screen in the same case and revision returns this PNG next
            // time.
            _lastCapture = (caseId, Visual.Revision, pixelHash, stream.ToArray(), shared);
            UpdateStatus(); _panel?.RefreshLive("capture", "photos");
            return (_lastCapture.Value.Image, shared);
        }
        catch
        {
            // A failed capture stops automatic captures; the caller
            // reports the error.
            Visual.Stop(); UpdateStatus(); ApplySize();
            throw;
        }
    }

    private static string PixelHash(BitmapSource bitmap)
    {
        // Bytes per row are rounded up to whole bytes, e.g. 1920 pixels at 32 bits give 7680 bytes
        // per row.
        var stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    /// Describes the program on the authorized screen for KIRA's
    /// consultation: the foreground window's program when it can be
    /// read, otherwise the text recognized in the case's latest
    /// authorized screenshot of the last ten minutes. Returns null when
    /// nothing is authorized or readable.
    private async Task<System.Text.Json.Nodes.JsonObject?> ScreenProgramContextAsync(
        Guid caseId, CancellationToken token)
    {
        // IO, access, invalid-operation, invalid-data and argument errors make the whole method
        // return null.
        try
        {
            // The permission is checked on the dispatcher before any
            // read.
            bool ScreenAuthorized() => CurrentCase == caseId
                && Visual.CanCapture(caseId, DateTimeOffset.UtcNow);
            // Nothing is read when the case is no longer current or captures are not allowed.
            if (!await Dispatcher.InvokeAsync(ScreenAuthorized)) return null;
            // Live read: a blocking query that must not run on the UI
            // thread.
            var screen = await Task.Run(
                () => ProgramScreenReader.ReadForeground(Environment.ProcessId), token);
            // A readable foreground program is used directly; only otherwise does the OCR fallback
            // run.
            if (screen?.Program != null)
                return ProgramScreenReader.Context(screen);
            // The permission is checked again on the dispatcher, and only visual captures of the
            // case from the last ten minutes that are not removed qualify; the newest one wins.
            var fallback = await Dispatcher.InvokeAsync(() =>
            {
                if (!ScreenAuthorized()) return default((Guid Id, string Path)?);
                var asset = Cases.Read(caseId).Assets
                    .Where(a => a.Kind == "visual" && !a.Removed
                        && a.ReceivedAt > DateTimeOffset.UtcNow.AddMinutes(-10))
                    .OrderByDescending(a => a.ReceivedAt).FirstOrDefault();
                return asset == null ? default((Guid Id, string Path)?)
                    : (asset.Id, Cases.OriginalPath(asset));
            });
            // No capture, or a file no longer on disk, gives null.
            if (fallback is not ({ } capture, { } capturePath)
                || !File.Exists(capturePath)) return null;
            // The capture file is recognized, its text lines are searched for a program, and the
            // capture id is added to the context.
            var ocr = await WindowsOcr.RecognizeAsync(
                await File.ReadAllBytesAsync(capturePath, token), token);
            return ScreenProgram.Context(ScreenProgram.Detect(
                ScreenProgram.Lines(ocr)), capture);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException or ArgumentException)
        { return null; }
    }

    /// <summary>
    /// The PNG is written to a temporary file under the settings root, imported into the case under
    /// a local-time name, and the temporary file is deleted whether or not the import succeeds.
    /// </summary>
    public CaseAsset SaveCapture(BitmapSource bitmap, Guid id, string kind)
    {
        var path = Path.Combine(SettingsStore.Root, "capture-" + Guid.NewGuid().ToString("N") + ".png");
        try { ImageFiles.SavePng(bitmap, path); return Cases.Import(id, path, kind, "Jalmera-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png"); }
        finally { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Throws without a case and does nothing when a receiver already runs. Each incoming offer is
    /// published as PendingOffer and waits for AnswerOffer or the receiver's token; the offer is
    /// cleared on the dispatcher either way.
    /// </summary>
    public async Task StartReceiverAsync()
    {
        var id = CurrentCase ?? throw new InvalidOperationException("case-required");
        if (Receiver != null) return;
        ReceiverError = null;
        var receiver = new LocalSendReceiver(Cases, id, async (offer, token) =>
        {
            // Continuations run asynchronously, so TrySetResult from a button click does not
            // continue the receiver's work inline on the dispatcher.
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Dispatcher.InvokeAsync(() =>
            {
            PendingOffer = offer;
            _offerAnswer = answer;
            UpdateStatus(); _panel?.RefreshLive("phone");
            });
            try { return await answer.Task.WaitAsync(token); }
            finally { await Dispatcher.InvokeAsync(() => { PendingOffer = null; _offerAnswer = null; UpdateStatus(); _panel?.RefreshLive("phone"); }); }
        });
        // Example receipt: file name, the first 8 hex digits of the case id and the local time
        // received.
        receiver.Received += asset => Dispatch(() =>
        { Receipt = asset.OriginalName + " · " + asset.CaseId.ToString("N")[..8] + " · " + asset.ReceivedAt.ToLocalTime().ToString("t"); _panel?.RefreshLive("phone", "photos"); });
        receiver.DiscoveryError += error => Dispatch(() => { ReceiverError = error; _panel?.RefreshLive("phone"); });
        // Receiver is assigned only after a successful start; a failed start disposes the receiver
        // and rethrows.
        try { await receiver.StartAsync(53317, true, _lifetime.Token, false); Receiver = receiver; }
        catch { await receiver.DisposeAsync(); throw; }
        _panel?.RefreshLive("phone");
    }
    /// <summary>
    /// Does nothing without a pending offer; TrySetResult ignores answers after the first.
    /// </summary>
    public void AnswerOffer(bool accept) => _offerAnswer?.TrySetResult(accept);
    /// <summary>
    /// A pending offer is declined first so its wait ends before the receiver is disposed.
    /// </summary>
    public async Task StopReceiverAsync()
    {
        AnswerOffer(false);
        var receiver = Receiver; Receiver = null;
        if (receiver != null) await receiver.DisposeAsync();
        PendingOffer = null; _panel?.RefreshLive("phone");
    }

    /// <summary>
    /// The first close is cancelled and starts asynchronous shutdown, and closes requested while it
    /// runs are cancelled too. Edits that cannot be flushed keep the window open. When cleanup
    /// ends, the Close in finally passes because _cleanupFinished is set.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_cleanupFinished) return;
        e.Cancel = true;
        if (_closing) return;
        // Edits that cannot be flushed keep the window open.
        if (_panel != null && !_panel.FlushEdits()) return;
        // The window is disabled and captures and consent stop before cancellation reaches every
        // operation using the lifetime token.
        _closing = true; IsEnabled = false; Visual.Stop(); _visualRequest?.Cancel();
        _lifetime.Cancel();
        // Yields to the dispatcher at Background priority so queued higher-priority work runs
        // before shutdown continues.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try { await StopReceiverAsync(); }
        catch (Exception error) { Trace.TraceError("LocalSend shutdown: {0}", error.GetType().Name); }
        try { await VoiceLifecycle.TurnOffAsync(Voice); }
        catch (Exception error) { Trace.TraceError("Voice shutdown: {0}", error.GetType().Name); }
        finally
        {
            _wave.Frame = new PlaybackFrame(false, Array.Empty<float>(), 0, null);
            // The wave is cleared, cleanup is marked finished and the workspace panel closes
            // before the final Close.
            _cleanupFinished = true; _panel?.Close(); Close();
        }
    }
}
