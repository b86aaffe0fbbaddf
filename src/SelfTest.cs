/*
 * Runs an end-to-end self-check of icons, notice state, URL filtering and the popup, then writes a
 * pass/fail report. Run calls Check in a fixed order, and each Check either adds a PASS line to
 * the shared checks list or throws with its name. So the first failure ends the run, and the catch
 * writes the lines gathered so far plus the exception. The notice-state checks share one
 * NoticeState, so each step depends on the queue and seen ids left by the steps before it. Run
 * returns 0 on success and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class SelfTest
{
    /// <summary>
    /// Static and not cleared anywhere here, so lines build up across calls to Run.
    /// </summary>
    readonly static List<string> checks = new List<string>();

    /// <summary>
    /// Throws rather than recording a failure, so the catch in Run stops at the first failing check
    /// and the exception message is the check name.
    /// </summary>
    static void Check(bool value, string name)
    {
        if (!value) throw new Exception(name);
        checks.Add("PASS " + name);
    }

    public static int Run()
    {
        // The results folder sits beside the executable, and CreateDirectory does nothing if it
        // already exists.
        string results = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results"); Directory.CreateDirectory(results);
        try {
            // Needs more than the six-byte ICO header, so a stream holding only a header fails.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dispatch.AppIcon.ico")) Check(s != null && s.Length > 6, "embedded application ICO resource");
            Check(AppIcons.Window.Width == 32 && AppIcons.Tray.Width == SystemInformation.SmallIconSize.Width, "window and tray icon sizes");
            using (var app = new DispatchApp("https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch", true, false, true)) {
                // Reads the private tray field by reflection; if the field is renamed, GetField
                // returns null and GetValue throws, failing the run.
                var tray = (NotifyIcon)typeof(DispatchApp).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                Check(ReferenceEquals(app.Icon, AppIcons.Window) && ReferenceEquals(tray.Icon, AppIcons.Tray), "main window and tray use embedded brand icon");
            }
            string username, name; List<DispatchOrder> orders;
            Check(NoticeState.Parse("{\"type\":\"dispatch-notices\",\"username\":\"alice\",\"name\":\"甲\",\"orders\":[{\"id\":1,\"status\":\"pending\",\"shop_name\":\"测试商家\",\"task\":\"测试任务\"}]}", out username, out name, out orders) && username == "alice" && orders.Count == 1 && orders[0].Id == "1", "message parsing and numeric id");
            var state = new NoticeState();
            // Reconciling the same list twice checks that an id already queued is not queued
            // again.
            state.Switch(username, name); state.Reconcile(orders); state.Reconcile(orders);
            Check(state.Queue.Count == 1, "in-process duplicate queue");
            var shown = state.Take();
            // Take alone does not mark a notice seen; only MarkShown does, as the next check
            // confirms.
            Check(!state.WasSeen("alice", "1"), "not seen before notification display");
            state.MarkShown(shown);
            state.Reconcile(orders);
            Check(state.Queue.Count == 0, "seen after display, duplicates suppressed");
            // The same order id 1 queues again under bob because seen ids are tracked per account.
            state.Switch("bob", "乙"); state.Reconcile(orders);
            Check(state.Queue.Count == 1 && !state.WasSeen("bob", "1"), "account isolation");
            state.Switch("alice", "甲");
            Check(state.Queue.Count == 0, "account switch clears queued notices");
            // Id 2 has not appeared in any earlier Reconcile, so it queues when the next order
            // list arrives.
            var offline = new DispatchOrder { Id = "2", Status = "pending" };
            state.Reconcile(new List<DispatchOrder> { offline });
            Check(state.Queue.Count == 1, "offline pending arrives on recovery");
            // Alice's id 1 was marked shown but bob's was only queued, so after the Save and Load
            // round trip only alice's counts as seen.
            string file = Path.Combine(results, "self-test-seen.json"); state.Save(file);
            var reloaded = new NoticeState(); reloaded.Load(file);
            Check(reloaded.WasSeen("alice", "1") && !reloaded.WasSeen("bob", "1"), "persistent account-scoped ids");
            File.Delete(file);
            Check(!NoticeState.Parse("bad json", out username, out name, out orders), "malformed message rejected");
            // A query string is allowed, while the next checks require the same host, https and an
            // exact path rather than a prefix match.
            Check(DispatchApp.IsTrusted("https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch?x=1", "https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch"), "trusted dispatch source");
            Check(!DispatchApp.IsTrusted("https://evil.example/dispatch", "https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch"), "external origin rejected");
            Check(!DispatchApp.IsTrusted("https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch".Replace("/dispatch", "/login"), "https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch"), "login bridge rejected");
            Check(!DispatchApp.IsTrusted("https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch".Replace("https:", "http:"), "https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch"), "insecure production rejected");
            Check(!DispatchApp.IsTrusted("https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch-fake", "https://workbench.example/dt-workbench-WORKBENCH_TOKEN/dispatch"), "lookalike path rejected");
            Check(!DispatchApp.IsLocalTestUrl("https://evil.example/dispatch") && DispatchApp.IsLocalTestUrl("http://127.0.0.1:8765/dispatch"), "test mode only loopback");
            var testOrder = new DispatchOrder { Id = "test", Shop = "测试商家", Phone = "13800000000", Qianchuan = "123", Task = "请查看商品素材" };
            // The empty delegate ignores the popup's callback.
            using (var popup = new NoticePopup(testOrder, "测试用户", 1, delegate { })) {
                Check(ReferenceEquals(popup.Icon, AppIcons.Window), "notification uses embedded brand icon");
                Check(popup.TopMost, "native popup TopMost");
                // DoEvents processes pending window messages so the form is on screen before
                // Visible is read.
                popup.Show(); Application.DoEvents(); Check(popup.Visible, "native popup display");
                // Renders the popup into a PNG in the results folder for visual inspection.
                using (var image = new Bitmap(popup.Width, popup.Height)) { popup.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.Combine(results, "self-test-popup.png")); }
                popup.Close();
            }
            // The count is taken before the RESULT line is added, so it equals the number of PASS
            // lines.
            checks.Add("RESULT PASS (" + checks.Count + " checks)"); File.WriteAllLines(Path.Combine(results, "self-test-result.txt"), checks.ToArray(), System.Text.Encoding.UTF8);
            return 0;
        } catch (Exception exception) {
            checks.Add("RESULT FAIL " + exception); File.WriteAllLines(Path.Combine(results, "self-test-result.txt"), checks.ToArray(), System.Text.Encoding.UTF8);
            return 1;
        }
    }
}
