/*
 * Hosts one WebView2 browser that is confined to the portal site, with a temporary payment mode
 * for a fixed gateway. The constructor wires window events, and on Loaded InitializeAsync builds
 * the browser in a per-mode profile folder, turns off native bridges and built-in UI, and hooks
 * navigation, download, popup and permission events before loading Home or running the self-test.
 * OnNavigationStarting classifies every navigation. Portal pages load, a gateway start switches on
 * paymentActive, other HTTPS pages load only while paymentActive is set, and anything else is
 * cancelled and passed to the external browser. Closing is held back until ConfirmCloseAsync finds
 * no unsent input or the user agrees.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DraleNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Start page. It is also the initial retryUrl and the target of the Home button and of the
    /// self-test's live check.
    /// </summary>
    internal const string Home = "https://portal.example/dashboard";

    /// <summary>
    /// Polls the page theme; started only after WebView2 initialises, and each tick runs
    /// SyncThemeAsync.
    /// </summary>
    private readonly DispatcherTimer themeTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
    private readonly bool selfTest;
    /// <summary>
    /// Last navigation accepted by OnNavigationStarting; Retry, Refresh in the error state, and
    /// failed back navigations reload it.
    /// </summary>
    private string retryUrl = Home;
    private bool starting;
    /// <summary>
    /// True from a gateway start until a navigation returns to the portal or the wallet button is
    /// pressed; while true, any HTTPS default-port page may load in the window.
    /// </summary>
    private bool paymentActive;
    /// <summary>
    /// While the self-test shows its embedded page, completion handling is skipped, and so is start
    /// tracking in test mode.
    /// </summary>
    private bool internalTestPage;
    private bool closed;
    /// <summary>
    /// Set by GoBack so the next NavigationStarting records its id in backNavigationId, letting the
    /// completion handler recognise a failed back navigation.
    /// </summary>
    private bool backPending;
    private bool themeChecking;
    private ulong? backNavigationId;
    /// <summary>
    /// Id of the newest started navigation; completion events with any other id are ignored as
    /// superseded.
    /// </summary>
    private ulong? latestNavigationId;
    private readonly string profile;
    /// <summary>
    /// Lets OnClosing pass without the unsent-input check; set after confirmation or by
    /// CloseForUpdate.
    /// </summary>
    private bool closingAllowed;
    /// <summary>
    /// Prevents a second confirmation prompt while one close check is still awaiting the page
    /// script.
    /// </summary>
    private bool closeCheckRunning;

    public MainWindow(bool test)
    {
        InitializeComponent();
        selfTest = test;
        // Self-test runs get a new GUID-named folder each time, so they never share the persistent
        // "WebView2" profile that normal runs reuse.
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "DRALENIA", test ? "TestProfile-" + Guid.NewGuid().ToString("N") : "WebView2");
        Loaded += async (_, _) => await InitializeAsync();
        WindowPreferences.Restore(this);
        Closing += OnClosing;
        SourceInitialized += (_, _) => DesktopTheme.Apply(this, false);
        themeTimer.Tick += async (_, _) => await SyncThemeAsync();
        // Setting closed lets in-flight async work (initialisation, theme checks) stop before
        // touching the disposed browser.
        Closed += (_, _) => { closed = true; themeTimer.Stop(); Browser.Dispose(); };
        PreviewKeyDown += (_, e) =>
        {
            // Modifiers is compared with ==, so Ctrl+Shift+R or Ctrl+Alt+Left do not match; F5
            // works regardless of modifiers.
            if ((e.Key == System.Windows.Input.Key.R &&
                 System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) ||
                e.Key == System.Windows.Input.Key.F5)
            { e.Handled = true; Refresh(); }
            else if (e.Key == System.Windows.Input.Key.Left &&
                     System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt)
            { GoBack(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.F1)
            { ShowHelp(); e.Handled = true; }
        };
    }

    internal static bool Trusted(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo) &&
        (u.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase) ||
         u.Host.Equals("www.portal.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same URL rules as Trusted, but for the gateway host, and the path must be /pg/StartPay/ plus
    /// 20–128 letters or digits, with an optional trailing slash; a 19-character token is rejected.
    /// </summary>
    internal static bool GatewayStart(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo) &&
        u.Host.Equals("www.zarinpal.com", StringComparison.OrdinalIgnoreCase) &&
        System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath, @"^/pg/StartPay/[A-Za-z0-9]{20,128}/?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts any host; callers only use it together with the paymentActive flag.
    /// </summary>
    internal static bool SecurePaymentPage(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);

    /// <summary>
    /// Navigation rule shared by Navigate and the self-test: portal, gateway start, or any HTTPS
    /// page while a payment is active.
    /// </summary>
    internal static bool PaymentNavigationAllowed(string address, bool active) =>
        Trusted(address) || GatewayStart(address) || (active && SecurePaymentPage(address));

    /// <summary>
    /// Only http and https without user info reach the shell, so file:, javascript: and custom
    /// protocols are never launched.
    /// </summary>
    internal static bool ExternalAllowed(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) &&
        string.IsNullOrEmpty(u.UserInfo);

    private async Task InitializeAsync()
    {
        // Loaded and RetryClick can both call this; starting covers the awaits before CoreWebView2
        // exists.
        if (starting || Browser.CoreWebView2 != null) return;
        starting = true;
        try
        {
            Directory.CreateDirectory(profile);
            // A null browser folder selects the installed runtime; profile becomes the user data
            // folder.
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await Browser.EnsureCoreWebView2Async(environment);
            // The window may have closed during the awaits above.
            if (closed) return;
            var core = Browser.CoreWebView2 ??
                throw new InvalidOperationException("WebView2 initialization failed");

            // Host objects and web messages are disabled so page script has no bridge into the
            // app; the self-test verifies these two settings.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += (_, e) =>
            {
                // Skips completions of superseded navigations and of the self-test's embedded
                // page.
                if (internalTestPage || latestNavigationId != e.NavigationId)
                    return;
                bool goingBack = backNavigationId == e.NavigationId;
                if (goingBack) backNavigationId = null;
                // Cancelled navigations, such as those OnNavigationStarting sent to the external
                // browser, leave the current page as it is.
                if (!e.IsSuccess &&
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    return;
                // A failed back navigation reloads retryUrl (just set to the back target) instead
                // of showing the error panel, except during a payment.
                if (goingBack && !e.IsSuccess && !paymentActive && Trusted(retryUrl))
                { Navigate(retryUrl); return; }
                // Responses below 500, including 4xx pages, are shown; network failures and 5xx
                // responses show the error panel.
                if (e.IsSuccess && e.HttpStatusCode < 500)
                {
                    ErrorPanel.Visibility = Visibility.Collapsed;
                    Browser.Visibility = Visibility.Visible;
                    StatusText.Text = "آماده";
                }
                else
                {
                    Diagnostics.Record("navigation_failed", e.WebErrorStatus.ToString(), e.HttpStatusCode);
                    ShowError("ارتباط با سایت برقرار نشد", "اتصال اینترنت یا دسترسی به سایت را بررسی کنید؛ سپس «تلاش دوباره» را بزنید.");
                }
                BackButton.IsEnabled = Browser.CanGoBack;
            };
            themeTimer.Start();
            core.HistoryChanged += (_, _) => BackButton.IsEnabled = Browser.CanGoBack;
            // Popups never open as windows: allowed addresses load in this view, and other
            // addresses go to the external browser only when the user clicked.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Trusted(e.Uri) || GatewayStart(e.Uri) ||
                    (paymentActive && SecurePaymentPage(e.Uri))) Navigate(e.Uri);
                else if (e.IsUserInitiated) OpenExternal(e.Uri);
            };
            core.PermissionRequested += (_, e) =>
            {
                // Non-portal origins are denied; portal requests keep their default state.
                if (!Trusted(e.Uri)) e.State = CoreWebView2PermissionState.Deny;
            };
            core.DownloadStarting += OnDownload;
            core.ProcessFailed += (_, e) =>
            {
                Diagnostics.Record("webview_process_failed", e.ProcessFailedKind.ToString(), 0);
                ShowError("نمایش صفحه متوقف شد", "برنامه را ببندید و دوباره باز کنید.");
            };

            // The self-test replaces the first navigation to Home.
            if (selfTest) await RunSelfTestAsync();
            else Navigate(Home);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Shows the button that opens the runtime download page.
            RuntimeButton.Visibility = Visibility.Visible;
            ShowError("WebView2 نصب نیست", "برای نمایش سایت، مؤلفه Microsoft Edge WebView2 را نصب کنید و برنامه را دوباره باز کنید.");
            if (selfTest) FailTest("Missing WebView2 runtime");
        }
        catch (Exception exc)
        {
            ShowError("برنامه آماده نشد", "لطفاً برنامه را ببندید و دوباره باز کنید. در صورت تکرار، نسخه نصبی را مجدداً اجرا کنید.");
            // In test mode any startup exception, including a failed Check, ends the run through
            // FailTest.
            if (selfTest) FailTest(exc.ToString());
        }
        finally { starting = false; }
    }

    /// <summary>
    /// Reads the page's data-theme attribute and mirrors it on the window. ExecuteScriptAsync
    /// returns JSON, so strings come back quoted and are compared as "\"dark\"". The address is
    /// checked again after the await so a theme read from a page that has since changed is dropped.
    /// themeChecking stops overlapping runs when the script is slower than the 900 ms tick, and
    /// errors are ignored so the next tick retries.
    /// </summary>
    private async Task SyncThemeAsync()
    {
        string address = Browser.Source?.AbsoluteUri ?? "";
        if (themeChecking || closed || Browser.CoreWebView2 == null || !Trusted(address)) return;
        themeChecking = true;
        try
        {
            string value = await Browser.ExecuteScriptAsync(
                "document.documentElement?.getAttribute('data-theme') || ''");
            if (!closed && Trusted(Browser.Source?.AbsoluteUri ?? "") &&
                Browser.Source?.AbsoluteUri == address &&
                (value == "\"dark\"" || value == "\"light\""))
                DesktopTheme.Apply(this, value == "\"dark\"");
        }
        catch { }
        finally { themeChecking = false; }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Lets the self-test's NavigateToString page load without being classified and cancelled.
        if (internalTestPage && selfTest) return;
        // Recorded before classification so even navigations cancelled here replace older ids.
        latestNavigationId = e.NavigationId;
        if (backPending)
        {
            backNavigationId = e.NavigationId;
            backPending = false;
        }
        if (GatewayStart(e.Uri))
        {
            // Entering payment mode shows the wallet button as a way back.
            paymentActive = true;
            WalletButton.Visibility = Visibility.Visible;
            StatusText.Text = "پرداخت در همین پنجره در حال باز شدن است…";
        }
        else if (Trusted(e.Uri))
        {
            // Returning to the portal ends payment mode.
            if (paymentActive)
            {
                paymentActive = false;
                StatusText.Text = "در حال بررسی نتیجه پرداخت…";
            }
        }
        else if (paymentActive && SecurePaymentPage(e.Uri))
        {
            StatusText.Text = "در حال انتقال به صفحه امن پرداخت…";
        }
        else
        {
            // Everything else stays out of the window; OpenExternal applies its own scheme filter.
            e.Cancel = true;
            OpenExternal(e.Uri);
            return;
        }
        // Only accepted navigations become the retry target.
        retryUrl = e.Uri;
        ErrorPanel.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
    }

    private void OpenExternal(string address)
    {
        // Self-test runs never launch the external browser.
        if (!ExternalAllowed(address) || selfTest) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true }); }
        catch { MessageBox.Show(this, "باز کردن مرورگر ممکن نشد. مرورگر پیش‌فرض ویندوز را بررسی کنید.", "DRALENIA"); }
    }

    private void OnDownload(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Downloads are allowed only while a portal page is shown.
        if (!Trusted(Browser.Source?.AbsoluteUri ?? "")) { e.Cancel = true; return; }
        // Handled suppresses WebView2's own download UI in favour of the save dialog, which starts
        // from the suggested file name.
        e.Handled = true;
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "ذخیره فایل — DRALENIA", FileName = Path.GetFileName(e.ResultFilePath),
            Filter = "All files|*.*", OverwritePrompt = true
        };
        // Closing the dialog cancels the download.
        if (save.ShowDialog(this) != true) { e.Cancel = true; return; }
        e.ResultFilePath = save.FileName;
        StatusText.Text = "در حال دریافت فایل…";
        var operation = e.DownloadOperation;
        operation.StateChanged += (_, _) => StatusText.Text = operation.State switch
        {
            CoreWebView2DownloadState.Completed => "فایل ذخیره شد",
            CoreWebView2DownloadState.Interrupted => "دریافت فایل کامل نشد؛ دوباره تلاش کنید.",
            _ => "در حال دریافت فایل…"
        };
    }

    private void ShowError(string title, string message)
    {
        // Hidden keeps the browser's layout space, unlike Collapsed.
        Browser.Visibility = Visibility.Hidden;
        ErrorTitle.Text = title; ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        StatusText.Text = "ارتباط برقرار نیست";
    }

    private void Navigate(string address)
    {
        // Silently ignores the call before initialisation or for addresses outside the current
        // navigation rule.
        if (Browser.CoreWebView2 != null && PaymentNavigationAllowed(address, paymentActive))
        { ErrorPanel.Visibility = Visibility.Collapsed; Browser.Visibility = Visibility.Visible; Browser.CoreWebView2.Navigate(address); }
    }

    private void Refresh()
    {
        if (Browser.CoreWebView2 == null) return;
        // In the error state it loads retryUrl again instead of reloading the failed page;
        // otherwise reload waits for confirmation in RefreshWindow.
        if (ErrorPanel.Visibility == Visibility.Visible) Navigate(retryUrl);
        else if (new RefreshWindow { Owner = this }.ShowDialog() == true) Browser.Reload();
    }

    private void HomeClick(object sender, RoutedEventArgs e) => Navigate(Home);
    private void GoBack()
    {
        if (!Browser.CanGoBack) return;
        // Set before GoBack so the NavigationStarting it raises sees it, and cleared again if
        // GoBack throws.
        backPending = true;
        try { Browser.GoBack(); }
        catch { backPending = false; throw; }
    }
    private void BackClick(object sender, RoutedEventArgs e) => GoBack();
    private void RefreshClick(object sender, RoutedEventArgs e) => Refresh();
    private async void RetryClick(object sender, RoutedEventArgs e)
    { if (Browser.CoreWebView2 == null) await InitializeAsync(); else Navigate(retryUrl); }
    private void RuntimeClick(object sender, RoutedEventArgs e) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
    private void DownloadsClick(object sender, RoutedEventArgs e) { if (Browser.CoreWebView2 != null) Browser.CoreWebView2.OpenDefaultDownloadDialog(); }
    private void WalletClick(object sender, RoutedEventArgs e)
    { paymentActive = false; Navigate("https://portal.example/wallet"); }
    private void AboutClick(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
    private void HelpClick(object sender, RoutedEventArgs e) => ShowHelp();
    private void ShowHelp() => MessageBox.Show(this, "F1: راهنما\nCtrl+R یا F5: تازه‌سازی\nAlt+Left: بازگشت\nEnter: ارسال پیام\nShift+Enter: خط جدید", "راهنمای میانبرها", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Refuses while a payment is active; otherwise uses the same unsent-input check as closing.
    /// Callers then use CloseForUpdate, which skips the check and saves preferences.
    /// </summary>
    internal async Task<bool> CanInstallUpdateAsync()
    {
        if (paymentActive)
        {
            NoticeWindow.Show(this, "به‌روزرسانی",
                "ابتدا پرداخت را تمام کنید و سپس به‌روزرسانی را انجام دهید.", false);
            return false;
        }
        return await ConfirmCloseAsync();
    }

    internal void CloseForUpdate() { closingAllowed = true; Close(); }

    private async Task<bool> ConfirmCloseAsync()
    {
        bool busy = false;
        // Pages outside the portal count as not busy.
        if (Browser.CoreWebView2 != null && Trusted(Browser.Source?.AbsoluteUri ?? ""))
        {
            try
            {
                // Busy when #question holds non-blank text, the form is marked aria-busy, or an
                // attachment chip exists; the script returns the JSON literal true.
                busy = await Browser.ExecuteScriptAsync(
                    "Boolean((document.querySelector('#question')?.value || '').trim() || " +
                    "document.querySelector('#question-form[aria-busy=\"true\"]') || " +
                    "document.querySelector('.attachment-chip'))") == "true";
            }
            catch { busy = true; }
        }
        return !busy || MessageBox.Show(this,
            "متن یا پیوست ارسال‌نشده دارید یا پاسخ در حال دریافت است. برنامه بسته شود؟",
            "بستن برنامه", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// async void: Cancel must be set before the first await because the event does not wait. After
    /// confirmation Close runs again, and this handler then saves preferences and lets it proceed.
    /// Self-test runs close without prompting or saving.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (selfTest) return;
        if (closingAllowed) { WindowPreferences.Save(this); return; }
        e.Cancel = true;
        if (closeCheckRunning) return;
        closeCheckRunning = true;
        try
        {
            if (await ConfirmCloseAsync()) { closingAllowed = true; Close(); }
        }
        finally { closeCheckRunning = false; }
    }

    private static void SaveWindowPreview(Window window, string path)
    {
        window.UpdateLayout();
        // Rounded up to whole pixels with a minimum of 1, e.g. 799.5 becomes 800 and 0 becomes 1,
        // at 96 DPI.
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private void FailTest(string error)
    {
        // Records the failure for the caller and exits with code 1.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"),
            JsonSerializer.Serialize(new { success = false, error }));
        Application.Current.Shutdown(1);
    }

    /// <summary>
    /// Each Check throws with its name on the first failure, which InitializeAsync turns into
    /// FailTest; passing names are collected for the report.
    /// </summary>
    private async Task RunSelfTestAsync()
    {
        var checks = new List<string>();
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception(name);
            checks.Add(name);
        }

        Check(Trusted(Home), "HTTPS app origin accepted");
        foreach (string blocked in new[] {
            "http://portal.example/", "https://portal.example.evil.example/",
            "file:///C:/Windows/win.ini", "javascript:alert(1)",
            "https://portal.example@evil.example/", "https://portal.example:8443/" })
            Check(!Trusted(blocked), "Untrusted navigation blocked: " + blocked);
        Check(!ExternalAllowed("file:///C:/Windows/win.ini") &&
              !ExternalAllowed("powershell:bad"), "External shell protocols blocked");
        Check(GatewayStart("https://www.zarinpal.com/pg/StartPay/ABCdef12345678901234"),
              "Zarinpal start recognized");
        Check(!GatewayStart("https://www.zarinpal.com.evil.example/pg/StartPay/ABCdef12345678901234"),
              "Gateway lookalike rejected");
        Check(PaymentNavigationAllowed("https://bank.example/redirect", true),
              "HTTPS payment redirect stays in app");
        Check(!PaymentNavigationAllowed("http://bank.example/redirect", true),
              "Insecure payment redirect rejected");
        Check(!PaymentNavigationAllowed("https://bank.example/redirect", false),
              "Unrelated site opens outside app");
        Check(Browser.CoreWebView2!.Settings.AreHostObjectsAllowed == false &&
              Browser.CoreWebView2.Settings.IsWebMessageEnabled == false,
              "Native bridge disabled");
        Check(System.Windows.Media.Fonts.GetFontFamilies(
            new Uri("pack://application:,,,/"), "./Assets/").Any(
            f => f.FamilyNames.Values.Any(name => name.Contains(
                "IRANSans", StringComparison.OrdinalIgnoreCase))),
            "Bundled IRANSans resource available");
        Check(Browser.CoreWebView2.Environment.UserDataFolder == profile,
              "Dedicated persistent profile");
        // Captures the toolbar and about window in light and dark themes, then restores light.
        SaveWindowPreview(this, Path.Combine(AppContext.BaseDirectory, "self-test-toolbar.png"));
        var about = new AboutWindow { Owner = this }; about.Show();
        about.UpdateLayout();
        SaveWindowPreview(about, Path.Combine(AppContext.BaseDirectory, "self-test-about.png"));
        DesktopTheme.Apply(this, true);
        SaveWindowPreview(about, Path.Combine(AppContext.BaseDirectory, "self-test-about-dark.png"));
        SaveWindowPreview(this, Path.Combine(AppContext.BaseDirectory, "self-test-toolbar-dark.png"));
        about.Close(); DesktopTheme.Apply(this, false);

        // Embedded phase: a local page checks script execution and file inputs without the
        // network.
        internalTestPage = true;
        var localLoaded = new TaskCompletionSource<bool>();
        void MarkLoaded(object? s, CoreWebView2NavigationCompletedEventArgs e) => localLoaded.TrySetResult(e.IsSuccess);
        Browser.CoreWebView2.NavigationCompleted += MarkLoaded;
        Browser.NavigateToString("<!doctype html><html lang='fa' dir='rtl'><meta charset='utf-8'><title>GARVIZO smoke test</title><input id='file' type='file'><textarea id='question'>آزمون فارسی</textarea><script>document.body.dataset.ready='yes'</script></html>");
        // WaitAsync throws after 20 s, which also fails the run.
        Check(await localLoaded.Task.WaitAsync(TimeSpan.FromSeconds(20)), "Embedded page loads");
        Browser.CoreWebView2.NavigationCompleted -= MarkLoaded;
        Check(await Browser.ExecuteScriptAsync("document.body.dataset.ready") == "\"yes\"", "JavaScript executes");
        Check(await Browser.ExecuteScriptAsync("document.getElementById('file').type") == "\"file\"", "File picker supported");
        // Calls ShowError directly to check the offline panel.
        ShowError("آزمون قطع ارتباط", "اتصال را بررسی کنید.");
        Check(ErrorPanel.Visibility == Visibility.Visible && Browser.Visibility == Visibility.Hidden, "Offline panel visible");
        internalTestPage = false;

        var remote = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
        void MarkRemote(object? s, CoreWebView2NavigationCompletedEventArgs e) => remote.TrySetResult(e);
        Browser.CoreWebView2.NavigationCompleted += MarkRemote;
        // Navigate hides the error panel again, which the later check relies on.
        Navigate(Home);
        // Live phase: the real Home must answer 200 within 60 s and stay on a trusted origin.
        var result = await remote.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Browser.CoreWebView2.NavigationCompleted -= MarkRemote;
        Check(result.IsSuccess && result.HttpStatusCode == 200,
              "Live site loads with HTTP 200: " + result.HttpStatusCode + " / " +
              result.WebErrorStatus + " / " + Browser.Source);
        Check(Trusted(Browser.Source!.AbsoluteUri), "Live site stays on approved origin");
        Check(ErrorPanel.Visibility == Visibility.Collapsed, "Offline recovery restores browser");
        // Waits 1.5 s before the page screenshot.
        await Task.Delay(1500);
        using (var image = File.Create(Path.Combine(AppContext.BaseDirectory, "self-test-site.png")))
        { await Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image); }
        string title = await Browser.ExecuteScriptAsync("document.title");
        // Writes the report with passed checks, the JSON-quoted page title and the runtime
        // version, then exits with code 0.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"),
            JsonSerializer.Serialize(new { success = true, checks, title,
                runtime = Browser.CoreWebView2.Environment.BrowserVersionString },
                new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown(0);
    }
}
#pragma warning restore CA1416
