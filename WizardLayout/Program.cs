using System;
using System.Windows.Forms;

namespace WizardLayout
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static frmParent fm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, otherwise it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Kept public and static so the main form is reachable elsewhere.
            fm = new frmParent();
            Application.Run(fm);
        }
    }
}
