using System;
using System.Windows.Forms;

namespace Woocommerce_Valvirel_Integration
{
    static class Program
    {
        /// <summary>
        /// Runs the main window. A command-line argument is read by Form1_Load itself.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
