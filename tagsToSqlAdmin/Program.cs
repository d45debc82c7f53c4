using System;
using System.Windows.Forms;

namespace AppNs
{
    static class Program
    {
        /// <summary>
        /// The infrastructure is created before the window, because MainForm.OnLoad takes it from
        /// AppInfrastructure.Instance and gives it the settings. Nothing the window runs writes
        /// through a log service, so none is assigned.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            new AppInfrastructure();
            Application.Run(new MainForm());
        }
    }
}
