/*
 * Hosts a web workspace in a WebView2 next to a native work panel, and a left navigation column
 * switches between them. The web pages come from a local bridge server on localhost, and its port
 * is read from a .env file in the per-user data folder. A tray start creates the window handle but
 * keeps the window hidden. A thread-pool wait on a named auto-reset event then marshals each wake
 * signal onto the UI thread, where WakeWindow lifts the hide flag. The WebView2 starts on Load,
 * and navigation waits until it is ready. After that, popup requests go to owned popup forms that
 * use the same user data folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObraTo
{
    // dalriren 스튜디오 메인 창 — 트레이/깨우기, 작업공간 이동, 마켓 API 키 설정, 팝업 창
    internal sealed class StudioMainForm : Form
    {
        /// <summary>
        /// Used when the env file has no BRIDGE_PORT line or its value fails int.TryParse.
        /// </summary>
        private const int DefaultBridgePort = 3789;

        /// <summary>
        /// Signalling this event from another copy of the program brings this window up; it is
        /// closed in Dispose after the pool wait is released.
        /// </summary>
        private readonly EventWaitHandle wakeEvent;
        /// <summary>
        /// Set once in OnHandleCreated; non-null means a pool wait holds the event and must be
        /// unregistered before the event is closed.
        /// </summary>
        private RegisteredWaitHandle wakeWait;
        private readonly NotifyIcon trayIcon;
        /// <summary>
        /// False while a tray start keeps the window hidden; the first wake or double-click sets it.
        /// </summary>
        private bool allowShow;

        /// <summary>
        /// Read by ReadBridgePort and passed to the key dialog, which writes it.
        /// </summary>
        private readonly string envPath;
        private readonly string examplePath;
        /// <summary>
        /// Shared by the main view and every popup; the NewWindow hand-off needs both on one
        /// folder.
        /// </summary>
        private readonly string userDataFolder;
        /// <summary>
        /// Reread after the key dialog saves, so later navigations use the new port.
        /// </summary>
        private int bridgePort;

        /// <summary>
        /// Order matters: index 0 is the web studio, selected at start, and each button's position
        /// comes from its index.
        /// </summary>
        internal readonly List<WorkspaceNavItem> navItems = new List<WorkspaceNavItem>();
        internal readonly WebView2 webView;
        internal readonly Panel workPanel;
        private readonly Label addressLabel;
        /// <summary>
        /// Never null after the constructor; OnWebViewInitCompleted reads it to open whatever was
        /// chosen before initialization finished.
        /// </summary>
        private WorkspaceNavItem selectedItem;

        public StudioMainForm(bool startViaTray, string wakeEventName)
        {
            allowShow = !startViaTray;
            // Starts unsignalled so nothing wakes on creation; AutoReset so each Set wakes once.
            // If the name already exists, the existing event is opened; a null name, as the tests
            // pass, makes an unnamed event.
            wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName);
            // 크래시 로그와 같은 폴더 — %LOCALAPPDATA%\WeltaZa
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeltaZa");
            envPath = Path.Combine(dataDir, ".env.bridge.local");
            examplePath = Path.Combine(Application.StartupPath, ".env.bridge.example");
            userDataFolder = Path.Combine(dataDir, "WebView2");
            // Needs envPath, so it must follow the path setup.
            bridgePort = ReadBridgePort();

            Text = "dalriren 스튜디오";
            Width = 1280;
            Height = 820;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            // CreationProperties must be set before initialization begins on Load, or the custom
            // user data folder is not used.
            CoreWebView2CreationProperties props = new CoreWebView2CreationProperties();
            props.UserDataFolder = userDataFolder;
            webView.CreationProperties = props;
            webView.CoreWebView2InitializationCompleted += OnWebViewInitCompleted;
            Controls.Add(webView);

            workPanel = new Panel();
            workPanel.Dock = DockStyle.Fill;
            // Hidden at first; SelectItem always shows exactly one of this panel and the web view.
            workPanel.Visible = false;

            Label titleLabel = new Label();
            titleLabel.Text = "로컬 작업서버";
            titleLabel.Font = new Font("Malgun Gothic", 12f, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(30, 41, 59);
            titleLabel.Location = new Point(28, 24);
            titleLabel.AutoSize = true;
            workPanel.Controls.Add(titleLabel);

            addressLabel = new Label();
            addressLabel.Location = new Point(28, 60);
            addressLabel.AutoSize = true;
            workPanel.Controls.Add(addressLabel);

            Button btnKeys = new Button();
            btnKeys.Text = "마켓 API 키 설정";
            btnKeys.Location = new Point(28, 96);
            btnKeys.Size = new Size(160, 34);
            btnKeys.FlatStyle = FlatStyle.Flat;
            btnKeys.FlatAppearance.BorderSize = 0;
            btnKeys.BackColor = Color.FromArgb(243, 115, 33);
            btnKeys.ForeColor = Color.White;
            btnKeys.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            btnKeys.Cursor = Cursors.Hand;
            btnKeys.Click += delegate { OpenApiSettings(); };
            workPanel.Controls.Add(btnKeys);
            Controls.Add(workPanel);

            Panel navPanel = new Panel();
            navPanel.Dock = DockStyle.Left;
            navPanel.Width = 180;
            navPanel.BackColor = Color.FromArgb(15, 23, 42);
            AddNavItem(navPanel, "studio", "스튜디오", "/", false);
            // The null path is never used, because native items skip navigation.
            AddNavItem(navPanel, "workserver", "로컬 작업서버", null, true);
            // Added last, so it is docked first and the fill controls take the rest.
            Controls.Add(navPanel);

            UpdateAddress();
            // CoreWebView2 is still null here, so this only sets the selection and colours; the
            // page opens when initialization completes.
            SelectItem(navItems[0]);

            trayIcon = new NotifyIcon();
            // The tray shows the same icon as the window.
            trayIcon.Icon = Icon;
            trayIcon.Text = "dalriren 스튜디오";
            trayIcon.DoubleClick += delegate { WakeWindow(); };
            trayIcon.Visible = true;

            Load += delegate
            {
                // Asynchronous failures arrive in OnWebViewInitCompleted with IsSuccess false.
                try { webView.EnsureCoreWebView2Async(null); }
                catch { }
            };
        }

        /// <summary>
        /// Builds an item and its button. The button's Y is 16 + 48 times the count before the add,
        /// so the first button sits at 16 and the second at 64, leaving 4 pixels under each
        /// 44-pixel button. The click delegate captures this item.
        /// </summary>
        private void AddNavItem(Panel navPanel, string key, string label, string path, bool isNative)
        {
            WorkspaceNavItem item = new WorkspaceNavItem();
            item.Key = key;
            item.Label = label;
            item.Path = path;
            item.IsNativeWorkPanel = isNative;

            Button b = new Button();
            b.Text = label;
            b.Location = new Point(0, 16 + navItems.Count * 48);
            b.Size = new Size(180, 44);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Color.White;
            b.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.Click += delegate { SelectItem(item); };
            item.NavButton = b;
            navPanel.Controls.Add(b);
            navItems.Add(item);
        }

        /// <summary>
        /// Records the selection, paints only the chosen button in the accent colour and resets the
        /// rest. It then shows the native panel or the web view, and navigates only for web items
        /// once the core exists.
        /// </summary>
        private void SelectItem(WorkspaceNavItem item)
        {
            selectedItem = item;
            foreach (WorkspaceNavItem n in navItems)
            {
                n.NavButton.BackColor = n == item ? Color.FromArgb(243, 115, 33) : Color.FromArgb(15, 23, 42);
            }
            workPanel.Visible = item.IsNativeWorkPanel;
            webView.Visible = !item.IsNativeWorkPanel;
            // Before initialization the page is opened by OnWebViewInitCompleted.
            if (!item.IsNativeWorkPanel && webView.CoreWebView2 != null)
                webView.CoreWebView2.Navigate(BridgeAddress() + item.Path);
        }

        /// <summary>
        /// Runs when async initialization ends; on failure nothing is wired and the view stays
        /// blank.
        /// </summary>
        private void OnWebViewInitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess || webView.CoreWebView2 == null) return;
            // Each new-window request from a page gets its own popup form owned by this window.
            webView.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs ev)
            {
                // 팝업은 메인 뷰와 같은 사용자 데이터 폴더를 써야 NewWindow로 넘길 수 있다
                CoreWebView2Deferral deferral = ev.GetDeferral();
                // The deferral holds back WebView2's default new-window handling; the popup
                // receives both the args and the deferral, so finishing the request is left to it.
                PopupBrowserForm popup = new PopupBrowserForm(ev, deferral, userDataFolder, Icon);
                popup.Show(this);
            };
            // If the work panel is showing, nothing loads until the studio button is clicked.
            if (!selectedItem.IsNativeWorkPanel)
                webView.CoreWebView2.Navigate(BridgeAddress() + selectedItem.Path);
        }

        /// <summary>
        /// Shows the key dialog modally and acts only when it reports Saved. The page already open
        /// in the web view is not reloaded, so the new port applies from the next navigation.
        /// </summary>
        private void OpenApiSettings()
        {
            using (ApiSettingsDialog dlg = new ApiSettingsDialog(envPath, examplePath, Icon))
            {
                dlg.ShowDialog(this);
                // Returning inside the using still disposes the dialog.
                if (!dlg.Saved) return;
            }
            // 저장된 포트로 작업서버 주소를 다시 읽는다
            bridgePort = ReadBridgePort();
            UpdateAddress();
        }

        /// <summary>
        /// BRIDGE_PORT=4123 gives 4123; BRIDGE_PORT=abc or no such key gives 3789. The range is not
        /// checked.
        /// </summary>
        private int ReadBridgePort()
        {
            string value;
            int port;
            if (ApiSettingsDialog.ReadEnvMap(envPath).TryGetValue("BRIDGE_PORT", out value) &&
                int.TryParse(value, out port)) return port;
            return DefaultBridgePort;
        }

        private string BridgeAddress()
        {
            return string.Format("http://localhost:{0}", bridgePort);
        }

        private void UpdateAddress()
        {
            addressLabel.Text = string.Format("작업서버 주소: {0}", BridgeAddress());
        }

        protected override void SetVisibleCore(bool value)
        {
            // 트레이 시작: 창은 숨긴 채 핸들만 만들어 깨우기 신호를 받을 수 있게 한다
            if (value && !allowShow)
            {
                // Creating the handle raises OnHandleCreated, which starts the wake wait.
                if (!IsHandleCreated) CreateHandle();
                // Forcing false keeps Show or the message loop from revealing the window until
                // allowShow is set.
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The wait starts once BeginInvoke can reach the UI thread; a signal set earlier stays
            // pending on the auto-reset event until then.
            if (wakeWait != null) return;
            // Infinite timeout with executeOnlyOnce false, so the callback fires on every Set
            // until unregistered; the null guard keeps a recreated handle from registering a
            // second wait.
            wakeWait = ThreadPool.RegisterWaitForSingleObject(wakeEvent, delegate
            {
                // BeginInvoke throws InvalidOperationException when the form has no handle, for
                // example while it closes, and that signal is then dropped.
                try { BeginInvoke(new MethodInvoker(WakeWindow)); }
                catch (InvalidOperationException) { }
            }, null, Timeout.Infinite, false);
        }

        /// <summary>
        /// Sets allowShow before Show so SetVisibleCore lets it through, then restores a minimized
        /// window and brings it to the front. Both the tray and the wake event reach it on the UI
        /// thread.
        /// </summary>
        private void WakeWindow()
        {
            allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (wakeWait != null)
                {
                    // Wait for the pool to drop its hold on the event, so that closing it frees the name.
                    using (ManualResetEvent unregistered = new ManualResetEvent(false))
                    {
                        // Unregister returns false if the wait is already gone, and then nothing
                        // is awaited; the wait is capped at 5 seconds so disposal cannot hang.
                        if (wakeWait.Unregister(unregistered)) unregistered.WaitOne(5000);
                    }
                }
                wakeEvent.Close();
                // Hidden before disposal so the icon leaves the tray.
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
