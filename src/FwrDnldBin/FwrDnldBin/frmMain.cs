/*
 * Drives a firmware upgrade of a USB instrument from a single dialog. OnLoad opens two hex images
 * embedded as assembly resources and totals their sizes. Connect opens the first matching device,
 * then OnConnected enables the buttons and CheckFirmwareDnld queries the device identity to show
 * the present version. Download sends an erase command and waits, then streams the main image and
 * then the comm image one line at a time. Each image is announced by a header command that must
 * answer READY, each line needs a reply containing "0", and a closing DONE follows. Error codes
 * are turned into exceptions and reported in a message box.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

using Newport.USBComm;

namespace FwrDnld {

    /// <summary>
    /// The form keeps the USB session and both resource readers for its whole lifetime, and the
    /// line loops in OnDownload read those readers forward.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form {

        private System.Windows.Forms.RichTextBox rtbResponse;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnDisconnect;
		private System.Windows.Forms.Button btnDownload;
		private System.Windows.Forms.ProgressBar pbFwrProgress;
		private System.Windows.Forms.Label lblNumBytes;

        /// <summary>
        /// Created in the constructor; device calls in this form are reached only after a null
        /// check on it.
        /// </summary>
        private USB                     m_USB;
        /// <summary>
        /// Handle taken from the first entry of the device info list in OnConnect and passed to
        /// every Write and Read.
        /// </summary>
        int                             m_nDeviceID;
		private Assembly                m_assembly;
		/// <summary>
		/// Both readers wrap manifest resource streams opened in OnLoad and are never rewound, so
		/// each image can be streamed once per run.
		/// </summary>
		private StreamReader            m_MainFwrStreamReader;
		private StreamReader            m_CommFwrStreamReader;
		/// <summary>
		/// Sum of the two resource stream lengths in bytes and the denominator of the progress
		/// percentage; it stays 0 if OnLoad fails.
		/// </summary>
		private long                    m_FwrFileSize = 0;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        private System.ComponentModel.IContainer components = null;
		private void InitializeComponent() {
			this.rtbResponse = new System.Windows.Forms.RichTextBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnDisconnect = new System.Windows.Forms.Button();
			this.btnDownload = new System.Windows.Forms.Button();
			this.pbFwrProgress = new System.Windows.Forms.ProgressBar();
			this.lblNumBytes = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// rtbResponse
			// 
			this.rtbResponse.BackColor = System.Drawing.SystemColors.Control;
			this.rtbResponse.Location = new System.Drawing.Point(11, 112);
			this.rtbResponse.Name = "rtbResponse";
			this.rtbResponse.ReadOnly = true;
			this.rtbResponse.Size = new System.Drawing.Size(292, 92);
			this.rtbResponse.TabIndex = 7;
			this.rtbResponse.TabStop = false;
			this.rtbResponse.Text = "";
			// 
			// btnConnect
			// 
			this.btnConnect.Location = new System.Drawing.Point(12, 12);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(90, 23);
			this.btnConnect.TabIndex = 0;
			this.btnConnect.Text = "Co&nnect";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new System.EventHandler(this.OnConnect);
			// 
			// btnDisconnect
			// 
			this.btnDisconnect.Location = new System.Drawing.Point(108, 12);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Size = new System.Drawing.Size(90, 23);
			this.btnDisconnect.TabIndex = 1;
			this.btnDisconnect.Text = "&Disconnect";
			this.btnDisconnect.UseVisualStyleBackColor = true;
			this.btnDisconnect.Click += new System.EventHandler(this.OnDisconnect);
			// 
			// btnDownload
			// 
			this.btnDownload.Location = new System.Drawing.Point(204, 12);
			this.btnDownload.Name = "btnDownload";
			this.btnDownload.Size = new System.Drawing.Size(100, 23);
			this.btnDownload.TabIndex = 8;
			this.btnDownload.Text = "&Start Download";
			this.btnDownload.UseVisualStyleBackColor = true;
			this.btnDownload.Click += new System.EventHandler(this.OnDownload);
			// 
			// pbFwrProgress
			// 
			this.pbFwrProgress.Location = new System.Drawing.Point(11, 70);
			this.pbFwrProgress.Name = "pbFwrProgress";
			this.pbFwrProgress.Size = new System.Drawing.Size(290, 24);
			this.pbFwrProgress.TabIndex = 9;
			// 
			// lblNumBytes
			// 
			this.lblNumBytes.AutoSize = true;
			this.lblNumBytes.Location = new System.Drawing.Point(12, 54);
			this.lblNumBytes.Name = "lblNumBytes";
			this.lblNumBytes.Size = new System.Drawing.Size(35, 13);
			this.lblNumBytes.TabIndex = 10;
			this.lblNumBytes.Text = "label1";
			// 
			// frmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(319, 224);
			this.Controls.Add(this.lblNumBytes);
			this.Controls.Add(this.pbFwrProgress);
			this.Controls.Add(this.btnDownload);
			this.Controls.Add(this.btnDisconnect);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.rtbResponse);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PM1830-R Firmware Download Application";
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#region Construction

		public frmMain() {

			InitializeComponent();

			// Runs before m_USB exists, which is harmless because the false path only sets control
			// states and never calls CheckFirmwareDnld.
			OnConnected(false);
            m_USB = new Newport.USBComm.USB();

		}

		#endregion

		#region Private methods

		#region Update functions

        /// <summary>
        /// The progress bar is disabled in both states and only OnDownload enables it. Passing true
        /// also triggers the version query, so m_nDeviceID must be set before that call.
        /// </summary>
        private void OnConnected(bool isConnected) {
            this.btnConnect.Enabled    = !isConnected;
            this.btnDisconnect.Enabled = isConnected;
            this.btnDownload.Enabled   = isConnected;
			this.pbFwrProgress.Enabled = false;
			this.lblNumBytes.Text = "";

			if (isConnected) {
				CheckFirmwareDnld();
			}
        }

		#endregion

        private void OnConnect(object sender, System.EventArgs e) {
            try {
                if (m_USB != null) {
                    // With no matching product attached, the handler returns without any message.
                    if (m_USB.NumProductsConnected(Program.m_kstrVendorProductID) != 0) {
                        if (m_USB.OpenDevices(Program.m_knProductID)) {
							ArrayList devInfoList = m_USB.GetDevInfoList();
							// Only the first device in the list is used, even when several are
							// connected.
							DevInfo   dvInfo = (DevInfo)(devInfoList[0]);
							m_nDeviceID = dvInfo.ID;
                            OnConnected(true);
                        }
                    }
                }
            } catch (Exception ex) {
                StringBuilder strbldMsg = new StringBuilder(256);
                strbldMsg.AppendFormat("Could not connect.\r\n{0}", ex.Message);
                MessageBox.Show(strbldMsg.ToString(), "Connect", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void OnDisconnect(object sender, System.EventArgs e) {
            try {
                if (m_USB != null) {
                    m_USB.CloseDevices();
                    OnConnected(false);
                    // Closing the main form ends Application.Run, so disconnecting also exits the
                    // program.
                    Close();
                }
            } catch (Exception ex) {
                StringBuilder strbldMsg = new StringBuilder(256);
                strbldMsg.AppendFormat("Could not disconnect.\r\n{0}", ex.Message);
                MessageBox.Show(strbldMsg.ToString(), "Disconnect", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

		private void OnLoad(object sender, System.EventArgs e) {
			try {
				// Load runs after the constructor and before any button click, so the readers and
				// the total size are ready before a download can start.
				m_assembly = Assembly.GetExecutingAssembly();

				Stream mainFwrFileStream = m_assembly.GetManifestResourceStream("FwrDnld.PM1830R_MainFwr.hex");
				Stream commFwrFileStream = m_assembly.GetManifestResourceStream("FwrDnld.PM1830R_CommFwr.hex");

				m_MainFwrStreamReader = new StreamReader(mainFwrFileStream);
				m_CommFwrStreamReader = new StreamReader(commFwrFileStream);

				// Stream lengths count bytes including line endings, while the download loops
				// count ReadLine characters without them, so the running count stays below this
				// total.
				m_FwrFileSize = mainFwrFileStream.Length + commFwrFileStream.Length;
			} catch {
				// On failure the readers stay null and m_FwrFileSize stays 0, yet the form still
				// opens.
				MessageBox.Show("Error accessing resources!");
			}
		}
		#endregion

		/// <summary>
		/// Sends an identity query and takes the version from the reply: the text after the first "
		/// v" up to the next space.
		/// </summary>
		private void CheckFirmwareDnld() {
			StringBuilder strbldResponse = new StringBuilder(64);
			StringBuilder strbldResult = new StringBuilder(128);
			int errCode;

			try {
				// -2 marks the case with no USB object. It is shown as "Error Code = -2,
				// 0xFFFFFFFE" because ToString("X") prints the two's complement bits of a negative
				// int.
				errCode = -2;
				if (m_USB != null) {
					errCode = m_USB.Write(m_nDeviceID, "*IDN?");
				}
				if (errCode == 0) {
					errCode = m_USB.Read(m_nDeviceID, strbldResponse);
					if (errCode == 0) {
						string strFwrVer = strbldResponse.ToString();
						// For a reply "NAME v1.4 X", " v" is at index 4, so Substring(6) gives
						// "1.4 X". The next space is at 3, so Substring(0, 3) yields "1.4".
						int index = strFwrVer.IndexOf(" v");
						strFwrVer = strbldResponse.ToString().Substring(index + 2);
						index = strFwrVer.IndexOf(" ");
						// If no space follows the version, IndexOf returns -1 and Substring
						// throws; the catch below reports that as a send failure.
						strFwrVer = strFwrVer.Substring(0, index);

                        // The reply builder is cleared and reused for the on-screen message.
                        strbldResponse.Remove(0, strbldResponse.Length);
                        strbldResponse.AppendFormat("The present firmware version is {0}.", strFwrVer);
                        strbldResponse.AppendFormat(" This application will upgrade the firmware version to {0}.\r\n\r\n", Program.m_kstrnewFwrVer);
                        strbldResponse.AppendFormat("If you wish to continue, click on \"Start Download\" button.");
                        strbldResponse.AppendFormat(" Otherwise, click on \"Disconnect\" button.");
                        this.rtbResponse.Text = strbldResponse.ToString();
					} else {
						strbldResult.AppendFormat("Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
						this.rtbResponse.Text = strbldResult.ToString();
					}
				} else {
					strbldResult.AppendFormat("Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
					this.rtbResponse.Text = strbldResult.ToString();
				}
			} catch(Exception ex) {
				StringBuilder strbldMsg = new StringBuilder(256);
				strbldMsg.AppendFormat("Could not send the specified command.\r\n{0}", ex.Message);
				MessageBox.Show(strbldMsg.ToString(), "Send", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// The whole transfer runs on the UI thread in a fixed order: erase, MAIN:DNLD, main lines,
		/// COMM:DNLD, comm lines, then DONE. Every error-code path throws so that the single catch
		/// reports it.
		/// </summary>
		private void OnDownload(object sender, System.EventArgs e) {
			StringBuilder strbldResponse = new StringBuilder(64);
			StringBuilder strbldText = new StringBuilder(256);
			int errCode = -2;
			long cumFwrSize = 0;

			try {
				// Only the success path and the catch re-enable Disconnect, and Download is not
				// re-enabled in this method.
				this.btnDisconnect.Enabled = false;
				this.btnDownload.Enabled   = false;

				// download the main fwr identifier
				if (m_USB != null) {
					// Clear the memory first
					errCode = m_USB.Write(m_nDeviceID, "PM:DOWNLOAD");
					// For the erase command only the write result is checked; no reply is read
					// before the wait.
					if (errCode != 0) {
						StringBuilder strbldMsg = new StringBuilder(128);
						strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
						this.rtbResponse.Text = strbldMsg.ToString();
						throw new InvalidOperationException(this.rtbResponse.Text);
					}

					// Wait for a few seconds
					this.rtbResponse.Text = "Erasing firmware. Please wait...";
					// Update forces an immediate repaint, because the handler blocks the message
					// loop and the text would not appear before the sleep otherwise.
					this.rtbResponse.Update();
					// A fixed six second pause on the UI thread gives the device time to erase,
					// and the window does not respond meanwhile.
					System.Threading.Thread.Sleep(6000);

					// Start the download
					this.rtbResponse.Text = "Downloading firmware. Please wait...";
					this.rtbResponse.Update();
					this.pbFwrProgress.Enabled = true;
					errCode = m_USB.Write(m_nDeviceID, "MAIN:DNLD");
					if (errCode == 0) {
						errCode = m_USB.Read(m_nDeviceID, strbldResponse);
						if (errCode == 0) {
							this.rtbResponse.Text = strbldResponse.ToString();
							// The header reply must contain READY; otherwise the method returns
							// after a message box without throwing, so the catch block does not
							// run.
							if (!this.rtbResponse.Text.Contains("READY")) {
								MessageBox.Show("Stopped at step 1.");
								return;
							}
						} else {
							StringBuilder strbldMsg = new StringBuilder(128);
							strbldMsg.AppendFormat("Read Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
							this.rtbResponse.Text = strbldMsg.ToString();
							throw new InvalidOperationException(this.rtbResponse.Text);
						}
					} else {
						StringBuilder strbldMsg = new StringBuilder(128);
						strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
						this.rtbResponse.Text = strbldMsg.ToString();
						throw new InvalidOperationException(this.rtbResponse.Text);
					}

					// Send each string of fwr data
					cumFwrSize = 0;
					// Peek returns -1 at end of stream, which ends the loop after the last line.
					while (m_MainFwrStreamReader.Peek() != -1) {
						string fwrData = m_MainFwrStreamReader.ReadLine();
						cumFwrSize += fwrData.Length;

						errCode = m_USB.Write(m_nDeviceID, fwrData);
						if (errCode == 0) {
							errCode = m_USB.Read(m_nDeviceID, strbldResponse);
							if (errCode == 0) {
								this.rtbResponse.Text = strbldResponse.ToString();
								// Any reply that contains the character 0 anywhere is taken as
								// acceptance of the line.
								if (!this.rtbResponse.Text.Contains("0")) {
									MessageBox.Show("Stopped at step 2.");
									return;
								}

								// Multiplying before dividing keeps precision in long arithmetic:
								// with 1500 total bytes and 300 characters sent, 100*300/1500 =
								// 20. A zero total throws DivideByZeroException, which the catch
								// reports.
								int percentComplete = (int)((100 * cumFwrSize) / m_FwrFileSize);
								this.pbFwrProgress.Value = percentComplete;

								strbldText.Remove(0, strbldText.Length);
								strbldText.AppendFormat("Number of bytes downloaded: {0} of {1}", cumFwrSize, m_FwrFileSize);
								this.lblNumBytes.Text = strbldText.ToString();
								// Explicit repaints keep the label and bar current while the loop
								// blocks the message loop.
								this.lblNumBytes.Update();
								this.pbFwrProgress.Update();
							} else {
								StringBuilder strbldMsg = new StringBuilder(128);
								strbldMsg.AppendFormat("Read Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
								this.rtbResponse.Text = strbldMsg.ToString();
								throw new InvalidOperationException(this.rtbResponse.Text);
							}
						} else {
							StringBuilder strbldMsg = new StringBuilder(128);
							strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
							this.rtbResponse.Text = strbldMsg.ToString();
							throw new InvalidOperationException(this.rtbResponse.Text);
						}
					}

					// download the comm fwr identifier
					errCode = m_USB.Write(m_nDeviceID, "COMM:DNLD");
					// This is the same READY handshake as for the main image, this time announcing
					// the comm image.
					if (errCode == 0) {
						errCode = m_USB.Read(m_nDeviceID, strbldResponse);
						if (errCode == 0) {
							this.rtbResponse.Text = strbldResponse.ToString();
							if (!this.rtbResponse.Text.Contains("READY")) {
								MessageBox.Show("Stopped at step 3.");
								return;
							}
						} else {
							StringBuilder strbldMsg = new StringBuilder(128);
							strbldMsg.AppendFormat("Read Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
							this.rtbResponse.Text = strbldMsg.ToString();
							throw new InvalidOperationException(this.rtbResponse.Text);
						}
					} else {
						StringBuilder strbldMsg = new StringBuilder(128);
						strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
						this.rtbResponse.Text = strbldMsg.ToString();
						throw new InvalidOperationException(this.rtbResponse.Text);
					}

					// Send each string of fwr data
					while (m_CommFwrStreamReader.Peek() != -1) {
						string fwrData = m_CommFwrStreamReader.ReadLine();
						// The count continues from the main image, so after both loops it equals
						// all characters sent.
						cumFwrSize += fwrData.Length;

						errCode = m_USB.Write(m_nDeviceID, fwrData);
						if (errCode == 0) {
							errCode = m_USB.Read(m_nDeviceID, strbldResponse);
							if (errCode == 0) {
								this.rtbResponse.Text = strbldResponse.ToString();
								if (!this.rtbResponse.Text.Contains("0")) {
									MessageBox.Show("Stopped at step 4.");
									return;
								}

								int percentComplete = (int)((100 * cumFwrSize) / m_FwrFileSize);
								this.pbFwrProgress.Value = percentComplete;

								strbldText.Remove(0, strbldText.Length);
								strbldText.AppendFormat("Number of bytes downloaded: {0} of {1}", cumFwrSize, m_FwrFileSize);
								this.lblNumBytes.Text = strbldText.ToString();
								this.lblNumBytes.Update();
								this.pbFwrProgress.Update();
							} else {
								StringBuilder strbldMsg = new StringBuilder(128);
								strbldMsg.AppendFormat("Read Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
								this.rtbResponse.Text = strbldMsg.ToString();
								throw new InvalidOperationException(this.rtbResponse.Text);
							}
						} else {
							StringBuilder strbldMsg = new StringBuilder(128);
							strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
							this.rtbResponse.Text = strbldMsg.ToString();
							throw new InvalidOperationException(this.rtbResponse.Text);
						}
					}

					// At last, send the DONE string
					errCode = m_USB.Write(m_nDeviceID, "DONE");
					// DONE is written without reading a reply.
					if (errCode != 0) {
						StringBuilder strbldMsg = new StringBuilder(128);
						strbldMsg.AppendFormat("Write Error Code = {0}, 0x{1}", errCode, errCode.ToString("X"));
						this.rtbResponse.Text = strbldMsg.ToString();
						throw new InvalidOperationException(this.rtbResponse.Text);
					}

					// The bar and byte label are set to the full total here, since the counted
					// characters never reach the byte length.
					this.pbFwrProgress.Value = 100;
					strbldText.Remove(0, strbldText.Length);
					strbldText.AppendFormat("Number of bytes downloaded: {0} of {1}", m_FwrFileSize, m_FwrFileSize);
					this.lblNumBytes.Text = strbldText.ToString();
					this.lblNumBytes.Update();
					this.pbFwrProgress.Update();
					this.btnDisconnect.Enabled = true;

					strbldResponse.Remove(0, strbldResponse.Length);
					strbldResponse.AppendFormat("Firmware download completed.");
					strbldResponse.AppendFormat(" Click on \"Disconnect\" button to exit this application.");
					this.rtbResponse.Text = strbldResponse.ToString();
				}
			} catch(Exception ex) {
				StringBuilder strbldMsg = new StringBuilder(256);
				strbldMsg.Remove(0, strbldMsg.Length);
				strbldMsg.AppendFormat("Could not complete firmware download.\r\n{0}", ex.Message);
				MessageBox.Show(strbldMsg.ToString(), "Download", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				// Disconnect is re-enabled so the user can still exit after a failed transfer.
				this.btnDisconnect.Enabled = true;
			}
		}
	}
}
