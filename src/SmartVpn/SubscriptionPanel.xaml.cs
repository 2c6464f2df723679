/*
 * Drives the account panel for a signed-in subscriber. Init fills the credential fields from its
 * arguments or the saved config, then either shows the login view or paints cached values and
 * starts a background check. RunCheckAsync is the single entry for login, sync and the refresh
 * after a top-up. It tries the token-based app API first and falls back to the portal client when
 * that answers not-found or finds no service; both results go through Populate, which renders
 * status, time and traffic and writes compact summaries back into AppConfig. A shared _busy flag
 * keeps checks from overlapping, the emergency offer is found after app-API login and claimed with
 * that same client, and logout clears stored tokens, credentials, cached summaries and
 * portal-sourced connections before saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SmartVpn;

/// <summary>
/// پنل «حساب کاربری»:
/// ورود با همان یوزر/پسورد پلن VPN، بعد نمایش وضعیت و حجم و زمان
/// و هم‌گام‌سازی اتصال‌های سرور با پورتال.
/// </summary>
public partial class SubscriptionPanel : UserControl
{
    /// <summary>
    /// Message texts shown through ShowError or ShowLoginError; MsgServerErrorFmt receives the
    /// portal exception's message as {0}.
    /// </summary>
    private const string MsgMissingCreds = "نام کاربری و پسورد را وارد کنید.";
    private const string MsgNetworkError = "ارتباط با سرور برقرار نشد. اینترنت خود را بررسی کنید و دوباره تلاش کنید.";
    private const string MsgBadCreds = "نام کاربری یا پسورد اشتباه است.";
    private const string MsgServerErrorFmt = "خطای سرور: {0}";

    // لیبل‌های وضعیت ذخیره‌شده
    private const string StActive = "فعال ✅";
    /// <summary>
    /// StExpired is stored as both the cached status and the cached remaining time when an account
    /// has ended, so the two cached fields carry the same label.
    /// </summary>
    private const string StExpired = "منقضی ❌";

    /// <summary>
    /// Set by Init; every login, sync, populate and logout path reads it, so Init must run before
    /// the user can use the panel.
    /// </summary>
    private AppConfig _appConfig = null!;
    /// <summary>
    /// Guards RunCheckAsync against re-entry from Enter, the login button, the sync button and the
    /// emergency flow; it is set after input validation and cleared in the finally block.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Host callbacks: OnSaveCredentials gets user and password only after a successful login and
    /// only when SaveCheck is ticked; OnSyncCompleted fires after the config is saved; OnLoggedOut
    /// then RequestClose end a logout; ViewChanged fires on every swap between the login and
    /// account views.
    /// </summary>
    public Action<string, string>? OnSaveCredentials;
    public Action? OnLoggedOut;
    public Action? OnSyncCompleted;
    public Action? RequestClose;
    public Action? ViewChanged;

    /// <summary>
    /// Returns the instance passed to Init, so the host sees every change that login, sync and
    /// logout make to it.
    /// </summary>
    public AppConfig Config => _appConfig;

    /// <summary>وقتی حسابِ ورود‌شده نمایش داده می‌شود true است.</summary>
    public bool IsAccountView => AccountView.Visibility == Visibility.Visible;

    // مقادیری که هنگام Init به‌دست می‌آیند
    private string _portalBaseUrl = "";

    /// <summary>
    /// Reseller builds hide the renew link, its separator dot and the buy row, which are the
    /// elements that open the portal URL through Panel_Click.
    /// </summary>
    public SubscriptionPanel()
    {
        InitializeComponent();
        if (AppConfig.IsReseller)
        {
            RenewLink.Visibility = Visibility.Collapsed;
            RenewDot.Visibility = Visibility.Collapsed;
            BuyRow.Visibility = Visibility.Collapsed;
        }
        // نام کاربری و رمز فقط انگلیسی/عدد
        AsciiInputFilter.ApplyTo(UserBox);
        AsciiInputFilter.ApplyTo(PassBox);
    }

    /// <summary>
    /// هنگام باز شدن منو صدا زده می‌شود.
    /// </summary>
    public void Init(string portalBaseUrl, string? username, string? password, AppConfig appConfig)
    {
        // Stored first because ShowCachedAccount and RunCheckAsync both read these fields.
        _portalBaseUrl = portalBaseUrl;
        _appConfig = appConfig;

        // اگر نام کاربری/رمز از بیرون پاس داده نشد، از کانفیگ بخوان
        if (string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(_appConfig.CustomerUsername))
            username = _appConfig.CustomerUsername;
        if (string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(_appConfig.CustomerPassword))
            password = _appConfig.CustomerPassword;

        // The fields are filled before any check starts, since RunCheckAsync reads its credentials
        // back from UserBox and PassBox, not from these parameters.
        UserBox.Text = username;
        PassBox.Password = password;
        // Hides messages left over from a previous open of the panel.
        LoginStatusText.Visibility = Visibility.Collapsed;
        AccountStatusText.Visibility = Visibility.Collapsed;

        // A non-empty trimmed username plus any non-empty password counts as a saved login; the
        // password is not trimmed, so one made of spaces still qualifies.
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrEmpty(password))
        {
            // فوراً با اطلاعات کش‌شده نمایش بده؛
            // وضعیت واقعی/حجم مصرفی پس از آن با پورتال هم‌گام می‌شود
            ShowCachedAccount(username.Trim());
            // The account view appears before the network call so cached values are visible at
            // once; the check runs without being awaited, and a bad-credentials result later
            // switches back to the login view through ShowLoginError.
            ShowAccount(); // بلافاصله: کش‌شده یا همین آخرین اطلاعات
            _ = RunCheckAsync();
        }
        else
            ShowLogin();
    }

    /// <summary>نمایش همان آخرین اطلاعات همگام‌شده، پیش از پاسخ سرور</summary>
    private void ShowCachedAccount(string user)
    {
        // The avatar letter is the upper-cased first character, e.g. "vpnuser" gives "V".
        UsernameValue.Text = user;
        AvatarText.Text = user.Length > 0 ? char.ToUpperInvariant(user[0]).ToString() : "?";
        PackageValue.Text = string.IsNullOrWhiteSpace(_appConfig.CustomerPackageName)
            ? "—"
            : _appConfig.CustomerPackageName;
        // The pill stays in an updating state with SubTextBrush until Populate replaces it.
        SetStatusPill(Localization.T("در حال به‌روزرسانی..."), "SubTextBrush");
        RemainValue.Text = string.IsNullOrWhiteSpace(_appConfig.CustomerRemainingTime)
            ? "—"
            : _appConfig.CustomerRemainingTime;
        TrafficSummaryText.Text = string.IsNullOrWhiteSpace(_appConfig.CustomerRemainingTraffic)
            ? "—"
            : _appConfig.CustomerRemainingTraffic;
        // Fields that have no cached counterpart are reset to a dash and both bars to empty, so a
        // previous account's values do not stay on screen.
        RemainTrafficText.Text = "";
        ExpireValue.Text = "—";
        FirstLoginValue.Text = "—";
        OnlineValue.Text = "—";
        // A zero fraction makes the fill column 0* and the rest 1*, leaving only the faint
        // background track.
        SetBar(TimeFillCol, TimeRestCol, 0);
        SetBar(TrafficFillCol, TrafficRestCol, 0);
    }

    private void ShowLogin()
    {
        LoginView.Visibility = Visibility.Visible;
        AccountView.Visibility = Visibility.Collapsed;
        // Runs after the visibility change, so IsAccountView already reports the new view when the
        // host is notified.
        ViewChanged?.Invoke();
    }

    private void ShowAccount()
    {
        LoginView.Visibility = Visibility.Collapsed;
        AccountView.Visibility = Visibility.Visible;
        ViewChanged?.Invoke();
    }

    /// <summary>Enter در فیلدهای ورود</summary>
    private void Field_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter triggers login; any other key is left for the field to handle.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Login_Click is async void, so this call returns as soon as the check reaches its first
        // await.
        Login_Click(sender, new RoutedEventArgs());
    }

    // ------------------------------------------------------------------
    // ورود و هم‌گام‌سازی
    // ------------------------------------------------------------------

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Login and sync share one path: both run the whole login and data refresh again.
        await RunCheckAsync();
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        await RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        // A request made while one is already running is dropped, not queued.
        if (_busy) return;

        var user = UserBox.Text.Trim();
        var pass = PassBox.Password;

        // Missing input is reported before _busy is set, so the buttons stay enabled and
        // unchanged.
        if (user.Length == 0 || pass.Length == 0)
        {
            ShowError(Localization.T(MsgMissingCreds));
            return;
        }

        _busy = true;
        // Both buttons are disabled together because either one starts this same check.
        LoginBtn.IsEnabled = SyncBtn.IsEnabled = false;
        LoginBtn.Content = Localization.T("در حال ورود...");
        SyncBtn.Content = Localization.T("در حال به‌روزرسانی...");
        LoginStatusText.Visibility = Visibility.Collapsed;
        AccountStatusText.Visibility = Visibility.Collapsed;

        // اگر کاربر عوض شده، توکن‌های کش‌شده‌ی کاربر قبلی پاک می‌شوند
        if (!string.Equals(user, _appConfig.CustomerUsername, StringComparison.OrdinalIgnoreCase))
        {
            // The compare ignores case: typing "User1" after "user1" was saved keeps the tokens,
            // while a different name clears access token, refresh token and expiry before any
            // login attempt.
            _appConfig.CustomerAccessToken = null;
            _appConfig.CustomerRefreshToken = null;
            _appConfig.CustomerTokenExpiresAt = null;
        }

        // The outer try handles portal-client and general failures from both paths; the inner try
        // only sorts app-API errors. Returns inside it still pass through finally, which resets
        // _busy and the buttons.
        try
        {
            // 1. تلاش با App API جدید
            bool loggedIn = false;
            try
            {
                // A null device id means a plain login; a false result means no service was
                // returned, which leads to the portal path below.
                loggedIn = await LoginWithAppApiAsync(user, pass, null);
            }
            catch (CustomerDeviceLimitException devEx)
            {
                // سقف دستگاه‌ها پر است: پیشنهاد جایگزینی قدیمی‌ترین دستگاه
                var oldest = devEx.Devices
                    .OrderBy(d => d.LastSeenAt ?? d.CreatedAt)
                    .FirstOrDefault();
                // The oldest device is the one with the earliest LastSeenAt, with CreatedAt
                // standing in for devices never seen. The dialog needs an owner window, so when
                // the panel has none the prompt is skipped and only the server's message is shown.
                var owner = Window.GetWindow(this);
                if (oldest != null && owner != null)
                {
                    var question = $"{devEx.Message}\n\nآیا مایلید دستگاه قدیمی «{oldest.Name}» ({oldest.Platform}) خارج شده و این سیستم جایگزین آن شود؟";
                    // Declining the dialog falls through to the ShowError below with the
                    // device-limit message.
                    if (AskDialog.Confirm(owner, question, "بله، جایگزین شود", "خیر"))
                    {
                        try
                        {
                            // Repeats the same login, asking to replace the chosen device; success
                            // returns at once, while a false result (no service) ends at the
                            // device-limit error, not at the portal fallback.
                            if (await LoginWithAppApiAsync(user, pass, oldest.Id))
                                return;
                        }
                        catch (Exception replaceEx)
                        {
                            // Errors from the replacement attempt are reported here and are not
                            // sorted by the catch blocks that follow.
                            ShowError("خطا در جایگزینی دستگاه: " + replaceEx.Message);
                            return;
                        }
                    }
                }
                ShowError(devEx.Message);
                return;
            }
            catch (CustomerAppException ex) when (ex.StatusCode == 404 || ex.ErrorCode == "NOT_FOUND")
            {
                // fallback به روش قدیمی پورتال در صورت 404
                loggedIn = false;
            }
            catch (CustomerAppException ex)
            {
                // The not-found filter above is tested first, so this block sees only the other
                // app errors: 401 or UNAUTHORIZED returns to the login view, anything else is
                // shown in the current view.
                if (ex.StatusCode == 401 || ex.ErrorCode == "UNAUTHORIZED")
                {
                    ShowLoginError(Localization.T(MsgBadCreds));
                    return;
                }
                ShowError(ex.Message);
                return;
            }

            // Reached when the app API answered 404/NOT_FOUND or returned no service for this
            // user.
            if (!loggedIn)
            {
                // 2. fallback به روش قدیمی پورتال (در صورت 404 یا نبود سرویس)
                var client = new PortalApiClient(_portalBaseUrl);
                // Logs in, then fetches the dashboard; a PortalApiException from either call lands
                // in the outer catch.
                var loginUser = await client.LoginAsync(user, pass, CancellationToken.None);
                var dashboard = await client.GetDashboardAsync(CancellationToken.None);
                Populate(dashboard, loginUser.CanConnect);
                ShowAccount();

                _appConfig.CustomerUsername = user;
                _appConfig.CustomerPassword = pass;
                _appConfig.CustomerPackageName = dashboard.Package?.Name ?? "";
                _appConfig.CustomerStatus = dashboard.Account?.Status ?? "active";

                // Sync runs before Save, so the saved file holds whatever the sync wrote together
                // with the credentials, and the host is told only after both.
                await PortalSyncService.SyncFromPortalAsync(client, _appConfig, user, pass, CancellationToken.None);
                _appConfig.Save();
                OnSyncCompleted?.Invoke();

                // Credentials go to the host only after a full successful login and sync.
                if (SaveCheck.IsChecked == true)
                    OnSaveCredentials?.Invoke(user, pass);
            }
        }
        catch (PortalApiException pex)
        {
            // پاسخ‌های 400، 401، 403 و 404 پورتال یعنی اطلاعات ورود نادرست است
            if (pex.StatusCode is 400 or 401 or 403 or 404)
                ShowLoginError(Localization.T(MsgBadCreds));
            else
                ShowError(string.Format(Localization.T(MsgServerErrorFmt), pex.Message));
        }
        catch (Exception ex)
        {
            // Portal 400, 401, 403 and 404 above count as bad credentials and open the login view.
            // Here HttpRequestException and TaskCanceledException (HttpClient timeouts included)
            // get the plain network message, and any other exception has its message added in
            // parentheses.
            ShowError(ex is HttpRequestException || ex is TaskCanceledException
                ? Localization.T(MsgNetworkError)
                : Localization.T(MsgNetworkError) + " (" + ex.Message + ")");
        }
        finally
        {
            // Runs on every exit from the check, including the early returns in the device-limit
            // and app-error handlers, so the buttons are re-enabled.
            _busy = false;
            LoginBtn.IsEnabled = SyncBtn.IsEnabled = true;
            LoginBtn.Content = Localization.T("ورود به حساب");
            SyncBtn.Content = Localization.T("همگام‌سازی سرورها");
        }
    }

    /// <summary>
    /// تلاش برای ورود با App API جدید. در صورت موفقیت true برمی‌گرداند، در غیر این صورت false.
    /// </summary>
    private async Task<bool> LoginWithAppApiAsync(string user, string pass, string? replaceDeviceId)
    {
        // A new client for each attempt; its tokens are copied into _appConfig only after a
        // service is found.
        var appClient = new CustomerAppApiClient(_portalBaseUrl); // استفاده از همین URL پایه

        // موبایل/ایمیل ← ورود مشتری، نام کاربری RADIUS ← ورود RADIUS
        bool isPanelLogin = user.StartsWith("09") || user.StartsWith("+") || user.Contains("@");
        if (isPanelLogin)
            await appClient.LoginCustomerAsync(user, pass, replaceDeviceId, CancellationToken.None);
        else
            await appClient.LoginRadiusAsync(user, pass, replaceDeviceId, CancellationToken.None);

        // پس از لاگین، لیست سرویس‌های مشترک را می‌گیریم
        var services = await appClient.GetServicesAsync();
        // Only the first returned service drives the panel; an empty list returns false, sending
        // RunCheckAsync to the portal path even though this login went through.
        var primary = services.FirstOrDefault();   // اولین سرویس، سرویس اصلی است
        if (primary == null)
            return false;

        // The service is converted to the portal dashboard shape so Populate has one input type
        // for both login paths.
        var dashboard = CustomerAppApiClient.ConvertToPortalDashboard(primary);
        Populate(dashboard, primary.CanConnect);
        ShowAccount();
        // The emergency check is started without awaiting, with the same client and the full
        // service list rather than only the primary service.
        _ = CheckEmergencyAsync(appClient, services);

        // ذخیره توکن‌ها برای درخواست‌های بعدی
        _appConfig.CustomerAccessToken = appClient.AccessToken;
        _appConfig.CustomerRefreshToken = appClient.RefreshToken;
        _appConfig.CustomerTokenExpiresAt = appClient.TokenExpiresAt;
        _appConfig.CustomerDeviceId = appClient.CurrentDevice?.Id;
        _appConfig.CustomerLoginMode = appClient.CurrentAccount?.Kind ?? "radius";

        _appConfig.CustomerUsername = user;
        _appConfig.CustomerPassword = pass;
        // Replaces the displayed package name that Populate just cached, using the service name
        // when there is no package name.
        _appConfig.CustomerPackageName = primary.PackageName ?? primary.Name;
        _appConfig.CustomerStatus = primary.Status;

        // Same order as the portal path: sync, save, then notify.
        await PortalSyncService.SyncFromCustomerAppAsync(appClient, _appConfig, CancellationToken.None);
        _appConfig.Save();
        OnSyncCompleted?.Invoke();

        if (SaveCheck.IsChecked == true)
            OnSaveCredentials?.Invoke(user, pass);

        return true;
    }

    /// <summary>
    /// Renders one dashboard and also writes display summaries into _appConfig for
    /// ShowCachedAccount to use on the next open; canConnect drives only the online row.
    /// </summary>
    private void Populate(PortalDashboard d, bool canConnect)
    {
        // Each account falls into one time state, tested in this order: ended, not started,
        // unlimited, or running with an expiry. Ended means status expired or suspended, an expiry
        // in the past, or RemainingDays of 0 on a dated account, so it wins over the other two;
        // e.g. no expiry with a first login is unlimited unless the status says expired.
        bool notStarted = d.Account.ExpireAt == null && d.Account.FirstLoginAt == null;
        bool unlimited = d.Account.ExpireAt == null && d.Account.FirstLoginAt != null;
        bool timeExpired = string.Equals(d.Account.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(d.Account.Status, "suspended", StringComparison.OrdinalIgnoreCase) ||
                           (d.Account.ExpireAt.HasValue && d.Account.ExpireAt.Value.ToLocalTime() <= DateTime.Now) ||
                           (!notStarted && !unlimited &&
                            d.Account.RemainingDays.HasValue && d.Account.RemainingDays.Value == 0);

        // نام کاربری: به‌صورت صریح نمایش داده می‌شود (اول از خود سرور، بعد همان ورودی کاربر)
        var who = !string.IsNullOrWhiteSpace(d.Account?.Username)
            ? d.Account!.Username!
            : UserBox.Text.Trim();
        // The server's username is preferred; the typed one is used only when the server sends
        // none.
        UsernameValue.Text = who.Length > 0 ? who : "—";
        AvatarText.Text = who.Length > 0 ? char.ToUpperInvariant(who[0]).ToString() : "?";

        PackageValue.Text = !string.IsNullOrWhiteSpace(d.Package?.Name) ? d.Package!.Name : "—";

        // --- وضعیت و اعتبار زمانی
        string savedStatus, savedRemain;
        // Each branch sets both the on-screen text and savedStatus/savedRemain, the short forms
        // cached for the next open; the not-started labels and the unlimited remaining label are
        // stored without going through Localization.T.
        if (timeExpired)
        {
            SetStatusPill(Localization.T("منقضی شده"), "DangerBrush");
            RemainValue.Text = Localization.T("منقضی شده");
            ExpireValue.Text = FormatDate(d.Account.ExpireAt);
            SetTimeBar(0, "DangerBrush");
            savedStatus = Localization.T(StExpired);
            savedRemain = Localization.T(StExpired);
        }
        else if (notStarted)
        {
            SetStatusPill(Localization.T("شروع نشده"), "InfoBrush");
            RemainValue.Text = Localization.T("شروع پس از اولین اتصال");
            ExpireValue.Text = "—";
            // Not-started and unlimited accounts hide the time bar; SetTimeBar in the other
            // branches shows it again on a later refresh.
            TimeBarHost.Visibility = Visibility.Collapsed;   // مدت پس از اولین اتصال آغاز می‌شود
            savedStatus = "شروع پس از اتصال ⏳";
            savedRemain = "شروع نشده ⏳";
        }
        else if (unlimited)
        {
            SetStatusPill(Localization.T("فعال"), "SuccessBrush");
            RemainValue.Text = Localization.T("نامحدود");
            ExpireValue.Text = Localization.T("بدون تاریخ انقضا");
            TimeBarHost.Visibility = Visibility.Collapsed;
            savedStatus = Localization.T(StActive);
            savedRemain = "نامحدود";
        }
        else
        {
            SetStatusPill(Localization.T("فعال"), "SuccessBrush");
            // rem is the time left until the local expiry; both text formatters take it.
            var expireLocal = d.Account.ExpireAt!.Value.ToLocalTime();
            var rem = expireLocal - DateTime.Now;

            RemainValue.Text = FormatRemainingFriendly(rem);
            ExpireValue.Text = FormatDate(d.Account.ExpireAt);

            // باری که با پیشروی زمان خالی می‌شود: (انقضا − همین الان) نسبت به (انقضا − اولین اتصال)
            double frac = 1;
            // The bar is time left over the whole period since first login, e.g. 30 days from
            // first login to expiry with 6 days left gives 6/30 = 0.2. With no first login the bar
            // stays full, and a zero or negative span also keeps 1 instead of dividing.
            if (d.Account.FirstLoginAt != null)
            {
                var span = expireLocal - d.Account.FirstLoginAt.Value.ToLocalTime();
                if (span.TotalSeconds > 0)
                    frac = Math.Clamp(rem.TotalSeconds / span.TotalSeconds, 0d, 1d);
            }
            // At 10% or less the bar switches to WarningBrush, e.g. 3 of 30 days left gives
            // exactly 0.1 and warns.
            SetTimeBar(frac, frac <= 0.1 ? "WarningBrush" : "AccentBrush");

            savedStatus = Localization.T(StActive);
            savedRemain = FormatRemainingCompact(rem);
        }

        // --- ردیف‌های وضعیت آنلاین / آغاز سرویس (همیشه نمایش داده می‌شوند)
        OnlineValue.Text = Localization.T(canConnect ? "آنلاین" : "آفلاین");
        // Online state comes from canConnect alone, not from the time or traffic state.
        OnlineDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            canConnect ? "SuccessBrush" : "SubTextBrush");
        // The first-login row is filled in every time state, expired included.
        FirstLoginValue.Text = d.Account?.FirstLoginAt != null ? FormatDate(d.Account.FirstLoginAt) : Localization.T("ثبت نشده");

        // --- ترافیک (و سقف مصرف منصفانه)
        var inv = CultureInfo.InvariantCulture;
        // Megabytes divided by 1024 give GB; missing traffic data counts as 0, which selects the
        // unlimited branch below when there is no fair-use data.
        double usedGb = (d.Traffic?.UsedMb ?? 0) / 1024.0;
        double totalGb = (d.Traffic?.TotalMb ?? 0) / 1024.0;
        double remainGb = (d.Traffic?.RemainingMb ?? 0) / 1024.0;

        var fairUse = d.FairUse;
        // Kept for BuyExtra_Click, which builds its message from the value of the last Populate.
        _extraVolume = d.ExtraVolume;
        // Both are hidden first so a refresh without fair-use data does not keep an old note or
        // link.
        FupNoteBox.Visibility = Visibility.Collapsed;
        BuyExtraLink.Visibility = Visibility.Collapsed;
        string? savedTraffic = null; // متن حجم کش‌شده؛ null یعنی از حجم کل محاسبه شود
        // When fair-use data is present it replaces the total/used view entirely, and every size
        // text comes from the FairUseText helpers.
        if (fairUse != null)
        {
            var f = FairUseText.UsedFraction(fairUse);
            TrafficSummaryText.Text = FairUseText.FormatBytes(fairUse.UsedBytes) + " / " + FairUseText.FormatBytes(fairUse.LimitBytes);
            TrafficBarHost.Visibility = Visibility.Visible;
            SetBar(TrafficFillCol, TrafficRestCol, f);
            if (fairUse.Throttled)
            {
                // پس از مصرف حجم پایه: به‌جای قطع اتصال، سرعت کاهش یافته و پیام برای کاربر نمایش داده می‌شود
                TrafficBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FairUseText.AmberHex)!);
                RemainTrafficText.Text = Localization.T("سرعت کاهش یافته");
                RemainTrafficText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FairUseText.AmberHex)!);
                FupNoteText.Text = FairUseText.ThrottledNote(fairUse);
                FupNoteBox.Visibility = Visibility.Visible;
                if (!timeExpired)
                {
                    StatusValue.Text = Localization.T("سرعت کاهش یافته");
                    var amber = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FairUseText.AmberHex)!);
                    StatusValue.Foreground = amber;
                    StatusDot.Fill = amber;
                }
                // The reduced-speed label is cached in place of a size, so the next open shows
                // that text.
                savedTraffic = Localization.T("سرعت کاهش یافته");
            }
            else
            {
                // Below throttling the bar warns once the used fraction reaches 0.8.
                TrafficBar.SetResourceReference(Border.BackgroundProperty,
                    f >= 0.8 ? "WarningBrush" : "SuccessBrush");
                RemainTrafficText.Text = string.Format(Localization.T("{0} باقی‌مانده تا کاهش سرعت"), FairUseText.FormatBytes(FairUseText.Remaining(fairUse)));
                RemainTrafficText.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
                savedTraffic = FairUseText.FormatBytes(FairUseText.Remaining(fairUse));
            }
            // خرید حجم اضافه فقط وقتی حجم اضافه تعریف شده باشد
            if (d.ExtraVolume != null)
            {
                // The buy link appears only on the fair-use path and only when the dashboard
                // carries extra-volume data.
                BuyExtraLink.Text = Localization.T("خرید حجم اضافه");
                BuyExtraLink.Visibility = Visibility.Visible;
            }
        }
        else if (totalGb > 0)
        {
            // Used over total, clamped so over-use still shows a full bar; e.g. 45 of 50 GB gives
            // 0.9, turning both bar and remaining text to DangerBrush, while 40 of 50 gives 0.8
            // and WarningBrush.
            var tf = Math.Clamp(usedGb / totalGb, 0d, 1d);
            // Invariant culture keeps the decimal separator a dot; used shows one decimal and
            // total up to one, so 45 and 50 GB print as "45.0 / 50 GB".
            TrafficSummaryText.Text = usedGb.ToString("0.0", inv) + " / " + totalGb.ToString("0.#", inv) + " GB";
            TrafficBarHost.Visibility = Visibility.Visible;
            SetBar(TrafficFillCol, TrafficRestCol, tf);

            string trafBrush = tf >= 0.9 ? "DangerBrush" : tf >= 0.8 ? "WarningBrush" : "SuccessBrush";
            TrafficBar.SetResourceReference(Border.BackgroundProperty, trafBrush);
            RemainTrafficText.Text = string.Format(Localization.T("{0} GB باقی‌مانده"), remainGb.ToString("0.0", inv));
            RemainTrafficText.SetResourceReference(TextBlock.ForegroundProperty,
                tf >= 0.9 ? "DangerBrush" : "SubTextBrush");
        }
        else
        {
            // A zero or missing total is shown as unlimited, with only the used amount below it.
            TrafficSummaryText.Text = Localization.T("نامحدود");
            TrafficBarHost.Visibility = Visibility.Collapsed;
            RemainTrafficText.Text = string.Format(Localization.T("{0} GB مصرف شده"), usedGb.ToString("0.0", inv));
            RemainTrafficText.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
        }

        // کش برای نمایش سریع در باز شدن بعدی
        _appConfig.CustomerPackageName = PackageValue.Text;
        // The cached values mirror the screen, so a missing package name is cached as the dash
        // placeholder.
        _appConfig.CustomerRemainingTime = savedRemain;
        // The fair-use text wins; otherwise remaining GB with up to one decimal is cached, e.g.
        // 12.5 GB left becomes "12.5" plus the GB unit, and a zero total becomes the unlimited
        // label. Nothing is saved to disk here; the callers' Save does that.
        _appConfig.CustomerRemainingTraffic = savedTraffic ?? (totalGb > 0
            ? remainGb.ToString("0.#", inv) + " " + Localization.T("گیگ")
            : Localization.T("نامحدود"));
        _appConfig.CustomerStatus = savedStatus;
    }

    /// <summary>
    /// Last extra-volume data from Populate, null when the dashboard had none; passed unchanged to
    /// FairUseText.BuyMessage.
    /// </summary>
    private CustomerExtraVolume? _extraVolume;

    /// <summary>خرید حجم اضافه: نمایش پیام راهنمای خرید</summary>
    private void BuyExtra_Click(object sender, MouseButtonEventArgs e)
    {
        // Only shows a message in the account status line; no request is sent from here.
        AccountStatusText.Text = FairUseText.BuyMessage(_extraVolume);
        AccountStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FairUseText.AmberHex)!);
        AccountStatusText.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // شارژ اضطراری (یک‌بار در هر دوره تمدید)
    // ------------------------------------------------------------------

    private CustomerAppApiClient? _emergencyClient;
    /// <summary>
    /// Set by CheckEmergencyAsync when a claimable service is found and reset to null at the start
    /// of each check; Emergency_Click does nothing while it is null, and the stored client lets the
    /// claim reuse the logged-in session.
    /// </summary>
    private string? _emergencyServiceId;
    /// <summary>
    /// Offer size in megabytes and days from the preview, repeated in the confirmation question.
    /// </summary>
    private int _emergencyMb;
    private int _emergencyDays;

    /// <summary>
    /// سرویسی که منقضی یا معلق شده یا حجم آن تمام شده است.
    /// </summary>
    private static bool ServiceEnded(CustomerService s)
    {
        // Ended means status expired or suspended, an expiry already past in UTC, or a positive
        // cap fully used; e.g. 10 GB used of a 10 GB cap ends the service, while a null or zero
        // cap never ends it by traffic.
        if (string.Equals(s.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.Status, "suspended", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.ExpireAt.HasValue && s.ExpireAt.Value.ToUniversalTime() <= DateTime.UtcNow)
            return true;
        return s.TotalTrafficBytes is > 0 && (s.UsedTrafficBytes ?? 0) >= s.TotalTrafficBytes;
    }

    /// <summary>
    /// Below 1024 MB the size stays in megabytes; from 1024 it becomes gigabytes with up to one
    /// decimal, e.g. 512 gives 512 MB and 1536 gives 1.5 GB.
    /// </summary>
    private static string EmergencySize(int mb) => mb < 1024
        ? string.Format(Localization.T("{0} مگابایت"), mb)
        : string.Format(Localization.T("{0} گیگابایت"), (mb / 1024.0).ToString("0.#", CultureInfo.InvariantCulture));

    /// <summary>علت عدم نمایش پیشنهاد، به عبارت کاربرپسند</summary>
    private static string? EmergencyReasonNote(string? reason) => reason switch
    {
        "already_claimed" => AppConfig.IsReseller
            ? Localization.T("شارژ اضطراری این دوره استفاده شده است. برای ادامه، سرویس را از نماینده خود تمدید کنید.")
            : Localization.T("شارژ اضطراری این دوره استفاده شده است. برای ادامه، سرویس را از پرتال تمدید کنید."),
        "suspended" => AppConfig.IsReseller
            ? Localization.T("سرویس معلق است؛ با نماینده خود تماس بگیرید.")
            : Localization.T("سرویس معلق است؛ با پشتیبانی تماس بگیرید."),
        _ => null,
    };

    /// <summary>
    /// Walks ended services in list order and stops at the first whose preview can be claimed; a
    /// preview that throws is skipped. If none can be claimed, the note comes from the first ended
    /// service with a known reason, and reasons with no mapping show nothing.
    /// </summary>
    private async Task CheckEmergencyAsync(CustomerAppApiClient client, List<CustomerService> services)
    {
        // Each check starts from a hidden offer and note; with no ended service both stay hidden.
        EmergencyBtn.Visibility = Visibility.Collapsed;
        EmergencyNote.Visibility = Visibility.Collapsed;
        _emergencyServiceId = null;
        string? note = null;   // علت پیشنهاد نشدن، برای اولین سرویس تمام‌شده

        foreach (var svc in services.Where(ServiceEnded))
        {
            EmergencyPreview preview;
            // Any exception from a preview only skips that service.
            try { preview = await client.GetEmergencyPreviewAsync(svc.Id); }
            catch { continue; }   // در صورت خطا سرویس بعدی بررسی می‌شود

            if (preview.CanClaim)
            {
                // The client and offer details are stored before the button appears because
                // Emergency_Click reads them rather than the preview.
                _emergencyClient = client;
                _emergencyServiceId = svc.Id;
                _emergencyMb = preview.TrafficMb;
                _emergencyDays = preview.Days;
                EmergencyTitle.Text = Localization.T("⚡ شارژ اضطراری");
                EmergencyOffer.Text = string.Format(
                    Localization.T("{0} حجم + {1} روز، یک‌بار تا تمدید بعدی"),
                    EmergencySize(preview.TrafficMb), preview.Days);
                EmergencyBtn.IsEnabled = true;
                EmergencyBtn.Visibility = Visibility.Visible;
                return;
            }
            // ??= keeps the first non-null reason; later services cannot replace it.
            note ??= EmergencyReasonNote(preview.Reason);
        }

        if (note != null)
        {
            EmergencyNote.Text = note;
            EmergencyNote.Visibility = Visibility.Visible;
        }
    }

    private async void Emergency_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a check runs; a claim is followed by RunCheckAsync, which would return at
        // once while _busy is set.
        if (_emergencyClient == null || _emergencyServiceId == null || _busy) return;

        // حتماً تأیید قبلی: کاربر پس از این شارژ پشیمان نشود
        var owner = Window.GetWindow(this);
        var question = string.Format(
            Localization.T("{0} حجم و {1} روز اعتبار به سرویس اضافه شود؟\nاین امکان فقط یک‌بار تا تمدید بعدی وجود دارد."),
            EmergencySize(_emergencyMb), _emergencyDays);
        // Without an owner window no dialog can be shown, so the claim is dropped rather than made
        // unconfirmed.
        if (owner == null || !AskDialog.Confirm(owner, question, Localization.T("فعال‌سازی"), Localization.T("انصراف")))
            return;

        // The button is disabled and the offer text replaced during the request; the previous text
        // is restored only on the non-server-error path.
        EmergencyBtn.IsEnabled = false;
        var previousOffer = EmergencyOffer.Text;
        EmergencyOffer.Text = Localization.T("در حال فعال‌سازی…");

        string? failure = null;   // توضیح کاربرپسند در صورت شکست
        try
        {
            // The token cancels after 20 seconds; any exception other than CustomerAppException,
            // e.g. from cancellation or the network, goes to the last catch and leaves the offer
            // claimable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _emergencyClient.ClaimEmergencyAsync(_emergencyServiceId, cts.Token);
        }
        catch (CustomerAppException ex) when (ex.ErrorCode == "EMERGENCY_ALREADY_CLAIMED")
        {
            // قبلاً در همان دوره استفاده شده (شاید روی دستگاه دیگر)
            failure = EmergencyReasonNote("already_claimed");
        }
        catch (CustomerAppException ex)
        {
            // شرایط تغییر کرده است: وضعیت پس از همگام‌سازی دوباره بررسی می‌شود
            failure = EmergencyReasonNote(ex.ErrorCode.Replace("EMERGENCY_", "").ToLowerInvariant())
                      ?? Localization.T("شارژ اضطراری برای این سرویس فعال نیست");
        }
        catch (Exception)
        {
            // خطای شبکه: دکمه دوباره فعال می‌شود تا کاربر مجدد تلاش کند
            EmergencyOffer.Text = previousOffer;
            // Restores the button and offer text and returns without refreshing, so the same claim
            // can be tried again.
            EmergencyBtn.IsEnabled = true;
            ShowAccountStatus(Localization.T("خطا در ارتباط، دوباره تلاش کنید"), "DangerBrush");
            return;
        }

        // Reached on success or on a server refusal: e.g. a code EMERGENCY_SUSPENDED is cut to
        // "suspended" and gets its note, while a code with no mapping gets the generic
        // not-available text. The button is hidden and a full check refreshes volume and expiry
        // before the result appears.
        EmergencyBtn.Visibility = Visibility.Collapsed;
        await RunCheckAsync();   // حجم و تاریخ جدید همگام‌سازی می‌شوند
        // The result is shown after RunCheckAsync because that check hides AccountStatusText when
        // it starts.
        if (failure == null)
            ShowAccountStatus(Localization.T("✅ شارژ اضطراری فعال شد"), "SuccessBrush");
        else
            ShowAccountStatus(failure, "WarningBrush");
    }

    /// <summary>
    /// Unlike ShowError, this always writes to the account view's status line, with a brush key the
    /// caller chooses.
    /// </summary>
    private void ShowAccountStatus(string text, string brushKey)
    {
        AccountStatusText.Text = text;
        AccountStatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        AccountStatusText.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // کمک‌تابع‌های ظاهری
    // ------------------------------------------------------------------

    private void SetStatusPill(string text, string brushKey)
    {
        // Text and dot share one resource key, and SetResourceReference makes both follow that
        // theme resource when it changes.
        StatusValue.Text = text;
        StatusValue.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
    }

    private void SetTimeBar(double fraction, string brushKey)
    {
        // Makes the bar visible again after the not-started or unlimited states hid it.
        TimeBarHost.Visibility = Visibility.Visible;
        SetBar(TimeFillCol, TimeRestCol, fraction);
        TimeBar.SetResourceReference(Border.BackgroundProperty, brushKey);
    }

    private static void SetBar(ColumnDefinition fill, ColumnDefinition rest, double fraction)
    {
        // Star widths split the track: 0.3 gives 0.3* and 0.7*, so the fill covers 30%. Clamping
        // keeps both widths non-negative, which GridLength requires.
        fraction = Math.Clamp(fraction, 0, 1);
        fill.Width = new GridLength(fraction, GridUnitType.Star);
        rest.Width = new GridLength(1 - fraction, GridUnitType.Star);
    }

    private static string FormatDate(DateTime? dt)
    {
        // A null date shows a dash; otherwise the local date is shown in the Persian calendar as
        // year/month/day with two-digit month and day. If that throws, e.g. for a date before
        // PersianCalendar's supported range, the Gregorian yyyy-MM-dd form is used.
        if (dt == null) return "—";
        try
        {
            var p = new PersianCalendar();
            var l = dt.Value.ToLocalTime();
            return $"{p.GetYear(l)}/{p.GetMonth(l):00}/{p.GetDayOfMonth(l):00}";
        }
        catch { return dt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    private static string FormatRemainingFriendly(TimeSpan rem)
    {
        if (rem.TotalSeconds <= 0) return Localization.T("منقضی شده");
        // Days are whole days, truncated, and hours are the hour part of what remains; e.g. 2 days
        // 5 hours 40 minutes gives "2 days, 5 hours", exactly 3 days gives days only, and 50
        // minutes gives the under-one-hour text.
        int days = (int)rem.TotalDays;
        int hours = rem.Hours;
        if (days == 0 && hours == 0) return Localization.T("کمتر از ۱ ساعت");
        if (days == 0) return string.Format(Localization.T("{0} ساعت"), hours);
        if (hours == 0) return string.Format(Localization.T("{0} روز"), days);
        return string.Format(Localization.T("{0} روز، {1} ساعت"), days, hours);
    }

    private static string FormatRemainingCompact(TimeSpan rem)
    {
        // Same day/hour split in the short form that gets cached: 2 days 5 hours becomes "2D-5H",
        // 7 hours "7H", and a past expiry the same label as StExpired, without Localization.T.
        if (rem.TotalSeconds <= 0) return StExpired;
        int days = (int)rem.TotalDays;
        int hours = rem.Hours;
        if (days == 0 && hours == 0) return "< 1H";
        if (days == 0) return $"{hours}H";
        if (hours == 0) return $"{days}D";
        return $"{days}D-{hours}H";
    }

    /// <summary>
    /// Switches to the login view first, because ShowError picks its target from IsAccountView.
    /// </summary>
    private void ShowLoginError(string msg)
    {
        ShowLogin();
        ShowError(msg);
    }

    private void ShowError(string msg)
    {
        // خطا در نمای فعلی (حساب یا ورود) نمایش داده می‌شود
        var host = IsAccountView ? AccountStatusText : LoginStatusText;
        // The target is chosen at call time: after a cached open the account view is active, so
        // network errors appear there and not on the login form.
        host.Text = msg;
        host.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        host.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // لینک پرتال
    // ------------------------------------------------------------------

    private void Panel_Click(object sender, MouseButtonEventArgs e)
    {
        // Shared by the buy and renew links. PanelUrl is read from a fresh AppConfig.Load rather
        // than _appConfig; an empty URL does nothing, and any load or launch failure is swallowed.
        try
        {
            var cfg = AppConfig.Load();
            if (string.IsNullOrWhiteSpace(cfg.PanelUrl)) return;
            Process.Start(new ProcessStartInfo(cfg.PanelUrl) { UseShellExecute = true });
        }
        catch { }
    }

    private async void Logout_Click(object sender, MouseButtonEventArgs e)
    {
        // قطع نشست در سرور (اگر ورودِ جدید مبتنی بر توکن بوده باشد)
        try
        {
            // Server logout uses a new client and any failure is ignored, so the local sign-out
            // below runs in every case.
            var appClient = new CustomerAppApiClient(_portalBaseUrl);
            await appClient.LogoutAsync(CancellationToken.None);
        }
        catch { }

        // Clears tokens, credentials and every cached summary that ShowCachedAccount reads, so the
        // next Init shows the login view unless the host passes credentials.
        _appConfig.CustomerAccessToken = null;
        _appConfig.CustomerRefreshToken = null;
        _appConfig.CustomerTokenExpiresAt = null;
        _appConfig.CustomerUsername = null;
        _appConfig.CustomerPassword = null;
        _appConfig.CustomerPackageName = null;
        _appConfig.CustomerRemainingTime = null;
        _appConfig.CustomerRemainingTraffic = null;
        _appConfig.CustomerStatus = null;

        // Only connections whose Source is "portal" (any case) are removed; the config is saved
        // before the host callbacks run.
        _appConfig.Connections.RemoveAll(c => string.Equals(c.Source, "portal", StringComparison.OrdinalIgnoreCase));
        _appConfig.Save();

        // The fields are emptied before the host is told; OnLoggedOut fires before RequestClose.
        UserBox.Text = "";
        PassBox.Password = "";
        OnLoggedOut?.Invoke();
        RequestClose?.Invoke();
    }
}
