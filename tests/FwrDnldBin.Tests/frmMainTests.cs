/*
 * Drives frmMain through its buttons and checks its private fields by reflection, while the USB
 * class takes its attached meters from FWRDNLD_USB_DEVICES. xUnit builds a new instance per test,
 * so each test gets a fresh form, and Dispose clears the variable so later tests see the default
 * single PM1830-R again. Each test calls Show before clicking, and the download test connects
 * first, because btnDownload is enabled only after a successful connect.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using Newport.USBComm;
using Xunit;

namespace FwrDnld.Tests {

	public class frmMainTests : IDisposable {

		private const string m_kstrDevicesVariable = "FWRDNLD_USB_DEVICES";

		private frmMain m_form = new frmMain();

		public void Dispose() {
			Environment.SetEnvironmentVariable(m_kstrDevicesVariable, null);
			m_form.Dispose();
		}

		private T GetField<T>(string strName) {
			// Reads a private instance field by name; a misspelt name makes GetField return null,
			// and the GetValue call then throws.
			return (T)typeof(frmMain).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_form);
		}

		private void Click(string strButton) {
			// PerformClick raises Click as a user click would, so the form's handlers run.
			GetField<Button>(strButton).PerformClick();
		}

		private static long GetFwrFileSize() {
			string strDir = AppDomain.CurrentDomain.BaseDirectory;
			// Both hex images in the output directory add up to the total that m_FwrFileSize and
			// the final byte counter must match.
			return new FileInfo(Path.Combine(strDir, "PM1830R_MainFwr.hex")).Length + new FileInfo(Path.Combine(strDir, "PM1830R_CommFwr.hex")).Length;
		}

		[Fact]
		public void Start_LoadsBothFirmwareImages() {
			m_form.Show();

			Assert.NotNull(GetField<StreamReader>("m_MainFwrStreamReader"));
			Assert.NotNull(GetField<StreamReader>("m_CommFwrStreamReader"));
			Assert.Equal(GetFwrFileSize(), GetField<long>("m_FwrFileSize"));
		}

		[Fact]
		public void Connect_ShowsPresentAndNewFirmwareVersion() {
			m_form.Show();
			Click("btnConnect");

			string strText = GetField<RichTextBox>("rtbResponse").Text;
			// 1.4 is the version that the USB class puts in its *IDN? answer.
			Assert.Contains("The present firmware version is 1.4.", strText);
			Assert.Contains("upgrade the firmware version to 1.5.", strText);
			Assert.False(GetField<Button>("btnConnect").Enabled);
			Assert.True(GetField<Button>("btnDisconnect").Enabled);
			Assert.True(GetField<Button>("btnDownload").Enabled);
		}

		[Fact]
		public void Connect_NoMeterAttached_LeavesButtonsAsTheyWere() {
			// a list with no id: setting "" would unset the variable
			Environment.SetEnvironmentVariable(m_kstrDevicesVariable, ",");
			m_form.Show();
			Click("btnConnect");

			Assert.True(GetField<Button>("btnConnect").Enabled);
			Assert.False(GetField<Button>("btnDisconnect").Enabled);
			Assert.False(GetField<Button>("btnDownload").Enabled);
			Assert.Equal("", GetField<RichTextBox>("rtbResponse").Text);
		}

		[Fact]
		public void Download_SendsBothImagesAndCompletes() {
			m_form.Show();
			Click("btnConnect");
			Click("btnDownload");

			long nFwrFileSize = GetFwrFileSize();
			// Peek returning -1 shows that each reader was read to its end.
			Assert.Equal(-1, GetField<StreamReader>("m_MainFwrStreamReader").Peek());
			Assert.Equal(-1, GetField<StreamReader>("m_CommFwrStreamReader").Peek());
			Assert.StartsWith("Firmware download completed.", GetField<RichTextBox>("rtbResponse").Text);
			Assert.Equal(100, GetField<ProgressBar>("pbFwrProgress").Value);
			Assert.Equal(string.Format("Number of bytes downloaded: {0} of {0}", nFwrFileSize), GetField<Label>("lblNumBytes").Text);
			Assert.True(GetField<Button>("btnDisconnect").Enabled);
		}

		[Fact]
		public void Disconnect_ClosesDeviceAndForm() {
			m_form.Show();
			Click("btnConnect");
			// Fetched before the disconnect, since the form is disposed afterwards; its device
			// list should then be empty, as CloseDevices leaves it.
			USB usb = GetField<USB>("m_USB");
			Click("btnDisconnect");

			Assert.Empty(usb.GetDevInfoList());
			Assert.True(m_form.IsDisposed);
		}
	}
}
