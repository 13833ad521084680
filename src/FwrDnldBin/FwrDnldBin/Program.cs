/*
 * Runs the download form on an STA thread and holds the USB device identifiers and target firmware
 * version the form reads.
 */
using System;
using System.Windows.Forms;

namespace FwrDnld {
	static class Program {
        internal const string m_kstrVendorProductID = "VID_104D&PID_CEC7"; 
        internal const int    m_knProductID         = 0xCEC7; 
        internal const string m_kstrnewFwrVer       = "1.5";

		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frmMain());
		}
	}
}
