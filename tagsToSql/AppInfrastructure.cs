/*
 * Sets up and runs a console host for shared services: settings, logging, SQL connections and
 * input-file handling are built and assigned to the base class, which initializes them and starts
 * worker threads. A blocking loop then reads console commands that toggle log output, list some
 * table columns, stop the threads and exit, or print help. A console control handler also stops
 * the threads.
 */
using QUANOVAN.SqlTags;
using System;
using System.Data;
using System.Data.SqlClient;
using QUANOVAN.Eula.Util.Win32;

namespace AppNs
{
	public class AppInfrastructure : AppInfrastructureBase
	{
		/// <summary>
		/// Set by the constructor, so it points to the most recently created instance.
		/// </summary>
		public static AppInfrastructure Instance { get; private set; }
		public AppInfrastructure()
		{
			Instance = this;
		}

		internal void RunApp()
		{
			// The order matters: settings are loaded before the log service reads DebugMode and
			// LogVerbosity, and every service is assigned before DoTillInitialized and
			// StartThreads run.
			AppSettings appSettings = QUANOVAN.SqlTags.AppSettings.Create4ConsoleApp();
			appSettings.Load();
			base.AppSettings = appSettings;

			LogService logSvc = new LogService();
			logSvc.IsDebugMode = appSettings.DebugMode;
			logSvc.VerbosityMax = appSettings.LogVerbosity;

			base.LogService = logSvc;
			SqlConnectionProvider cp = new SqlConnectionProvider();
			base.SqlConnectionProvider = cp;
			InFilesService inFilesSvc = new InFilesService(this);
			base.InFilesService = inFilesSvc;

			base.DoTillInitialized();

			base.StartThreads();

			System.Threading.Thread.Sleep(500);

			Console.WriteLine("-----------------------------------");
			Console.WriteLine("Для получения справки нажмите <Enter>");
			Console.WriteLine("-----------------------------------");
			while (true)
			{
				// Each command is read only after a two-second pause.
				System.Threading.Thread.Sleep(2000);
				string s = Console.ReadLine();
				// Null means console input has ended, and the method returns without calling
				// StopThreads.
				if (s == null) return;

				// Commands are trimmed and lower-cased, so " Trace ON " matches "trace on".
				s = s.Trim().ToLower();
				switch (s)
				{
					case "exit":
						base.StopThreads();
						return;
					case "trace off":
						logSvc.DisableWriteToConsole();
						// Recognized commands use continue to skip the printout below. Empty
						// input, "help" and any unknown text all reach the settings and help
						// listing.
						continue;
					case "trace on":
						logSvc.EnableWriteToConsole();
						continue;
					case "trace max":
						logSvc.IsDebugMode = true;
						continue;
					case "trace min":
						logSvc.IsDebugMode = false;
						continue;
					case "123":
						var conn = SqlConnectionProvider.CreateConnection();
						using (conn)
						{
							conn.EnsureConnected();
							SqlConnection sc = conn.Connection;
							// Schema filter: any catalog, owner dbo, table TagsTI. The server compares
							// a column restriction as a whole name, so the columns whose names start
							// with "Flags" are picked here.
							string[] restrictions = { null, "dbo", "TagsTI", null };
							DataTable columns = sc.GetSchema("Columns", restrictions);

							foreach (DataRow column in columns.Rows)
							{
								string name = (string)column["COLUMN_NAME"];
								// Ordinal ignore-case matching, so both "FlagsA" and "flagsA" are
								// printed.
								if (!name.StartsWith("Flags", StringComparison.OrdinalIgnoreCase))
									continue;
								Console.WriteLine(name);
							}
							conn.CloseConnection();
						}
						continue;
					default:
						break;
				}

				Console.WriteLine("Current settings:");
				Console.WriteLine("  trace \t=" + (logSvc.WriteToConsoleEnabled ? "ON" : "OFF"));
				Console.WriteLine("  trace \t=" + (logSvc.IsDebugMode ? "Max" : "Min"));

				Console.WriteLine();
				Console.WriteLine("Commands:");
				Console.WriteLine("  help");
				Console.WriteLine("  exit");
				Console.WriteLine("  trace off \t\t Disable output to console");
				Console.WriteLine("  trace on \t\t Enable output to console");
				Console.WriteLine("  trace max \t\t Maximize output");
				Console.WriteLine("  trace min \t\t Minimize output");
			}

		}


		/// <summary>
		/// Every control event falls through the switch to StopThreads, and the method then returns
		/// true.
		/// </summary>
		private bool SetConsoleCtrlHandler(CtrlType ctrlType)
		{
			switch (ctrlType)
			{
				case CtrlType.CTRL_C_EVENT:
				case CtrlType.CTRL_BREAK_EVENT:
				case CtrlType.CTRL_CLOSE_EVENT:
				case CtrlType.CTRL_LOGOFF_EVENT:
				case CtrlType.CTRL_SHUTDOWN_EVENT:
					break;
			}
			base.StopThreads();
			return true;
		}
	}
}
