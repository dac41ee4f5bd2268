/*
 * Sets up per-machine display settings under the ETFReg key in HKLM and may start a monitor
 * program. CheckProcessorType reads the processor names. CheckMachineType then writes Animation,
 * AppearanceChange and Alririo, using existing registry values first and then the
 * Win32_ComputerSystem and Win32_ComputerSystemProduct WMI classes. Two static flags carry results
 * between steps: stopAnimation goes from CheckProcessorType to CheckMachineType, and nbSelected
 * goes from CheckMachineType to LaunchETFMonitor, so Main's call order matters. Finish writes the
 * completion marker last.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WMIAlririoCheck
{
	/// <summary>
	/// Runs once per machine: derives Animation, AppearanceChange and Alririo values under ETFReg,
	/// may start SysMonitor.exe, then sets AlririoCheckDone. Every step quietly does nothing if
	/// ETFReg is absent.
	/// </summary>
	class WMIAlririoCheck 
	{
		/// <summary>
		/// With a null class name, FindWindow matches top-level windows by title only, and it
		/// returns IntPtr.Zero when none matches.
		/// </summary>
		[DllImport( "user32.dll" )]
		public static extern IntPtr FindWindow( string lpClassName, string lpWindowName );

        private static readonly string ETFReg = @"Software\Alririo\Empowering Technology 2.5\Framework";
        private static readonly string CPUReg = @"Hardware\Description\System\CentralProcessor";
        /// <summary>
        /// Compared against a lowercased processor name, so it must stay lowercase to ever match.
        /// </summary>
        private static readonly string filter = "celeron";
        private static readonly string wmiCSPClass = "Win32_ComputerSystemProduct";
        private static readonly string wmiCSClass = "Win32_ComputerSystem";
		/// <summary>
		/// Only CheckProcessorType sets this; CheckMachineType turns it into the Animation value.
		/// </summary>
		private static bool stopAnimation = false;
		/// <summary>
		/// Defaults to true, so a missing MachineType keeps the notebook rules; only MachineType
		/// "1" clears it.
		/// </summary>
		private static bool nbSelected = true;

		[STAThread]
		static void Main(string [] args) 
		{
			// Must run before CheckMachineType, which reads stopAnimation; CheckMachineType in
			// turn must precede LaunchETFMonitor, which reads nbSelected.
			CheckProcessorType();
			CheckMachineType();

			LaunchETFMonitor();
			Finish();
		}

		private static void CheckProcessorType()
		{
			try
			{
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CPUReg, false);

				if(regKey != null)
				{
					foreach(string subKeyName in regKey.GetSubKeyNames())
					{
						RegistryKey cpuRegKey = regKey.OpenSubKey(subKeyName, false);

						if(cpuRegKey != null)
						{
							Console.WriteLine(string.Format("Succeed to open {0}\\{1}", CPUReg, subKeyName));
							object objValue = cpuRegKey.GetValue("ProcessorNameString", null);

							// Missing or empty names are skipped, so that CPU leaves animation
							// enabled.
							if(objValue != null && objValue.ToString() != string.Empty)
							{
								Console.WriteLine(string.Format("Get processor name {0}", objValue.ToString()));
								// Example: "Intel(R) Celeron(R) CPU" lowercases to contain
								// "celeron", IndexOf returns a non-negative index, and animation
								// is stopped.
								if(objValue.ToString().ToLower().IndexOf(filter) > -1)
								{
									Console.WriteLine("Stop animation");
									stopAnimation = true;
									// The first match closes this subkey and leaves the loop.
									cpuRegKey.Close();
									break;
								}
							}

							cpuRegKey.Close();
						}
					}

					regKey.Close();
				}
			}
			catch
			{
			}
		}

		private static void CheckMachineType()
		{
			try
			{
				// Opened writable because every branch below writes values.
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ETFReg, true);

				if (regKey != null)
				{
					if (stopAnimation)
					{
						regKey.SetValue("Animation", "Disabled");
						Console.WriteLine("Disable animation");
					}
					else
					{
						regKey.SetValue("Animation", "Enabled");
						Console.WriteLine("Enable animation");
					}

					object objValue = null;

					objValue = regKey.GetValue("MachineType", null);
					if (objValue != null)
					{
						// Compared via ToString, so either a DWORD 1 or the string "1" selects
						// desktop mode.
						if (objValue.ToString() == "1")
						{
							nbSelected = false;
						}
					}

					// bAca and bVen stay true until a source has decided AppearanceChange or
					// Alririo; whatever is still true falls through to the product query and then
					// to the 0 defaults.
					bool bAca = true;
					bool bVen = true;
					string szName = "";
					string szVendor = "";

					// Only "1" or "2" settles AppearanceChange here; any other value leaves bAca
					// true for the WMI queries.
					objValue = regKey.GetValue("AppearanceChange", null);
					if(objValue != null)
					{
						if(objValue.ToString() == "1") // found AppearanceChange to 1 already, nothing to do
						{
							bAca = false;
							Console.WriteLine("AppearanceChange has already been set to 1.");
						}
						else if(objValue.ToString() == "2") // for Veriton desktop only, do not switch to NB mode
						{
							bAca = false;
							regKey.SetValue("AppearanceChange", 0);	// need to change from 2 to 0 since AppearanceChange is an AC setting.
							Console.WriteLine("Veriton cmdline added. Set AppearanceChange to 0.");
						}
					}

					WqlObjectQuery wmiQuery = new WqlObjectQuery("Select * from " + wmiCSClass);
					ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher(wmiQuery);
					if(wmiSearcher != null)
					{
						foreach (ManagementObject wmiObject in wmiSearcher.Get()) 
						{
							// In desktop mode the model is only logged and bAca stays true,
							// deferring to the product query. In notebook mode a non-Aspire model
							// writes 0 but keeps bAca true, so the product Name can still override
							// it.
							if(bAca && wmiObject["Model"] != null)
							{
								szName = wmiObject["Model"].ToString().ToLower();
								Console.WriteLine("Query model name from Win32_ComputerSystem={0}", szName);
								if(nbSelected)
								{
									// Aspire machine checked for "aspire".
									if (szName.IndexOf("aspire") >= 0)
									{	
										regKey.SetValue("AppearanceChange", 1);
										bAca = false;
										Console.WriteLine("NB selected, set AppearanceChange to 1.");
									}
									else
									{
										regKey.SetValue("AppearanceChange", 0);
									}
								}
							}

							if(wmiObject["Manufacturer"] != null)
							{
								szVendor = wmiObject["Manufacturer"].ToString().ToLower();
								Console.WriteLine("Query vedor name from Win32_ComputerSystem={0}", szVendor);
								// Unlike the product query, this match is a substring and bVen is
								// cleared only on a match, so a non-Alririo vendor is checked
								// again in Win32_ComputerSystemProduct.
								if (szVendor.IndexOf("alririo") >= 0)
								{
									regKey.SetValue("Alririo", 1);
									Console.WriteLine("It's an Alririo machine.");
									bVen = false;
								}
								else
								{
									regKey.SetValue("Alririo", 0);
								}
							}
						}
					}

					if(bAca || bVen)
					{
						// Reuses the same query object and searcher; assigning Query switches the
						// searched class.
						wmiQuery.QueryString = "Select * from " + wmiCSPClass;

						wmiSearcher.Query = wmiQuery;
						if(wmiSearcher != null)
						{
							foreach (ManagementObject wmiObject in wmiSearcher.Get()) 
							{
								// Here the first available Name decides AppearanceChange outright,
								// and bAca is cleared whatever the match.
								if(bAca && wmiObject["Name"] != null)
								{
									szName = wmiObject["Name"].ToString().ToLower();
									Console.WriteLine("Query model name from Win32_ComputerSystemRoot={0}", szName);
									if(nbSelected)
									{
										// Aspire machine checked for "aspire".
										if (szName.IndexOf("aspire") >= 0)
										{	
											regKey.SetValue("AppearanceChange", 1);
											Console.WriteLine("NB selected, set AppearanceChange to 1.");
										}
										else
										{
											regKey.SetValue("AppearanceChange", 0);
											Console.WriteLine("NB selected, set AppearanceChange to 0.");
										}
									}
									else
									{
										// Desktop mode inverts the rule: "veriton" models get 0,
										// and every other desktop gets 1.
										if (szName.IndexOf("veriton") >= 0)
										{	
											regKey.SetValue("AppearanceChange", 0);
											Console.WriteLine("DT veriton, set AppearanceChange to 0.");
										}
										else
										{
											regKey.SetValue("AppearanceChange", 1);
											Console.WriteLine("Not DT veriton, set AppearanceChange to 1.");
										}
									}
									bAca = false;
								}

								if(bVen && wmiObject["Vendor"] != null)
								{
									szVendor = wmiObject["Vendor"].ToString().ToLower();
									Console.WriteLine("Query vendor name from Win32_ComputerSystemRoot={0}", szVendor);
									// A prefix test: "alririo inc" matches, but "sold by alririo"
									// does not.
									if (szVendor.StartsWith("alririo"))
									{
										regKey.SetValue("Alririo", 1);
										Console.WriteLine("It's an Alririo machine.");
									}
									else
									{
										regKey.SetValue("Alririo", 0);
									}
									bVen = false;
								}
							}
						}
					}

					// Whatever neither query decided falls back to 0, so both values always exist
					// after this method succeeds.
					if (bAca)
					{
						regKey.SetValue("AppearanceChange", 0);
					}
					if (bVen)
					{
						regKey.SetValue("Alririo", 0);
					}

					regKey.Close();

					if (wmiSearcher != null)
					{
						wmiSearcher.Dispose();
					}
				}
			}
			catch
			{
			}
		}

		private static void LaunchETFMonitor()
		{
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ETFReg, false);

			if(regKey != null)
			{
				object objValue = regKey.GetValue("MachineType",null);
				// nbSelected is false only when MachineType was "1" during CheckMachineType; the
				// monitor is never started in notebook mode.
				if (objValue != null && nbSelected == false)
				{
					objValue = regKey.GetValue("BaseFolder", null);
					if (objValue != null)
					{
						// Example: BaseFolder "C:\ETF" gives "C:\ETF\SysMonitor.exe".
						string szMonitorPath = string.Format(@"{0}\{1}", objValue.ToString(), "SysMonitor.exe");
						if (File.Exists(szMonitorPath))
						{
							// Run SysMonitor.exe if the window doesn't exist.
							if (FindWindow(null, "Monitor") == IntPtr.Zero)
							{
								try 
								{
									Process monitorProcess = new Process();
									// The working directory is BaseFolder, so the monitor resolves
									// relative paths from its own folder.
									monitorProcess.StartInfo.WorkingDirectory = objValue.ToString();
									monitorProcess.StartInfo.FileName = szMonitorPath;
									monitorProcess.Start();
									// Dispose frees only this Process object; the started program
									// keeps running.
									monitorProcess.Dispose();
								}
								catch 
								{
								}
							}
						}
					}
				}

				regKey.Close();
			}
		}

		private static void Finish()
		{
			try
			{
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ETFReg, true);

				if (regKey != null)
				{
					// Finish does not depend on the earlier steps succeeding, because their
					// failures are swallowed, so the marker is set even after a failed check.
					regKey.SetValue("AlririoCheckDone", 1);
					regKey.Close();
				}
			}
			catch
			{
			}
		}
	}
}
