/*
 * Tests InstallActions.exe end to end by running it under mono in a fresh temp directory and
 * checking its exit code, the processes it starts or kills, and the event log files it writes. The
 * constructor puts a copy of the exe in <root>/Bin, each test runs it through Run and reads
 * entries back with Log, and Dispose deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InstallActions.Tests
{
	// Runs the built InstallActions.exe with mono as the installer runs it, from <root>/Bin, with
	// Mono's event log writing its entries as files under <root>/log.
	public class ProgramTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ProgramTests()
		{
			Directory.CreateDirectory(Path.Combine(root, "Bin"));
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallActions.exe"), Path.Combine(root, "Bin", "InstallActions.exe"));
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		[Fact]
		public void InstallLogsAndStartsTheConfiguratorAboveTheExe()
		{
			string marker = Path.Combine(root, "started");
			string script = Path.Combine(root, "Configurator.exe");
			// The script only touches the marker file, so the marker appearing proves the exe
			// launched it.
			File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
			MakeExecutable(script);

			Assert.Equal(0, Run(""));

			// The logged path uses a backslash separator, so the expected text is built with "\\"
			// rather than Path.Combine.
			Assert.Contains("Starting : " + root + "\\Configurator.exe", Log());
			// Polls for up to 10 seconds because the marker may appear only after Run has
			// returned.
			Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 10000), "Configurator.exe was not started");
		}

		[Fact]
		public void InstallWithoutConfiguratorEndsQuietly()
		{
			// With no Configurator.exe present, the run must still exit with 0 and log the
			// attempt.
			Assert.Equal(0, Run(""));

			Assert.Contains("Starting : " + root + "\\Configurator.exe", Log());
		}

		[Fact]
		public void UninstallKillsConfiguratorsAndTriesToStopTheService()
		{
			string copy = Path.Combine(root, "Configurator");
			string other = Path.Combine(root, "OtherConfigurator");
			// Two copies of sleep with different names let the test check that only the process
			// named Configurator is killed.
			File.Copy("/bin/sleep", copy);
			File.Copy("/bin/sleep", other);
			MakeExecutable(copy);
			MakeExecutable(other);
			using (Process configurator = Process.Start(copy, "60"))
			using (Process unrelated = Process.Start(other, "60"))
			{
				Assert.Equal(0, Run("UNINSTALL"));

				Assert.True(configurator.WaitForExit(10000), "the Configurator process is still running");
				Assert.False(unrelated.HasExited, "an unrelated process was killed");
				unrelated.Kill();
			}
			Assert.Contains("Unable to stop service : " + AcombaService.Service.PLIVE_SYNC_SERVICE_NAME + " ", Log());
		}

		private static void MakeExecutable(string path)
		{
			// Waits so the file is executable before the caller starts it.
			Process.Start("chmod", "+x '" + path + "'").WaitForExit();
		}

		private int Run(string arguments)
		{
			// An empty arguments string passes no argument, which these tests use for the install
			// action.
			var info = new ProcessStartInfo("mono", "'" + Path.Combine(root, "Bin", "InstallActions.exe") + "' " + arguments) { UseShellExecute = false };
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(root, "log");
			using (Process process = Process.Start(info))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		private string Log()
		{
			// Joins every entry file of the Application log, so tests can only check for contained
			// text, not order.
			return string.Concat(Directory.GetFiles(Path.Combine(root, "log", "Application"), "*.log").Select(File.ReadAllText));
		}
	}
}
