using System;
using System.Windows.Forms;
using Yarm.Stats;

namespace Yarm
{
    static class Program
    {
        /// <summary>
        /// Runs the main window; the log lines still buffered are written out once it closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
            Logger.Singleton.Close();
        }
    }
}
