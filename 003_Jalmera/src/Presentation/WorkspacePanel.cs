using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jalmera.Platform;
using Jalmera.Services;
using Jalmera.Services.Kira;
using Jalmera.Services.Updates;
using Jalmera.Voice;
using Microsoft.Win32;

namespace Jalmera.Presentation;

/// <summary>Independent cases, photos, authorized phone reception, capture review and local-network diagnostics.</summary>
public sealed class WorkspacePanel : Window
{
    private DispatcherTimer? _paymentWatch;
    private DateTimeOffset _paymentWatchUntil;
    private string _billingNote = "";
    private readonly MainWindow _main;
    private readonly StackPanel _body;
    private readonly TextBlock _title;
    private readonly TextBlock _case;
    private readonly Button _back;
    private readonly Button _close;
    private readonly ScrollViewer _scroll;
    private Func<bool>? _saveEdits;
    private BitmapSource? _capturePreview;
    private Guid? _captureCase;
    private Guid? _photo;
    private int _photoPage;
    private bool _busy;
    private string? _codeEmail;
    private string _codeNote = "";
    private DateTimeOffset _lastRequestCheck;
    private string _legalNote = "";

    // Every visible time of the billing pages spells out the machine this workshop uses.
    private static string When(DateTimeOffset? at) =>
        at is { } a
            ? a.ToLocalTime().ToString(
                  Language.Code == "en" ? "dddd, MMMM d, yyyy 'at' h:mm tt" : "dddd d 'de' MMMM 'de' yyyy, HH:mm",
                  CultureInfo.GetCultureInfo(Language.Code == "en" ? "en-US" : "es-MX")) +
              Language.T(" (hora de este equipo)", " (this computer's time)")
            : "—";

    // ── subscription -----------------------------------------------------------

