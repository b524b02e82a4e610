/*
 * Starts the Windows Forms message loop with one FrmTest window.
 */
using System;
using System.Windows.Forms;

namespace GuassBlurTest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FrmTest());
        }
    }
}
