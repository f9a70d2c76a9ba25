using System;
using System.Windows.Forms;

namespace WeltaNor
{
    static class Program
    {
        /// <summary>
        /// Starts the WeltaNor Dashboard on Device.Current.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Controls.Dashboard());
        }
    }
}
