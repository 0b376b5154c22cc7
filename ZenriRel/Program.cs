/*
 * Starts a single-instance Windows Forms app, using a named mutex to decide whether this process
 * is the first. A later launch signals a named wake event and exits, or shows an information box
 * if it cannot signal that event. The first launch reads tray flags and runs the main form,
 * passing it the wake event name.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZenriRel
{
    internal static class Program
    {
        private const string MutexName = "Local\\GaltaRiaMarketBridgeSingleton_v1";
        private const string WakeEventName = "Local\\GaltaRiaMarketBridgeWakeEvent_v1";

        [STAThread]
        private static void Main(string[] args)
        {
            // DPI awareness is best-effort, and any failure is swallowed so startup continues.
            try { NativeMethods.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // The using block holds the mutex for the whole run, so later launches see createdNew
            // false until this process ends.
            using (Mutex appMutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        using (EventWaitHandle wake = EventWaitHandle.OpenExisting(WakeEventName))
                        {
                            wake.Set();
                        }
                    }
                    catch
                    {
                        // Reached if opening or setting the wake event throws.
                        MessageBox.Show(
                            "dalriren 마켓 브릿지가 이미 실행 중입니다.\n오른쪽 아래 시스템 트레이 아이콘을 확인해 주세요.",
                            "dalriren 마켓 브릿지",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    return;
                }

                bool startHidden = false;
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        // Either flag, matched case-insensitively anywhere in the arguments, makes
                        // the form start hidden, and repeating it changes nothing.
                        if (string.Equals(args[i], "--tray", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(args[i], "-tray", StringComparison.OrdinalIgnoreCase))
                        {
                            startHidden = true;
                        }
                    }
                }

                // The form gets the same wake event name that a second launch signals.
                using (ObraTo.StudioMainForm form = new ObraTo.StudioMainForm(startHidden, WakeEventName))
                {
                    Application.Run(form);
                }
            }
        }
    }
}
