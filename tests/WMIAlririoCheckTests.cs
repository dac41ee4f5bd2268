/*
 * Each test seeds values under the local-machine registry, may write DMI identity files that the
 * stubbed WMI searcher reads, runs the program, and then reads back what it wrote under the
 * framework key. The static constructor sets the registry folder before any key is touched. The
 * instance constructor clears the seeded trees. Run hands this test's DMI folder to the child
 * process, so the child's WMI answers come from the files the test wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace WMIAlririoCheck.Tests
{
	/// <summary>
	/// Runs the built WMIAlririoCheck.exe under Mono as a user does, on a registry folder of these tests'
	/// own (Mono reads MONO_REGISTRY_PATH once per process, so the folder is set before any key is opened
	/// and each test starts by deleting the keys that the tests seed), with DMI_PATH at a folder of the test's own.
	/// </summary>
	public class WMIAlririoCheckTests
	{
		private const string ETFReg = @"Software\Alririo\Empowering Technology 2.5\Framework";
		private const string CPUReg = @"Hardware\Description\System\CentralProcessor";
		private static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "alririo-registry-" + Guid.NewGuid());
		/// <summary>
		/// Each test instance gets its own empty folder; when a test writes no files there, the
		/// stub's Dmi gives null for both vendor and product.
		/// </summary>
		private readonly string dmiFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alririo-dmi-" + Guid.NewGuid())).FullName;

		static WMIAlririoCheckTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
		}

		public WMIAlririoCheckTests()
		{
			// Passing false makes a missing tree no error, so a test that runs before anything was
			// seeded still starts.
			Registry.LocalMachine.DeleteSubKeyTree("Software", false);
			Registry.LocalMachine.DeleteSubKeyTree("Hardware", false);
		}

		private string Run()
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "WMIAlririoCheck.exe");
			info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// Mono then treats file paths without regard to case and accepts backslashes.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["DMI_PATH"] = dmiFolder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// pipe.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		private static void Seed(string keyName, string valueName, object value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
			{
				if (valueName != null)
				{
					key.SetValue(valueName, value);
				}
				// Flush puts the key on disk in the registry folder, so the separate child process
				// can see it.
				key.Flush();
			}
		}

		private static string Read(string valueName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ETFReg))
			{
				// Convert.ToString turns a DWORD seeded as an int, such as 2, into "2", so tests
				// compare strings; a missing key gives null.
				return key == null ? null : Convert.ToString(key.GetValue(valueName));
			}
		}

		[Theory]
		[InlineData("Intel(R) Core(TM) i5 CPU", "Intel(R) Celeron(R) CPU 900", "Disabled", "Disable animation")]
		[InlineData("Intel(R) Core(TM) i5 CPU", "AMD Athlon(tm) 64", "Enabled", "Enable animation")]
		public void AnimationFollowsProcessorNames(string first, string second, string expected, string printed)
		{
			Seed(CPUReg + @"\0", "ProcessorNameString", first);
			Seed(CPUReg + @"\1", "ProcessorNameString", second);
			// A null value name only creates the framework key, which the program needs before it
			// writes anything, as WithoutFrameworkKeyNothingIsWritten shows.
			Seed(ETFReg, null, null);

			Assert.Contains(printed, Run());
			Assert.Equal(expected, Read("Animation"));
		}

		[Theory]
		[InlineData(2, "0")]
		[InlineData(1, "1")]
		public void GivenAppearanceChangeIsKeptOrTurnedToZero(int given, string expected)
		{
			Seed(ETFReg, "AppearanceChange", given);
			Run();
			Assert.Equal(expected, Read("AppearanceChange"));
		}

		[Fact]
		public void DoneMarkIsWritten()
		{
			Seed(ETFReg, null, null);
			Run();
			Assert.Equal("1", Read("AlririoCheckDone"));
		}

		[Fact]
		public void WithoutFrameworkKeyNothingIsWritten()
		{
			Seed(CPUReg + @"\0", "ProcessorNameString", "Intel(R) Celeron(R) CPU 900");
			Run();
			Assert.Null(Registry.LocalMachine.OpenSubKey(ETFReg));
		}

		[Theory]
		[InlineData(null, "Aspire 5920", "Alririo", "1", "1")]
		[InlineData(null, "TravelMate 8000", "The Alririo Corp.", "0", "1")]
		[InlineData("1", "Veriton M480", "Other Inc.", "0", "0")]
		[InlineData("1", "Power S285", "Other Inc.", "1", "0")]
		[InlineData("1", null, null, "0", "0")]
		public void AppearanceChangeAndAlririoFollowModelAndVendor(string machineType, string product, string vendor, string appearanceChange, string alririo)
		{
			// A null machineType leaves the key without a MachineType value.
			Seed(ETFReg, machineType == null ? null : "MachineType", machineType);
			// The last row writes no DMI files. The vendor is written with a trailing newline,
			// which the stub trims.
			if (product != null)
			{
				File.WriteAllText(Path.Combine(dmiFolder, "product_name"), product + "\n");
				File.WriteAllText(Path.Combine(dmiFolder, "sys_vendor"), vendor + "\n");
			}

			Run();
			Assert.Equal(appearanceChange, Read("AppearanceChange"));
			Assert.Equal(alririo, Read("Alririo"));
		}

		[Theory]
		[InlineData("1", true)]
		[InlineData(null, false)]
		public void MonitorIsStartedOnDesktopOnly(string machineType, bool started)
		{
			string baseFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alririo-base-" + Guid.NewGuid())).FullName;
			string monitor = Path.Combine(baseFolder, "SysMonitor.exe");
			// The fake monitor is a shell script that writes its working directory to started.txt.
			// chmod makes it executable.
			File.WriteAllText(monitor, "#!/bin/sh\npwd > started.txt\n");
			Process.Start("chmod", "+x \"" + monitor + "\"").WaitForExit();
			Seed(ETFReg, "BaseFolder", baseFolder);
			Seed(ETFReg, machineType == null ? null : "MachineType", machineType);

			Run();
			string startedFile = Path.Combine(baseFolder, "started.txt");
			// Polls up to 50 times at 100 ms, about five seconds in all, because the monitor can
			// still be starting after the program has exited.
			for (int i = 0; i < 50 && !File.Exists(startedFile); i++)
			{
				Thread.Sleep(100);
			}
			Assert.Equal(started, File.Exists(startedFile));
			Assert.Equal("1", Read("AlririoCheckDone"));
		}
	}
}