    private void SubscriptionPage()
    {
        var kira = _main.Kira;
        if (!KiraConfiguration()) return;
        if (!kira.SignedIn)
        {
            Text(Language.T("Crea tu cuenta o entra con tu correo para ver tu suscripción.",
                "Create your account or sign in with your email to see your subscription."));
            Nav(Row(), Language.T("Crear cuenta o entrar", "Create account or sign in"), "login");
            return;
        }
        Text(Language.T("Plan mensual KIRA · USD $39.99 al mes · renovación automática",
            "KIRA monthly plan · USD $39.99 per month · automatic renewal"), true);
        if (_billingNote.Length > 0) Text(_billingNote);
        var status = Text(Language.T("Comprobando con KIRA…", "Checking with KIRA…"));
        var box = new StackPanel();
        _body.Children.Add(box);
        // The check runs after this method returns so the page appears at once with "Checking with
        // KIRA…"; the result is then drawn into box, which keeps its place even though more
        // controls may follow it in the body.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            KiraSubscription subscription;
            try { subscription = await kira.SubscriptionAsync(); }
            catch (KiraException error)
            {
                status.Text = Language.T("No se pudo comprobar el estado de tu suscripción ahora mismo",
                                  "Your subscription status could not be checked right now") +
                              " (" + KiraError(error) +
                              Language.T("). Esto no significa que no tengas suscripción.",
                                  "). This does not mean you have no subscription.");
                // The retry button goes into the async box, not the body, so it sits under the
                // status line where the failure is reported.
                AsyncButton(Row(box), Language.T("Volver a comprobar", "Check again"),
                    () => { Reload(); return Task.CompletedTask; });
                return;
            }
            // The user may have navigated away while the request was in flight, so a late answer
            // must not draw subscription details into whatever page now owns the body.
            if (Page != "subscription") return;
            status.Text = (subscription.Environment == "test"
                              ? Language.T("[Modo de prueba de Stripe: no hay cobros reales] ", "[Stripe test mode: no real charges] ")
                              : "") +
                          Language.T("Cuenta: ", "Account: ") + (subscription.Email ?? "—") + " · " +
                          Language.T("Taller: ", "Workshop: ") + (subscription.Workshop ?? "—");
            SubscriptionDetails(box, subscription);
            // A subscription that already grants access makes any running payment watch pointless,
            // so it is stopped here too and not only by the timer.
            if (subscription.AccessOpen) StopPaymentWatch();
        });
    }

    /// <summary>A line drawn directly into the body, then moved into the async box.</summary>
    private TextBlock Line(StackPanel box, string text, bool heading = false)
    {
        var line = Text(text, heading);
        _body.Children.Remove(line);
        box.Children.Add(line);
        return line;
    }

    /// <summary>
    /// Same move as Line: Row appends to the body, and the row is taken back out and put into box
    /// so it lands at the box's position.
    /// </summary>
    private WrapPanel Row(StackPanel box)
    {
        var row = Row();
        _body.Children.Remove(row);
        box.Children.Add(row);
        return row;
    }

    /// <summary>Shows the subscription state with the actions that fit it.</summary>
    private void SubscriptionDetails(StackPanel box, KiraSubscription s)
    {
        // The access line is shared by several branches: exempt accounts never depend on billing,
        // and a known AccessUntil adds the end date, e.g. "Service: active until Friday…".
        var access = s.Exempt
            ? Language.T("Cuenta de administración: el servicio no depende de una suscripción.",
                "Administration account: the service does not depend on a subscription.")
            : !s.AccessOpen ? Language.T("Servicio: detenido", "Service: stopped")
            : Language.T("Servicio: activo", "Service: active") +
              (s.AccessUntil is { } until ? Language.T(" hasta el ", " until ") + When(until) : "");
        switch (s.State)
        {
            case "active":
                Line(box, Language.T("Estado: activa", "Status: active"), true);
                Line(box, Language.T("Próximo cobro: ", "Next charge: ") + When(s.PeriodEnd) + " · USD $39.99");
                Line(box, access);
                Manage(box, s, allowCancel: true);
                break;
            case "canceling":
                Line(box, Language.T("Estado: cancelada · no se volverá a cobrar",
                    "Status: cancelled · you will not be charged again"), true);
                Line(box, Language.T("Mantienes el servicio hasta el ", "You keep the service until ") +
                          When(s.EndsAt) + Language.T(". Ese día termina.", ". It ends that day."));
                Line(box, access);
                Manage(box, s, allowCancel: false);
                Line(box, Language.T("Si cambias de opinión, puedes renovarla desde «Gestionar " +
                                     "método de pago y recibos» antes de esa fecha.",
                    "If you change your mind, you can renew it from «Manage payment method and " +
                    "receipts» before that date."));
                break;
            // past_due and unpaid are treated alike: both mean the service is stopped until a
            // charge succeeds, so both offer retry and payment-method update.
            case "past_due":
            case "unpaid":
                Line(box, Language.T("Estado: pago rechazado", "Status: payment declined"), true);
                Line(box, Language.T("El último cobro no se pudo hacer y el servicio está detenido " +
                                     "hasta que se pague. Actualiza el método de pago o reintenta el pago.",
                    "The last charge could not be made and the service is stopped until it is paid. " +
                    "Update the payment method or retry the payment."));
                Line(box, access);
                {
                    var buttons = Row(box);
                    // Retrying a payment arms the watch because success is only known when KIRA
                    // reports open access, not when the browser page opens.
                    Open(buttons, Language.T("Reintentar el pago", "Retry the payment"),
                        t => _main.Kira.RetryPaymentAsync(t), watch: true);
                    Open(buttons, Language.T("Actualizar método de pago", "Update payment method"),
                        t => _main.Kira.PortalAsync(updatePayment: true, t));
                }
                Manage(box, s, allowCancel: true);
                break;
            // An incomplete payment gets only the complete-payment action; there is no management
            // row because nothing is running yet.
            case "incomplete":
                Line(box, Language.T("Estado: pago sin completar", "Status: payment not completed"), true);
                Line(box, Language.T("El pago necesita confirmarse. Hasta que Stripe lo confirme a KIRA, " +
                                     "el servicio no se activa.",
                    "The payment needs to be confirmed. Until Stripe confirms it to KIRA, the service " +
                    "is not active."));
                Open(Row(box), Language.T("Completar el pago", "Complete the payment"),
                    t => _main.Kira.RetryPaymentAsync(t), watch: true);
                break;
            case "paused":
                Line(box, Language.T("Estado: en pausa", "Status: paused"), true);
                Line(box, access);
                Manage(box, s, allowCancel: false);
                break;
            // Any state not listed above ends here: "none" shows no subscription, anything else is
            // treated as ended, with its end date when KIRA sends one.
            default:
                if (s.Exempt) Line(box, access, true);
                else
                {
                    Line(box, s.State == "none"
                        ? Language.T("Estado: sin suscripción", "Status: no subscription")
                        : Language.T("Estado: terminada", "Status: ended") +
                          (s.EndedAt is { } e ? " · " + When(e) : ""), true);
                    // Open access with an end date but no subscription means access granted
                    // outside billing; the text tells the user that subscribing now starts billing
                    // today rather than after that date.
                    if (s.AccessOpen && s.AccessUntil is { } revocable)
                        Line(box, Language.T("Tu acceso actual fue aprobado por el administrador hasta el ",
                                      "Your current access was approved by the administrator until ") +
                                  When(revocable) +
                                  Language.T(". Puedes suscribirte ya; el cobro mensual empieza hoy.",
                                      ". You can subscribe now; monthly billing starts today."));
                    else Line(box, access);
                    // A suspended or cancelled workshop cannot pay, so the sign-up form is
                    // withheld and only the reason is shown.
                    if (s.AccessStatus is "suspended" or "cancelled")
                        Line(box, AccessText(s.AccessStatus!));
                    else
                    {
                        BeforeSubscribing(box);
                        if (s.CanManage) Manage(box, s, allowCancel: false);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Builds the consent form; the pay button stays disabled until both boxes are ticked, and the
    /// ticks are also sent to KIRA so the server can refuse on its own.
    /// </summary>
    private void BeforeSubscribing(StackPanel box)
    {
        Line(box, Language.T("Antes de contratar", "Before subscribing"), true);
        Line(box, Language.T(
            "• Importe: USD $39.99 al mes. Stripe muestra el total exacto antes de pagar; " +
            "KIRA no calcula impuestos adicionales en este momento.\n" +
            "• Periodicidad: mensual, con renovación automática el mismo día de cada mes " +
            "hasta que la canceles.\n" +
            "• Cancelación: en «Mi suscripción», cuando quieras. No se vuelve a cobrar y " +
            "mantienes el servicio hasta el fin del período ya pagado; la fecha se muestra " +
            "antes de confirmar.\n" +
            "• Reembolsos: todavía no hay una política de reembolsos publicada.\n" +
            "• Desinstalar Jalmera no cancela la suscripción.",
            "• Amount: USD $39.99 per month. Stripe shows the exact total before you pay; " +
            "KIRA does not currently calculate additional taxes.\n" +
            "• Billing: monthly, renewing automatically on the same day each month until you cancel.\n" +
            "• Cancellation: in «My subscription», at any time. You are not charged again and you " +
            "keep the service until the end of the period already paid; the date is shown before " +
            "you confirm.\n" +
            "• Refunds: no refund policy has been published yet.\n" +
            "• Uninstalling Jalmera does not cancel the subscription."));
        Nav(Row(box), Language.T("Leer los términos completos", "Read the full terms"), "legal");
        // Both boxes start unticked; consent must be an explicit action each time this page is
        // drawn.
        var terms = Consent(box, Language.T(
            "He leído y acepto los Términos del servicio KIRA (versión 2026-11-05.3, 5 de noviembre de 2026).",
            "I have read and accept the KIRA Terms of Service (version 2026-11-05.3, 5 de noviembre de 2026; Spanish text)."));
        var renewal = Consent(box, Language.T(
            "Acepto que la suscripción se renueve automáticamente cada mes por USD $39.99 hasta que la cancele.",
            "I agree that the subscription renews automatically every month for USD $39.99 until I cancel it."));
        var pay = Open(Row(box), Language.T("Suscribirme · USD $39.99 al mes", "Subscribe · USD $39.99 per month"),
            t => _main.Kira.CheckoutAsync(terms.IsChecked == true, renewal.IsChecked == true, t), watch: true);
        // The button also depends on _busy, so it is not re-enabled by a tick while another action
        // is running.
        void refresh() => pay.IsEnabled = terms.IsChecked == true && renewal.IsChecked == true && !_busy;
        // Checked and Unchecked are both needed: listening to one would leave the button enabled
        // after a box is cleared.
        foreach (var box2 in new[] { terms, renewal })
        {
            box2.Checked += (_, _) => refresh();
            box2.Unchecked += (_, _) => refresh();
        }
        // Applies the initial state once, so the button starts disabled with both boxes unticked.
        refresh();
        Line(box, Language.T(
            "Para pagar tienes que marcar las dos casillas. Se abre la página de pago " +
            "segura de Stripe; Jalmera no ve ni guarda los datos de tu tarjeta. KIRA guarda " +
            "la versión de los términos que aceptaste y la fecha. El servicio se activa " +
            "cuando Stripe confirma el pago a KIRA.",
            "You must tick both boxes to pay. Stripe's secure payment page opens; Jalmera does not " +
            "see or store your card details. KIRA records the version of the terms you accepted " +
            "and the date. The service activates once Stripe confirms the payment to KIRA."));
    }

    /// <summary>
    /// The label is set both as visible content and as the automation name, so screen readers read
    /// the same text the user sees.
    /// </summary>
    private CheckBox Consent(StackPanel box, string label)
    {
        var box2 = new CheckBox
        {
            IsChecked = false,
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = Brushes.WhiteSmoke,
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 620 }
        };
        // The content is a wrapping TextBlock, which does not give the checkbox a name by itself.
        AutomationProperties.SetName(box2, label);
        box.Children.Add(box2);
        return box2;
    }

    private void Manage(StackPanel box, KiraSubscription s, bool allowCancel)
    {
        // Accounts that KIRA says cannot manage billing get no management row at all.
        if (!s.CanManage) return;
        var row = Row(box);
        Open(row, Language.T("Gestionar método de pago y recibos", "Manage payment method and receipts"),
            t => _main.Kira.PortalAsync(updatePayment: false, t));
        if (allowCancel)
            Button(row, Language.T("Cancelar suscripción", "Cancel subscription"), () => CancelForm(box, s), help: null);
    }

    /// <summary>Opens a Stripe page in the browser. Opening a page never counts as payment — only
    /// KIRA's own subscription state does, which is why a payment page arms a short watch.</summary>
    private Button Open(WrapPanel row, string label,
        Func<CancellationToken, Task<(string State, string? Url)>> get, bool watch = false)
    {
        return AsyncButton(row, label, async () =>
        {
            // Each known state from KIRA ends in a note plus reload and never opens a browser;
            // only an unlisted state with a URL reaches Process.Start.
            var (state, url) = await get(CancellationToken.None);
            switch (state)
            {
                case "terms-required": _billingNote = Language.T("Para contratar tienes que aceptar los términos y la renovación automática marcando las dos casillas. No se abrió ningún pago.", "To subscribe you must accept the terms and automatic renewal by ticking both boxes. No payment was opened."); Reload(); return;
                case "terms-outdated": _billingNote = Language.T("Los términos de KIRA cambiaron y este Jalmera muestra una versión anterior. Actualiza Jalmera antes de contratar. No se abrió ningún pago.", "KIRA's terms changed and this Jalmera shows an older version. Update Jalmera before subscribing. No payment was opened."); Reload(); return;
                case "already-active": _billingNote = Language.T("Ya tienes una suscripción activa: no se creó otra.", "You already have an active subscription: no new one was created."); Reload(); return;
                // payment-pending with no page to open is reported the same as nothing-to-pay;
                // with a URL it falls through and opens that page.
                case "payment-pending" when url is null:
                case "nothing-to-pay": _billingNote = Language.T("No hay ningún pago pendiente que abrir ahora mismo.", "There is no pending payment to open right now."); Reload(); return;
                case "access-blocked": _billingNote = Language.T("El administrador suspendió o canceló este taller: no se puede pagar hasta que lo reactive.", "The administrator suspended or cancelled this workshop: payment is not possible until it is reactivated."); Reload(); return;
                case "exempt": _billingNote = Language.T("Esta cuenta no necesita suscripción.", "This account does not need a subscription."); Reload(); return;
                case "no-customer": _billingNote = Language.T("Todavía no hay datos de pago que gestionar.", "There are no payment details to manage yet."); Reload(); return;
            }
            // Any state not handled above that still has no URL is reported as an invalid answer
            // rather than opening an empty address.
            if (url is null) { _billingNote = Language.T("KIRA no devolvió una página de Stripe válida. Inténtalo de nuevo.", "KIRA did not return a valid Stripe page. Try again."); Reload(); return; }
            // UseShellExecute hands the URL to the system's default browser; without it the URL
            // would be treated as a program name.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            { _billingNote = Language.T("No se pudo abrir el navegador.", "The browser could not be opened."); Reload(); return; }
            // The note is set before Reload or StartPaymentWatch redraws the page, so the redrawn
            // page shows it.
            _billingNote = watch
                ? Language.T("Se abrió la página de Stripe en tu navegador. Cuando termines, vuelve " +
                             "aquí: Jalmera comprueba solo con KIRA si el pago quedó confirmado. Si " +
                             "cancelas allí, puedes retomarlo con el mismo botón; no se duplica nada.",
                    "Stripe's page opened in your browser. When you finish, come back here: Jalmera " +
                    "checks with KIRA by itself whether the payment was confirmed. If you cancel " +
                    "there, you can resume with the same button; nothing is duplicated.")
                : Language.T("Se abrió el portal de Stripe en tu navegador. Al volver, este estado se actualiza.",
                    "Stripe's portal opened in your browser. When you come back, this status updates.");
            // Only payment pages start the watch; the portal just reloads, since its changes show
            // on the next check.
            if (watch) StartPaymentWatch();
            else Reload();
            // Minimizing comes last so the panel is redrawn with the note before it steps aside
            // for the browser.
            StepAsideForBrowser();
        });
    }

    /// <summary>True while Jalmera is watching for a Stripe confirmation.</summary>
    public bool PaymentInProgress => _paymentWatch?.IsEnabled == true;

    /// <summary>Minimizes the panel so it does not hide the Stripe page opened in the browser.</summary>
    private void StepAsideForBrowser()
    {
        // A hidden or already minimized panel is left as it is.
        if (!IsVisible || WindowState == WindowState.Minimized) return;
        WindowState = WindowState.Minimized;
    }

    /// <summary>Brings the minimized panel back next to the bar once a confirmed payment arrives.</summary>
    private void ComeBackFromBrowser()
    {
        // Only a panel this code minimized earlier is brought back; a panel the user restored or
        // closed is not moved.
        if (!IsVisible || WindowState != WindowState.Minimized) return;
        WindowState = WindowState.Normal;
        // Restoring alone could leave the panel where it was before; placing it again puts it next
        // to the bar's current position.
        PlaceNearBar();
    }

    /// <summary>
    /// Every call restarts the ten-minute window, so a second payment attempt gets a full period of
    /// its own.
    /// </summary>
    private void StartPaymentWatch()
    {
        _paymentWatchUntil = DateTimeOffset.UtcNow.AddMinutes(10);
        // The timer is created once and reused; Background priority keeps its ticks behind input
        // and rendering.
        _paymentWatch ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            { Interval = TimeSpan.FromSeconds(6) };
        // Removing before adding keeps exactly one handler, however many times the watch is
        // started.
        _paymentWatch.Tick -= PaymentWatchTick;
        _paymentWatch.Tick += PaymentWatchTick;
        _paymentWatch.Start();
        // Reload right after starting so the page shows the pending state without waiting for the
        // first six-second tick.
        Reload();   // show the "comprobando con KIRA…" state right away
    }

    private void StopPaymentWatch() => _paymentWatch?.Stop();

    /// <summary>
    /// Runs every six seconds for at most ten minutes, about a hundred checks, and stops at once if
    /// the user signs out.
    /// </summary>
    private async void PaymentWatchTick(object? sender, EventArgs e)
    {
        // Both the deadline and the sign-in are checked before each request, so an expired watch
        // never calls KIRA again.
        if (DateTimeOffset.UtcNow > _paymentWatchUntil || !_main.Kira.SignedIn) { StopPaymentWatch(); return; }
        try
        {
            var subscription = await _main.Kira.SubscriptionAsync();
            // Closed access keeps the watch running; only an open-access answer counts as a
            // confirmed payment.
            if (!subscription.AccessOpen) return;
            StopPaymentWatch();
            _billingNote = Language.T("Pago confirmado por Stripe a KIRA. El servicio está activo.",
                "Payment confirmed by Stripe to KIRA. The service is active.");
            // The main window is told to resync so the rest of the app sees the new access state
            // too.
            _main.SyncKira();
            // The page is redrawn only if it is still the subscription page and no action is
            // running, so a half-finished action is not wiped.
            if (Page == "subscription" && !_busy) Reload();
            ComeBackFromBrowser();
        }
        catch (KiraException) { /* keeps trying until the period ends */ }
    }

    /// <summary>
    /// Cancelling asks for the account email; KIRA compares it, and a mismatch leaves the
    /// subscription untouched.
    /// </summary>
    private void CancelForm(StackPanel box, KiraSubscription s)
    {
        // The box is cleared so the confirmation form replaces the subscription details instead of
        // being added below them.
        box.Children.Clear();
        Line(box, Language.T("Cancelar la suscripción", "Cancel the subscription"), true);
        // The period end shown here comes from the subscription read when the page was drawn.
        Line(box, Language.T("No se volverá a cobrar. Mantienes el servicio hasta el ",
                      "You will not be charged again. You keep the service until ") + When(s.PeriodEnd) +
                  Language.T(". Para confirmar, escribe el correo de tu cuenta.", ". To confirm, type your account email."));
        var label = Line(box, Language.T("Correo de la cuenta", "Account email"));
        var email = new TextBox { MinHeight = 34, Margin = new Thickness(0, -5, 0, 12), MaxLength = 254 };
        AutomationProperties.SetName(email, label.Text);
        box.Children.Add(email);
        // An empty line reserved for the result, so a failed attempt can be reported without
        // rebuilding the form.
        var result = Line(box, "");
        var row = Row(box);
        AsyncButton(row, Language.T("Confirmar la cancelación", "Confirm cancellation"), async () =>
        {
            var (state, end) = await _main.Kira.CancelAsync(email.Text);
            switch (state)
            {
                // Only success leaves the form; the end date returned by KIRA is stored in the
                // note for the redrawn page.
                case "ok": _billingNote = Language.T("Cancelación confirmada. No se volverá a cobrar. Mantienes el servicio hasta el ", "Cancellation confirmed. You will not be charged again. You keep the service until ") + When(end) + "."; Reload(); return;
                // A mismatch keeps the form and the typed email so the user can correct it.
                case "email-mismatch": result.Text = Language.T("Ese no es el correo de esta cuenta. No se canceló nada.", "That is not this account's email. Nothing was cancelled."); return;
                case "no-subscription": result.Text = Language.T("No hay una suscripción que cancelar.", "There is no subscription to cancel."); return;
                // Unknown states show the raw code, so nothing KIRA answers is dropped silently.
                default: result.Text = Language.T("No se pudo cancelar: ", "Could not cancel: ") + state; return;
            }
        });
        // "Do not cancel" only redraws; nothing was sent.
        Button(row, Language.T("No cancelar", "Do not cancel"), Reload);
    }

    public string Page { get; private set; } = "home";

    public void PlaceNearBar()
    {
        // Placement needs both native windows; before either has a handle there are no bounds to
        // measure, so the call is skipped.
        if (new WindowInteropHelper(this).Handle is 0 || new WindowInteropHelper(_main).Handle is 0) return;
        var bar = DesktopScreens.WindowBounds(_main);
        var host = DesktopScreens.Nearest(bar);
        // The panel size is in device-independent units scaled by the monitor's DPI, e.g. 660 ×
        // 1.5 = 990 pixels wide at 150 %.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        DesktopScreens.Place(this, DesktopScreens.PlacePanel(host.Work, bar, _main.Vertical,
            (int)(660 * scale), (int)(580 * scale)), true);
    }

    /// <summary>Commits an edit before leaving; an invalid vehicle/case value stays and reports instead of losing the user's work or losing the case.</summary>
    public bool FlushEdits() => _saveEdits?.Invoke() ?? true;

    /// <summary>Returns false when the page still contains an invalid edit.</summary>
    public bool Navigate(string page)
    {
        // Leaving is refused while the current page holds an edit that cannot be saved, so the
        // typed values stay on screen.
        if (!FlushEdits()) return false;
        // The handler belongs to the page being left; clearing it keeps the next page from saving
        // an old case's fields.
        _saveEdits = null;
        // Preview, selected photo and page number reset only when the page really changes;
        // reloading the same page keeps them.
        if (page != Page)
        {
            _capturePreview = null;
            _photo = null;
            _photoPage = 0;
        }
        Page = page;
        Reload();
        _scroll.ScrollToTop();
        return true;
    }

    /// <summary>Re-reads the current page when a background check changes the state; it never
    /// disturbs a running action or a pending case edit.</summary>
    public void RefreshLive(params string[] pages)
    {
        // Background refreshes are skipped during a running action or a page with an edit handler,
        // since Reload would throw those away.
        if (pages.Contains(Page) && !_busy && _saveEdits is null) Reload();
    }

    /// <summary>
    /// Redraws the whole current page from scratch; any page-local state not held in fields is
    /// lost.
    /// </summary>
    public void Reload()
    {
        _body.Children.Clear();
        // Clearing the handler here pairs with the page builders: only the case details page sets
        // it again while drawing.
        _saveEdits = null;
        _back.Content = Language.T("Inicio", "Home");
        _close.Content = Language.T("Recoger panel", "Close panel");
        _back.ToolTip = Language.T("Volver a Inicio", "Back to Home");
        _close.ToolTip = Language.T("Conservar la barra y recoger este panel", "Keep the bar and close this panel");
        _case.Text = _main.CaseLabel;
        _case.TextTrimming = TextTrimming.CharacterEllipsis;
        _case.TextWrapping = TextWrapping.NoWrap;
        // The label is trimmed to one line, so the full text is kept in the tooltip.
        _case.ToolTip = _case.Text;
        Title = "Jalmera · " + PageTitle();
        // The automation name follows the title so assistive tools announce the current page.
        AutomationProperties.SetName(this, Title);
        _title.Text = PageTitle();
        try
        {
            switch (Page)
            {
                case "home": Home(); break;
                case "cases": Cases(); break;
                case "case": CaseDetails(); break;
                case "photos": Photos(); break;
                case "phone": Phone(); break;
                case "capture": Capture(); break;
                case "voice": Voice(); break;
                case "connection": Connection(); break;
                case "settings": Settings(); break;
                case "login":
                case "register":
                case "access-request": KiraAccount(); break;
                case "payments":
                case "invoices":
                case "subscription": SubscriptionPage(); break;
                case "account":
                case "profile": AccountPage(); break;
                case "memory": MemoryPage(); break;
                case "app-update": AppUpdate(); break;
                case "legal": LegalPage(); break;
                // Pages not listed fall to the pending page, which only has content for update
                // pages.
                default: PendingPage(); break; // knowledge-update stays the only service that may honestly be pending
            }
        }
        catch (Exception error) { Text(Language.Error(error)); }
    }

    private string PageTitle() => Page switch
    {
        "cases" => Language.T("Casos", "Cases"),
        "case" => Language.T("Datos del caso", "Case details"),
        "photos" => Language.T("Fotos e imágenes", "Photos and images"),
        "phone" => Language.T("Celular · LocalSend", "Phone · LocalSend"),
        "capture" => "Screenshot",
        "voice" => Language.T("Voz y sonido", "Voice and sound"),
        "connection" => Language.T("Conexión", "Connection"),
        "settings" => Language.T("Ajustes", "Settings"),
        "account" or "profile" => Language.T("Mi cuenta", "My account"),
        "login" or "register" or "access-request" => Language.T("Cuenta de KIRA", "KIRA account"),
        "payments" or "invoices" or "subscription" => Language.T("Mi suscripción", "My subscription"),
        "app-update" => Language.T("Actualizar aplicación", "Update application"),
        "knowledge-update" => Language.T("Actualizar conocimiento", "Update knowledge"),
        "legal" => Language.T("Legal y privacidad", "Legal and privacy"),
        "memory" => Language.T("Memoria de KIRA", "KIRA memory"),
        _ => Language.T("Asistencia Jalmera", "Jalmera assistance")
    };

    /// <summary>
    /// Every Text call appends to the body at the current end, so the order of calls is the order
    /// on screen.
    /// </summary>
    private TextBlock Text(string text, bool heading = false)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = heading ? 17 : 14,
            FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = heading ? Brushes.WhiteSmoke : Brushes.LightSteelBlue
        };
        _body.Children.Add(block);
        return block;
    }

    private WrapPanel Row()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        _body.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Clicks go through the main window's Run, which handles errors from the action, so handlers
    /// here can throw.
    /// </summary>
    private Button Button(Panel parent, string label, Action action, bool enabled = true,
        string? help = null)
    {
        var button = new Button
        {
            Content = label,
            IsEnabled = enabled,
            ToolTip = help ?? label,
            MaxWidth = 550
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetHelpText(button, help ?? label);
        // Synchronous buttons do not check _busy; only AsyncButton blocks a second action while
        // one is running.
        button.Click += (_, _) => _main.Run(action);
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// One async action at a time across the whole panel: _busy is shared, so a second button is
    /// ignored until the first finishes.
    /// </summary>
    private Button AsyncButton(Panel parent, string label, Func<Task> action, bool enabled = true,
        string? help = null)
    {
        var button = new Button { Content = label, IsEnabled = enabled, ToolTip = help ?? label, MaxWidth = 550 };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) =>
        {
            if (_busy) return;
            _busy = true; button.IsEnabled = false;
            try { await _main.RunAsync(action); }
            finally { _busy = false; button.IsEnabled = enabled; }
        };
        parent.Children.Add(button);
        return button;
    }

    private void Nav(Panel parent, string label, string page) =>
        Button(parent, label, () => Navigate(page));

    /// <summary>
    /// Single-line fields allow 200 characters and multiline 8000; the label is a separate Text
    /// placed just above, pulled closer by the negative top margin.
    /// </summary>
    private TextBox Field(string label, string value = "", bool multiline = false, bool enabled = true)
    {
        Text(label);
        var box = new TextBox
        {
            Text = value,
            IsEnabled = enabled,
            Margin = new Thickness(0, -5, 0, 12),
            AcceptsReturn = multiline,
            MinHeight = multiline ? 68 : 34,
            MaxLength = multiline ? 8000 : 200,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = multiline ? 180 : 40
        };
        AutomationProperties.SetName(box, label);
        _body.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Returns true after drawing a prompt when no case is selected, so callers stop drawing their
    /// own page.
    /// </summary>
    private bool NeedsCase()
    {
        if (_main.CurrentCase is not null) return false;
        Text(Language.T("Elige o crea un caso para mantener las imágenes y los datos en el camión correcto.",
            "Choose or create a case to keep images and data with the correct truck."));
        Nav(Row(), Language.T("Ir a Casos", "Go to Cases"), "cases");
        return true;
    }

    private void Home()
    {
        Text(Language.T("Para talleres, técnicos independientes y camioneros. No necesitas tener un taller.",
            "For workshops, independent technicians and truck drivers. Owning a workshop is not required."));
        var row = Row();
        Nav(row, Language.T("Casos", "Cases"), "cases");
        Nav(row, Language.T("Fotos", "Photos"), "photos");
        Nav(row, "Screenshot", "capture");
        Nav(row, Language.T("Voz y sonido", "Voice and sound"), "voice");
        row = Row();
        Nav(row, Language.T("Mi cuenta", "My account"), "account");
        // Workshop editions do not show Connection on Home; they reach it from Settings.
        if (!Deployment.Current.Workshop) Nav(row, Language.T("Conexión", "Connection"), "connection");
        Nav(row, Language.T("Ajustes", "Settings"), "settings");
        Nav(row, Language.T("Legal y privacidad", "Legal and privacy"), "legal");
        Text(Language.T("Tus casos se guardan en esta computadora. KIRA será el servicio privado que administrará Jalmera; todavía no está conectado.",
            "Cases are saved on this computer. KIRA will be the private service that manages Jalmera; it is not connected yet."));
        Text(Language.T("Jalmera observa y orienta. No pulsa botones, escribe en otros programas ni cambia parámetros del camión.",
            "Jalmera observes and guides. It does not click buttons, type in other programs or change truck parameters."));
        Text(Language.T("Datos locales: ", "Local data: ") + _main.SettingsStore.Root);
    }

    private void Cases()
    {
        // Case creation uses an async button so creating and selecting happen as one action
        // guarded by _busy.
        Text(Language.T("Un caso por asistencia y camión. Al cambiar de caso se detienen voz, captura automática y recepción del celular.",
            "One case per assistance session and truck. Switching cases stops voice, automatic capture and phone reception."));
        var description = Field(Language.T("Descripción del caso nuevo · obligatoria", "New case description · required"), multiline: true);
        AsyncButton(Row(), Language.T("Crear y seleccionar caso", "Create and select case"), async () =>
        {
            var created = _main.Cases.Create(description.Text);
            await _main.SelectCaseAsync(created.Id);
        });
        var search = Field(Language.T("Buscar por descripción, notas, matrícula o VIN", "Search description, notes, plate or VIN"));
        var list = new StackPanel();
        _body.Children.Add(list);
        void refresh()
        {
            list.Children.Clear();
            var matches = _main.Cases.Search(search.Text);
            // At most 100 matches are drawn; the notice below says so when more exist.
            foreach (var item in matches.Take(100))
            {
                // A separate local per item so each button selects its own case.
                var c = item;
                AsyncButton(list, c.ToString(), () => _main.SelectCaseAsync(c.Id));
            }
            // The empty and over-limit messages are mutually exclusive; the read-error notice can
            // appear with either.
            if (matches.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = Language.T("No hay casos coincidentes.", "No matching cases."),
                    Margin = new Thickness(0, 5, 0, 10)
                });
            if (matches.Count > 100)
                list.Children.Add(new TextBlock { Text = Language.T("Mostrando 100 casos. Afina la búsqueda.", "Showing 100 cases. Refine your search.") });
            if (_main.Cases.ReadErrors.Count > 0)
                list.Children.Add(new TextBlock { Text = Language.T("No se pudieron leer algunos casos. Sus archivos se conservaron.", "Some cases could not be read. Their files were preserved.") });
        }
        // Each keystroke redraws only the list, not the page, so the search field keeps focus.
        search.TextChanged += (_, _) => refresh();
        refresh();
    }

    /// <summary>
    /// Edits are kept in memory and saved by the _saveEdits handler on leave, close or explicit
    /// save; a failed save keeps the page open.
    /// </summary>
    private void CaseDetails()
    {
        if (NeedsCase()) return;
        var id = _main.CurrentCase!.Value;
        var c = _main.Cases.Read(id);
        // dirty lives in this drawing of the page; the handler captures it, so a redraw starts a
        // fresh, clean form.
        var dirty = false;
        var row = Row();
        Nav(row, Language.T("Fotos", "Photos"), "photos");
        Nav(row, "Screenshot", "capture");
        Nav(row, Language.T("Otros casos", "Other cases"), "cases");
        if (_main.Kira.Configured) Nav(row, Language.T("Memoria de KIRA", "KIRA memory"), "memory");
        AsyncButton(row, Language.T("Cerrar caso", "Close case"), () => _main.CloseCaseAsync());

        var description = Field(Language.T("Descripción · obligatoria", "Description · required"), c.Description, multiline: true);
        Text(Language.T("Datos del camión · todos opcionales", "Truck details · all optional"), true);
        var vin = Field("VIN", c.Truck.Vin);
        var plate = Field(Language.T("Matrícula · opcional", "License plate · optional"), c.Truck.Plate);
        var model = Field(Language.T("Marca y modelo · opcionales", "Make and model · optional"), c.Truck.MakeModel);
        var year = Field(Language.T("Año · opcional", "Year · optional"), c.Truck.Year);
        var engine = Field(Language.T("Motor · opcional", "Engine · optional"), c.Truck.Engine);
        var mileage = Field(Language.T("Kilometraje / millas · opcional", "Mileage · optional"), c.Truck.Mileage);
        var notes = Field(Language.T("Notas", "Notes"), c.Notes, multiline: true);
        var status = Text(Language.T("Guardado localmente", "Saved locally"));

        // Any change in any field marks the form dirty; the text is not checked until save.
        foreach (var box in new[] { description, vin, plate, model, year, engine, mileage, notes })
            box.TextChanged += (_, _) =>
            {
                dirty = true;
                status.Text = Language.T("Cambios pendientes. Se guardarán al salir de este panel.",
                    "Unsaved changes. They will be saved when you leave this panel.");
            };
        // Returns false when saving throws, which FlushEdits passes on to stop navigation or
        // closing.
        _saveEdits = () =>
        {
            // Clean forms report success without writing, so leaving an untouched case does
            // nothing.
            if (!dirty) return true;
            try
            {
                _main.Cases.SaveDetails(id, description.Text,
                    new TruckData
                    {
                        Vin = vin.Text,
                        Plate = plate.Text,
                        MakeModel = model.Text,
                        Year = year.Text,
                        Engine = engine.Text,
                        Mileage = mileage.Text
                    },
                    notes.Text);
                dirty = false;
                status.Text = Language.T("Guardado localmente", "Saved locally");
                // The header label is refreshed because the saved description or truck data may
                // change how the case is labelled.
                _case.Text = _main.CaseLabel;
                return true;
            }
            catch (Exception error) { status.Text = Language.Error(error); return false; }
        };
        var actions = Row();
        Button(actions, Language.T("Guardar caso", "Save case"), () => _saveEdits());
        Button(actions, Language.T("Exportar caso (.zip)", "Export case (.zip)"), () =>
        {
            // Exporting first saves, so the zip holds the values on screen; a failed save stops
            // the export.
            if (!_saveEdits()) return;
            var dialog = new SaveFileDialog
            {
                Title = Language.T("Exportar este caso", "Export this case"),
                FileName = $"Jalmera-{id.ToString("N").Substring(0, 8)}.zip",
                Filter = "ZIP|*.zip",
                DefaultExt = ".zip"
            };
            if (dialog.ShowDialog(this) == true)
            {
                _main.Cases.Export(id, dialog.FileName, Language.T("Caso Jalmera", "Jalmera case"));
                status.Text = Language.T("Caso exportado con sus imágenes originales y metadatos de rotación.",
                    "Case exported with original images and rotation metadata.");
            }
        });
    }

    /// <summary>
    /// Shows either one selected photo or a page of 24 thumbnails, newest first.
    /// </summary>
    private void Photos()
    {
        if (NeedsCase()) return;
        var c = _main.Cases.Read(_main.CurrentCase!.Value);
        var caseId = c.Id;
        // A selected photo that was removed or no longer exists falls back to the grid and the
        // selection is dropped.
        if (_photo is { } photoId &&
            c.Assets.SingleOrDefault(a => a.Id == photoId && !a.Removed) is { } selected)
        {
            PhotoPreview(selected);
            return;
        }
        else if (_photo is not null) _photo = null;
        var row = Row();
        Button(row, Language.T("Subir foto", "Upload photo"), () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = Language.T("Seleccionar fotos para este caso", "Select photos for this case"),
                Filter = Language.T("Imágenes", "Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // The dialog is modal but the case can still change behind it; importing into a case
            // the user has left is refused.
            if (_main.CurrentCase != caseId) throw new InvalidOperationException("case-changed");
            int imported = 0; var rejected = new List<string>();
            // Each file is imported on its own so one bad file does not stop the rest; failures
            // are listed after the count.
            foreach (var file in dialog.FileNames)
            {
                try { _main.Cases.Import(caseId, file, "photo", null); imported++; }
                catch (Exception error) { rejected.Add(Path.GetFileName(file) + ": " + Language.Error(error)); }
            }
            // Reload first, then the result lines, so the messages appear below the refreshed grid
            // instead of being cleared.
            Reload();
            Text(Language.T("Importadas: ", "Imported: ") + imported);
            foreach (var reason in rejected) Text(reason);
        });
        Button(row, Language.T("Pegar imagen", "Paste image"), () =>
        {
            var image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
            if (image is null)
            {
                Text(Language.T("El portapapeles no contiene una imagen.", "The clipboard does not contain an image."));
                return;
            }
            _main.SaveCapture(image, caseId, "clipboard");
            Reload();
        });
        Nav(row, Language.T("Conectar celular", "Connect phone"), "phone");
        Nav(row, Language.T("Datos del caso", "Case details"), "case");
        Text(Language.T("Selecciona una miniatura para ampliar, girar, guardar una copia o quitarla del caso. El archivo original se conserva.",
            "Select a thumbnail to zoom, rotate, save a copy or remove it from the case. The original file is preserved."));
        var items = c.Assets.Where(a => !a.Removed).OrderByDescending(a => a.ReceivedAt).ToArray();
        if (items.Length == 0)
        {
            Text(Language.T("Este caso aún no tiene imágenes.", "This case has no images yet."));
            return;
        }
        // The page index is clamped after removals; with 25 items the last page is (25 - 1) / 24 =
        // 1.
        _photoPage = Math.Clamp(_photoPage, 0, (items.Length - 1) / 24);
        var grid = Row();
        // Page n shows items n×24 to n×24+23; page 1 of 25 items shows just the 25th.
        foreach (var asset in items.Skip(_photoPage * 24).Take(24))
        {
            var panel = new StackPanel { Width = 140 };
            // A file that fails to load shows its error in the tile instead of breaking the whole
            // grid.
            try
            {
                panel.Children.Add(new System.Windows.Controls.Image
                {
                    Source = ImageFiles.Load(_main.Cases.OriginalPath(asset), 140, asset.Rotation),
                    Height = 90,
                    Stretch = Stretch.Uniform
                });
            }
            catch (Exception error)
            {
                panel.Children.Add(new TextBlock { Text = Language.Error(error), TextWrapping = TextWrapping.Wrap });
            }
            panel.Children.Add(new TextBlock
            {
                Text = asset.OriginalName,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40,
                FontSize = 12
            });
            panel.Children.Add(new TextBlock
            {
                Text = $"{Kind(asset.Kind)} · {asset.ReceivedAt.ToLocalTime():g}",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 10
            });
            Button(grid, asset.OriginalName, () =>
            {
                _photo = asset.Id;
                Reload();
            }).Content = panel;
        }
        var paging = Row();
        Button(paging, Language.T("Anterior", "Previous"), () =>
        {
            _photoPage--;
            Reload();
        }, _photoPage > 0);
        Button(paging, Language.T("Siguiente", "Next"), () =>
        {
            _photoPage++;
            Reload();
        }, (_photoPage + 1) * 24 < items.Length);
        // Shows the visible range, e.g. "25–30 / 30" on the second page of 30 items.
        Text($"{_photoPage * 24 + 1}–{Math.Min((_photoPage + 1) * 24, items.Length)} / {items.Length}");
    }

    /// <summary>
    /// Unlisted kinds, including uploaded files, are shown as Photo.
    /// </summary>
    private static string Kind(string kind) => kind switch
    {
        "phone" => Language.T("Celular", "Phone"),
        "capture" => Language.T("Captura", "Screenshot"),
        "visual" => Language.T("Asistencia visual", "Visual assistance"),
        "clipboard" => Language.T("Portapapeles", "Clipboard"),
        _ => Language.T("Foto", "Photo")
    };

    private void PhotoPreview(CaseAsset asset)
    {
        var row = Row();
        Button(row, Language.T("← Miniaturas", "← Thumbnails"), () =>
        {
            _photo = null;
            Reload();
        });
        // The photo is attached to the next voice turns; selecting it does not send it yet.
        AsyncButton(row, Language.T("Usar esta foto en conversación", "Use this photo in conversation"),
            () => _main.UsePhotoAsync(asset.CaseId, asset.Id, true));
        Button(row, Language.T("Girar 90°", "Rotate 90°"), () =>
        {
            // Rotation is stored with the asset; the file on disk is loaded with that rotation
            // applied.
            _main.Cases.Rotate(asset.CaseId, asset.Id, 90);
            Reload();
        });
        Button(row, Language.T("Guardar como", "Save as"), () =>
        {
            var dialog = new SaveFileDialog
            {
                Title = Language.T("Guardar una copia", "Save a copy"),
                FileName = Path.GetFileNameWithoutExtension(asset.OriginalName) + "-Jalmera.png",
                DefaultExt = ".png",
                Filter = "PNG|*.png"
            };
            if (dialog.ShowDialog(this) == true)
            {
                _main.Cases.SaveAs(asset, dialog.FileName);
                Text(Language.T("Copia guardada. Original conservado.", "Copy saved. Original preserved."));
            }
        });
        AsyncButton(row, Language.T("Quitar del caso", "Remove from case"), async () =>
        {
            // Removal asks first because it cannot be undone from this page, even though the
            // original file stays in local data.
            if (MessageBox.Show(this,
                    Language.T("¿Quitar esta imagen del caso? El original se conservará en los datos locales.",
                        "Remove this image from the case? The original will remain in local data."),
                    "Jalmera", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A photo prepared for voice is released before removal so the conversation never
            // points at a removed asset.
            if (_main.SelectedVoicePhoto?.AssetId == asset.Id) await _main.ClearVoicePhotoAsync();
            _main.Cases.Remove(asset.CaseId, asset.Id);
            _photo = null;
            Reload();
        });
        Text(asset.OriginalName);
        // Width 0 loads the image without reducing it, unlike the 140-pixel thumbnails.
        Zoom(ImageFiles.Load(_main.Cases.OriginalPath(asset), 0, asset.Rotation));
        Text(Language.T("Recibida: ", "Received: ") + asset.ReceivedAt.ToLocalTime().ToString("g") + " · " + Kind(asset.Kind));
    }

    /// <summary>
    /// The starting zoom fits the image into about 540 × 290 and never enlarges it: a 1080 × 580
    /// image starts at 0.5.
    /// </summary>
    private void Zoom(BitmapSource bitmap)
    {
        var fit = Math.Min(1.0, Math.Min(540.0 / bitmap.PixelWidth, 290.0 / bitmap.PixelHeight));
        var image = new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Stretch.Fill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        AutomationProperties.SetName(image, Language.T("Vista ampliada", "Image preview"));
        var scroll = new ScrollViewer
        {
            Content = image,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 300,
            Background = Brushes.Black
        };
        // The minimum is 5 % or the fit value if smaller, so a very large image can still start
        // fully visible.
        var slider = new Slider
        {
            Minimum = Math.Min(0.05, fit),
            Maximum = 4,
            Value = fit,
            SmallChange = 0.1,
            LargeChange = 0.5,
            Margin = new Thickness(0, 4, 0, 8)
        };
        AutomationProperties.SetName(slider, "Zoom");
        var l = Text("Zoom");

        void resize()
        {
            // Image size is set explicitly from pixel size times zoom, with Stretch.Fill, so the
            // scroll viewer scrolls over the zoomed image.
            image.Width = bitmap.PixelWidth * slider.Value;
            image.Height = bitmap.PixelHeight * slider.Value;
            l.Text = "Zoom · " + slider.Value.ToString("P0");
        }
        slider.ValueChanged += (_, _) => resize();
        // Called once so the image has its size before any slider movement.
        resize();
        _body.Children.Add(slider);
        _body.Children.Add(scroll);
    }

    /// <summary>
    /// Signed-in users see their session page; signed-out users see either a pending access request
    /// or the sign-up form.
    /// </summary>
    private void KiraAccount()
    {
        var kira = _main.Kira;
        if (!KiraConfiguration()) return;
        if (kira.SignedIn)
        {
            Text(Language.T("Sesión iniciada: ", "Signed in: ") + (kira.StoredEmail() ?? "—"), true);
            if (kira.AccessState is { } accessState) Text(AccessText(accessState), true);
            Nav(Row(), Language.T("Mi suscripción", "My subscription"), "subscription");
            Text(Language.T("Taller: ", "Workshop: ") + (kira.State.WorkshopName ??
                 Language.T("se asigna al activar el servicio", "assigned when the service is active")));
            // Workshop editions show the sync state and sign-out only; the workshop switch, memory
            // and owner mode are for other editions.
            if (Deployment.Current.Workshop)
            {
                Text(Language.T("Estado: ", "Status: ") + kira.Connection().Item2 +
                     Language.T(". Jalmera sincroniza solo al abrirse, cada pocos minutos y al volver la conexión.",
                         ". Jalmera synchronizes by itself on start, every few minutes and when the connection returns."));
                KiraNotices();
                AsyncButton(Row(), Language.T("Cerrar sesión", "Sign out"), async () =>
                {
                    await kira.SignOutAsync();
                    Reload();
                });
                Text(Language.T("Para volver a entrar se usa la misma cuenta: tu correo y el código que te " +
                                "envía KIRA. Cerrar sesión no borra casos ni fotos de este equipo.",
                    "To come back in you use the same account: your email and the code KIRA sends you. " +
                    "Signing out does not delete cases or photos on this computer."));
            }
            else
            {
                var row = Row();
                AsyncButton(row, Language.T("Cambiar de taller", "Change workshop"), async () =>
                {
                    // The workshop list is fetched when the button is pressed, and the picker row
                    // is appended below the current page.
                    var workshops = await kira.WorkshopsAsync();
                    var picker = Row();
                    foreach (var workshop in workshops)
                        Button(picker, (workshop.Kind == "personal" ? Language.T("Personal", "Personal") : workshop.Name) +
                             (kira.State.WorkshopId == workshop.Id ? " ✓" : ""), () =>
                             {
                                 // After switching workshops the main window resyncs so cases and
                                 // memories follow the chosen workshop.
                                 kira.SelectWorkshop(workshop);
                                 _main.SyncKira();
                                 Reload();
                             });
                });
                AsyncButton(row, Language.T("Cerrar sesión", "Sign out"), async () =>
                {
                    await kira.SignOutAsync();
                    Reload();
                });
                // The memory link shows the count of proposals awaiting review, e.g. "KIRA memory
                // (3)".
                Nav(row, Language.T("Memoria de KIRA", "KIRA memory") + (kira.PendingReview().Count > 0
                    ? $" ({kira.PendingReview().Count})" : ""), "memory");
                Text(Language.T("Cerrar sesión no borra casos, fotos ni pendientes de este equipo; " +
                                "se enviarán al volver a iniciar sesión.",
                    "Signing out does not delete cases, photos or pending items on this computer; " +
                    "they are sent after signing in again."));
                KiraSyncSummary();
                KiraNotices();
                if (!Deployment.Current.Workshop) OwnerMode();
            }
            return;
        }
        var pending = kira.PendingRequest();
        if (pending is not null) AccessRequestPending(pending);
        else KiraSignUp();
    }

    /// <summary>Step one of signing up: email plus workshop name. The email belongs to the user, so a
    /// second workshop can use the very same one; an existing account is switched over to the code
    /// sign-in instead of failing with "already registered".</summary>
    private void KiraSignUp()
    {
        var kira = _main.Kira;
        // While a code is awaited for an email, this page shows the code step instead of the form,
        // and stays there across reloads.
        if (_codeEmail is { } awaiting) { KiraCode(awaiting); return; }
        Text(Language.T("Crea tu cuenta de KIRA", "Create your KIRA account"), true);
        Text(Language.T("Escribe tu correo y el nombre de tu taller. Después pasarás al pago del " +
                        "plan mensual (USD $39.99). Si ya tienes cuenta, escribe solo tu correo.",
            "Enter your email and your workshop name. Then you go to the monthly plan payment " +
            "(USD $39.99). If you already have an account, enter only your email."));
        var email = Field(Language.T("Correo electrónico", "Email"));
        var workshop = Field(Language.T("Nombre del taller (solo la primera vez)", "Workshop name (first time only)"));
        var status = Text("");
        AsyncButton(Row(), Language.T("Continuar", "Continue"), async () =>
        {
            string result;
            try { result = await kira.RegisterAsync(email.Text, workshop.Text, Language.Code); }
            catch (KiraException error) { status.Text = KiraError(error); return; }
            switch (result)
            {
                // A new account goes straight to the subscription page, since paying is the next
                // step.
                case "ok": Navigate("subscription"); _main.SyncKira(); return;
                case "exists":
                    // The account exists: a code to the same address is the whole sign-in.
                    _codeEmail = email.Text.Trim().ToLowerInvariant();
                    // A send failure does not stop the switch to the code page; the error is kept
                    // in _codeNote and shown there.
                    try { await kira.SendCodeAsync(_codeEmail); _codeNote = ""; }
                    catch (KiraException error) { _codeNote = CodeError(error); }
                    Reload();
                    break;
                case "invalid:workshop":
                    // A workshop-name error with an empty name means the email is new and a name
                    // is needed to create the account.
                    status.Text = string.IsNullOrWhiteSpace(workshop.Text)
                        ? Language.T("No hay ninguna cuenta con ese correo. Escribe también el nombre del taller para crearla.",
                            "There is no account with that email. Also enter the workshop name to create it.")
                        : Language.T("Revisa el nombre del taller (2 a 120 caracteres).",
                            "Check the workshop name (2 to 120 characters).");
                    break;
                case "invalid:email": status.Text = Language.T("Revisa el correo.", "Check the email."); return;
                case "busy":
                    status.Text = Language.T("Hay demasiados registros en este momento. Inténtalo en una hora.",
                        "Too many sign-ups right now. Try again in an hour."); break;
                default: status.Text = Language.T("No se pudo crear la cuenta: ", "The account could not be created: ") + result; break;
            }
        });
    }

    /// <summary>Step two for an existing account: KIRA mails a code, entering it signs the owner in —
    /// every workshop of that address is available. Password sign-in stays for older accounts.</summary>
    private void KiraCode(string email)
    {
        var kira = _main.Kira;
        Text(Language.T("Entra en tu cuenta", "Sign in to your account"), true);
        Text(Language.T("Ya existe una cuenta con ", "An account already exists for ") + email +
             Language.T(". Te enviamos un código a ese correo: escríbelo aquí. Es la misma cuenta y el " +
                        "mismo taller; no hay que pagar otra vez si tu suscripción está vigente.",
                 ". We sent a code to that email: type it here. It is the same account and the same " +
                 "workshop; you do not pay again if your subscription is current."));
        if (_codeNote.Length > 0) Text(_codeNote);
        var code = Field(Language.T("Código del correo", "Code from the email"));
        var status = Text("");
        var row = Row();
        AsyncButton(row, Language.T("Entrar", "Sign in"), async () =>
        {
            // Only a successful verify clears the code state; a failure keeps the user on this
            // page.
            try { await kira.VerifyCodeAsync(email, code.Text); }
            catch (KiraException error)
            {
                // These three codes are all shown as a wrong or expired code, which is the likely
                // cause when a code is typed.
                status.Text = error.Code is "otp_expired" or "invalid_credentials" or "http-403"
                    ? Language.T("Código incorrecto o vencido. Pide otro.", "Wrong or expired code. Ask for another one.")
                    : KiraError(error);
                return;
            }
            _codeEmail = null; _codeNote = "";
            Navigate("subscription");
            _main.SyncKira();
        });
        AsyncButton(row, Language.T("Enviar otro código", "Send another code"), async () =>
        {
            try { await kira.SendCodeAsync(email); status.Text = Language.T("Código enviado.", "Code sent."); }
            catch (KiraException error) { status.Text = CodeError(error); }
        });
        // Clearing the awaited email returns to the first sign-up step.
        Button(row, Language.T("Usar otro correo", "Use another email"), () => { _codeEmail = null; _codeNote = ""; Reload(); });
        Text(Language.T("¿Tu cuenta es anterior y tiene contraseña? Puedes entrar con ella:",
            "Is your account older and has a password? You can sign in with it:"));
        var password = new PasswordBox { MinHeight = 34, Margin = new Thickness(0, -5, 0, 12), MaxLength = 128 };
        AutomationProperties.SetName(password, Language.T("Contraseña", "Password"));
        _body.Children.Add(password);
        AsyncButton(Row(), Language.T("Entrar con contraseña", "Sign in with password"), async () =>
        {
            try { await kira.SignInAsync(email, password.Password); }
            catch (KiraException error) { status.Text = KiraError(error); return; }
            // The password box is cleared as soon as sign-in succeeds.
            password.Clear(); _codeEmail = null; _codeNote = "";
            Navigate("subscription");
            _main.SyncKira();
        });
    }

    /// <summary>
    /// Codes about sending email get their own wording here; anything else shows the raw code.
    /// </summary>
    private static string CodeError(KiraException e) => e.Code switch
    {
        "over_email_send_rate_limit" or "email_address_not_authorized" =>
            Language.T("KIRA todavía no puede enviar el código a este correo (el envío de correos " +
                       "del servicio está pendiente de configurar). Si tu cuenta tiene contraseña, " +
                       "entra con ella.",
                "KIRA cannot send the code to this email yet (the service's email sending is pending " +
                "setup). If your account has a password, sign in with it."),
        "over_request_rate_limit" => Language.T("Demasiadas peticiones seguidas. Espera un minuto y pide otro código.",
            "Too many requests. Wait a minute and ask for another code."),
        _ => Language.T("No se pudo enviar el código: ", "The code could not be sent: ") + e.Code
    };

    /// <summary>A request waiting for the administrator, shown where the sign-up form was, with a manual
    /// check and a way to withdraw it from this computer. Opening the page checks once by itself.</summary>
    private void AccessRequestPending(KiraAccessRequest pending)
    {
        var kira = _main.Kira;
        Text(Language.T("Solicitud de acceso enviada", "Access request sent"), true);
        Text(Language.T("Taller: ", "Workshop: ") + pending.Workshop + " · " + pending.Email);
        Text(Language.T("Esperando la aprobación del administrador. Jalmera lo comprueba cada vez que " +
                        "abres esta página; al aprobarse, la sesión se inicia sola.",
            "Waiting for the administrator's approval. Jalmera checks each time you open this page; " +
            "once approved, it signs in by itself."));
        var status = Text("");
        // Records the time first, so a failing check still counts toward the 60-second gap.
        async Task check()
        {
            _lastRequestCheck = DateTimeOffset.UtcNow;
            string result;
            try { result = await kira.CheckRequestAsync(); }
            catch (KiraException error) { status.Text = KiraError(error); return; }
            // Approval reloads this page, which then finds the session signed in and shows the
            // account page.
            if (result == "approved") { Reload(); _main.SyncKira(); return; }    // reload keeps the case/voice pause
            status.Text = result switch
            {
                "pending" => Language.T("Todavía pendiente. Comprobado a las ", "Still pending. Checked at ") + DateTime.Now.ToString("t") + ".",
                "rejected" => Language.T("El administrador rechazó la solicitud. Puedes enviar otra.", "The administrator rejected the request. You can send another one."),
                _ => Language.T("La solicitud ya no existe. Puedes enviar otra.", "The request no longer exists. You can send another one.")
            };
            // Rejected or unknown requests reload so the sign-up form comes back; pending keeps
            // the page and its status line.
            if (result is "rejected" or "unknown") Reload();                     // sign-up form back
        }
        var row = Row();
        AsyncButton(row, Language.T("Comprobar ahora", "Check now"), check);
        Button(row, Language.T("Retirar solicitud de este equipo", "Remove request from this computer"), () => { kira.ForgetRequest(); Reload(); });
        // Entering the page asks once by itself — openings in a row never go around the limit.
        if (DateTimeOffset.UtcNow - _lastRequestCheck > TimeSpan.FromSeconds(60))
            _ = Dispatcher.InvokeAsync(() => check());
    }

    /// <summary>KIRA notices addressed to this user or to its workshop, each with a button to dismiss it.</summary>
    private void KiraNotices()
    {
        // Notices load after the page is drawn into their own box, so a slow answer does not hold
        // the rest of the page.
        var kira = _main.Kira;
        var box = new StackPanel();
        _body.Children.Add(box);
        _ = Dispatcher.InvokeAsync(async () =>
        {
            IReadOnlyList<(long Id, string Body, DateTimeOffset CreatedAt)> notices;
            try { notices = await kira.NoticesAsync(); }
            catch (KiraException) { return; }     // a notice that will not load must not break the page
            foreach (var (id, body, createdAt) in notices)
            {
                var text = new TextBlock
                {
                    Text = "🔔 " + body + " (" + createdAt.ToLocalTime().ToString("g") + ")",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 2)
                };
                var seen = new Button
                {
                    Content = Language.T("Entendido", "Got it"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                seen.Click += async (_, _) =>
                {
                    try
                    {
                        // The notice is removed from screen only after KIRA accepts that it was
                        // seen.
                        await kira.NoticeSeenAsync(id);
                        box.Children.Remove(text);
                        box.Children.Remove(seen);
                    }
                    catch (KiraException) { }    // stays; the next visit brings it back
                };
                box.Children.Add(text);
                box.Children.Add(seen);
            }
        });
    }

    /// <summary>
    /// Unknown states fall to a generic "no workshop with current access" text.
    /// </summary>
    private static string AccessText(string state) => state switch
    {
        "suspended" => Language.T("El acceso de este taller está suspendido por el administrador. Los casos de este equipo se conservan; consulta con el administrador.",
            "This workshop's access is suspended by the administrator. Cases on this computer are kept; contact the administrator."),
        "expired" => Language.T("El servicio no está activo: la suscripción no está al día (pago rechazado, cancelada o terminada). Revisa «Mi suscripción»; no hace falta volver a iniciar sesión.",
            "The service is not active: the subscription is not up to date (declined payment, cancelled or ended). Check «My subscription»; you do not need to sign in again."),
        "pending" => Language.T("Tu cuenta está creada. El servicio se activa cuando KIRA recibe la confirmación del pago: ve a «Mi suscripción».",
            "Your account is created. The service activates once KIRA receives the payment confirmation: go to «My subscription»."),
        "cancelled" => Language.T("El acceso de este taller fue cancelado.", "This workshop's access was cancelled."),
        _ => Language.T("Esta cuenta no tiene un taller con acceso vigente.", "This account has no workshop with current access.")
    };

    /// <summary>Owner mode: the password is created in the Control Center and never stored here;
    /// only the session expiry is kept.</summary>
    private void OwnerMode()
    {
        // With a known expiry the session is open and only logout is shown; otherwise the password
        // form.
        var kira = _main.Kira;
        Text(Language.T("Modo propietario", "Owner mode"), true);
        if (kira.OwnerExpires is { } until)
        {
            Text(Language.T("Activo hasta ", "Active until ") + until.ToLocalTime().ToString("t") +
                 Language.T(". Por voz puedes aprobar o rechazar pendientes, dar órdenes al investigador y al " +
                            "laboratorio, y consultar o cancelar tus órdenes.",
                     ". By voice you can approve or reject pending items, give orders to the researcher " +
                     "and the lab, and check or cancel your orders."));
            AsyncButton(Row(), Language.T("Cerrar modo propietario", "Close owner mode"), async () =>
            {
                await kira.OwnerLogoutAsync();
                Reload();
            });
            return;
        }
        Text(Language.T("Contraseña de propietario (se crea en el Centro de Control; no se guarda en este equipo)",
            "Owner password (created in the Control Center; not stored on this computer)"));
        var password = new PasswordBox { MinHeight = 34, Margin = new Thickness(0, -5, 0, 12), MaxLength = 128 };
        AutomationProperties.SetName(password, Language.T("Contraseña de propietario", "Owner password"));
        _body.Children.Add(password);
        var status = Text("");
        AsyncButton(Row(), Language.T("Entrar como propietario", "Enter owner mode"), async () =>
        {
            string result;
            try { result = await kira.OwnerLoginAsync(password.Password); }
            catch (KiraException error) { status.Text = KiraError(error); return; }
            // The password box is cleared whatever the answer.
            password.Clear();
            status.Text = result switch
            {
                "ok" => "",
                "no-password" => Language.T("Todavía no hay contraseña de propietario: créala en el " +
                                            "Centro de Control (botón «Propietario: Jalmera»).",
                    "There is no owner password yet: create it in the Control Center («Propietario: Jalmera»)."),
                _ when result.StartsWith("wrong-password") =>
                    Language.T("Contraseña incorrecta. Intentos antes del bloqueo de 15 min: ",
                        "Wrong password. Attempts before a 15 min lock: ") + result.Split(':')[1],
                _ when result.StartsWith("locked") =>
                    Language.T("Bloqueado por intentos fallidos durante 15 minutos.", "Locked for 15 minutes after failed attempts."),
                _ => Language.T("No se pudo abrir el modo propietario: ", "Owner mode could not be opened: ") + result
            };
            // Only success redraws; any other answer keeps the form with its message.
            if (result == "ok") Reload();
        });
    }

    /// <summary>
    /// Being online does not mean KIRA is set up, so an unconfigured KIRA is stated plainly instead
    /// of shown as connected.
    /// </summary>
    private void KiraStatus()
    {
        var kira = _main.Kira;
        if (!kira.Configured)
        {
            Text(Language.T("Sin configurar. Tener Wi-Fi, cable o Internet no confirma una conexión con KIRA.",
                "Not configured. Wi-Fi, cable or Internet access does not confirm a KIRA connection."));
            Nav(Row(), Language.T("Configurar KIRA", "Set up KIRA"), "login");
            return;
        }
        Text(kira.SignedIn
            ? Language.T("Sesión iniciada · ", "Signed in · ") + kira.StoredEmail()
            : Language.T("Configurado · sin sesión iniciada", "Configured · not signed in"));
        if (kira.SignedIn) KiraSyncSummary();
        else Nav(Row(), Language.T("Iniciar sesión en KIRA", "Sign in to KIRA"), "login");
    }

    /// <summary>KIRA's connection state, colored by what it is, with the next automatic retry or the
    /// last sync.</summary>
    private void KiraIndicator()
    {
        var kira = _main.Kira;
        var auto = _main.KiraAuto;
        var (state, label) = kira.Connection();
        // Shows syncing while a run is active, the next retry time when waiting, or the last sync
        // when the state is ok.
        var moment = auto.Running ? Language.T("sincronizando…", "synchronizing…")
            : state is "offline" or "pending" or "waiting" && auto.NextRun is { } next
                ? Language.T("reintento automático a las ", "automatic retry at ") + next.ToLocalTime().ToString("T")
            : state == "ok" && kira.State.LastSync is { } finished
                ? Language.T("última sincronización ", "last sync ") + finished.ToLocalTime().ToString("t")
            : "";
        var head = Text("● " + label + (moment.Length > 0 ? " · " + moment : ""), true);
        // Green for ok, orange for offline or access problems, gray for everything else.
        head.Foreground = state == "ok" ? Brushes.LightGreen
            : state is "offline" or "access" ? Brushes.Orange : Brushes.LightGray;
        // A fixed automation id lets automation find this line whatever its text or language.
        AutomationProperties.SetAutomationId(head, "KiraConnectionState");
        // Pending items travel on their own; there is nothing to press.
        if (state is "offline" or "pending")
            Text(Language.T("Lo pendiente se guarda en este equipo y se envía solo; no hace falta pulsar nada.",
                "Pending items stay on this computer and are sent by themselves; nothing needs to be pressed."));
    }

    /// <summary>The last sync and the count of items not yet uploaded.</summary>
    private void KiraSyncSummary()
    {
        var kira = _main.Kira;
        var state = kira.State;
        var pending = kira.Pending();
        Text(Language.T("Pendientes de enviar: ", "Pending upload: ") + pending +
             (state.Retries.Count > 0
                 ? Language.T(" · con reintento programado: ", " · scheduled retries: ") + state.Retries.Count
                 : ""));
        // Results starting with "errors:" are grouped as retried errors; other unknown results are
        // shown raw.
        var last = state.LastSync is { } at
            ? at.ToLocalTime().ToString("g") + " · " + (state.LastResult switch
            {
                "ok" => Language.T("correcta", "succeeded"),
                "offline" => Language.T("sin conexión; se reintentará", "offline; will retry"),
                null => "",
                { } result when result.StartsWith("errors:") => Language.T("con errores; se reintentarán", "with errors; they will be retried"),
                { } result => Language.T("error: ", "error: ") + result
            })
            : Language.T("nunca", "never");
        Text(Language.T("Última sincronización: ", "Last sync: ") + last);
    }

    /// <summary>
    /// Returns true when KIRA is set up; otherwise it draws the setup or repair text and returns
    /// false so the caller stops.
    /// </summary>
    private bool KiraConfiguration()
    {
        var kira = _main.Kira;
        if (kira.Configured) return true;
        Text(Language.T("KIRA todavía no está configurado en este equipo.", "KIRA is not set up on this computer yet."), true);
        // Workshop editions get their settings from the installer, so they are told to repair
        // instead of typing a key.
        if (Deployment.Current.Workshop)
        {
            Text(Language.T("Falta la configuración de KIRA de la instalación. Vuelve a ejecutar el instalador " +
                            "de Jalmera (Reparar); tus casos se conservan.",
                "The installation's KIRA settings are missing. Run the Jalmera installer again (Repair); " +
                "your cases are kept."));
            return false;
        }
        Text(Language.T("Introduce la clave publicable del proyecto (Supabase › Project Settings › " +
                        "API Keys › Publishable key). Es pública; nunca uses la clave secreta.",
            "Enter the project's publishable key (Supabase › Project Settings › API Keys › " +
            "Publishable key). It is public; never use the secret key."));
        var key = Field(Language.T("Clave publicable", "Publishable key"));
        var status = Text("");
        Button(Row(), Language.T("Guardar", "Save"), () =>
        {
            try
            {
                kira.Configure(KiraConfig.Create("https://kira-project.example", key.Text));
                Reload();
            }
            catch (InvalidDataException error)
            {
                // An administrative key is refused with its own message; any other format error
                // gets a generic one.
                status.Text = error.Message == "kira-admin-key"
                    ? Language.T("Esa es una clave administrativa. Jalmera solo acepta la clave publicable.",
                        "That is an administrative key. Jalmera only accepts the publishable key.")
                    : Language.T("La clave no tiene el formato esperado.", "The key does not have the expected format.");
            }
        });
        // Returns false even after drawing the key form, since KIRA is not yet configured while
        // this page is shown.
        return false;
    }

    private static string KiraError(KiraException e) => e.Code switch
    {
        "offline" or "timeout" => Language.T("Sin conexión con KIRA. Inténtalo de nuevo más tarde.", "No connection to KIRA. Try again later."),
        "invalid_credentials" => Language.T("Correo o contraseña incorrectos.", "Incorrect email or password."),
        "email_not_confirmed" => Language.T("Confirma tu correo antes de iniciar sesión.", "Confirm your email before signing in."),
        "user_already_exists" or "email_exists" => Language.T("Ya existe una cuenta con ese correo. Inicia sesión.", "An account with that email already exists. Sign in."),
        "weak_password" => Language.T("La contraseña es demasiado débil.", "The password is too weak."),
        "over_email_send_rate_limit" => Language.T("KIRA no pudo enviar el correo de confirmación: se alcanzó el límite de envíos por hora. La cuenta no se creó; inténtalo más tarde o pide una cuenta de prueba ya confirmada.",
            "KIRA could not send the confirmation email: the hourly sending limit was reached. The account was not created; try later or ask for a pre-confirmed test account."),
        "email_address_not_authorized" => Language.T("Este proyecto de pruebas solo puede enviar correos a miembros del equipo. La cuenta no se creó.",
            "This test project can only send emails to team members. The account was not created."),
        "over_request_rate_limit" => Language.T("Demasiados intentos seguidos. Espera unos minutos.", "Too many attempts. Wait a few minutes."),
        "signup_disabled" => Language.T("El registro de cuentas está desactivado en KIRA.", "Account sign-up is disabled in KIRA."),
        "email_address_invalid" or "validation_failed" => Language.T("Revisa el correo y la contraseña.", "Check the email and password."),
        "billing-not-configured" or "billing-env-mismatch" => Language.T("Los pagos de KIRA todavía no están configurados. Inténtalo más tarde.", "KIRA payments are not set up yet. Try again later."),
        "stripe-unavailable" or "register-failed" => Language.T("KIRA no pudo comunicarse con el servicio de pagos. Inténtalo de nuevo en unos minutos.", "KIRA could not reach the payment service. Try again in a few minutes."),
        "signed-out" => Language.T("La sesión terminó. Vuelve a entrar con tu correo.", "The session ended. Sign in again with your email."),
        _ when e.Code?.StartsWith("kira-access-") == true => AccessText(e.Code["kira-access-".Length..]),
        _ => Language.T("KIRA respondió con un error: ", "KIRA returned an error: ") + e.Code
    };

    private void AccountPage()
    {
        var kira = _main.Kira;
        if (!kira.Configured || !kira.SignedIn)
        {
            Text(Language.T("Tu cuenta de KIRA es tu correo y el nombre de tu taller. Se crea una sola vez; después pagas el plan mensual y entras directamente.",
                "Your KIRA account is your email and your workshop name. It is created once; then you pay the monthly plan and go straight in."));
            Nav(Row(), Language.T("Crear cuenta o entrar", "Create account or sign in"), "login");
            return;
        }
        Text(Language.T("Cuenta: ", "Account: ") + (kira.StoredEmail() ?? "—"), true);
        Text(Language.T("Taller: ", "Workshop: ") + (kira.State.WorkshopName ??
             Language.T("se asigna al activar el servicio", "assigned when the service is active")));
        var row = Row();
        Nav(row, Language.T("Mi suscripción", "My subscription"), "subscription");
        Nav(row, Language.T("Sesión y sincronización", "Session and sync"), "login");
        Text(Language.T("Pagos, recibos, método de pago y cancelación están en «Mi suscripción». " +
                        "Jalmera no recoge ni guarda números de tarjeta ni códigos de seguridad.",
            "Payments, receipts, payment method and cancellation are in «My subscription». " +
            "Jalmera does not collect or store card numbers or security codes."));
    }

    private void PendingPage()
    {
        Text(Language.T("Pendiente · servicio sin configurar", "Pending · service not configured"), true);
        switch (Page)
        {
            case "app-update" or "knowledge-update":
                Text(Language.T("Sin comprobar. No existe un servicio de actualizaciones conectado.",
                    "Not checked. No update service is connected."));
                Text(Language.T("Estados preparados: actualización pendiente, esperando el fin de la asistencia y error. Las futuras actualizaciones no interrumpirán una asistencia ni reiniciarán la computadora.",
                    "Prepared states: update available, waiting for assistance to finish and error. Future updates will not interrupt assistance or restart the computer."));
                var row = Row();
                PendingButton(row, Language.T("Buscar actualizaciones", "Check for updates"));
                PendingButton(row, Language.T("Aplicar al finalizar la asistencia", "Apply after assistance ends"));
                break;
        }
    }

    private void Phone()
    {
        if (NeedsCase()) return;
        // The name the phone sends to includes the first 8 hex digits of the case id, so the
        // transfer is matched to this case.
        var id = _main.CurrentCase!.Value;
        Text(Language.T("Usa LocalSend en el celular y la misma red local que esta computadora. No requiere QR, cuenta ni nube adicional.",
            "Use LocalSend on your phone on the same local network as this computer. No QR, account or additional cloud is required."));
        Text(Language.T("En LocalSend, toma o elige las fotos, revísalas y envíalas a: ",
            "In LocalSend, take or choose photos, review them and send them to: ") + "Jalmera · " + id.ToString("N").Substring(0, 8));
        Text(Language.T("Acepta cada envío aquí. La recepción seguirá habilitada para este caso hasta que la detengas, cambies de caso o cierres Jalmera.",
            "Accept each transfer here. Reception stays enabled for this case until you stop it, switch cases or close Jalmera."));
        var controls = Row();
        // Enable is offered only when no receiver exists and Stop only when one does.
        AsyncButton(controls, Language.T("Habilitar recepción", "Enable reception"), async () =>
        {
            await _main.StartReceiverAsync();
            Reload();
        }, _main.Receiver is null);
        AsyncButton(controls, Language.T("Detener recepción", "Stop reception"), async () =>
        {
            await _main.StopReceiverAsync();
            Reload();
        }, _main.Receiver is not null);
        Nav(controls, Language.T("Ver fotos", "View photos"), "photos");
        // A running receiver only means it is listening; the text avoids claiming a phone is
        // connected.
        Text(_main.Receiver?.Running == true
            ? Language.T("Receptor habilitado. No implica que haya un teléfono conectado.", "Receiver enabled. This does not mean a phone is connected.")
            : Language.T("Recepción detenida", "Reception stopped"), true);
        Text(Language.T("Carpeta dedicada: ", "Dedicated folder: ") + _main.Cases.Inbox(id));
        if (_main.Receiver is not null)
        {
            Text(Language.T("IPv4 local: ", "Local IPv4: ") + string.Join(", ", NetworkCheck.LocalLinks().Select(l => l.Address))
                + " · HTTPS 53317");
            Text(Language.T("Si no aparece Jalmera, añade esta IP manualmente en LocalSend. Windows puede pedir acceso a la red privada. Redes de invitados, aislamiento o un puerto ocupado pueden impedir la recepción.",
                "If Jalmera is not listed, add this IP manually in LocalSend. Windows may ask for private network access. Guest networks, isolation or a busy port may prevent reception."));
        }
        if (_main.ReceiverError is { } error)
            Text(Language.T("Descubrimiento no disponible: ", "Discovery unavailable: ") + error);
        if (_main.PendingOffer is { } o)
        {
            Text(Language.T("Envío pendiente de aceptar", "Transfer awaiting acceptance"), true);
            Text(o.Sender + " · " + o.CaseId.ToString("N").Substring(0, 8));
            // Sizes are shown in whole kilobytes, e.g. 2,560,000 bytes shows as 2,500 KB.
            foreach (var file in o.Files) Text(file.FileName + " · " + (file.Size / 1024.0).ToString("N0") + " KB");
            var decision = Row();
            Button(decision, Language.T("Aceptar en este caso", "Accept into this case"), () => _main.AnswerOffer(true));
            Button(decision, Language.T("Rechazar", "Decline"), () => _main.AnswerOffer(false));
        }
        if (_main.Receipt is { } receipt) Text(Language.T("Recibida y guardada: ", "Received and saved: ") + receipt);
        Text(Language.T("Formatos: PNG, JPEG, BMP, GIF y TIFF; hasta 25 MB por imagen. Si el celular usa HEIC, elige JPEG antes de enviar. El celular muestra el resultado del envío en LocalSend.",
            "Formats: PNG, JPEG, BMP, GIF and TIFF; up to 25 MB per image. If the phone uses HEIC, choose JPEG before sending. LocalSend shows the transfer result on the phone."));
    }

    private void Capture()
    {
        if (NeedsCase()) return;
        // The visual request id and case are read once when the page is drawn, so later answers
        // refer to this request.
        var requestId = _main.VisualRequestId;
        var requestCase = _main.CurrentCase;
        if (_main.VisualRequested)
        {
            Text(Language.T("Jalmera necesita ver la pantalla para continuar con tu pregunta.",
                "Jalmera needs to see the screen to continue with your question."), true);
            // Declining passes the request id so only that request is answered.
            Button(Row(), Language.T("Continuar sin captura", "Continue without screenshot"), () => _main.DeclineVisual(requestId, "page"));
        }
        if (_capturePreview is not null)
        {
            Text(Language.T("Vista previa · todavía no guardada", "Preview · not saved yet"), true);
            Zoom(_capturePreview);
            var row = Row();
            // A preview may be saved only to the case it was taken in; if the case changed it is
            // refused.
            Button(row, Language.T("Guardar en este caso", "Save to this case"), () =>
            {
                var captureCase = _captureCase;
                if (captureCase != _main.CurrentCase || captureCase is null)
                    throw new InvalidOperationException("case-required");
                // The preview is saved before it is cleared, and Reload runs before the
                // confirmation so the text stays visible.
                _main.SaveCapture(_capturePreview!, captureCase.Value, "capture");
                _capturePreview = null;
                Reload();
                Text(Language.T("Captura guardada en el caso.", "Screenshot saved to the case."));
            });
            Button(row, Language.T("Descartar", "Discard"), () =>
            {
                _capturePreview = null;
                Reload();
            });
            return;
        }
        Text(Language.T("Elige la pantalla. Se capturará su contenido visible y podrás revisarlo antes de guardarlo. Las ventanas de Jalmera se excluyen cuando Windows lo permite.",
            "Choose a screen. Its visible content will be captured for review before saving. Jalmera windows are excluded when Windows supports it."));
        var screens = new ComboBox
        {
            ItemsSource = DesktopScreens.All(),
            SelectedIndex = 0,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 12)
        };
        AutomationProperties.SetName(screens, Language.T("Pantalla a capturar", "Screen to capture"));
        _body.Children.Add(screens);
        Button(Row(), Language.T("Capturar y revisar", "Capture and review"), () =>
        {
            if (screens.SelectedItem is not DesktopScreen screen) return;
            _captureCase = _main.CurrentCase;
            // A manual capture is held as an unsaved preview until the user saves or discards it.
            _capturePreview = DesktopScreens.CaptureForJalmera(screen);
            Reload();
        }, enabled: !_main.Visual.Active);
        Text(Language.T("Asistencia visual automática", "Automatic visual assistance"), true);
        if (_main.Visual.Active)
        {
            Text((_main.Visual.Paused ? Language.T("Pausada", "Paused")
                     : Language.T("Pantalla autorizada para este caso", "Screen authorized for this case")) +
                 " · " + _main.Visual.Count + Language.T(" capturas", " screenshots"));
            Text(Language.T("Se toma una captura nueva al preparar una pregunta de voz que usa la pantalla. " +
                            "El permiso termina al retirarlo, cambiar o cerrar el caso, o cerrar Jalmera.",
                "A fresh screenshot is taken when preparing a voice question that uses the screen. " +
                "Permission ends when revoked, when switching or closing the case, or when closing Jalmera."));
            var visual = Row();
            Button(visual, _main.Visual.Paused ? Language.T("Reanudar", "Resume") : Language.T("Pausar", "Pause"), () =>
            {
                if (_main.Visual.Paused) _main.ResumeVisual(); else _main.PauseVisual();
                Reload();
            });
            Button(visual, Language.T("Retirar permiso", "Revoke permission"), () =>
            {
                _main.StopVisual();
                Reload();
            });
            return;
        }
        Text(Language.T("Una autorización para este caso y esta pantalla. Las capturas se guardan en " +
                        "el caso y se envían al proveedor de voz para orientar la respuesta. Pausar o " +
                        "retirar el permiso impide nuevas capturas y envíos, pero no retira imágenes ya " +
                        "enviadas. No se recupera el permiso al reabrir Jalmera o el caso.",
            "One authorization for this case and screen. Screenshots are saved in the case and sent " +
            "to the voice provider to guide the reply. Pausing or revoking prevents new captures and " +
            "transmissions but cannot recall images already sent. Permission is not restored when " +
            "reopening Jalmera or the case."));
        var consent = new CheckBox
        {
            Content = new TextBlock
            {
                Text = Language.T("Autorizo capturar esta pantalla y enviar sus imágenes al modelo durante este caso.",
                    "I authorize capturing this screen and sending its images to the model during this case."),
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 0, 0, 12)
        };
        _body.Children.Add(consent);
        // The authorize button starts disabled and follows the consent box both ways.
        var start = Button(Row(), Language.T("Autorizar pantalla para este caso", "Authorize screen for this case"), () =>
        {
            // Both the tick and a chosen screen are checked again when pressed.
            if (consent.IsChecked == true && screens.SelectedItem is DesktopScreen screen)
            {
                _main.AuthorizeVisual(screen, requestId, requestCase, "page");
                Reload();
            }
        }, enabled: false);
        consent.Checked += (_, _) => start.IsEnabled = true;
        consent.Unchecked += (_, _) => start.IsEnabled = false;
    }

    private void Connection()
    {
        KiraIndicator();
        Text(Language.T("Comprobaciones separadas: red local, acceso a Internet y servicios de Jalmera. Se repiten solas al abrir Jalmera, al cambiar la red y mientras KIRA no responde.",
            "Separate checks: local network, Internet access and Jalmera services. They repeat by themselves when Jalmera opens, when the network changes and while KIRA does not answer."));
        // This page only draws the snapshot kept by the background checks.
        var network = _main.Network;
        Text(Language.T("Red local y tipo de enlace", "Local network and link type"), true);
        if (network is null) Text(Language.T("Sin comprobar", "Not checked"));
        else if (network.Links.Count == 0) Text(Language.T("Sin enlace local activo", "No active local link"));
        else
            foreach (var link in network.Links)
                Text($"{link.Name} · {LinkType(link.Type)} · {link.Address}" +
                     (link.Gateway ? Language.T(" · con puerta de enlace", " · with gateway")
                         : Language.T(" · sin puerta de enlace", " · no gateway")));
        Text("Internet", true);
        Text(network is null ? Language.T("Sin comprobar", "Not checked")
            : network.InternetVerified ? Language.T("Acceso comprobado con Microsoft Connect Test", "Access verified with Microsoft Connect Test")
            : Language.T("No se pudo confirmar el acceso a Internet", "Internet access could not be confirmed"));
        if (network is not null)
            Text(Language.T("Última comprobación: ", "Last check: ") + network.CheckedAt.ToLocalTime().ToString("g") +
                 (network.Error is null ? "" : " · " + NetworkError(network.Error)));
        Text("KIRA", true);
        KiraStatus();
        Text(Language.T("Backend de voz de Jalmera", "Jalmera voice backend"), true);
        Text(_main.VoiceStatus);
        Nav(Row(), Language.T("Voz y sonido", "Voice and sound"), "voice");
    }

    private static string LinkType(System.Net.NetworkInformation.NetworkInterfaceType type) => type switch
    {
        System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "Wi-Fi",
        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or
        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx or
        System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => Language.T("Cable Ethernet", "Ethernet cable"),
        System.Net.NetworkInformation.NetworkInterfaceType.Tunnel => Language.T("Túnel / VPN", "Tunnel / VPN"),
        _ => Language.T("Otro enlace", "Other link")
    };

    /// <summary>Translates the internal error codes only at the display edge.</summary>
    private static string NetworkError(string error) => error switch
    {
        "timeout" => Language.T("Tiempo de espera agotado", "Request timed out"),
        _ when error.Contains("unexpected-content") => Language.T("Respuesta inesperada; posible portal cautivo o filtro",
            "Unexpected response; possible captive portal or filter"),
        _ => Language.T("Error de red: ", "Network error: ") + error
    };

    private void Voice()
    {
        Text(_main.VoiceStatus, true);
        Text(Language.T("Una voz sintética masculina en español e inglés. La barra solo muestra la onda cuando se reproduce audio real.",
            "One synthetic male voice in Spanish and English. The bar only animates the wave during real audio playback."));
        if (Deployment.Current.Workshop)
            Text(_main.Voice.IsConfigured
                ? Language.T("Voz lista. Pulsa Hablar; si no hay caso abierto, Jalmera abre uno.",
                    "Voice ready. Press Talk; if no case is open, Jalmera opens one.")
                : Language.T("La voz se prepara sola al abrir Jalmera.", "The voice gets ready by itself when Jalmera opens."));
        else
            Text(_main.Voice.IsConfigured
                ? Language.T("Conexión local lista con la clave protegida. La aceptación de la clave por el proveedor se comprueba al conversar. Hablar enviará audio y datos del caso al proveedor.",
                    "Local connection ready with the protected key. Provider acceptance is checked when you converse. Talk sends audio and case data to the provider.")
                : Language.T("La conexión se prepara automáticamente al abrir Jalmera, sin abrir el micrófono ni consumir API. Los detalles de cualquier error aparecen aquí.",
                    "The connection is prepared automatically when Jalmera opens, without opening the microphone or using the API. Error details appear here."));
        if (!Deployment.Current.Workshop) Text(_main.Settings.BackendUrl);
        if (_main.Voice.LastFirstAudioMilliseconds is { } measured)
            Text(Language.T("Último turno: ", "Last turn: ") + (measured / 1000.0).ToString("0.0") +
                 Language.T(" s desde el envío hasta el primer audio. No incluye el tiempo que hablas ni la pausa de fin de frase.",
                     " s from sending the question to first audio. Excludes speaking time and the end-of-phrase pause."));
        if (_main.Voice.LastInterruption is { } interruption)
            Text(Language.T("Último corte: ", "Last interruption: ") + interruption switch
            {
                "speech-start" => Language.T("el detector del micrófono detectó actividad; esto no confirma quién habló.",
                    "the microphone detector detected activity; this does not confirm who spoke."),
                "new-question" => Language.T("llegó un nuevo fragmento de voz.", "a new voice fragment arrived."),
                "pause" => Language.T("se pausó la conversación.", "the conversation was paused."),
                "continued" => Language.T("seguiste hablando antes de que sonara la respuesta; se responderá a todo lo que dijiste.",
                    "you kept talking before the answer played; Jalmera will answer everything you said."),
                "cancelled" => Language.T("OpenAI canceló la respuesta; no se reanuda.", "OpenAI cancelled the answer; it is not resumed."),
                _ => Language.T("se pulsó Parar de hablar.", "Stop speaking was pressed.")
            });
        if (_main.SelectedVoicePhoto is { } selected && _main.CurrentCase is { } selectedCase)
        {
            var asset = selected.Resolve(_main.Cases, selectedCase);
            Text(Language.T("Foto preparada para los próximos turnos: ", "Photo prepared for upcoming turns: ") + asset.OriginalName, true);
            var image = new System.Windows.Controls.Image
            {
                Source = ImageFiles.Load(_main.Cases.OriginalPath(asset), 180, asset.Rotation),
                Height = 100,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            AutomationProperties.SetName(image, Language.T("Foto seleccionada para voz", "Photo selected for voice"));
            _body.Children.Add(image);
            Text(Language.T("Al pulsar Hablar se enviará esta imagen al modelo con tu pregunta. Tendrá prioridad sobre la captura de pantalla. Todavía no se ha analizado por seleccionarla.",
                "Pressing Talk sends this image to the model with your question. It takes priority over the screenshot. Selecting it alone has not analyzed it."));
            AsyncButton(Row(), Language.T("Quitar foto de la conversación", "Remove photo from conversation"), () => _main.ClearVoicePhotoAsync());
        }
        if (_main.LastAnsweredPhoto is { } lastPhoto)
            Text(Language.T("Foto adjunta al turno respondido: ", "Photo attached to the answered turn: ") + lastPhoto.Name + " · " +
                 lastPhoto.AssetId.ToString("N").Substring(0, 8));
        if (_main.LastAnsweredScreenshot)
            Text(Language.T("Captura de este caso incluida en el turno respondido.",
                "A screenshot from this case was included in the answered turn."));
        var buttons = Row();
        if (!_main.Voice.IsConfigured)
            AsyncButton(buttons, Language.T("Reintentar conexión", "Retry connection"), async () =>
            {
                // The probe updates the voice state; UpdateStatus then refreshes the bar before
                // the page is redrawn.
                await _main.Voice.ProbeAsync();
                _main.UpdateStatus();
                Reload();
            }, !_main.Voice.IsRunning && _main.Voice.State != VoiceState.Checking);
        AsyncButton(buttons, _main.Voice.IsAnswering ? Language.T("Parar de hablar", "Stop speaking") : Language.T("Hablar", "Talk"), () =>
        {
            // A case is ensured before talking, since voice turns belong to a case.
            _main.EnsureVoiceCase();
            return _main.Voice.TalkAsync();
        }, _main.Voice.IsConfigured && !_main.Voice.Paused && _main.Voice.State != VoiceState.Checking);
        AsyncButton(buttons, _main.Voice.Paused ? Language.T("Reanudar", "Resume") : Language.T("Pausar conversación", "Pause conversation"),
            () => _main.Voice.Paused ? _main.Voice.ResumeConversationAsync() : _main.Voice.PauseConversationAsync(),
            _main.Voice.IsRunning);
        Text(Language.T("Parar corta la respuesta y permite una pregunta nueva al pulsar Hablar. Pausar corta respuesta y escucha; Reanudar conserva el contexto durante la sesión vigente y escucha una pregunta nueva. Nunca continúa el audio descartado.",
            "Stop cuts the response; press Talk for a new question. Pause stops response and listening; Resume keeps context within the current session and listens for a new question. Discarded audio never resumes."));
        AsyncButton(buttons, _main.Voice.IsRunning ? Language.T("Apagar voz", "Turn voice off") : Language.T("Encender voz", "Turn voice on"), () =>
        {
            if (_main.Voice.IsRunning) return VoiceLifecycle.TurnOffAsync(_main.Voice);
            // Never opens a second case on top of one already open.
            _main.EnsureVoiceCase();      // never open a second case on top of one already open
            return _main.Voice.StartAsync();
        }, _main.Voice.IsRunning || _main.Voice.IsConfigured);
        AsyncButton(buttons, _main.Voice.Muted ? Language.T("Reactivar micrófono", "Unmute microphone") : Language.T("Silenciar micrófono", "Mute microphone"),
            () => _main.Voice.SetMicrophoneMutedAsync(!_main.Voice.Muted), _main.Voice.IsRunning);
        if (_main.Voice.LastError is { } error) Text(Language.Error(error));
        Text(Language.T("Hablar inicia el ciclo escuchar → responder → escuchar; durante la escucha " +
                        "permite terminar tu turno. Silenciar detiene la captura del micrófono sin cerrar " +
                        "la sesión. Apagar detiene captura y reproducción, cierra la sesión y libera los " +
                        "dispositivos.",
            "Talk starts the listen → respond → listen cycle; while listening it ends your turn. " +
            "Mute stops microphone capture without closing the session. Off stops capture and " +
            "playback, closes the session and releases devices."));
        Text(Language.T("Modo de voz", "Voice mode"), true);
        // Mode, barge-in, devices and pause are disabled while voice runs; changes apply from the
        // next start.
        var mode = new ComboBox
        {
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 10),
            IsEnabled = !_main.Voice.IsRunning,
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            ItemsSource = new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("direct", Language.T("Voz directa (OpenAI Realtime)", "Direct voice (OpenAI Realtime)")),
                new System.Collections.Generic.KeyValuePair<string, string>("transcription", Language.T("Modo anterior: transcripción → respuesta → voz", "Previous mode: transcription → reply → speech"))
            },
            SelectedValue = _main.Settings.VoiceMode == "transcription" ? "transcription" : "direct"
        };
        AutomationProperties.SetName(mode, Language.T("Modo de voz", "Voice mode"));
        _body.Children.Add(mode);
        mode.SelectionChanged += (_, _) =>
        {
            if (mode.SelectedValue is string chosen)
            {
                _main.Settings.VoiceMode = chosen;
                _main.Voice.DirectVoice = chosen != "transcription";
                _main.SaveSettings();
                Reload();
            }
        };
        Text(_main.Voice.DirectVoice
            ? Language.T("Voz directa: OpenAI detecta cuándo terminas, respetando pausas y correcciones. La espera entre frases y la finalización manual no se aplican en este modo. Se cambia con la voz apagada.",
                "Direct voice: OpenAI detects when you finish, allowing pauses and corrections. The phrase pause and manual finish do not apply in this mode. Change it with voice off.")
            : Language.T("Modo anterior seleccionado manualmente. Se cambia con la voz apagada.",
                "Previous mode selected manually. Change it with voice off."));
        var bargeIn = new CheckBox
        {
            Content = Language.T("Interrumpir a Jalmera con la voz (solo con auricular o altavoz con cancelación de eco)",
                "Interrupt Jalmera by voice (only with a headset or an echo-cancelling speakerphone)"),
            IsChecked = _main.Settings.VoiceBargeIn,
            IsEnabled = !_main.Voice.IsRunning,
            Margin = new Thickness(0, 0, 0, 4)
        };
        _body.Children.Add(bargeIn);
        bargeIn.Click += (_, _) =>
        {
            // The setting and the live voice flag are set together, then saved.
            _main.Settings.VoiceBargeIn = _main.Voice.VoiceBargeIn = bargeIn.IsChecked == true;
            _main.SaveSettings();
        };
        var speakerBarge = new CheckBox
        {
            Content = Language.T("Con altavoz: detenerme cuando hables encima (Jalmera no se escucha a sí mismo)",
                "With speakers: stop when you speak over Jalmera (Jalmera never hears himself)"),
            IsChecked = _main.Settings.SpeakerBargeIn,
            IsEnabled = !_main.Voice.IsRunning,
            Margin = new Thickness(0, 0, 0, 4)
        };
        _body.Children.Add(speakerBarge);
        speakerBarge.Click += (_, _) =>
        {
            _main.Settings.SpeakerBargeIn = _main.Voice.LocalBargeIn = speakerBarge.IsChecked == true;
            _main.SaveSettings();
        };
        Text(Language.T("Desactivado: mientras Jalmera habla no escucha el micrófono, así nunca se oye a " +
                        "sí mismo; para cortarlo pulsa Parar de hablar. Actívalo solo si su voz no llega al micrófono.",
            "Off: while Jalmera speaks the microphone is not heard, so he never hears himself; press " +
            "Stop talking to cut him. Turn it on only if his voice does not reach the microphone."));

        AudioDeviceSelector(Language.T("Micrófono", "Microphone"), WindowsAudio.Inputs(), _main.Settings.InputDevice, input: true);
        AudioDeviceSelector(Language.T("Salida de sonido", "Audio output"), WindowsAudio.Outputs(), _main.Settings.OutputDevice, input: false);
        Button(Row(), Language.T("Actualizar dispositivos", "Refresh devices"), Reload, enabled: !_main.Voice.IsRunning);

        Text(Language.T("Pausa entre frases antes de responder (milisegundos)", "Pause between phrases before responding (milliseconds)"));
        // Only these three pauses are offered; a saved value not in the list leaves the box
        // without a selection.
        var silence = new ComboBox
        {
            ItemsSource = new[] { 1500, 2500, 4000 },
            SelectedItem = _main.Settings.SilenceMilliseconds,
            MinHeight = 34,
            IsEnabled = !_main.Voice.IsRunning
        };
        AutomationProperties.SetName(silence, Language.T("Espera al terminar una frase", "Wait after a phrase"));
        _body.Children.Add(silence);
        silence.SelectionChanged += (_, _) =>
        {
            if (silence.SelectedItem is int chosen)
            {
                _main.Settings.SilenceMilliseconds = _main.Voice.SilenceMilliseconds = chosen;
                _main.SaveSettings();
            }
        };
        var manual = new CheckBox
        {
            Content = Language.T("Finalizar la pregunta manualmente con Hablar", "Finish the question manually with Talk"),
            IsChecked = _main.Settings.ManualFinish,
            IsEnabled = !_main.Voice.IsRunning,
            Margin = new Thickness(0, 10, 0, 10)
        };
        _body.Children.Add(manual);
        manual.Click += (_, _) =>
        {
            _main.Settings.ManualFinish = _main.Voice.ManualFinish = manual.IsChecked == true;
            _main.SaveSettings();
        };
        Text(Language.T("La escucha continúa durante las respuestas con cancelación de eco de Windows. Una nueva intervención corta la respuesta y conserva tu pregunta. La eficacia depende del micrófono, altavoz y ambiente; no se identifican personas por su voz. Hablar también permite terminar la pregunta manualmente (máximo 45 segundos).",
            "Listening continues during replies with Windows echo cancellation. A new intervention stops the reply and preserves your question. Effectiveness depends on the microphone, speaker and room; people are not identified by voice. Talk also finishes a question manually (45-second maximum)."));
        Text(Language.T("Elige un caso y los dispositivos; pulsa Hablar para comenzar. Los errores detienen la sesión y no repiten automáticamente solicitudes de pago.",
            "Choose a case and devices; press Talk to start. Errors stop the session and do not automatically repeat paid requests."));
        if (_main.LastTranscript is { } heard)
        {
            Text(Language.T("Tu último turno", "Your last turn"), true);
            Text(heard);
        }
        if (_main.LastReply is { } answered)
        {
            Text("Jalmera", true);
            Text(answered);
        }
    }

    private void AudioDeviceSelector(string label, IReadOnlyList<AudioDevice> devices, int selected,
        bool input)
    {
        Text(label);
        // Id -1 stands for the Windows default device and is always first in the list.
        var all = new[] { new AudioDevice(-1, Language.T("Dispositivo predeterminado de Windows", "Windows default device")) }
            .Concat(devices)
            .ToArray();
        var combo = new ComboBox
        {
            ItemsSource = all,
            DisplayMemberPath = "Name",
            SelectedValuePath = "Id",
            SelectedValue = selected,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 10),
            IsEnabled = !_main.Voice.IsRunning
        };
        AutomationProperties.SetName(combo, label);
        _body.Children.Add(combo);
        combo.SelectionChanged += (_, _) =>
        {
            // Changes that do not yield an int id, such as a cleared selection, are ignored.
            if (combo.SelectedValue is not int chosen) return;
            if (input)
            {
                _main.Settings.InputDevice = chosen;
                _main.Voice.InputDevice = chosen;
            }
            else
            {
                _main.Settings.OutputDevice = chosen;
                _main.Voice.OutputDevice = chosen;
            }
            _main.SaveSettings();
        };
        // A saved device that no longer exists leaves no item selected; the user is told to pick
        // another.
        if (combo.SelectedIndex < 0)
            Text(Language.T("El dispositivo guardado ya no está disponible. Selecciona otro.",
                "The saved device is no longer available. Select another device."));
    }

    private void Settings()
    {
        Text(Language.T("Idioma", "Language"), true);
        var language = new ComboBox
        {
            ItemsSource = new[] { "Español", "English" },
            SelectedIndex = Language.Code == "en" ? 1 : 0,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 12)
        };
        AutomationProperties.SetName(language, "Español / English");
        _body.Children.Add(language);
        // The language change runs through RunAsync so errors are handled like any other action.
        language.SelectionChanged += async (_, _) =>
            await _main.RunAsync(() => _main.ChangeLanguageAsync(language.SelectedIndex == 1 ? "en" : "es"));
        Text(Language.T("Se recuerda para la próxima apertura. Cambiarlo apaga cualquier sesión de voz activa.",
            "Remembered for the next launch. Changing it turns off any active voice session."));
        var orientation = Row();
        Button(orientation, _main.Vertical ? Language.T("Barra horizontal", "Horizontal bar") : Language.T("Barra vertical", "Vertical bar"), () =>
        {
            _main.ToggleOrientation();
            Reload();
        });
        Button(orientation, _main.Expanded ? Language.T("Recoger", "Collapse") : Language.T("Ampliar", "Expand"), _main.ToggleExpanded);
        Text(Language.T("Arrastra el asa de la barra para moverla. El botón de altavoz ajusta el volumen " +
                        "de Jalmera sin cambiar el micrófono. Los iconos permanecen derechos y los paneles " +
                        "buscan espacio libre.",
            "Drag the bar handle to move it. The speaker button adjusts Jalmera's volume without " +
            "changing the microphone. Icons remain upright and panels use available space."));
        // Workshop editions reach the connection diagnostics only from here.
        if (Deployment.Current.Workshop)
            Nav(Row(), Language.T("Diagnóstico técnico (soporte)", "Technical diagnostics (support)"), "connection");
        var row = Row();
        Nav(row, Language.T("Voz y sonido", "Voice and sound"), "voice");
        Nav(row, Language.T("Actualizar aplicación", "Update application"), "app-update");
        Nav(row, Language.T("Actualizar conocimiento", "Update knowledge"), "knowledge-update");
        Nav(row, Language.T("Legal y privacidad", "Legal and privacy"), "legal");
    }

    /// <summary>Update screen of the workshop edition. Jalmera downloads and verifies on his own; the button
    /// only chooses when the verified version gets installed.</summary>
    private void AppUpdate()
    {
        var updater = _main.Updates;
        Text(Language.T("Versión instalada: ", "Installed version: ") + updater.Installed, true);
        if (updater.Stage == UpdateStage.Unavailable)
        {
            Text(Language.T("Esta instalación no usa el canal de actualizaciones de los talleres.",
                "This installation does not use the workshop update channel."));
            return;
        }
        if (updater.LastResult == "ok")
            Text(Language.T("Jalmera se actualizó a la versión ", "Jalmera was updated to version ") + updater.LastResultVersion + ".");
        if (updater.LastResult == "fallida")
            Text(Language.T("La versión ", "Version ") + updater.LastResultVersion +
                 Language.T(" no arrancó bien y Jalmera volvió a la anterior. Tus datos no se tocaron.",
                     " did not start correctly and Jalmera went back to the previous one. Your data was not touched."));
        string detail = updater.Stage switch
        {
            UpdateStage.Checking => Language.T("Buscando actualizaciones…", "Checking for updates…"),
            UpdateStage.UpToDate => Language.T("Jalmera está al día.", "Jalmera is up to date."),
            UpdateStage.Downloading => Language.T("Descargando la versión ", "Downloading version ") + updater.Available + "…",
            UpdateStage.Ready => Language.T("La versión ", "Version ") + updater.Available +
                Language.T(" está descargada y comprobada. Pulsa Update en la barra para instalarla ahora, o se instalará sola cuando Jalmera esté inactivo.",
                    " is downloaded and verified. Press Update on the bar to install it now, or it installs by itself when Jalmera is idle."),
            UpdateStage.Installing => Language.T("Instalando; Jalmera se abrirá de nuevo.", "Installing; Jalmera will open again."),
            UpdateStage.Failed => updater.ErrorCode switch
            {
                // The channel could not be reached: what was downloaded is kept and the next check reuses it.
                "update-offline" => Language.T(
                    "Sin conexión con el canal de actualizaciones. Lo descargado se conserva y se reintentará solo.",
                    "No connection to the update channel. What was downloaded is kept and it will retry by itself."),
                "update-signature" => Language.T(
                    "Se rechazó la actualización: su firma no es válida. No se instaló nada.",
                    "The update was rejected: its signature is not valid. Nothing was installed."),
                // Downloaded but damaged or mismatched — the package is never installed.
                "update-integrity" => Language.T(
                    "Se rechazó el paquete descargado: está dañado o no coincide. No se instaló nada.",
                    "The downloaded package was rejected: it is damaged or does not match. Nothing was installed."),
                "update-disk" => Language.T("No hay espacio suficiente en el disco para descargar la actualización.",
                    "There is not enough disk space to download the update."),
                // A rolled-back version is said plainly and is not retried by itself.
                "update-rolled-back" =>
                    Language.T("La versión ", "Version ") + updater.Available +
                    Language.T(" falló antes y no se reintenta sola. Pulsa Buscar para intentarlo otra vez.",
                        " failed before and does not retry by itself. Press Check to try again."),
                _ => Language.T("No se pudo instalar la actualización. No se cambió nada.",
                    "The update could not be installed. Nothing was changed.")
            },
            _ => Language.T("Jalmera busca actualizaciones solo al abrirse y cada pocas horas.",
                "Jalmera checks for updates by itself on start and every few hours.")
        };
        Text(detail);
        if (updater.Stage == UpdateStage.Downloading && updater.Total > 0)
        {
            // Percent of bytes received, e.g. 52,428,800 of 104,857,600 is 50 %.
            var percent = 100.0 * updater.Received / updater.Total;
            var bar = new System.Windows.Controls.ProgressBar
            {
                Minimum = 0, Maximum = 100, Value = percent, Height = 16, Margin = new Thickness(0, 0, 0, 6)
            };
            AutomationProperties.SetName(bar, Language.T("Progreso de la descarga", "Download progress"));
            _body.Children.Add(bar);
            // Sizes are shown in MB of 1,048,576 bytes, e.g. 52,428,800 bytes is 50.0 MB.
            Text($"{percent:0} % · {updater.Received / 1048576.0:0.0} / {updater.Total / 1048576.0:0.0} MB");
        }
        var row = Row();
        // Check is disabled while checking, downloading or installing.
        var busy = updater.Stage is UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Installing;
        Button(row, Language.T("Buscar actualizaciones", "Check for updates"), _main.CheckForUpdates, enabled: !busy);
        if (updater.Stage == UpdateStage.Ready)
        {
            var reason = _main.UpdateBlockedReason;
            // Install now is disabled while the main window reports a reason to wait, and the
            // reason is shown.
            Button(row, Language.T("Instalar ahora", "Install now"), _main.InstallUpdateNow, enabled: reason is null);
            if (reason is not null) Text(reason);
        }
        else if (updater.Stage == UpdateStage.Failed && _main.UpdateOffered)
            Text(Language.T("Sigues con la versión ", "You keep version ") + updater.Installed +
                 Language.T(", que funciona. Pulsa Update en la barra o Buscar actualizaciones para reintentar; " +
                            "lo ya descargado se aprovecha.",
                     ", which works. Press Update on the bar or Check for updates to retry; what was " +
                     "already downloaded is reused."));
        Text(Language.T("Solo se instalan versiones con la firma de KIRA. Tu cuenta, tu sesión, tu taller, " +
                        "tus casos y tus ajustes no se tocan, y si la versión nueva no arranca, Jalmera vuelve " +
                        "solo a la anterior.",
            "Only versions signed by KIRA are installed. Your account, session, workshop, cases and " +
            "settings are not touched, and if the new version does not start, Jalmera goes back to the " +
            "previous one by itself."));
    }

    private void LegalPage()
    {
        Text(Language.T("Términos del servicio KIRA para talleres", "KIRA Terms of Service for workshops"), true);
        Text(Language.T(
            "Versión 2026-11-05.3 · 5 de noviembre de 2026 · borrador. Operador: Contoso Truck Care LLC · 123 Example Avenue, Springfield, FL 00000, Estados Unidos.",
            "Version 2026-11-05.3 · 5 de noviembre de 2026 · draft (Spanish text). Operator: Contoso Truck Care LLC · 123 Example Avenue, Springfield, FL 00000, United States."));
        Text(Language.T(
            "Soporte, cuenta, cobros y privacidad: soporte@contoso.example. Si alguien usa tu cuenta sin permiso, escríbenos desde el correo de tu cuenta.",
            "Support, account, billing and privacy: soporte@contoso.example. If someone uses your account without permission, write to us from your account email."), true);
        // The note is shown once and then cleared, so it is gone on the next redraw.
        if (_legalNote.Length > 0) { Text(_legalNote); _legalNote = ""; }
        LegalBox(LegalTerms.Text, Language.T("Términos del servicio", "Terms of Service"));
        var row = Row();
        Button(row, Language.T("Copiar los términos", "Copy the terms"), () => CopyLegal(LegalTerms.Text));
        Nav(row, Language.T("Ir a Mi suscripción", "Go to My subscription"), "subscription");
        Text(Language.T("Los términos se aceptan en «Mi suscripción» antes de contratar, con dos casillas " +
                        "separadas (términos y renovación automática) que nunca vienen marcadas. KIRA guarda " +
                        "la versión aceptada y la fecha.",
            "The terms are accepted in «My subscription» before subscribing, with two separate boxes " +
            "(terms and automatic renewal) that are never pre-ticked. KIRA records the accepted " +
            "version and the date."));
        Text(Language.T("Política de Privacidad · borrador", "Privacy Policy · draft"), true);
        Text(Language.T("Describe lo que Jalmera y KIRA hacen hoy con los datos. Los plazos de conservación, " +
                        "la eliminación de la cuenta y el contacto están pendientes.",
            "Describes what Jalmera and KIRA do with data today (Spanish text). Retention periods, " +
            "account deletion and contact are pending."));
        LegalBox(LegalTerms.PrivacyDraft, Language.T("Política de Privacidad", "Privacy Policy"));
        Button(Row(), Language.T("Copiar la política de privacidad", "Copy the privacy policy"), () => CopyLegal(LegalTerms.PrivacyDraft));
    }

    private void LegalBox(string text, string name)
    {
        var box = new TextBox
        {
            Text = text.Replace("\n", Environment.NewLine),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 360,
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 14,
            Padding = new Thickness(8)
        };
        AutomationProperties.SetName(box, name);
        _body.Children.Add(box);
    }

    private void CopyLegal(string text)
    {
        try
        {
            Clipboard.SetText(text.Replace("\n", Environment.NewLine));
            _legalNote = Language.T("Texto copiado al portapapeles.", "Text copied to the clipboard.");
        }
        catch (ExternalException)
        {
            _legalNote = Language.T("No se pudo copiar: el portapapeles está ocupado. Inténtalo de nuevo.",
                "Could not copy: the clipboard is busy. Try again.");
        }
        // Reload shows the note set above.
        Reload();
    }

    private void MemoryPage()
    {
        var kira = _main.Kira;
        if (!kira.Configured || !kira.SignedIn)
        {
            Text(Language.T("Inicia sesión en KIRA para usar la memoria.", "Sign in to KIRA to use memory."));
            Nav(Row(), Language.T("Iniciar sesión", "Sign in"), "login");
            return;
        }
        // With no case selected, only workshop and private memories are listed.
        var caseFile = _main.CurrentCase is { } id ? _main.Cases.Read(id) : null;
        Text(Language.T("KIRA usa al responder solo las memorias aprobadas de este caso, este camión, el " +
                        "taller y las tuyas privadas. Las hipótesis se le indican como no confirmadas.",
            "KIRA only uses approved memories for this case, this truck, the workshop and your " +
            "private ones. Hypotheses are marked as unconfirmed."));

        // Unapproved memories must never be invisible.
        var pending = kira.PendingReview();
        // Proposals are listed first; they are not used until approved.
        if (pending.Count > 0)
        {
            Text(Language.T("Propuestas pendientes de revisión", "Proposals awaiting review"), true);
            Text(Language.T("Jalmera las propone a partir de la conversación. No se usan hasta que las apruebes.",
                "Jalmera proposes them from the conversation. They are not used until you approve them."));
            foreach (var p in pending)
            {
                Text($"{Certainty(p.Certainty)} · {Scope(p)}\n{p.Content}");
                var row = Row();
                Button(row, Language.T("Aprobar como hecho", "Approve as fact"), () =>
                {
                    kira.ReviewMemory(p.Id, approved: true, certainty: "fact");
                    Reload();
                });
                Button(row, Language.T("Aprobar como hipótesis", "Approve as hypothesis"), () =>
                {
                    kira.ReviewMemory(p.Id, approved: true, certainty: "hypothesis");
                    Reload();
                });
                Button(row, Language.T("Descartar", "Discard"), () =>
                {
                    kira.ReviewMemory(p.Id, approved: false);
                    Reload();
                });
            }
        }

        Text(caseFile is null
            ? Language.T("Memorias del taller y tuyas", "Workshop and personal memories")
            : Language.T("Memorias que KIRA usa en este caso", "Memories KIRA uses for this case"), true);
        // With a case, memories come from the case, truck and workshop, leaving out user memories.
        var approved = caseFile is not null
            ? kira.Relevant(caseFile).Where(m => m.Scope != "user").ToArray()
            : kira.Memories().Where(m => m.Review == "approved"
                && m.Scope is "workshop" or "user").ToArray();
        if (approved.Length == 0) Text(Language.T("Todavía no hay memorias aprobadas.", "No approved memories yet."));
        foreach (var m in approved)
        {
            Text($"{Certainty(m.Certainty)} · {Scope(m)}{(m.Dirty ? Language.T(" · pendiente de enviar", " · not yet uploaded") : "")}\n{m.Content}");
            var row = Row();
            Button(row, Language.T("Editar", "Edit"), () => EditMemory(m));
            Button(row, Language.T("Archivar", "Archive"), () =>
            {
                kira.ArchiveMemory(m.Id);
                Reload();
            });
        }

        Text(Language.T("Añadir memoria", "Add memory"), true);
        var content = Field(Language.T("Qué debe recordar KIRA", "What KIRA should remember"), multiline: true);
        var scopes = new List<(string Key, string Label)>();
        if (caseFile is not null) scopes.Add(("diagnostic", Language.T("Este caso", "This case")));
        // The truck scope is offered only when the case has a VIN after normalization.
        if (caseFile is not null && KiraSync.NormalizeVin(caseFile.Truck.Vin).Length > 0)
            scopes.Add(("vehicle", Language.T("Este camión (VIN)", "This truck (VIN)")));
        scopes.Add(("workshop", Language.T("Todo el taller", "Whole workshop")));
        scopes.Add(("user", Language.T("Solo para mí (privada)", "Only me (private)")));
        var scope = Combo(Language.T("Alcance", "Scope"), scopes.Select(s => s.Label));
        var certainty = Combo(Language.T("Tipo", "Type"), new[] { Language.T("Hecho confirmado", "Confirmed fact"), Language.T("Hipótesis", "Hypothesis") });
        var status = Text("");
        Button(Row(), Language.T("Guardar memoria", "Save memory"), () =>
        {
            try
            {
                // The selected index maps into the scope list built above, which matches the
                // labels given to the combo.
                kira.Remember(scopes[scope.SelectedIndex].Key, caseFile, content.Text,
                    certainty.SelectedIndex == 0 ? "fact" : "hypothesis", "user");
                Reload();
            }
            catch (InvalidDataException error) { status.Text = MemoryError(error.Message); }
        });
    }

    /// <summary>Editing in place: content and certainty only.</summary>
    private void EditMemory(KiraMemory memory)
    {
        // Editing replaces the page contents in place; Cancel and Save reload the memory page.
        _body.Children.Clear();
        Text(Language.T("Editar memoria", "Edit memory"), true);
        Text(Scope(memory));
        var content = Field(Language.T("Texto", "Text"), memory.Content, multiline: true);
        var certainty = Combo(Language.T("Tipo", "Type"), new[] { Language.T("Hecho confirmado", "Confirmed fact"), Language.T("Hipótesis", "Hypothesis") });
        // Any certainty other than "fact" is shown as a hypothesis.
        certainty.SelectedIndex = memory.Certainty == "fact" ? 0 : 1;
        var status = Text("");
        var row = Row();
        Button(row, Language.T("Guardar", "Save"), () =>
        {
            try
            {
                _main.Kira.EditMemory(memory.Id, content.Text,
                    certainty.SelectedIndex == 0 ? "fact" : "hypothesis");
                Reload();
            }
            catch (InvalidDataException error) { status.Text = MemoryError(error.Message); }
        });
        Button(row, Language.T("Cancelar", "Cancel"), Reload);
    }

    /// <summary>
    /// Starts with the first item selected, so a selection always exists when read.
    /// </summary>
    private ComboBox Combo(string label, IEnumerable<string> items)
    {
        Text(label);
        var combo = new ComboBox
        {
            ItemsSource = items.ToArray(),
            SelectedIndex = 0,
            MinHeight = 34,
            Margin = new Thickness(0, -5, 0, 12)
        };
        AutomationProperties.SetName(combo, label);
        _body.Children.Add(combo);
        return combo;
    }

    private static string Certainty(string certainty) =>
        certainty == "fact" ? Language.T("Hecho", "Fact") : Language.T("Hipótesis", "Hypothesis");

    private static string Scope(KiraMemory m) => m.Scope switch
    {
        "diagnostic" => Language.T("este caso", "this case"),
        "vehicle" => Language.T("camión ", "truck ") + m.Vin,
        "user" => Language.T("privada", "private"),
        _ => Language.T("taller", "workshop")
    };

    private static string MemoryError(string code) => code switch
    {
        "memory-duplicate" => Language.T("KIRA ya recuerda eso mismo.", "KIRA already remembers exactly that."),
        "memory-content" => Language.T("Escribe un texto de hasta 4000 caracteres.", "Write a text of up to 4000 characters."),
        "memory-vin" => Language.T("El caso no tiene VIN; elige otro alcance.", "The case has no VIN; choose another scope."),
        "memory-case" => Language.T("Elige primero un caso.", "Choose a case first."),
        _ => Language.T("No se pudo guardar la memoria: ", "The memory could not be saved: ") + code
    };

    private void PendingButton(Panel parent, string label) =>
        Button(parent, label, () => { }, enabled: false,
            help: Language.T("Pendiente de un servicio real; no disponible todavía.", "A real service is pending; not available yet."));

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        Navigate("home");
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // The panel closes only after unsaved edits are saved.
        if (FlushEdits()) Close();
    }

    private void OnPlacementChanged(object? sender, EventArgs e)
    {
        PlaceNearBar();
    }

    /// <summary>
    /// Escape closes like the close button, and is always marked handled, even when closing is
    /// refused.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (FlushEdits()) Close();
            e.Handled = true;
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is cancelled when pending edits cannot be saved, so they stay on screen.
        if (!FlushEdits()) e.Cancel = true;
    }
}
