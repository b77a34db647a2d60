/*
 * Polls for a USB device and upgrades its firmware from the package described in Upgrade.xml. A
 * one-second timer and Windows device-change messages both run CheckForMCAP. Each pass tries the
 * profiles' vendor and product IDs, compares the reported version with the package version, and,
 * when they differ, puts the device into its bootloader. It then runs a DFU download tool for the
 * ARM image or the FPGA programmer loader, and finally runs STAPL Player to read the FPGA ID and
 * checksum and to erase or program it. Passes share state through static int flags, so one pass
 * can start work that a later pass finishes. InitializeComponent must run before
 * InitializeApplication, which fills controls it creates.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;

namespace MCAPUtil
{
	public partial class UpdateForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Single device handle, pointed at each profile's vendor and product ID in turn while
		/// searching and closed in ReleaseResources.
		/// </summary>
		private readonly MCAPUtil.MCAP MCAP_device;
		/// <summary>
		/// 1 once a profile opened and returned a non-empty version; set back to 0 when the
		/// manufacturer string reads empty or no device mode is found.
		/// </summary>
		private static int connected = 0;
		/// <summary>
		/// Set after asking for the bootloader or finishing a download, so a pass that finds
		/// nothing keeps its label instead of showing "No device found".
		/// </summary>
		private static int operation_underway = 0;
		/// <summary>
		/// Set after each ARM download run; the next pass whose device version matches the package
		/// prints "Upgrade Complete" instead of "No Upgrade Required".
		/// </summary>
		private static int arm_just_programmed=0;
		/// <summary>
		/// Set by the Boot button and cleared by the next connected pass, which then starts the
		/// bootloader.
		/// </summary>
		private static int force_bootloader=0;
		private System.Windows.Forms.Label DeviceLabel;
		private System.Windows.Forms.Label VersionLabel;
		private static string version;
		private static string fpga_image;
		private System.Windows.Forms.TextBox TextOutput;
		private System.Windows.Forms.Timer TimerCheck;
		/// <summary>
		/// Last status printed to the log, so a repeated status is not printed again.
		/// </summary>
		private static string prevStatus="";
		/// <summary>
		/// Re-entry guard for CheckForMCAP; every early return after it is set must reset it, or
		/// later passes skip all work.
		/// </summary>
		private static int checking_currently = 0;
		/// <summary>
		/// Seconds left in the automatic upgrade countdown; each connected pass decrements it by
		/// one.
		/// </summary>
		private static int startCountDown = 0;
		private static int fpgaImagePresent=0;
		private static int armImagePresent=0;
		/// <summary>
		/// Once 1, passes stop at the error label until the Boot button clears it.
		/// </summary>
		private static int error_occurred=0;
		/// <summary>
		/// While 1, a pass only relays STAPL Player output and waits for that process to exit.
		/// </summary>
		private static int currently_programming_fpga=0;
		/// <summary>
		/// 1 when the running STAPL job is an erase; on exit the FPGA box is checked again so that
		/// a later pass programs the erased part.
		/// </summary>
		private static int fpga_erase_first=0;
		/// <summary>
		/// Set by the output handler when verification passes or an erase succeeds; 0 when the
		/// process exits means the job failed.
		/// </summary>
		private static int fpga_just_programmed=0;
		/// <summary>
		/// 1 from the start of the driver installer until its Exited event.
		/// </summary>
		private static int driversInstalling=0;
		/// <summary>
		/// Set only in diagnostic mode, when a pass sees the installer finish; while 0, the
		/// automatic path installs drivers before counting down.
		/// </summary>
		private static int driversInstalled=0;
		/// <summary>
		/// 1 or 0, toggled by Ctrl+S and written straight after "-u" in the STAPL Player arguments.
		/// </summary>
		private static int fpga_usb_quick=1;
		private System.Windows.Forms.CheckBox CheckProgramArm;
		private System.Windows.Forms.CheckBox CheckProgramFPGA;
		/// <summary>
		/// Long-running STAPL Player erase or program job whose output is read asynchronously.
		/// </summary>
		private static System.Diagnostics.Process STAPL_Player;
		/// <summary>
		/// Previous output line seen by the handler, needed to recognise a successful erase, which
		/// spans two lines.
		/// </summary>
		private static string prevStaplLine;
		/// <summary>
		/// Last "Exit code" line from STAPL Player, printed when programming fails.
		/// </summary>
		private static string error;
		private static mcap_type_ current_mode = mcap_type_.MCAP_NONE;
		/// <summary>
		/// Profile in use, chosen by matching the manufacturer string or by the combo box; it
		/// supplies the image file names.
		/// </summary>
		private static McapProfile current_profile = null;
		/// <summary>
		/// Only AUTO starts the countdown when the device version differs from the package.
		/// </summary>
		private static upgradeMode_ upgradeMode = upgradeMode_.AUTO;
		/// <summary>
		/// Filled by the output handler and emptied by CheckForMCAP on each pass while FPGA
		/// programming runs.
		/// </summary>
		private static System.Text.StringBuilder STAPL_Player_Output = null;
		private System.Windows.Forms.Button ButtonDiag;
		private System.Windows.Forms.Button buttonRestart;
		private System.Windows.Forms.ComboBox ComboMcapType;
		private System.Windows.Forms.Label LabelMode;
		private System.Windows.Forms.Button ButtonForce;
		private System.Windows.Forms.Button ButtonAutoRings;
		private System.Windows.Forms.Label LabelEye;
		private static Process driversProc = null;
		/// <summary>
		/// McapProfile entries in package order, which is also the order in which devices are
		/// searched.
		/// </summary>
		private static ArrayList profiles;
		private System.Windows.Forms.Label TextUpgradeVersion;
		/// <summary>
		/// 1 selects dfu-util, otherwise DFUAPP; it also picks the tool arguments, the driver
		/// folder and which bootloader code means ready.
		/// </summary>
		private static int useDfuUtil =0;
		/// <summary>
		/// Set by Ctrl+M; it adds verbose log output and the driver-finished check.
		/// </summary>
		private static int diagOutput=0;
		/// <summary>
		/// These two remember driversInstalling from the previous pass so that its fall from 1 to 0
		/// can be detected.
		/// </summary>
		private static int last_drivers_installing_set=0;
		private static int last_drivers_installing=0;
		/// <summary>
		/// Alternates on each DFUAPP block-status line, so one '#' is shown for every two blocks.
		/// </summary>
		private static int dfu_status_toggle=0;
		private System.ComponentModel.IContainer components;

		
		/// <summary>
		/// Declares the kernel32 GetNativeSystemInfo call, which fills a caller-supplied
		/// _SYSTEM_INFO structure; the pointer parameter needs unsafe code.
		/// </summary>
		[DllImport("KERNEL32.DLL", EntryPoint = "GetNativeSystemInfo")]
		public static extern unsafe void GetNativeSystemInfo(_SYSTEM_INFO* lpSystemInfo);

		/// <summary>
		/// Creates the device handle, builds the controls and loads the package; on any failure it
		/// releases the form and rethrows.
		/// </summary>
		public UpdateForm()
		{
			MCAP_device = new MCAPUtil.MCAP();
					
			//
			// Required for Windows Form Designer support
			//

			try{
				// Must come first: InitializeApplication writes into TextUpgradeVersion,
				// TextOutput and ComboMcapType, which this creates.
				InitializeComponent();
                InitializeApplication();
			} catch  {
				// Calls the base Dispose directly, so this class's override and ReleaseResources
				// are not run on this path.
				base.Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		void ReleaseResources( )
        {
			// Closes the device before disposing components, which owns TimerCheck.
			MCAP_device.Close();
					
			if(components != null )
			{
				components.Dispose();
			}

		}

		/// <summary>
		/// One polling pass, in this order: relay a running FPGA job, find or check the device,
		/// probe bootloader or FPGA mode, show status, enter the bootloader, run the DFU download,
		/// then read and program the FPGA.
		/// </summary>
		private void CheckForMCAP()
		{
			string op = null;
			Process myProcess = null;
			string output;
			Process p = null;
			string str = null;
			string last_line = null;
			int fpga_checksum;
			Process downloadProcess=null;
			Stream fstream= null;
			StreamReader reader = null;
			int dfu_count;
			char[] chars = null;
			string progress_char = null;
			Exception dfuException = null;
			string localDir=null;
			string curCheckEvent=null;
			int tryes;
			int fpga_idcode;
			int pos;
			int attempt;
			int found = 0;
			int fpga_found = 0;
			int profile_missing;
			int start_bootloader = 0;
			string gotVersion=null;
			string gotManufacturer=null;
			string fpga_info_file=null;

		
			// In diagnostic mode the driver install is reported as finished once, when
			// driversInstalling falls from 1 to 0 since the last pass.
			if( diagOutput != 0 ) {
				if( last_drivers_installing_set == 0 ) {
					last_drivers_installing_set = 1;
					last_drivers_installing = driversInstalling;
				}
				if( driversInstalling == 0 && last_drivers_installing == 1 ) {
					this.TextOutput.AppendText( "\r\nDriver Installation Finished" );
					driversInstalled = 1;
					driversProc = null;
				}
				last_drivers_installing = driversInstalling;
			}
			// STAPL Player output arrives on another thread into the buffer; here it is copied to
			// the log and the buffer is emptied by setting Length to 0.
			if( currently_programming_fpga != 0) {
				this.DeviceLabel.Text = "FPGA programming underway";
				output = STAPL_Player_Output.ToString();
				STAPL_Player_Output.Length = 0;
				if (!String.IsNullOrEmpty(output)) {
					this.TextOutput.AppendText( output );
				}
				
				// Whether the handler has set fpga_just_programmed before exit decides success or
				// failure.
				if( STAPL_Player.HasExited ) {
					if( fpga_just_programmed == 0 ) {
						this.TextOutput.AppendText("\r\n");
						this.TextOutput.AppendText("\r\nError Programming FPGA");
						if (!String.IsNullOrEmpty(error)) this.TextOutput.AppendText(error + "\r\n");
						error_occurred = 1;
					}
                    // After an erase, the box is checked again so that the next pass in FPGA mode
                    // programs the part; otherwise the job is finished.
                    if ( fpga_erase_first != 0 ) {
						CheckProgramFPGA.Checked = true; 
						} else
					{	CheckProgramFPGA.Checked = false; }
						

					// Blocks the UI thread for 3.5 s before the flags are cleared.
					System.Threading.Thread.Sleep(3500);
					
					currently_programming_fpga = 0;

					checking_currently = 0;
					return;

				}
			}

			// CheckForMCAP runs from both the timer and WndProc, so a pass that finds another
			// still marked as running does nothing.
			if (checking_currently==1 || currently_programming_fpga == 1)
				return;

			// Passes stop here until ButtonForce_Click clears error_occurred.
			if( error_occurred == 1) {
				this.DeviceLabel.Text = "Error occurred, please restart.";
				return;
			}
			checking_currently=1;
			
			
			if( connected == 0 ) {
					// The first profile whose IDs open ends the search through the break below,
					// whether or not it returned a version.
					foreach( McapProfile m in profiles) {
						MCAP_device.setPid(m.pid);
						MCAP_device.setVid(m.vid);
						if( MCAP_device.Open()!=0) {
							version = MCAP_device.GetVersion();
							if( !String.IsNullOrEmpty(version) ) {
								connected = 1;
								gotManufacturer = MCAP_device.GetManufacturer();
								if( !String.IsNullOrEmpty(gotManufacturer)) { 
									// Stays 1 unless a profile name equals the manufacturer string
									// exactly, using a case-sensitive culture comparison.
									profile_missing=1;
									foreach( McapProfile m2 in profiles) {
										if (String.Compare(gotManufacturer, m2.name) == 0) {   
											current_profile = m2;
											this.LabelMode.Text = current_profile.id;
											profile_missing=0;
											// Setting SelectedIndex raises
											// ComboMcapType_SelectedIndexChanged, which picks the
											// first profile of that type again.
											if (ComboMcapType.FindString(current_profile.type) != ComboMcapType.SelectedIndex) {
												ComboMcapType.SelectedIndex = ComboMcapType.FindString(current_profile.type);
											}
											break;
										}
									}
									gotVersion = current_profile.id + " Version:      " + version;
									this.DeviceLabel.Text = gotVersion;
									this.TextOutput.AppendText( String.Format("\r\n{0}", gotVersion) );
									prevStatus = gotVersion;
									operation_underway = 0;
									if (profile_missing==1) {
										this.TextOutput.AppendText( "\r\nWrong upgrade package. Please contact Alrivo");
										CheckProgramArm.Checked = false;
										CheckProgramFPGA.Checked = false;
										checking_currently = 0;
										return;
									}
									
									// Either box already checked, including ARM as set in the
									// designer, asks for the bootloader later in this pass.
									if( CheckProgramArm.Checked || CheckProgramFPGA.Checked )
										start_bootloader = 1;
									// A substring test against "Upgrade Version: <package
									// version>"; for example, device version "2.1" matches when
									// the package version is "2.1".
									if( TextUpgradeVersion.Text.Contains(version) ) {
										if (arm_just_programmed == 0) {
											this.TextOutput.AppendText("\r\n");
											this.TextOutput.AppendText( "\r\nNo Upgrade Required" );
										}
										start_bootloader=0;
										CheckProgramArm.Checked = false;
										CheckProgramFPGA.Checked = false;
									} else if( upgradeMode == upgradeMode_.AUTO ) {
						
										if( driversInstalled==0 ) {
											this.TextOutput.AppendText( "\r\nInstalling Drivers..."); 
											InstallDrivers(1,0);
											System.Threading.Thread.Sleep(3000); 
										}
						
										this.TextOutput.AppendText( "\r\nStarting the upgrade in: 5.." ); 
										// Sets up the countdown; later connected passes print 4,
										// 3, 2, 1, 0, one a second, and at 0 check the ARM box.
										startCountDown = 5;
										System.Threading.Thread.Sleep(1000);
									}
								}
							} else {
                                // The device opened but gave no version, so it is closed; the
                                // break below still ends the profile search.
                                DeviceLabel.Text = "\r\nWaiting for response...";
								MCAP_device.Close();
							}
							break;
						}
					}
			} else {
				// An empty manufacturer string while connected means the device left application
				// mode, so the next pass searches again.
				if (MCAP_device.GetManufacturer() == "" ) {
					connected = 0;
					version = "";
				}
			}
						
			
			
			if( connected != 0 && startCountDown > 0 ) {
				startCountDown--;
				this.TextOutput.AppendText( String.Format("{0}..", startCountDown) );
				if( startCountDown == 0 ) {
					CheckProgramArm.Checked = true;
				}
				 
			} else startCountDown=0;
			
            // With no application-mode answer, the device is probed for FPGA programming mode
            // first, then for bootloader mode.
            if (MCAP_device.GetManufacturer() == "")
            {

                if (MCAP_device.CheckForFpgaProg() != 0)
                {
                    op = "MCAP in fpga programming mode";

                    fpga_found = 1;

                }
                else
                {
                    // Bootloader codes: 0 is retried once after 3 s; 1 needs drivers; 2 is ready
                    // for DFUAPP only; 3 is ready for dfu-util only; any other value means no
                    // device.
                    switch (MCAP_device.CheckForBootloader())
                    {
                        case 0:
                            System.Threading.Thread.Sleep(3000);
                            if (MCAP_device.CheckForBootloader() == 0)
                            {
                               
                                this.TextOutput.AppendText("\r\nWaiting for Driver...");
                            }
                            break;
                        case 1:
                            
                            this.TextOutput.AppendText("\r\nIncorrect Drivers Loaded, installing new drivers...");
                            InstallDrivers(1, 0);
                            System.Threading.Thread.Sleep(3000);
                            // The installer runs on its own, so the pass ends here and a later
                            // pass sees the new drivers.
                            checking_currently = 0;
                            return;
                        case 2:
                            if (useDfuUtil != 0)
                            {							
								this.TextOutput.AppendText("\r\nIncorrect Drivers Loaded, installing new drivers...");
								InstallDrivers(1,0);
								System.Threading.Thread.Sleep(3000);
                             
                            }
                            else
                            {
                                op = "MCAP in programming mode";
                                found = 1;
                            }
                            break;
                        case 3:							
							if (useDfuUtil == 0) {
								this.TextOutput.AppendText("\r\nIncorrect Drivers Loaded, installing new drivers...");
								InstallDrivers(1,0);
								System.Threading.Thread.Sleep(3000);
							
                            }
                            else
                            {
                                op = "MCAP in programming mode";
                                found = 1;
                            }
                            break;
                        default:
                            // The label is left alone while an operation is underway.
                            if (operation_underway == 0)
                            {
                                DeviceLabel.Text = "No device found";
                            }
                            connected = 0;
							checking_currently = 0;
							return;
                            
                    }
                }
            }
				

			// LabelEye is visible only after Ctrl+M, so E300 events are polled only in diagnostic
			// mode, and only text containing "Eye" is shown.
			if( current_profile != null && current_profile.id == "E300" && LabelEye.Visible == true ) {
				
				curCheckEvent = MCAP_device.CheckEvent();
				if( !String.IsNullOrEmpty(curCheckEvent) ) {
					if (curCheckEvent.Contains("Eye")) {
						this.LabelEye.Text = curCheckEvent;
					}
				}
			}
				
			
			// Shows the mode once; it stays unprinted while the label already shows it.
			if (!String.IsNullOrEmpty(op) && this.DeviceLabel.Text.Contains(op)==false ) { 
				this.DeviceLabel.Text = op;
				this.TextOutput.AppendText( String.Format("\r\n{0}", op) );
			}
            
			// A matching version ends the upgrade: a pending arm_just_programmed becomes "Upgrade
			// Complete", and start_bootloader is cleared so only Boot or a checked box can restart
			// it.
			if (!String.IsNullOrEmpty(version) && TextUpgradeVersion.Text.Contains(version) ) {
				if( arm_just_programmed != 0 ) {
					op = "Upgrade Complete";
					arm_just_programmed = 0;
				}
				if (!String.IsNullOrEmpty(op) && prevStatus.Contains(op) == false ) {
								
					this.TextOutput.AppendText("\r\n");
					this.TextOutput.AppendText( String.Format("\r\n{0}", op) );
					prevStatus = op;
							
				}
				start_bootloader=0;
			}
                    
			
			if( connected != 0 ) {
				// A connected device is sent to its bootloader on any trigger; the Boot request is
				// used up here, and the UI thread then waits 3 s.
				if (start_bootloader != 0 || force_bootloader != 0 || CheckProgramArm.Checked || CheckProgramFPGA.Checked) {
					force_bootloader=0;
					MCAP_device.StartBootloader();
                    operation_underway = 1;
                    System.Threading.Thread.Sleep(3000);
				}
			}
				
				
			if( found == 1 ) {

				// In bootloader mode with the FPGA box checked, the DFU tool downloads
				// FpgaProgrammer.ebn; the FPGA steps run on a later pass, once CheckForFpgaProg
				// reports that mode.
				if (CheckProgramFPGA.Checked)
                { 
					try {

						myProcess = new Process();
						myProcess.EnableRaisingEvents=false;
                        if (useDfuUtil != 0)     myProcess.StartInfo.FileName ="Tools\\dfu-util.exe";
                        else                     myProcess.StartInfo.FileName ="Tools\\DFUAPP.exe";

						localDir = Directory.GetCurrentDirectory();
						// The tool's working directory is Tools, so the relative image name
						// resolves there, while FileName stays relative to the current directory.
						myProcess.StartInfo.WorkingDirectory = localDir + "\\Tools\\";
                        if (useDfuUtil != 0)     myProcess.StartInfo.Arguments = "-R -t 2048 -D FpgaProgrammer.ebn";
                        else                     myProcess.StartInfo.Arguments = "/f FpgaProgrammer.ebn /tl 1000";

						myProcess.Start(); 
						// Blocks the UI thread until the download tool exits.
						myProcess.WaitForExit();	
						myProcess.Dispose();
					} catch (Exception ee)
					{
						dfuException = ee;
						this.TextOutput.AppendText( "\r\nError with upgrade package. Please contact Alrivo");
						error_occurred=1;
						checking_currently = 0;
						return;

					}

				} else if (CheckProgramArm.Checked) {
					// The ARM image name comes from the profile, so nothing can be downloaded
					// until a type is known.
					if (current_profile == null) {
						this.TextOutput.AppendText("\r\nMCAP type not known, please select manually");
						CheckProgramArm.Checked = false;

					} else {
						this.TextOutput.AppendText("\r\nDownloading " + current_profile.type + " Upgrade");
						// Retry counter, set to 4 when a run ends right after trying to open the
						// device.
						dfu_count=0;
						while (true) {
							try { 
								downloadProcess = new Process();
								
            	                downloadProcess.EnableRaisingEvents=false;
                                if (useDfuUtil != 0)     downloadProcess.StartInfo.FileName ="Tools\\dfu-util.exe";
                                else                     downloadProcess.StartInfo.FileName ="Tools\\DFUAPP.exe";
                                
                                // dfu-util flags: -R resets after download, -d filters by vendor
                                // and product ID, -t sets a 2048-byte transfer size and -D names
                                // the file to download.
                                if (useDfuUtil != 0)     downloadProcess.StartInfo.Arguments= "-R -d 0x0471:0xdf55 -t 2048 -D " + current_profile.LPC3131;
                                else                     downloadProcess.StartInfo.Arguments= " /tl 1000 /l dfulog.txt /f " + current_profile.LPC3131;
								downloadProcess.StartInfo.UseShellExecute = false;
                                if (diagOutput != 0)
                                {
                                    TextOutput.AppendText("\r\n" + "Loading File: " + current_profile.LPC3131);
                                    TextOutput.AppendText("\r\n");
                                    TextOutput.AppendText(downloadProcess.StartInfo.FileName + downloadProcess.StartInfo.Arguments);
                                    TextOutput.AppendText("\r\n");
                                }
                                if (useDfuUtil != 0) {
									downloadProcess.StartInfo.RedirectStandardOutput = true;
									downloadProcess.StartInfo.CreateNoWindow = true;
									downloadProcess.Start();
									reader = downloadProcess.StandardOutput;
								} else {
									// DFUAPP reports through a log file; it is emptied, then
									// opened read-only with ReadWrite sharing so the tool can keep
									// writing while it is read here.
									fstream = new FileStream("Tools\\dfulog.txt", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
									fstream.Close();
									fstream = new FileStream("Tools\\dfulog.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
									reader = new StreamReader(fstream);
						            downloadProcess.Start();
								}
						
								// ReadLine returns null at the current end of the output, so
								// reading goes on until the tool has exited and no lines remain;
								// str is null on entry, so the first iteration only reads.
								while( !downloadProcess.HasExited || str != null) {
									if (str != null) {

                                        if (useDfuUtil != 0)
                                        {
                                            if (diagOutput != 0)
                                            {
                                                TextOutput.AppendText("\r\n");
                                                TextOutput.AppendText(str);
                                            }
                                            else if (str.Contains("Copying data from PC to DFU device"))
											{
												this.TextOutput.AppendText("\r\n");

                                                chars = new Char[1];
                                                progress_char = "null";
                                                tryes=1;

												do {
													reader.Read(chars,0,1);
                                                    progress_char = new string(chars);
                                                    if (progress_char.Contains("#"))
                                                    {
                                                        if (tryes != 0) this.TextOutput.AppendText( progress_char );
														tryes = tryes ^ 1;
                                                    }
                                                    else this.TextOutput.AppendText(progress_char);

												} while (progress_char.Contains("]") == false && !downloadProcess.HasExited );
												chars = null;

												// The line after the bar decides between success and
												// the failure message.
												str = reader.ReadLine();
                                                if (str.Contains("finished"))
                                                {
                                                    this.TextOutput.AppendText("\r\nDone.");
                                                    this.TextOutput.AppendText("\r\nPerforming Upgrade...\r\n");
                                                    dfu_count = 0;

                                                }
                                                else
                                                {
                                                    this.TextOutput.AppendText("\r\nFirmare download failed. Please unplug and re-plug converter box usb amd try again.\r\n");
                                                }


                                            }
                                        }
                                        else
                                        {
                                            // dfu_status_toggle is static, so the block-status
                                            // pairing carries over between runs.
                                            if (str.Contains("Device has received a block and is waiting for the host to solicit the status via DFU_GETSTATUS"))
                                            {
                                                if (dfu_status_toggle != 0) this.TextOutput.AppendText("#");
                                                dfu_status_toggle = dfu_status_toggle ^ 1;
                                            }
                                            if (str.Contains("Device Reset after Download successful"))
                                            {
                                                this.TextOutput.AppendText("\r\nPerforming Upgrade...\r\n");
                                            }
                                            if (str.Contains("An error has occurred."))
                                            {
                                                this.TextOutput.AppendText("\r\nFirmare download failed. Please unplug and re-plug converter box usb amd try again.\r\n");
                                            }
                                        }
										this.TextOutput.Refresh();
									}
									// Keeps the last non-null line, because the loop ends with str
									// set to null.
									if (str != null) last_line = str;
									str = reader.ReadLine();
								}
								if (!String.IsNullOrEmpty(last_line)){
                                    // When the final line is the open-device line, the counter is
                                    // set to 4 only if it is 0; any other final line clears it.
                                    if (last_line.Contains("Opening DFU capable USB device..."))
                                    {
                                        if (dfu_count == 0) dfu_count = 4;
                                    }
                                    else
                                        dfu_count = 0;
				
								}
								reader.Close();
								if (useDfuUtil == 0) fstream.Close();
												
								// These run after every run that does not throw, including runs
								// that will be retried.
								arm_just_programmed = 1;
								CheckProgramArm.Checked = false;

								operation_underway = 1;
						
							} catch(Exception dfue) {
								dfuException = dfue;
								if (diagOutput != 0)
								{
									this.TextOutput.AppendText(String.Format("\r\nException: {0}", dfuException.ToString()));
								}
								this.TextOutput.AppendText( "\r\nError with upgrade package. Please contact Alrivo");
								error_occurred=1;
								checking_currently = 0;
								return;
							}
							// Trace: the first failed run sets 4, which is decremented to 3, then
							// after a sleep a run fails again and it drops to 2, then to 1, which
							// prints the error; that makes three runs at most.
							if( dfu_count == 0 ) break;
							dfu_count--;
							if (dfu_count <= 1) {
								this.TextOutput.AppendText( "\r\nError with upgrade package. Please contact Alrivo");
								break;
							}
							else System.Threading.Thread.Sleep(3000);

						}
					}
				}
			}

			// In FPGA mode with the box checked, STAPL Player is run with DEVICE_INFO, up to three
			// times, until an IDCODE is parsed.
			if( fpga_found != 0 && CheckProgramFPGA.Checked ) {
				fpga_idcode=-1;
				fpga_checksum=0;
				tryes=-1;
				fpga_info_file="";
                
                if (current_profile != null) {
					// The info file is only used to read the device ID and checksum; the A3P060
					// entry is preferred when both are set.
					if (!String.IsNullOrEmpty(current_profile.A3P060))
						fpga_info_file = current_profile.A3P060;
					else fpga_info_file = current_profile.A3PN060;
                }

				if (diagOutput != 0) {
					this.TextOutput.AppendText("\r\nFlashing FPGA File: " + fpga_info_file);
				}
				for (attempt=2; attempt >= 0 && fpga_idcode == -1; attempt--) {
					try {
					
						p= new Process();
	                  	p.EnableRaisingEvents=false;
	                  	p.StartInfo.FileName ="Tools\\STAPL Player.exe";
	                  	p.StartInfo.Arguments="-v -u -r -aDEVICE_INFO " + fpga_info_file;

						p.StartInfo.RedirectStandardOutput=true;
	                  	p.StartInfo.UseShellExecute=false;
					  	p.StartInfo.CreateNoWindow=true;
					  	p.Start();

						do {
	                 		str = p.StandardOutput.ReadLine();
	                  		if (!String.IsNullOrEmpty(str)) {
	                   			// The text after the last "HEX " (four characters) is parsed as
	                   			// hex; for example, "... HEX 1F" gives 31.
	                   			if (str.Contains("Export: key = \"IDCODE\"")) {
	                    			try {

										op="HEX ";
										pos = str.LastIndexOf(op);
	                     				str = str.Remove(0, pos+4);
	                      				fpga_idcode = int.Parse(str, System.Globalization.NumberStyles.HexNumber);
										tryes = attempt;
	                    			} catch (Exception) {
	                      				this.TextOutput.AppendText("\r\nError Getting FPGA IDCODE");
	                      				error_occurred = 1;
										fpga_idcode = -1;
	                    			};
	                   			}
	                   			// The text after "CHECKSUM: " (ten characters) is parsed as hex;
	                   			// for example, "CHECKSUM: FFFF" gives 65535.
	                   			if (str.Contains("CHECKSUM:")) {
	                    			try {
										op = "CHECKSUM: ";
	                     				pos = str.LastIndexOf(op);
	                     				str = str.Remove(0, pos + 10);
	                     				fpga_checksum= int.Parse(str, System.Globalization.NumberStyles.HexNumber);
	                    			} catch (Exception) {
	                      				this.TextOutput.AppendText("\r\nError Getting FPGA Checksum");
	                      				error_occurred = 1;
	                      				fpga_checksum = 0;
	                    			};
	                   			}
	                 		}
	               		} while (!String.IsNullOrEmpty(str) || !p.HasExited); //continue looping until program has read 
						p.WaitForExit();		   //everything written to output stream, and waits for the player actually
						p.Dispose();			   // to exit
					} catch (Exception) {
						this.TextOutput.AppendText( "\r\nError with upgrade package. Please contact Alrivo");
            	    	error_occurred=1;
                    	checking_currently = 0;
                    	return;
					}
				}
				fpga_image="";
                // Compares the ID with bits 28 to 31 cleared; the third test also clears bit 24.
                // An unparsed ID of -1 masks to 0xFFFFFFF and matches none.
                if ((fpga_idcode & 0xfffffff) == 43065807)       //A3P060 KR
                {
					if (current_profile != null) {
						fpga_image = current_profile.A3P060;
                    }
                    TextOutput.AppendText("\r\nA3P060 KR FPGA detected");
                }
                else if ((fpga_idcode & 0xfffffff) == 194060751) //A3P060 CH
                {
					if (current_profile != null) {
						fpga_image = current_profile.A3P060;
                    }
                    TextOutput.AppendText("\r\nA3P060 CH FPGA detected");
                }
                else if ((fpga_idcode & 0x6ffffff) == 43327951)  //A3PN060
                {
					if (current_profile != null) {
						fpga_image = current_profile.A3PN060;
                    }
                    TextOutput.AppendText("\r\nA3PN060 FPGA detected");
                }
                else
                {
                    TextOutput.AppendText("\r\nNo FPGA detected");
                    checking_currently = 0;
                    return;
                }

				// Empty when no profile is selected or the matched image entry is empty.
				if (fpga_image=="")   {
					this.TextOutput.AppendText( "\r\nError: FPGA Programming file missing\r\n");
				} else {
					try {
	                    fpga_just_programmed = 0;
	                    currently_programming_fpga = 1;
						// A checksum of 0 (not read) or 65535 goes straight to PROGRAM; any other
						// value runs ERASE first, and the exit handling at the top of CheckForMCAP
						// brings the programming pass back.
						if (fpga_checksum == 0 || fpga_checksum  == 65535) {
							// With quick mode 1 this gives "-v -u1 -aPROGRAM <image>".
							op = String.Format( "-v -u{2} -aPROGRAM {1}", tryes, fpga_image,fpga_usb_quick);
							if (fpga_usb_quick == 1)   this.TextOutput.AppendText("\r\nProgramming FPGA...");
							else                       this.TextOutput.AppendText("\r\nProgramming FPGA (Slowly)...");
							fpga_erase_first = 0;
						} else
						{
							op = String.Format( "-v -u{2} -r -aERASE {1}", tryes, fpga_image , fpga_usb_quick);
							this.TextOutput.AppendText("\r\nErasing FPGA...");
	                        fpga_erase_first = 1;
						}
				
						// Output is read line by line by STAPLPlayerOutputHandler after
						// BeginOutputReadLine; later passes relay it until the process exits.
						STAPL_Player = new Process();
		                  	STAPL_Player.EnableRaisingEvents=false;
		                  	STAPL_Player.StartInfo.FileName ="Tools\\STAPL Player.exe";
		                  	STAPL_Player.StartInfo.Arguments= op;
		                  	STAPL_Player.StartInfo.RedirectStandardOutput=true;
						    STAPL_Player_Output = new System.Text.StringBuilder();
						    STAPL_Player.OutputDataReceived += new DataReceivedEventHandler ( STAPLPlayerOutputHandler );
		                  	STAPL_Player.StartInfo.UseShellExecute=false;
						    STAPL_Player.StartInfo.CreateNoWindow=true;
						    STAPL_Player.Start();
							STAPL_Player.BeginOutputReadLine();
						    
		                  	currently_programming_fpga = 1;
							

					} catch (Exception) {
						this.TextOutput.AppendText("\r\nError Programming FPGA\r\n");
						error_occurred=1;
							
					}
				}

			}

			checking_currently=0;
		}
        
		/// <summary>
		/// Runs for each output line of the STAPL job: PERCENT_DONE lines become '#', and verify or
		/// erase success lines set fpga_just_programmed, which the exit check reads.
		/// </summary>
		private static void STAPLPlayerOutputHandler(object sendingProcess, DataReceivedEventArgs outLine) 
    {
			string outstr = null;
        if (!String.IsNullOrEmpty(outLine.Data)) 
        {
					outstr = outLine.Data;
					if (outstr.Contains("PERCENT_DONE")) {
						STAPL_Player_Output.Append("#");
					}
					
					if (outstr.Contains("Verifying FPGA Array -- pass")) {
						fpga_just_programmed=1; 
						STAPL_Player_Output.AppendLine("");
						STAPL_Player_Output.AppendLine("FPGA Done");
					} else if (outstr.Contains("Verifying FPGA Array")) {
						STAPL_Player_Output.AppendLine("");
						STAPL_Player_Output.AppendLine("Verifying FPGA...");
					} else if (outstr.Contains("Exit code = 0... Success") && prevStaplLine.Contains("Completed erase") ) {
						fpga_just_programmed=1; 
						STAPL_Player_Output.AppendLine("");
						STAPL_Player_Output.AppendLine("FPGA Erased");
					} 
					// Any exit line is kept, so a failure message can show the tool's last exit
					// status.
					if (outstr.Contains("Exit code")) {
						error = outstr;
					}
					prevStaplLine=outstr;
        }
    }

		protected override void WndProc(ref Message m)
		{
			// 0x219 is the Windows device-change message; base.WndProc still runs for every
			// message.
			if (m.Msg != 0x219)
			{
				// Not the message we're looking for
			}
			else 
			{
				Main_OnDeviceChange(m.HWnd, m.WParam, m.LParam);
			}
			base.WndProc(ref m);
		}

		public void Main_OnDeviceChange(IntPtr hwnd, IntPtr wparam, IntPtr lparam) 
		{
			CheckForMCAP();	
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.DeviceLabel = new System.Windows.Forms.Label();
			this.VersionLabel = new System.Windows.Forms.Label();
			this.TextOutput = new System.Windows.Forms.TextBox();
			this.TextUpgradeVersion = new System.Windows.Forms.Label();
			this.TimerCheck = new System.Windows.Forms.Timer(this.components);
			this.CheckProgramArm = new System.Windows.Forms.CheckBox();
			this.CheckProgramFPGA = new System.Windows.Forms.CheckBox();
			this.ButtonDiag = new System.Windows.Forms.Button();
			this.buttonRestart = new System.Windows.Forms.Button();
			this.ComboMcapType = new System.Windows.Forms.ComboBox();
			this.LabelMode = new System.Windows.Forms.Label();
			this.ButtonForce = new System.Windows.Forms.Button();
			this.ButtonAutoRings = new System.Windows.Forms.Button();
			this.LabelEye = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// DeviceLabel
			// 
			this.DeviceLabel.AutoSize = true;
			this.DeviceLabel.Location = new System.Drawing.Point(12, 31);
			this.DeviceLabel.Name = "DeviceLabel";
			this.DeviceLabel.Size = new System.Drawing.Size(86, 13);
			this.DeviceLabel.TabIndex = 0;
			this.DeviceLabel.Text = "No device found";
			// 
			// VersionLabel
			// 
			this.VersionLabel.AutoSize = true;
			this.VersionLabel.Location = new System.Drawing.Point(20, 39);
			this.VersionLabel.Name = "VersionLabel";
			this.VersionLabel.Size = new System.Drawing.Size(0, 13);
			this.VersionLabel.TabIndex = 1;
			// 
			// TextOutput
			// 
			this.TextOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.TextOutput.CausesValidation = false;
			this.TextOutput.Location = new System.Drawing.Point(15, 86);
			this.TextOutput.Multiline = true;
			this.TextOutput.Name = "TextOutput";
			this.TextOutput.ReadOnly = true;
			this.TextOutput.ShortcutsEnabled = true;
			this.TextOutput.Size = new System.Drawing.Size(290, 239);
			this.TextOutput.TabIndex = 4;
			// 
			// TextUpgradeVersion
			// 
			this.TextUpgradeVersion.AutoSize = true;
			this.TextUpgradeVersion.Location = new System.Drawing.Point(12, 9);
			this.TextUpgradeVersion.Name = "TextUpgradeVersion";
			this.TextUpgradeVersion.Size = new System.Drawing.Size(86, 13);
			this.TextUpgradeVersion.TabIndex = 5;
			this.TextUpgradeVersion.Text = "Upgrade Version";
			// 
			// TimerCheck
			// 
			this.TimerCheck.Enabled = true;
			this.TimerCheck.Interval = 1000;
			this.TimerCheck.Tick += new System.EventHandler(this.TimerCheck_Tick);
			// 
			// CheckProgramArm
			// 
			this.CheckProgramArm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
			this.CheckProgramArm.AutoSize = true;
			this.CheckProgramArm.Checked = true;
			this.CheckProgramArm.CheckState = System.Windows.Forms.CheckState.Checked;
			this.CheckProgramArm.Location = new System.Drawing.Point(63, 331);
			this.CheckProgramArm.Name = "CheckProgramArm";
			this.CheckProgramArm.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.CheckProgramArm.Size = new System.Drawing.Size(92, 17);
			this.CheckProgramArm.TabIndex = 6;
			this.CheckProgramArm.Text = "Program ARM";
			this.CheckProgramArm.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.CheckProgramArm.UseVisualStyleBackColor = true;
			this.CheckProgramArm.Visible = false;
			// 
			// CheckProgramFPGA
			// 
			this.CheckProgramFPGA.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
			this.CheckProgramFPGA.AutoSize = true;
			this.CheckProgramFPGA.Location = new System.Drawing.Point(161, 331);
			this.CheckProgramFPGA.Name = "CheckProgramFPGA";
			this.CheckProgramFPGA.Size = new System.Drawing.Size(96, 17);
			this.CheckProgramFPGA.TabIndex = 7;
			this.CheckProgramFPGA.Text = "Program FPGA";
			this.CheckProgramFPGA.UseVisualStyleBackColor = true;
			this.CheckProgramFPGA.Visible = false;
			// 
			// ButtonDiag
			// 
			this.ButtonDiag.Location = new System.Drawing.Point(15, 54);
			this.ButtonDiag.Margin = new System.Windows.Forms.Padding(2);
			this.ButtonDiag.Name = "ButtonDiag";
			this.ButtonDiag.Size = new System.Drawing.Size(60, 21);
			this.ButtonDiag.TabIndex = 8;
			this.ButtonDiag.Text = "Get Stats";
			this.ButtonDiag.UseVisualStyleBackColor = true;
			this.ButtonDiag.Visible = true;
			this.ButtonDiag.Click += new System.EventHandler(this.ButtonDiag_Click);
			// 
			// buttonRestart
			// 
			this.buttonRestart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonRestart.Location = new System.Drawing.Point(245, 54);
			this.buttonRestart.Margin = new System.Windows.Forms.Padding(2);
			this.buttonRestart.Name = "buttonRestart";
			this.buttonRestart.Size = new System.Drawing.Size(60, 21);
			this.buttonRestart.TabIndex = 8;
			this.buttonRestart.Text = "Start";
			this.buttonRestart.UseVisualStyleBackColor = true;
			this.buttonRestart.Visible = true;
			this.buttonRestart.Click += new System.EventHandler(this.buttonRestart_Click);
			// 
			// ComboMcapType
			// 
			this.ComboMcapType.FormattingEnabled = true;
			this.ComboMcapType.Location = new System.Drawing.Point(93, 54);
			this.ComboMcapType.Name = "ComboMcapType";
			this.ComboMcapType.Size = new System.Drawing.Size(134, 21);
			this.ComboMcapType.TabIndex = 9;
			this.ComboMcapType.Visible = false;
			this.ComboMcapType.SelectedIndexChanged += new System.EventHandler(this.ComboMcapType_SelectedIndexChanged);
			// 
			// LabelMode
			// 
			this.LabelMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.LabelMode.AutoSize = true;
			this.LabelMode.Location = new System.Drawing.Point(15, 332);
			this.LabelMode.Name = "LabelMode";
			this.LabelMode.Size = new System.Drawing.Size(0, 13);
			this.LabelMode.TabIndex = 10;
			// 
			// ButtonForce
			// 
			this.ButtonForce.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ButtonForce.Location = new System.Drawing.Point(245, 23);
			this.ButtonForce.Name = "ButtonForce";
			this.ButtonForce.Size = new System.Drawing.Size(60, 21);
			this.ButtonForce.TabIndex = 11;
			this.ButtonForce.Text = "Boot";
			this.ButtonForce.UseVisualStyleBackColor = true;
			this.ButtonForce.Visible = false;
			this.ButtonForce.Click += new System.EventHandler(this.ButtonForce_Click);
			// 
			// ButtonAutoRings
			// 
			this.ButtonAutoRings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ButtonAutoRings.Location = new System.Drawing.Point(15, 304);
			this.ButtonAutoRings.Name = "ButtonAutoRings";
			this.ButtonAutoRings.Size = new System.Drawing.Size(84, 21);
			this.ButtonAutoRings.TabIndex = 12;
			this.ButtonAutoRings.Text = "Enable Rings";
			this.ButtonAutoRings.UseVisualStyleBackColor = true;
			this.ButtonAutoRings.Visible = false;
			this.ButtonAutoRings.Click += new System.EventHandler(this.ButtonAutoRings_Click);
			// 
			// LabelEye
			// 
			this.LabelEye.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.LabelEye.AutoSize = true;
			this.LabelEye.Location = new System.Drawing.Point(105, 308);
			this.LabelEye.Name = "LabelEye";
			this.LabelEye.Size = new System.Drawing.Size(25, 13);
			this.LabelEye.TabIndex = 13;
			this.LabelEye.Text = "      ";
			this.LabelEye.Visible = false;
			// 
			// UpdateForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(317, 355);
			this.Controls.Add(this.LabelEye);
			this.Controls.Add(this.ButtonAutoRings);
			this.Controls.Add(this.ButtonForce);
			this.Controls.Add(this.LabelMode);
			this.Controls.Add(this.ComboMcapType);
			this.Controls.Add(this.buttonRestart);
			this.Controls.Add(this.ButtonDiag);
			this.Controls.Add(this.CheckProgramFPGA);
			this.Controls.Add(this.CheckProgramArm);
			this.Controls.Add(this.TextUpgradeVersion);
			this.Controls.Add(this.TextOutput);
			this.Controls.Add(this.VersionLabel);
			this.Controls.Add(this.DeviceLabel);
			this.Name = "UpdateForm";
			this.Text = "ElriNex";
			this.Load += new System.EventHandler(this.UpdateForm_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.UpdateForm_KeyDown);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void TimerCheck_Tick(object sender, System.EventArgs e)
		{
			// Stopping the timer during the pass keeps ticks from piling up behind a long pass;
			// the next second is counted from the restart.
			this.TimerCheck.Stop();
			CheckForMCAP();
			this.TimerCheck.Start();
		}

		private void print_diagnosis() {

			string s1;	
			string diagMsg=null;
			string eyeMsg=null;
			
			s1 = null;

			// Both the diagnostic and the eye text are read from the device on each click.
			diagMsg = MCAP_device.GetDiag();

			eyeMsg = MCAP_device.GetEye();

			this.TextOutput.AppendText("\r\nStatus Information\r\n------------------");
            // Eye status is printed only for the E300 profile. It is read again here, although
            // eyeMsg already holds a copy.
            if (current_profile != null && current_profile.id == "E300")
            {
			
				s1 = MCAP_device.GetEye();
				this.TextOutput.AppendText( String.Format("\r\n{0}", s1) );
			}
			this.TextOutput.AppendText( String.Format("\r\n{0}", diagMsg) );

		}

		private void ButtonDiag_Click(object sender, System.EventArgs e)
		{
			print_diagnosis();
		}

		private void buttonRestart_Click(object sender, System.EventArgs e)
		{
			// Only enabled boxes are checked; the next pass acts on them.
			if( CheckProgramFPGA.Enabled )
				CheckProgramFPGA.Checked = true;
			if( CheckProgramArm.Enabled ) 
				CheckProgramArm.Checked = true;
		}

		private void ComboMcapType_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			IEnumerator enumer = null;
			McapProfile m = null;
			string selType=null;

			// The first profile whose type equals the selected text becomes current; when none
			// matches, current_profile is unchanged.
			selType = ComboMcapType.SelectedItem.ToString();	

			enumer = profiles.GetEnumerator();
			while (enumer.MoveNext()) {
				m = (McapProfile)enumer.Current;

				if (String.Compare(m.type, selType) == 0) {
					current_profile = m;
					break; 
				}
			}
		}

		private void UpdateForm_Load(object sender, System.EventArgs e)
		{
			// KeyPreview lets the form see key presses before the focused control does.
			KeyPreview = true;
		}

		private void UpdateForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
            // The ButtonForce.Visible test makes Ctrl+M act only once, so the log height shrinks
            // by 21 only once.
            if (e.Control == true && e.KeyCode.ToString( ) == "M" && ButtonForce.Visible == false) {
                diagOutput = 1;
                ButtonDiag.Visible = true;
				this.buttonRestart.Visible = true;
				this.ButtonForce.Visible = true;
				ButtonAutoRings.Visible = true;
				LabelEye.Visible = true;
				if (CheckProgramArm.Enabled == true)
					this.CheckProgramArm.Visible = true;
				if (CheckProgramFPGA.Enabled == true)
					this.CheckProgramFPGA.Visible = true;

				this.TextOutput.Height = this.TextOutput.Height - 21;
			}
			// Backspace clears the log.
			if( e.KeyCode.ToString( ) == "Back" ) {
				this.TextOutput.Clear();
			}
			if( e.Control == true && e.KeyCode.ToString( ) == "S" ) {
				if( fpga_usb_quick == 1 ) {
					TextOutput.AppendText("\r\nSetting Slow mode for FPGA programming");
					fpga_usb_quick = 0;
				} else {
					TextOutput.AppendText("\r\nSetting Fast mode for FPGA programming");
					fpga_usb_quick = 1;
				}
			}
		}

		private void ButtonForce_Click(object sender, System.EventArgs e)
		{
			// Also clears error_occurred so that passes resume and act on the request.
			force_bootloader = 1;
			error_occurred =0;
		}

		private void ButtonAutoRings_Click(object sender, System.EventArgs e)
		{
            // Sent whatever the current profile is.
            MCAP_device.EnableE300AutoRing();
		}


		/// <summary>
		/// Loads the upgrade package: its version, its download tool and its profiles.
		/// </summary>
		private void InitializeApplication()
		{
			// Load throws when Upgrade.xml is missing or malformed, and the constructor then
			// releases the form and rethrows.
			XmlDocument package = new XmlDocument();
			McapProfile m = null;
			string readError = null;

			package.Load("Upgrade.xml");
			this.TextUpgradeVersion.Text = "Upgrade Version: " + package.DocumentElement.GetAttribute("version");
			// Only the exact value "1" selects dfu-util.
			useDfuUtil = (package.DocumentElement.GetAttribute("useDfuUtil") == "1") ? 1 : 0;
			profiles = new ArrayList();
			foreach (XmlNode item in package.DocumentElement.GetElementsByTagName("mcap")) {
				m = new McapProfile();
				readError = m.Read(item);
				// Read returns an empty string on success; any other text skips the entry and logs
				// why.
				if (readError != "") {
					this.TextOutput.AppendText("\r\nUpgrade package entry skipped: " + readError);
				} else {
					profiles.Add(m);
					ComboMcapType.Items.Add(m.type);
				}
			}
			// Selecting index 0 raises the selection handler, which sets current_profile to the
			// first profile of that type.
			if (ComboMcapType.Items.Count > 0)
				ComboMcapType.SelectedIndex = 0;
		}

		/// <summary>
		/// Starts the package's driver installer with the bootloader driver that the active
		/// download tool needs; InstallDrivers_Exited is told when it is done.
		/// </summary>
		private void InstallDrivers(int install, int options)
		{
			// Each call starts a new installer, silently with /sw, from the tool's driver folder.
			driversProc = new Process();
			driversProc.StartInfo.FileName = "Tools\\dpinst.exe";
			if (useDfuUtil != 0)     driversProc.StartInfo.Arguments = "/sw /path dfu-util";
			else                     driversProc.StartInfo.Arguments = "/sw /path DFUAPP";
			// Exited is raised only when EnableRaisingEvents is true; driversInstalling is set
			// before Start so that passes see the install as underway.
			driversProc.EnableRaisingEvents = true;
			driversProc.Exited += new System.EventHandler(this.InstallDrivers_Exited);
			driversInstalling = 1;
			driversProc.Start();
		}

		private void InstallDrivers_Exited(object sender, System.EventArgs e)
		{
			driversInstalling = 0;
		}
			protected override void Dispose( bool disposing )
		{
			// When disposing, the device and components are released, and the finally block makes
			// sure the base Dispose still runs if that throws.
			if( disposing )
			{
				
                    try
                    {
                        ReleaseResources();
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
