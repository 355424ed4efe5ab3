using System.Windows.Forms;

namespace ElectronicFundTransfer
{
    public static class ControlHelper
    {
        /// <summary>
        /// Lets the serial port's thread and the timer handlers use the form's controls.
        /// </summary>
        public static void InitCtrl()
        {
            Control.CheckForIllegalCrossThreadCalls = false;
        }

        /// <summary>
        /// True when less than one second of the overall time is left.
        /// </summary>
        public static bool isBelow1()
        {
            return ElectronicFundTransferForm.countCounter.Counter < 1000;
        }
    }
}
