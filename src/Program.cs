using System;
using System.Windows.Forms;
using FenvaBex.Forms;

namespace FenvaBex
{
    internal static class Program
    {
        /// <summary>
        /// Shows the splash screen while the main window is built, then runs the main window.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm main;
            using (SplashForm splash = new SplashForm())
            {
                splash.Show();
                Application.DoEvents();
                main = new MainForm();
                splash.Close();
            }
            Application.Run(main);
        }
    }
}
