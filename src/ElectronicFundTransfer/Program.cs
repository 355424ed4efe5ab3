using System;

namespace ElectronicFundTransfer
{
    static class Program
    {
        /// <summary>
        /// ShowDialog, not Application.Run: under Mono, Application.Run does not return once the form
        /// has closed itself from inside its Shown handler's DoEvents loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            new ElectronicFundTransferForm(args).ShowDialog();
        }
    }
}
