/*
 * Drives the studio end to end with a fresh temp profile whose data folder holds the env file and
 * crash.log. The tests cover a tray start that stays hidden until a second copy wakes it, and the
 * crash log for UI exceptions. They also cover the message when another copy holds the singleton
 * mutex, switching between web view and work panel, the key dialog changing the port, and popup
 * hand-off. StartProgram runs the program on its own thread with the given arguments, and WaitFor
 * waits until its delegate returns true or non-null, returning that value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ObraTo.Tests
{
    public class StudioTests
    {
        [Fact]
        public void TrayStartShowsOnlyWhenSecondCopyWakesItAndLogsCrashes()
        {
            string dataDir = TestSupport.UseTempProfile();
            // The -TRAY argument makes the first copy start hidden.
            Thread first = TestSupport.StartProgram("x", "-TRAY");
            // The named wake event exists once the first copy's form has been constructed.
            TestSupport.WaitFor(delegate
            {
                try { EventWaitHandle.OpenExisting("Local\\WeltaZaWakeEvent_v1").Close(); return true; }
                catch (WaitHandleCannotBeOpenedException) { return false; }
            });
            // Gives a wrongly shown window time to appear, so the empty check means something.
            Thread.Sleep(500);
            Assert.Empty(Application.OpenForms.OfType<StudioMainForm>());

            Thread second = TestSupport.StartProgram();
            // The second copy ends by itself, and the first copy's window then appears.
            Assert.True(second.Join(10000));
            StudioMainForm form = TestSupport.WaitFor(delegate
            {
                return Application.OpenForms.OfType<StudioMainForm>().FirstOrDefault();
            });
            Assert.True(form.Visible);

            // An exception escaping a UI handler is logged, and the program goes on.
            form.Invoke(new MethodInvoker(delegate
            {
                // Throwing from Paint exercises the UI-thread exception path; Invalidate forces a
                // paint.
                form.Paint += delegate { throw new InvalidOperationException("boom"); };
                form.Invalidate();
            }));
            string log = Path.Combine(dataDir, "crash.log");
            TestSupport.WaitFor(delegate { return File.Exists(log); });
            // The first log line holds a timestamp, the ThreadException source, and the
            // exception's type and message.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[ThreadException\] System.InvalidOperationException: boom",
                File.ReadAllLines(log)[0]);

            // Closing the only form ends the first copy's message loop, so its thread finishes.
            form.Invoke(new MethodInvoker(form.Close));
            Assert.True(first.Join(10000));
        }

        [Fact]
        public void SecondCopyTellsUserWhenRunningCopyHasNoWakeEvent()
        {
            TestSupport.UseTempProfile();
            bool createdNew;
            // Holding the singleton mutex while no wake event exists makes the second copy show a
            // message box titled with the studio name.
            using (Mutex running = new Mutex(true, "Local\\WeltaZaSingleton_v1", out createdNew))
            {
                Thread second = TestSupport.StartProgram();
                Form box = TestSupport.WaitFor(delegate { return TestSupport.OpenForm("dalriren 스튜디오"); });
                box.Invoke(new MethodInvoker(box.Close));
                Assert.True(second.Join(10000));
            }
        }

        [Fact]
        public void NavButtonsSwitchBetweenWebWorkspaceAndWorkPanel()
        {
            string dataDir = TestSupport.UseTempProfile();
            File.WriteAllText(Path.Combine(dataDir, ".env.bridge.local"), "BRIDGE_PORT=4123\n");
            // A null event name gives an unnamed event, so the test form shares no event with a
            // running copy.
            using (StudioMainForm form = new StudioMainForm(false, null))
            {
                form.Show();
                // Navigating to about:blank first makes the Source check below reflect the click.
                form.webView.CoreWebView2.Navigate("about:blank");

                form.navItems[0].NavButton.PerformClick();
                // Port 4123 from the env file plus the studio path "/".
                Assert.Equal("http://localhost:4123/", form.webView.CoreWebView2.Source);
                Assert.True(form.webView.Visible);

                form.navItems[1].NavButton.PerformClick();
                Assert.True(form.workPanel.Visible);
                Assert.False(form.webView.Visible);
            }
        }

        [Fact]
        public void KeyDialogFromWorkPanelSavesEveryFieldAndStudioUsesNewPort()
        {
            string dataDir = TestSupport.UseTempProfile();
            string envPath = Path.Combine(dataDir, ".env.bridge.local");
            // EXTRA_KEY is not a dialog field, and the save must keep it.
            File.WriteAllText(envPath, "BRIDGE_PORT=4123\nEXTRA_KEY=keep\n");
            using (StudioMainForm form = new StudioMainForm(false, null))
            {
                form.Show();
                form.navItems[1].NavButton.PerformClick();
                // Registered before the click because OpenApiSettings shows the dialog modally.
                TestSupport.WhenShown("dalriren 로컬 작업서버 · 마켓 API 금고 설정 (.env.bridge.local)", delegate(Form f)
                {
                    ApiSettingsDialog dialog = (ApiSettingsDialog)f;
                    TestSupport.Inputs(dialog)["BRIDGE_PORT"].Text = "4555";
                    TestSupport.Inputs(dialog)["MARKET_BRIDGE_SECRET"].Text = "0123456789abcdef";
                    // The spaces are trimmed on save, giving TEMU_APP_KEY=temu.
                    TestSupport.Inputs(dialog)["TEMU_APP_KEY"].Text = " temu ";
                    TestSupport.Find<Button>(dialog, "저장 후 재시작").PerformClick();
                });
                TestSupport.Find<Button>(form.workPanel, "마켓 API 키 설정").PerformClick();

                string[] lines = File.ReadAllLines(envPath);
                Assert.Contains("EXTRA_KEY=keep", lines);
                Assert.Contains("BRIDGE_PORT=4555", lines);
                Assert.Contains("MARKET_BRIDGE_SECRET=0123456789abcdef", lines);
                Assert.Contains("TEMU_APP_KEY=temu", lines);
                // A fixed count of KEY= lines pins the whole set written, EXTRA_KEY included.
                Assert.Equal(15, lines.Count(delegate(string l) { return Regex.IsMatch(l, "^[A-Z_]+="); }));
                Assert.Contains(form.workPanel.Controls.OfType<Label>(),
                    delegate(Label l) { return l.Text.Contains("http://localhost:4555"); });

                // The studio page now loads on the new port, because bridgePort was reread after
                // saving.
                form.navItems[0].NavButton.PerformClick();
                Assert.Equal("http://localhost:4555/", form.webView.CoreWebView2.Source);
            }
        }

        [Fact]
        public void NewWindowRequestOpensPopupThatFollowsTitleAndCloses()
        {
            TestSupport.UseTempProfile();
            // A temp HTML page gives the popup a known title.
            string page = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(page, "<html><head><title>마켓 로그인</title></head><body></body></html>");
            using (StudioMainForm form = new StudioMainForm(false, null))
            {
                form.Show();
                CoreWebView2NewWindowRequestedEventArgs request = null;
                // Added after the form's own handler, so it holds the same args and can read
                // Handled and NewWindow later.
                form.webView.CoreWebView2.NewWindowRequested +=
                    delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { request = e; };
                form.webView.CoreWebView2.ScriptOpenWindow(new Uri(page).AbsoluteUri);

                PopupBrowserForm popup = TestSupport.WaitFor(delegate
                {
                    return form.OwnedForms.OfType<PopupBrowserForm>().FirstOrDefault();
                });
                WebView2 popupView = popup.Controls.OfType<WebView2>().Single();
                TestSupport.WaitFor(delegate { return request.Handled; });
                Assert.Equal("마켓 로그인", popup.Text);
                // The popup's own view became the new window, so the request was completed through
                // it.
                Assert.Same(popupView.CoreWebView2, request.NewWindow);

                popupView.CoreWebView2.ScriptCloseWindow();
                // The popup form disposes itself once its page closes.
                TestSupport.WaitFor(delegate { return popup.IsDisposed; });
            }
        }
    }
}
