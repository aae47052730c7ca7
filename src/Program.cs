namespace TotalImport
{
    using System;
    using System.Windows.Forms;
    

    /// <summary>
    /// Entry point that starts the Windows Forms UI and hands the command-line arguments to the
    /// main form.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string [] args )
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
	        Application.Run(new MainForm(args));
        }
    }
}
