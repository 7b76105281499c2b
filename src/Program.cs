/*
 * Starts the application and runs frmActualizar as its main window until that window closes.
 */
using System;
using System.Windows.Forms;

namespace ActualizarCALMELIN
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // This call must come before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmActualizar());
        }        
    }
}
