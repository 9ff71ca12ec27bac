/*
 * Runs as an install or uninstall step, chosen by the first argument. With "UNINSTALL" it kills
 * running Configurator processes and then stops a service. Otherwise it waits five seconds and
 * launches Configurator.exe from the parent of the executable's folder. Kill and stop failures go
 * to the Application event log; a failed launch is ignored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace InstallActions
{
	class Program
	{
		static void Main(string[] args)
		{
			string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

			if (IsUninstalling(args))
			{
				ProcessUninstall();
			}
			else
			{
				ProcessInstall(path);
			}			
		}

		private static bool IsUninstalling(string[] args)
		{
			// The match is exact and case-sensitive, so any other or missing argument means
			// install.
			return args != null && args.Length > 0 && args[0].Equals("UNINSTALL");
		}

		private static void ProcessInstall(string path)
		{
			string configuratorPath = Path.GetDirectoryName(path) + "\\Configurator.exe";
			// If the parent is a drive root, "C:\" plus "\Configurator.exe" gives
			// "C:\\Configurator.exe", and this collapses the doubled separator.
			configuratorPath = configuratorPath.Replace("\\\\", "\\");
			CreateWindowsEventLog(EventLogEntryType.Information, "Starting : " + configuratorPath);			
			// Waits five seconds before launching the configurator.
			Thread.Sleep(5000);
			try
			{
				Process.Start(configuratorPath);
			}
			catch
			{
				// Do nothing if the configurator is not present
			}
		}

		private static void ProcessUninstall()
		{
			KillConfigurator();
			StopService(AcombaService.Service.PLIVE_SYNC_SERVICE_NAME);
		}

		private static void StopService(string serviceName)
		{
			try
			{
				ServiceController runningService = new ServiceController(serviceName);
				// A service that is already stopped is left alone, and one that does not exist
				// throws into the catch.
				if (runningService.CanStop)
				{
					runningService.Stop();
					// Blocks with no timeout until the service reports Stopped.
					runningService.WaitForStatus(ServiceControllerStatus.Stopped);
				}
			}
			catch (Exception exc)
			{
				CreateWindowsEventLog(EventLogEntryType.Error, "Unable to stop service : " + serviceName + " " + exc.ToString());
			}			
		}

		private static void KillConfigurator()
		{
			// Kills each process named "Configurator", the one that the install action starts.
			foreach (var process in Process.GetProcesses())
			{
				// ProcessName has no ".exe" suffix, and the comparison is case-sensitive.
				if (process.ProcessName.Equals("Configurator"))
				{
					try
					{
						process.Kill();
					}
					catch (Exception ex)
					{
						CreateWindowsEventLog(EventLogEntryType.Error, string.Format("Unable to kill progression configurator {0}", ex));
					}
				}
			}
		}

		public static void CreateWindowsEventLog(EventLogEntryType type, string eventText)
		{
			string logName = "Application";
			string source = "AlviLix-Acomba-InstallActions";

			// Registers the source under the Application log on first use, so later calls write
			// the entry directly with event ID 0.
			if (!EventLog.SourceExists(source))
				EventLog.CreateEventSource(source, logName);

			EventLog.WriteEntry(source, eventText, type, 0);
		}
	}
}
