// Stand-in for Newport's USB library (Newport.USBComm), written from the calls that
// FwrDnld makes. Each attached device is a simulated PM1830-R power meter; a real
// bench uses the real library instead.
// The environment variable FWRDNLD_USB_DEVICES lists the attached devices as
// comma separated "VID_xxxx&PID_xxxx" ids; unset, one PM1830-R (VID_104D&PID_CEC7)
// is attached, and empty means none is.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Newport.USBComm {

	public class DevInfo {
		public int ID;
	}

	public class USB {

		private const string m_kstrDevicesVariable = "FWRDNLD_USB_DEVICES";
		private const string m_kstrDefaultDevices  = "VID_104D&PID_CEC7";
		private const string m_kstrFwrVer          = "1.4";
		private const int    m_knErrNotOpen        = -1;
		private const int    m_knErrNoAnswer       = -3;

		private ArrayList m_devInfoList = new ArrayList();
		private string    m_strAnswer;
		private bool      m_bErased;

		#region Devices

		private static string[] GetAttachedDevices() {
			string strDevices = Environment.GetEnvironmentVariable(m_kstrDevicesVariable);
			if (strDevices == null) {
				strDevices = m_kstrDefaultDevices;
			}
			return strDevices.ToUpperInvariant().Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public int NumProductsConnected(string strVendorProductID) {
			return Array.FindAll(GetAttachedDevices(), strDevice => strDevice == strVendorProductID.ToUpperInvariant()).Length;
		}

		public bool OpenDevices(int nProductID) {
			m_devInfoList.Clear();
			string strProductID = "PID_" + nProductID.ToString("X4");
			foreach (string strDevice in GetAttachedDevices()) {
				if (strDevice.EndsWith(strProductID)) {
					DevInfo devInfo = new DevInfo();
					devInfo.ID = m_devInfoList.Count + 1;
					m_devInfoList.Add(devInfo);
				}
			}
			return m_devInfoList.Count != 0;
		}

		public ArrayList GetDevInfoList() {
			return m_devInfoList;
		}

		public void CloseDevices() {
			m_devInfoList.Clear();
			m_strAnswer = null;
			m_bErased = false;
		}

		#endregion

		#region Simulated meter

		public int Write(int nDeviceID, string strCommand) {
			if (!IsOpen(nDeviceID)) {
				return m_knErrNotOpen;
			}

			m_strAnswer = null;
			switch (strCommand) {
				case "*IDN?":
					m_strAnswer = "NEWPORT PM1830-R v" + m_kstrFwrVer + " SIMULATED";
					break;
				case "PM:DOWNLOAD":
					m_bErased = true;
					break;
				case "MAIN:DNLD":
				case "COMM:DNLD":
					m_strAnswer = m_bErased ? "READY" : "NOT ERASED";
					break;
				case "DONE":
					m_bErased = false;
					break;
				default:
					m_strAnswer = IsHexRecord(strCommand) ? "0" : "1";
					break;
			}
			return 0;
		}

		public int Read(int nDeviceID, StringBuilder strbldResponse) {
			if (!IsOpen(nDeviceID)) {
				return m_knErrNotOpen;
			}
			if (m_strAnswer == null) {
				return m_knErrNoAnswer;
			}

			strbldResponse.Remove(0, strbldResponse.Length);
			strbldResponse.Append(m_strAnswer);
			m_strAnswer = null;
			return 0;
		}

		private bool IsOpen(int nDeviceID) {
			return nDeviceID >= 1 && nDeviceID <= m_devInfoList.Count;
		}

		// An Intel HEX record: ':', then byte count, address, type, data and a checksum
		// that brings the sum of all its bytes to zero.
		private static bool IsHexRecord(string strLine) {
			if (strLine.Length < 11 || strLine[0] != ':' || strLine.Length % 2 == 0) {
				return false;
			}

			int nSum = 0;
			for (int nIndex = 1; nIndex < strLine.Length; nIndex += 2) {
				byte nByte;
				if (!byte.TryParse(strLine.Substring(nIndex, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out nByte)) {
					return false;
				}
				nSum += nByte;
			}
			return (nSum & 0xFF) == 0 && strLine.Length == 11 + 2 * Convert.ToInt32(strLine.Substring(1, 2), 16);
		}

		#endregion
	}
}
