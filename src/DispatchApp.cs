/*
 * Hosts one configured web page in a WebView2 control inside a tray-resident window, and turns the
 * account and pending-order messages that page posts into desktop popups. Main reads the flags,
 * the constructor builds the window and local paths, and the first Shown event runs Initialize,
 * which wires the navigation and message handlers, starts a 10-second timer and loads home. Each
 * completed load of the home path and each timer tick calls Poll, which asks the page to run its
 * own check. The page answers through postMessage, and Receive updates NoticeState, after which
 * ShowNext shows one popup at a time and chains the next one when it closes. In smoke mode no
 * popups are shown: the first finished load writes result files and closes the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DispatchApp : Form
{
    /// <summary>
    /// Used as home unless Main accepts a --test-url value.
    /// </summary>
    public const string ProductionHome = "https://workbench.example/dt-workbench-WORKBENCH_KEY/dispatch";
    private readonly WebView2 web = new WebView2();
    private readonly ToolStripLabel status = new ToolStripLabel("正在打开派单…");
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly NoticeState state = new NoticeState();
    private NoticePopup popup;
    /// <summary>
    /// polling stops Poll runs from overlapping across awaits; navigating is true from
    /// NavigationStarting to NavigationCompleted so timer ticks don't poll or reload mid-load;
    /// smokeDone makes Smoke and the smoke timeout act only once between them.
    /// </summary>
    private bool exiting, polling, navigating, smokeDone;
    /// <summary>
    /// MinValue means no account message has arrived since start or since the last ResetIdentity,
    /// so Poll skips the staleness warning.
    /// </summary>
    private DateTime lastNotice = DateTime.MinValue;
    private readonly string home, profile, seenFile, results;
    private readonly bool smoke, development, testHidden;
    /// <summary>
    /// Counts failed loads and render-process failures since the last successful load; any nonzero
    /// value makes the next tick reload home instead of polling.
    /// </summary>
    private int navFailures;

    public DispatchApp(string initial, bool testing, bool dev, bool hidden)
    {
        // Hidden test mode only takes effect together with development mode, which Main enables
        // only for an accepted local test URL.
        home = initial; smoke = testing; development = dev; testHidden = dev && hidden;
        // Development and production use separate folders, so a test run shares neither the
        // WebView2 profile nor the seen-order record; smoke runs also get their own profile
        // folder.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dev ? "QianchuanDispatch-Test" : "QianchuanDispatch");
        profile = Path.Combine(root, smoke ? "SmokeProfile" : "Profile");
        seenFile = Path.Combine(root, "seen-orders.json");
        results = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results");
        if (!smoke)
        {
            // Smoke runs never load this record, and ShowNext returns before saving in smoke mode,
            // so smoke runs leave it untouched.
            try { state.Load(seenFile); } catch { /* corrupted local file only skips old notices */ }
        }
        Text = development ? "运营派单 · 本地测试" : "运营派单";
        Width = 1300; Height = 880; MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 9f);
        Icon = AppIcons.Window;
        ToolStrip bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4) };
        Add(bar, "派单首页", () => Go(home));
        Add(bar, "刷新", () => { if (web.CoreWebView2 != null) web.Reload(); });
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(status);
        web.Dock = DockStyle.Fill; Controls.Add(web); Controls.Add(bar); bar.Dock = DockStyle.Top;
        tray.Icon = AppIcons.Tray; tray.Text = "运营派单 · 正在连接";
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("打开运营派单", null, (s, e) => ShowMain());
        menu.Items.Add("退出", null, (s, e) => ExitApp());
        tray.ContextMenuStrip = menu; tray.DoubleClick += (s, e) => ShowMain(); tray.Visible = !smoke;
        // Only a user close is turned into hide-to-tray; closes started by ExitApp or Smoke
        // (exiting set), smoke runs, and other close reasons let the form close.
        FormClosing += (s, e) => { if (!exiting && !smoke && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); tray.ShowBalloonTip(2500, "运营派单继续运行", "新派单会弹窗。右键托盘图标可打开或退出。", ToolTipIcon.Info); } };
        FormClosed += (s, e) => { timer.Stop(); tray.Visible = false; tray.Dispose(); if (popup != null) popup.Close(); };
        // After a failure, the tick retries by reloading home, but only when no load is running;
        // otherwise it asks the page for one more check.
        timer.Interval = 10000; timer.Tick += async (s, e) => {
            if (navFailures > 0 && !navigating && web.CoreWebView2 != null) Go(home);
            else await Poll();
        };
        if (testHidden)
        {
            // The form is still shown, only fully transparent, so Shown fires and Initialize runs
            // as usual.
            Opacity = 0; ShowInTaskbar = false;
        }
        Shown += async (s, e) => await Initialize();
        if (smoke) {
            Opacity = 0; ShowInTaskbar = false;
            // Watchdog: if no load has reached Smoke within 45 seconds, it records a failure with
            // exit code 2 (1 is a failed run, 3 a rejected test URL).
            var timeout = new System.Windows.Forms.Timer { Interval = 45000 };
            timeout.Tick += (s, e) => { timeout.Stop(); if (!smokeDone) { WriteResult("smoke-result.txt", "Success=False\nTimed out after 45 seconds"); Environment.ExitCode = 2; exiting = true; Close(); } };
            timeout.Start();
        }
    }
    private void Add(ToolStrip bar, string caption, Action action) { var b = new ToolStripButton(caption); b.Click += (s, e) => action(); bar.Items.Add(b); }
    /// <summary>
    /// The tooltip is cut to 63 characters because NotifyIcon rejects longer text.
    /// </summary>
    private void SetStatus(string message) { status.Text = message; tray.Text = ("运营派单 · " + message).Substring(0, Math.Min(63, ("运营派单 · " + message).Length)); }
    public static bool IsSameOrigin(string value, string reference)
    {
        Uri u, r;
        return Uri.TryCreate(value, UriKind.Absolute, out u) && Uri.TryCreate(reference, UriKind.Absolute, out r)
            && u.Scheme == r.Scheme && u.Host == r.Host && u.Port == r.Port && string.IsNullOrEmpty(u.UserInfo);
    }
    /// <summary>
    /// Adds two rules to the origin match: https, or http only when both URLs are loopback; and the
    /// same path once trailing slashes are trimmed. Query and fragment are ignored, so home/?x=1
    /// passes while home/orders fails.
    /// </summary>
    public static bool IsTrusted(string value, string reference)
    {
        Uri actual, configured;
        if (!IsSameOrigin(value, reference) || !Uri.TryCreate(value, UriKind.Absolute, out actual) || !Uri.TryCreate(reference, UriKind.Absolute, out configured)) return false;
        bool secure = actual.Scheme == "https" || (actual.Scheme == "http" && actual.IsLoopback && configured.IsLoopback);
        return secure && actual.AbsolutePath.TrimEnd('/') == configured.AbsolutePath.TrimEnd('/');
    }
    public static bool IsLocalTestUrl(string value)
    {
        Uri u;
        return Uri.TryCreate(value, UriKind.Absolute, out u)
            && u.IsLoopback && (u.Scheme == "http" || u.Scheme == "https") && string.IsNullOrEmpty(u.UserInfo);
    }
    private async Task Initialize()
    {
        try
        {
            // The profile folder is the user data folder, so cookies and the signed-in session
            // persist between runs that use the same folder.
            var env = await CoreWebView2Environment.CreateAsync(null, profile);
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            // Dev tools and the default context menu are on only in development mode.
            core.Settings.AreDevToolsEnabled = development;
            core.Settings.AreDefaultContextMenusEnabled = development;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // New windows never open inside the app; OpenExternal launches only http and https
            // links.
            core.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            core.NavigationStarting += (s, e) => {
                // Only the configured origin may enter the embedded WebView;
                // every other absolute URL belongs in the user's normal browser.
                if (!IsSameOrigin(e.Uri, home)) { e.Cancel = true; OpenExternal(e.Uri); return; }
                navigating = true; SetStatus("正在加载…");
                // A page other than the dispatch page is not sufficient
                // authority to keep the previous account's name and queue.
                if (!IsTrusted(e.Uri, home)) ResetIdentity();
            };
            // Receive checks both the message source and the current page before acting.
            core.WebMessageReceived += (s, e) => Receive(e.Source, e.WebMessageAsJson);
            // A failure raises navFailures for the timer to retry, and a success resets it. In
            // smoke mode either outcome ends the run. A load that passes IsTrusted polls at once
            // instead of waiting for a tick; any other same-origin page is taken as the sign-in
            // page, and RedirectLegacyHome may move it home.
            core.NavigationCompleted += async (s, e) => {
                navigating = false;
                if (!e.IsSuccess) {
                    navFailures++;
                    SetStatus("连接失败 · 每10秒自动重试");
                    if (smoke) await Smoke(false);
                    return;
                }
                navFailures = 0;
                if (smoke) { await Smoke(true); return; }
                if (IsTrusted(core.Source, home)) { SetStatus("正在检查本人派单…"); await Poll(); }
                else { SetStatus("请登录 · 登录后自动进入派单"); await RedirectLegacyHome(); }
            };
            // A crashed render process is handled like a failed load so the next tick reloads
            // home; the identity is dropped because the page that supplied it is gone.
            core.ProcessFailed += (s, e) => { SetStatus("页面异常 · 正在重试"); navFailures++; ResetIdentity(); };
            // The timer starts before the first load, but Poll ignores ticks while navigating is
            // true.
            timer.Start(); Go(home);
        }
        catch (Exception error)
        {
            SetStatus("启动失败");
            // A smoke run that cannot start records the exception and exits with code 1.
            if (smoke) { WriteResult("smoke-result.txt", "Success=False\n" + error); Environment.ExitCode = 1; exiting = true; Close(); }
            else MessageBox.Show("启动失败：" + error.Message + "\n请确认已安装 Microsoft Edge WebView2 Runtime。", "运营派单", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Before WebView2 is ready this does nothing, so callers need no null check.
    /// </summary>
    private void Go(string url) { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(url); }
    private async Task RedirectLegacyHome()
    {
        // The application should open directly to the dispatch page. If the
        // persisted profile still has a session but the website presents its
        // original source home, move back to the page without requiring action.
        try
        {
            if (web.CoreWebView2 == null) return;
            Uri actual, configured;
            if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out actual)
                || !Uri.TryCreate(home, UriKind.Absolute, out configured)) return;
            // For a home path /a/b/dispatch the parent is /a/b; the redirect is considered only on
            // that parent or on the site root.
            string parent = configured.AbsolutePath.Substring(0, configured.AbsolutePath.LastIndexOf('/'));
            if (actual.AbsolutePath.TrimEnd('/') != parent.TrimEnd('/') && actual.AbsolutePath != "/") return;
            // ExecuteScriptAsync returns JSON text, so a true result arrives as the string "true".
            // The page counts as signed in when it shows a logout link, form or logout wording and
            // has no password field.
            string marker = await web.CoreWebView2.ExecuteScriptAsync(
                "!!(document.querySelector('a[href*=logout],form[action*=logout]') || (document.body && /退出登录|退出账号/.test(document.body.innerText))) && !document.querySelector('input[type=password]')");
            if (marker == "true") Go(home);
        }
        catch { /* never block the native notification path */ }
    }
    private async Task Poll()
    {
        // Skips the check while a poll is running, while a page is loading, or before WebView2
        // exists.
        if (polling || navigating || web.CoreWebView2 == null) return;
        if (!IsTrusted(web.CoreWebView2.Source, home))
        {
            await RedirectLegacyHome();
            return;
        }
        // The flag is set only after the early returns, so none of them leaves it stuck; finally
        // clears it even if the script call throws.
        polling = true;
        try
        {
            // 35 seconds is more than three 10-second ticks without a valid account message.
            if (lastNotice != DateTime.MinValue && (DateTime.UtcNow - lastNotice).TotalSeconds > 35) SetStatus("等待连接 · 正在重试");
            // The page itself owns the normal polling cadence; the desktop
            // process only asks the page to run its own check once more.
            try
            {
                // The script starts the page's check without awaiting it, and the call returns at
                // once. Only offline, missing-function and error outcomes post a
                // dispatch-connection message back; account data reaches Receive through the
                // page's own messages.
                await web.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var send=function(state){chrome.webview.postMessage({type:'dispatch-connection',state:state});};"
                    + "if(!navigator.onLine){send('offline');return;}"
                    + "if(typeof window.dispatchDesktopPoll!=='function'){send('waiting');return;}"
                    + "try{Promise.resolve(window.dispatchDesktopPoll()).then(function(result){if(result&&result.ok===false)send('error');}).catch(function(){send('error');});}catch(e){send('error');}})()");
            }
            catch { SetStatus("连接中断 · 正在重试"); }
        }
        finally { polling = false; }
    }

    private void Receive(string source, string json)
    {
        // Only messages from the trusted dispatch page, while it is the
        // current page, may change the account or its queue.
        if (web.CoreWebView2 == null || !IsTrusted(source, home) || !IsTrusted(web.CoreWebView2.Source, home)) return;
        string username, name; List<DispatchOrder> pending;
        // Messages that Parse rejects are tried as connection-status messages and otherwise
        // ignored; a parsed message with a blank username is treated as signed out.
        if (!NoticeState.Parse(json, out username, out name, out pending))
        {
            try
            {
                var bridge = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                if (bridge != null && DispatchOrder.Str(bridge, "type") == "dispatch-connection")
                {
                    string kind = DispatchOrder.Str(bridge, "state");
                    // offline and waiting get their own text; every other state value is reported
                    // as a failed check.
                    SetStatus(kind == "offline" ? "网络已断开 · 恢复后自动补收"
                        : (kind == "waiting" ? "等待派单页面就绪 · 正在重试" : "检查失败 · 正在重试"));
                }
            }
            catch { /* unrelated program message */ }
        }
        else if (string.IsNullOrWhiteSpace(username)) { ResetIdentity(); SetStatus("登录已失效 · 请重新登录"); }
        else
        {
            if (development)
            {
                var ids = new List<string>();
                foreach (var order in pending) ids.Add(order.Id);
                TestLog("bridge username=" + username + " pending=" + String.Join(",", ids));
            }
            // When Switch returns true, the open popup is closed; its FormClosed handler then
            // chains ShowNext.
            if (state.Switch(username, name) && popup != null) popup.Close();
            lastNotice = DateTime.UtcNow;
            SetStatus("已连接 · " + (String.IsNullOrWhiteSpace(name) ? username : name) + " · 待接单 " + pending.Count);
            // The queue is reconciled before ShowNext so the next popup uses the updated pending
            // list.
            state.Reconcile(pending);

            ShowNext();
        }
    }
    private void ResetIdentity()
    {
        state.Clear();
        lastNotice = DateTime.MinValue;
        if (popup != null) popup.Close();
    }
    private void ShowNext()
    {
        // Allows one popup at a time, none in smoke mode or while exiting, and none without a
        // signed-in account.
        if (exiting || smoke || popup != null || state.Username.Length == 0) return;
        DispatchOrder order = state.Take();
        if (order == null) return;
        // The owner is captured so the Shown check and the click callback refer to the account
        // that existed when this popup was built.
        string owner = state.Username;
        NoticePopup next = new NoticePopup(order, state.Name, state.Queue.Count, () => OpenOrder(owner, order.Id));
        if (testHidden) next.Opacity = 0;
        popup = next;
        // The order is marked and saved only once the popup has actually been shown; a failed save
        // only changes the status text.
        next.Shown += (s, e) =>
        {
            // A notification for an account that is no longer signed in
            // must not be shown.
            if (state.Username != owner) { next.Close(); return; }
            state.MarkShown(order);
            try { state.Save(seenFile); }
            catch { SetStatus("已连接 · 通知已显示，本地记录写入失败"); }
            if (development)
            {
                TestLog("shown username=" + owner + " id=" + order.Id + " topmost=" + next.TopMost + " visible=" + next.Visible);
                try
                {
                    using (Bitmap bitmap = new Bitmap(next.Width, next.Height))
                    {
                        next.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(Path.Combine(results, "bridge-popup-" + order.Id + ".png"));
                    }
                }
                catch { /* optional visual evidence only */ }
            }
        };
        // popup is cleared only if it still points at this popup. BeginInvoke defers ShowNext
        // until the close has finished, and IsHandleCreated guards it because BeginInvoke needs a
        // window handle.
        next.FormClosed += (s, e) =>
        {
            if (popup == next) popup = null;
            if (!exiting && IsHandleCreated) BeginInvoke((Action)ShowNext);
        };
        try { next.Show(); }
        catch
        {
            // Clearing the field on failure keeps later ShowNext calls from being blocked by a
            // popup that never appeared.
            popup = null;
            next.Dispose();
            SetStatus("通知显示失败 · 下次检查重试");
        }
    }
    /// <summary>
    /// Runs as a popup click callback. If the account changed or the page left the home path, it
    /// only reloads home instead of opening the order.
    /// </summary>
    private async void OpenOrder(string owner, string id)
    {
        ShowMain();
        if (state.Username != owner || web.CoreWebView2 == null || !IsTrusted(web.CoreWebView2.Source, home))
        {
            Go(home);
            return;
        }
        try
        {
            // Serializing the id produces a quoted JavaScript string literal, so quotes or
            // backslashes in it cannot break the script text; an id a"b becomes "a\"b".
            string token = new JavaScriptSerializer().Serialize(id);
            await web.CoreWebView2.ExecuteScriptAsync("if(typeof window.dispatchOpenOrder==='function')window.dispatchOpenOrder(" + token + ");");
        }
        catch { SetStatus("打开订单失败 · 请在派单页查看"); }
    }
    private void ShowMain() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
    /// <summary>
    /// exiting is set first, so FormClosing lets the form close and the popup's FormClosed does not
    /// chain another popup.
    /// </summary>
    private void ExitApp() { exiting = true; if (popup != null) popup.Close(); Close(); }
    private void OpenExternal(string value)
    {
        Uri u;
        // Only absolute http and https URLs are handed to the shell; anything else is only
        // reported in the status text.
        if (Uri.TryCreate(value, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https")) { try { Process.Start(new ProcessStartInfo(value) { UseShellExecute = true }); SetStatus("外部链接已在浏览器打开"); } catch { SetStatus("外部链接无法打开"); } }
        else SetStatus("已拦截不支持的外部链接");
    }
    /// <summary>
    /// Unlike TestLog, write errors propagate to the caller.
    /// </summary>
    private void WriteResult(string file, string value) { Directory.CreateDirectory(results); File.WriteAllText(Path.Combine(results, file), value, Encoding.UTF8); }
    private void TestLog(string value)
    {
        try
        {
            Directory.CreateDirectory(results);
            File.AppendAllText(Path.Combine(results, "bridge-test.log"), DateTime.UtcNow.ToString("o") + " " + value + Environment.NewLine, Encoding.UTF8);
        }
        catch { /* diagnostics must never affect production */ }
    }
    /// <summary>
    /// Records a page summary and a screenshot, then sets the exit code to 0 on success or 1 on
    /// failure.
    /// </summary>
    private async Task Smoke(bool success)
    {
        if (smokeDone) return; smokeDone = true;
        try
        {
            string content = await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify({title:document.title,url:location.href,passwordInputs:document.querySelectorAll('input[type=password]').length,inputs:document.querySelectorAll('input').length})");
            WriteResult("smoke-result.txt", "Success=" + success + "\n" + content);
            using (var shot = File.Create(Path.Combine(results, "smoke-login.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot);
            Environment.ExitCode = success ? 0 : 1;
        }
        catch (Exception error) { WriteResult("smoke-result.txt", "Success=False\n" + error); Environment.ExitCode = 1; }
        // Closing the main form ends Application.Run, so the process exits with the code set
        // above.
        exiting = true; Close();
    }
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        bool smoke = false, testUrl = false, testHidden = false; string url = ProductionHome;
        // --self-test returns at once with SelfTest's code and ignores the other flags; --test-url
        // without a following value is ignored.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--self-test") { Environment.ExitCode = SelfTest.Run(); return; }
            if (args[i] == "--smoke") smoke = true;
            else if (args[i] == "--test-hidden") testHidden = true;
            else if (args[i] == "--test-url" && i + 1 < args.Length)
            {
                string candidate = args[++i];
                if (!IsLocalTestUrl(candidate))
                {
                    MessageBox.Show("--test-url 仅允许 localhost / 127.0.0.1 测试地址。", "运营派单");
                    Environment.ExitCode = 3;
                    return;
                }
                url = candidate;
                testUrl = true;
            }
        }
        // An accepted test URL also switches on development mode, so the separate data folder, dev
        // tools, test log and hidden mode all require a local URL.
        Application.Run(new DispatchApp(url, smoke, testUrl, testHidden));
    }
}
