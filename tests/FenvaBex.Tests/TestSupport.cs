using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using FenvaBex;

// MainForm keeps its library file beside the exe and the trial is one per process, so the tests
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenvaBex.Tests
{
    /// <summary>
    /// Reaches MainForm's private handlers and fields the way its own buttons and timer do.
    /// </summary>
    internal static class Priv
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i]) || p.ParameterType.IsByRef).All(ok => ok));
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, All).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, All).SetValue(target, value);
        }
    }

    internal static class App
    {
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string LibraryPath
        {
            get { return Path.Combine(BaseDirectory, "NortaRexLibrary.xml"); }
        }

        /// <summary>
        /// A MainForm built as Program builds it, on an empty library (no NortaRexLibrary.xml).
        /// </summary>
        public static MainForm CreateFresh()
        {
            File.Delete(LibraryPath);
            return Open();
        }

        /// <summary>
        /// A MainForm on the library as it is. Disposing it stops its timers and closes its audio,
        /// as EXIT does, so no tick of it runs in a later test.
        /// </summary>
        public static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Disposed += delegate { Priv.Call(form, "ShutdownAudioForExit"); };
            return form;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fenvabex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Drives the window's controls and modal dialogs the way a user's clicks reach them.
    /// </summary>
    internal static class Ui
    {
            /// <summary>
            /// Clicks the window's button with this text (the one beside a button named sibling, where
            /// two share the text), as its Click handler sees it.
            /// </summary>
            public static void Click(Control root, string text, string sibling = null)
            {
                Press(All(root).OfType<Button>().Single(candidate => candidate.Text == text
                    && (sibling == null || candidate.Parent.Controls.Cast<Control>().Any(other => other.Text == sibling))));
            }

            public static void Press(Button button)
            {
                Priv.Call(button, "OnClick", EventArgs.Empty);
            }

            public static IEnumerable<Control> All(Control root)
            {
                foreach (Control child in root.Controls)
                {
                    yield return child;
                    foreach (Control inner in All(child)) yield return inner;
                }
            }

            /// <summary>
            /// Runs a MainForm handler that shows dialog T modally and acts on the dialog once it is
            /// open, with MainForm's timer stopped so no playout tick (and no trial time) runs.
            /// </summary>
            public static void Drive<T>(MainForm main, string handler, Action<T> act) where T : Form
            {
                Priv.Get<Timer>(main, "timer").Stop();
                Exception failure = null;
                using (Timer driver = new Timer { Interval = 50 })
                {
                    driver.Tick += delegate
                    {
                        T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
                        if (dialog == null) return;
                        driver.Stop();
                        try
                        {
                            act(dialog);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        if (dialog.Visible) dialog.Close();
                    };
                    driver.Start();
                    Priv.Call(main, handler, null, EventArgs.Empty);
                }
                if (failure != null) throw failure;
            }
    }

    /// <summary>
    /// Writes 16-bit mono PCM WAV files: silence, then a tone, then silence.
    /// </summary>
    internal static class Wav
    {
        public const int SampleRate = 8000;

        public static string Write(string path, double leadSilenceSeconds, double toneSeconds, double tailSilenceSeconds, double amplitude = 0.5)
        {
            int lead = (int)(leadSilenceSeconds * SampleRate);
            int tone = (int)(toneSeconds * SampleRate);
            int tail = (int)(tailSilenceSeconds * SampleRate);
            int samples = lead + tone + tail;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                {
                    bool audible = i >= lead && i < lead + tone;
                    double value = audible ? amplitude * Math.Sin(2 * Math.PI * 440 * i / SampleRate) : 0;
                    writer.Write((short)(value * short.MaxValue));
                }
            }
            return path;
        }
    }
}
