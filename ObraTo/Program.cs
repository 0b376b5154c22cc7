/*
 * Starts a single-instance WinForms desktop shell and defines two dialogs it uses. Main first
 * installs crash logging for UI-thread and domain-wide exceptions, then takes a named mutex. A
 * second launch signals a named wake event and exits, showing a message box only when that event
 * cannot be opened. PopupBrowserForm hosts a WebView2 new-window request in a given user data
 * folder and releases the request's deferral once, through a guard flag. ApiSettingsDialog edits
 * key=value pairs in a local env file, merging its fixed field list into whatever keys the file
 * already holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObraTo
{
    internal static class Program
    {
        /// <summary>
        /// Both names use the Local\ prefix, so they are unique per user session rather than
        /// machine-wide. The wake event name is passed to the main form, and a later launch opens
        /// the same name with OpenExisting and sets it.
        /// </summary>
        private const string MutexName = "Local\\WeltaZaSingleton_v1";
        private const string WakeEventName = "Local\\WeltaZaWakeEvent_v1";

        [STAThread]
        private static void Main(string[] args)
        {
            // 윈도우 메시지 핸들러 미포착 예외 → 조용한 크래시 방어
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // CatchException mode routes exceptions from message handlers to ThreadException,
            // while UnhandledException covers other threads. ExceptionObject may not be an
            // Exception, and in that case null is logged as "(null exception)".
            Application.ThreadException +=
                (sender, ev) => WriteCrashLog("ThreadException", ev != null ? ev.Exception : null);
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, ev) => WriteCrashLog("UnhandledException",
                    ev != null ? ev.ExceptionObject as Exception : null);

            // DPI-aware (125%/150% 배율)
            try { NativeMethods.SetProcessDPIAware(); } catch { }

            // Both calls must run before any window is created, including the message box in the
            // second-instance branch. SetCompatibleTextRenderingDefault throws if it is called
            // after that.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // Asking for initial ownership with createdNew tells whether this process made the
            // mutex. The using block keeps the mutex alive and held for the whole Application.Run,
            // so the name stays taken until the main form exits.
            using (Mutex mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // 이미 실행 중 → 기존 창 깨우기, 실패 시 설명
                    try
                    {
                        // OpenExisting throws when no event with that name exists yet, and control
                        // then falls to the catch block's explanatory message.
                        using (EventWaitHandle wake = EventWaitHandle.OpenExisting(WakeEventName))
                        {
                            wake.Set();
                        }
                    }
                    catch
                    {
                        MessageBox.Show(
                            "dalriren 스튜디오가 이미 실행 중입니다.\n" +
                            "오른쪽 아래 시스템 트레이 아이콘을 확인해 주세요.",
                            "dalriren 스튜디오", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    // The second instance returns without starting a message loop, which releases
                    // its handle to the mutex.
                    return;
                }

                bool startViaTray = false;
                if (args != null)
                {
                    // Any "--tray" or "-tray" argument, in any letter case, turns on tray start.
                    // All other arguments are ignored.
                    foreach (string a in args)
                    {
                        if (string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(a, "-tray", StringComparison.OrdinalIgnoreCase)) startViaTray = true;
                    }
                }

                using (var form = new StudioMainForm(startViaTray, WakeEventName))
                {
                    Application.Run(form);
                }
            }
        }

        // 크래시 로그 — %LOCALAPPDATA%\WeltaZa\crash.log
        private static void WriteCrashLog(string kind, Exception ex)
        {
            // Each call appends one entry of the form [local time] [kind] exception text, written
            // as UTF-8 without a byte-order mark. ex.ToString() includes the stack trace, so one
            // entry can span several lines. Every failure, including directory creation, is
            // swallowed so logging cannot throw from inside an exception handler.
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WeltaZa");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string line = string.Format("[{0}] [{1}] {2}\r\n",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), kind,
                    ex != null ? ex.ToString() : "(null exception)");
                File.AppendAllText(Path.Combine(dir, "crash.log"), line, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>
    /// A plain holder of public fields with no behaviour of its own.
    /// </summary>
    internal sealed class WorkspaceNavItem
    {
        public string Key;
        public string Label;
        public string Path;
        public bool IsNativeWorkPanel;
        public Button NavButton;
    }

    // WebView2 새 창 요청으로 생성된 팝업(인증) 창
    internal sealed class PopupBrowserForm : Form
    {
        private readonly WebView2 popupWebView;
        private readonly CoreWebView2NewWindowRequestedEventArgs newWindowArgs;
        /// <summary>
        /// The opener's new-window request waits on this deferral until NewWindow has been assigned
        /// or the attempt is given up. deferralCompleted makes sure Complete is called at most
        /// once.
        /// </summary>
        private readonly CoreWebView2Deferral deferral;
        private readonly string userDataDir;
        private bool deferralCompleted;

        /// <summary>
        /// UserDataFolder has to be set in CreationProperties before EnsureCoreWebView2Async runs.
        /// Initialization starts only on Load, once the control's window handle exists.
        /// </summary>
        public PopupBrowserForm(
            CoreWebView2NewWindowRequestedEventArgs args,
            CoreWebView2Deferral def,
            string userDataFolder,
            Icon appIcon)
        {
            newWindowArgs = args;
            deferral = def;
            userDataDir = userDataFolder;
            Text = "dalriren 스튜디오 - 인증 / 새 창";
            Width = 980;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            if (appIcon != null) Icon = appIcon;

            popupWebView = new WebView2();
            popupWebView.Dock = DockStyle.Fill;

            CoreWebView2CreationProperties props = new CoreWebView2CreationProperties();
            props.UserDataFolder = userDataDir;
            popupWebView.CreationProperties = props;
            popupWebView.CoreWebView2InitializationCompleted += OnPopupInitCompleted;

            Controls.Add(popupWebView);

            Load += delegate
            {
                // If starting initialization throws synchronously, the deferral is released so the
                // opener is not left waiting. Closing the form does the same for any path that
                // never reached OnPopupInitCompleted.
                try { popupWebView.EnsureCoreWebView2Async(null); }
                catch { CompleteDeferralSafe(); }
            };
            FormClosing += delegate { CompleteDeferralSafe(); };
        }

        /// <summary>
        /// On success, the new CoreWebView2 is handed back as NewWindow with Handled set to true,
        /// so the requested page loads in this form. On failure neither is set. In every case the
        /// finally block completes the deferral.
        /// </summary>
        private void OnPopupInitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess && popupWebView.CoreWebView2 != null)
                {
                    popupWebView.CoreWebView2.DocumentTitleChanged += delegate
                    {
                        // The window title follows the page title and falls back to a fixed
                        // caption when the page title is empty. The IsDisposed check ignores
                        // events that arrive after the form is gone.
                        if (!IsDisposed)
                            Text = string.IsNullOrEmpty(popupWebView.CoreWebView2.DocumentTitle)
                                ? "dalriren 스튜디오"
                                : popupWebView.CoreWebView2.DocumentTitle;
                    };
                    popupWebView.CoreWebView2.WindowCloseRequested += delegate
                    {
                        // A script-initiated close shuts the form, which reaches
                        // CompleteDeferralSafe again through FormClosing, where it does nothing.
                        if (!IsDisposed) Close();
                    };
                    newWindowArgs.NewWindow = popupWebView.CoreWebView2;
                    newWindowArgs.Handled = true;
                }
            }
            catch { }
            finally
            {
                CompleteDeferralSafe();
            }
        }

        private void CompleteDeferralSafe()
        {
            // The flag is set before Complete, so a later call (for example FormClosing after
            // initialization) returns early, and a Complete that throws is not retried.
            if (deferralCompleted) return;
            deferralCompleted = true;
            try
            {
                if (deferral != null) deferral.Complete();
            }
            catch { }
        }
    }

    // 마켓 API 키 로컬 금고(.env.bridge.local) 설정창 — 코드 수정 없이 화면에서 입력/저장
    internal sealed class ApiSettingsDialog : Form
    {
        private readonly string envFilePath;
        private readonly string exampleFilePath;
        /// <summary>
        /// Keyed case-insensitively by env key. The constructor loop fills it, and the show-secrets
        /// checkbox and SaveAndClose read it.
        /// </summary>
        private readonly Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private bool showSecrets;

        public bool Saved { get; private set; }

        /// <summary>
        /// Each row holds the env key, the label text, the default value, and "1" when the box is
        /// masked as a secret or "0" otherwise. Row order sets the on-screen order and the order in
        /// which missing keys are added on save.
        /// </summary>
        private static readonly string[][] FieldDefs = new string[][]
        {
            new string[] { "BRIDGE_PORT", "로컬 작업서버 포트 (기본 3789)", "3789", "0" },
            new string[] { "MARKET_BRIDGE_SECRET", "브릿지 HMAC 시크릿 키 (16자 이상 권장 64자)", "", "1" },
            new string[] { "COUPANG_WING_VENDOR_ID", "쿠팡 WING Vendor ID (예: A00123456)", "", "0" },
            new string[] { "COUPANG_WING_ACCESS_KEY", "쿠팡 WING Access Key", "", "1" },
            new string[] { "COUPANG_WING_SECRET_KEY", "쿠팡 WING Secret Key", "", "1" },
            new string[] { "TOSS_SHOPPING_ACCESS_KEY", "토스 쇼핑 Access Key", "", "1" },
            new string[] { "TOSS_SHOPPING_SECRET_KEY", "토스 쇼핑 Secret Key", "", "1" },
            new string[] { "TOSS_SHOPPING_SELLER_ID", "토스 쇼핑 Seller ID (선택)", "", "0" },
            new string[] { "NAVER_COMMERCE_CLIENT_ID", "스마트스토어 Client ID", "", "0" },
            new string[] { "NAVER_COMMERCE_CLIENT_SECRET", "스마트스토어 Client Secret", "", "1" },
            new string[] { "ELEVENST_API_KEY", "11번가 Open API Key (고정 IP 필요)", "", "1" },
            new string[] { "TEMU_APP_KEY", "TEMU App Key", "", "0" },
            new string[] { "TEMU_APP_SECRET", "TEMU App Secret", "", "1" },
            new string[] { "TEMU_ACCESS_TOKEN", "TEMU Access Token", "", "1" }
        };

        public ApiSettingsDialog(string envPath, string examplePath, Icon icon)
        {
            envFilePath = envPath;
            exampleFilePath = examplePath;

            Text = "dalriren 로컬 작업서버 · 마켓 API 금고 설정 (.env.bridge.local)";
            Width = 720;
            Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);
            if (icon != null) Icon = icon;

            // Values already in the env file override the defaults from FieldDefs. A missing or
            // unreadable file gives an empty map, so every box starts at its default.
            Dictionary<string, string> existing = ReadEnvMap(envFilePath);

            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 64;
            headerPanel.BackColor = Color.FromArgb(15, 23, 42);
            headerPanel.Padding = new Padding(18, 12, 18, 10);

            Label titleLabel = new Label();
            titleLabel.Text = "🔑 마켓 API 키 로컬 금고 설정";
            titleLabel.ForeColor = Color.White;
            titleLabel.Font = new Font("Malgun Gothic", 12f, FontStyle.Bold);
            titleLabel.Location = new Point(18, 10);
            titleLabel.AutoSize = true;

            Label subLabel = new Label();
            subLabel.Text = "모든 API 키는 클라우드에 저장되지 않고 내 PC (.env.bridge.local) 에만 암호화 서명용으로 보관됩니다.";
            subLabel.ForeColor = Color.FromArgb(148, 163, 184);
            subLabel.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Regular);
            subLabel.Location = new Point(18, 36);
            subLabel.AutoSize = true;

            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(subLabel);
            Controls.Add(headerPanel);

            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.AutoScroll = true;
            contentPanel.Padding = new Padding(20, 14, 20, 14);

            // Each field takes 22 px for the label plus 36 px for the box, so 58 px per row.
            // Fourteen rows end at 12 + 14 × 58 = 824 px, more than the 680 px window, so the
            // panel's AutoScroll supplies a scroll bar.
            int yTop = 12;
            for (int i = 0; i < FieldDefs.Length; i++)
            {
                string envKey = FieldDefs[i][0];
                string labelText = FieldDefs[i][1];
                string defaultValue = FieldDefs[i][2];
                bool isSecret = FieldDefs[i][3] == "1";

                Label l = new Label();
                l.Text = labelText;
                l.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
                l.ForeColor = Color.FromArgb(30, 41, 59);
                l.Location = new Point(20, yTop);
                l.AutoSize = true;
                contentPanel.Controls.Add(l);
                yTop += 22;

                TextBox tb = new TextBox();
                tb.Location = new Point(20, yTop);
                // The secret box is 500 px wide instead of 645 px, which leaves room for the
                // generate button placed at x = 530.
                tb.Width = envKey == "MARKET_BRIDGE_SECRET" ? 500 : 645;
                tb.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
                tb.UseSystemPasswordChar = isSecret;
                string initialVal;
                if (!existing.TryGetValue(envKey, out initialVal)) initialVal = defaultValue;
                tb.Text = initialVal;
                inputs[envKey] = tb;
                contentPanel.Controls.Add(tb);

                if (envKey == "MARKET_BRIDGE_SECRET")
                {
                    Button btnGen = new Button();
                    btnGen.Text = "64자리 자동생성";
                    btnGen.Location = new Point(530, yTop - 1);
                    btnGen.Size = new Size(135, 27);
                    btnGen.FlatStyle = FlatStyle.Flat;
                    btnGen.FlatAppearance.BorderSize = 1;
                    btnGen.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
                    btnGen.BackColor = Color.White;
                    btnGen.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold);
                    btnGen.Cursor = Cursors.Hand;
                    btnGen.Click += delegate
                    {
                        // Thirty-two random bytes, each formatted as two lowercase hex digits,
                        // give a 64-character secret. For example, byte 0x0A becomes "0a". The
                        // result replaces whatever the box held.
                        byte[] randomBytes = new byte[32];
                        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                        {
                            rng.GetBytes(randomBytes);
                        }
                        StringBuilder sb = new StringBuilder(64);
                        for (int x = 0; x < randomBytes.Length; x++)
                        {
                            sb.Append(randomBytes[x].ToString("x2"));
                        }
                        tb.Text = sb.ToString();
                    };
                    contentPanel.Controls.Add(btnGen);
                }

                yTop += 36;
            }
            Controls.Add(contentPanel);

            Panel footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 58;
            footerPanel.BackColor = Color.White;
            footerPanel.Padding = new Padding(18, 10, 18, 10);

            CheckBox chkShow = new CheckBox();
            chkShow.Text = "비밀키 표시";
            chkShow.Location = new Point(20, 18);
            chkShow.AutoSize = true;
            chkShow.CheckedChanged += delegate
            {
                showSecrets = chkShow.Checked;
                for (int x = 0; x < FieldDefs.Length; x++)
                {
                    // Only rows flagged "1" are toggled, and masking is the inverse of the
                    // checkbox.
                    if (FieldDefs[x][3] == "1") inputs[FieldDefs[x][0]].UseSystemPasswordChar = !showSecrets;
                }
            };
            footerPanel.Controls.Add(chkShow);

            Button btnCancel = new Button();
            btnCancel.Text = "취소";
            btnCancel.Location = new Point(470, 12);
            btnCancel.Size = new Size(92, 34);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.BackColor = Color.FromArgb(241, 245, 249);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += delegate { Close(); };
            footerPanel.Controls.Add(btnCancel);

            Button btnSave = new Button();
            btnSave.Text = "저장 후 재시작";
            btnSave.Location = new Point(572, 12);
            btnSave.Size = new Size(122, 34);
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.BackColor = Color.FromArgb(243, 115, 33);
            btnSave.ForeColor = Color.White;
            btnSave.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            btnSave.Cursor = Cursors.Hand;
            btnSave.Click += delegate { SaveAndClose(); };
            footerPanel.Controls.Add(btnSave);

            Controls.Add(footerPanel);
            // Docking lays out controls from the back of the z-order to the front. Bringing the
            // Fill panel to the front makes header and footer claim their edges first, so the
            // content fills only the space between them.
            contentPanel.BringToFront();
        }

        /// <summary>
        /// Blank lines and lines starting with # are skipped. Each line splits at its first '=', so
        /// "A=b=c" gives key A and value "b=c". Lines with no '=' or a leading '=' are dropped.
        /// Values are trimmed and then stripped of surrounding quote characters. A later duplicate
        /// key overwrites an earlier one, and an unreadable file yields an empty map.
        /// </summary>
        internal static Dictionary<string, string> ReadEnvMap(string path)
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return m;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string s = line.Trim();
                    if (string.IsNullOrEmpty(s) || s.StartsWith("#")) continue;
                    int idx = s.IndexOf('=');
                    if (idx > 0)
                    {
                        string k = s.Substring(0, idx).Trim();
                        string v = s.Substring(idx + 1).Trim().Trim('\"', '\'');
                        m[k] = v;
                    }
                }
            }
            catch { }
            return m;
        }

        private void SaveAndClose()
        {
            // Only the bridge secret is checked. A value shorter than 16 characters after trimming
            // keeps the dialog open with a warning, and nothing is written.
            string secret = inputs["MARKET_BRIDGE_SECRET"].Text.Trim();
            if (secret.Length < 16)
            {
                MessageBox.Show(
                    "MARKET_BRIDGE_SECRET은 보안상 최소 16자 이상이어야 합니다.\n[64자리 자동생성] 버튼을 눌러 생성할 수 있습니다.",
                    "입력 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The file is read again here instead of reusing the constructor's snapshot, so keys
            // the dialog does not show are kept and written back. Comment lines from the old file
            // are not carried over.
            Dictionary<string, string> map = ReadEnvMap(envFilePath);
            for (int i = 0; i < FieldDefs.Length; i++)
            {
                string key = FieldDefs[i][0];
                map[key] = inputs[key].Text.Trim();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# dalriren 로컬 작업서버(WorkServer) 환경 설정 (.env.bridge.local)");
            sb.AppendLine("# 저장 일시: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            foreach (KeyValuePair<string, string> kv in map)
            {
                // Values are written unquoted as key=value, one per line, after the two generated
                // header comment lines.
                sb.Append(kv.Key).Append("=").AppendLine(kv.Value);
            }

            string parentDir = Path.GetDirectoryName(envFilePath);
            // GetDirectoryName returns an empty result for a bare file name, and directory
            // creation is skipped in that case.
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir)) Directory.CreateDirectory(parentDir);
            File.WriteAllText(envFilePath, sb.ToString(), new UTF8Encoding(false));
            // Saved is set only after WriteAllText returns. If the write throws, the exception
            // leaves the click handler with Saved still false and the dialog open.
            Saved = true;
            Close();
        }
    }
}
