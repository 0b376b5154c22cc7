using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms and the profile folder are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObraTo.Tests
{
    internal static class TestSupport
    {
        // Under Mono %LOCALAPPDATA% follows XDG_DATA_HOME; returns the program's WeltaZa folder.
        public static string UseTempProfile()
        {
            string root = Path.Combine(Path.GetTempPath(), "obrato-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeltaZa");
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs Program.Main on its own UI thread, as a separate start of the program.
        public static Thread StartProgram(params string[] args)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Thread t = new Thread(delegate() { main.Invoke(null, new object[] { args }); });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public static T WaitFor<T>(Func<T> probe)
        {
            for (int i = 0; i < 200; i++)
            {
                Application.DoEvents();
                T v = probe();
                if (!Equals(v, default(T))) return v;
                Thread.Sleep(50);
            }
            throw new TimeoutException("condition not met in 10 s");
        }

        public static Form OpenForm(string text)
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(
                delegate(Form f) { return f.Text == text && !(f is StudioMainForm); });
        }

        // Acts on the first open form with this text from inside a modal loop on this thread.
        public static void WhenShown(string text, Action<Form> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                Form f = OpenForm(text);
                if (f == null) return;
                timer.Dispose();
                act(f);
            };
            timer.Start();
        }

        public static Dictionary<string, TextBox> Inputs(ApiSettingsDialog dialog)
        {
            return (Dictionary<string, TextBox>)typeof(ApiSettingsDialog)
                .GetField("inputs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
