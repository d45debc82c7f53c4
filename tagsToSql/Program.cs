/*
 * Entry point: it checks the arguments, runs the application until its command loop returns, logs
 * the process id to file only, and disposes the application.
 */
using QUANOVAN.SqlTags;
using System;
using System.Diagnostics;
using System.IO;

namespace AppNs
{
	class Program
	{
		static void Main(string[] args)
		{
			var argsParsed = ParseArgs(args, out int someValue);
			if (!argsParsed)
			{
				ShowHelp();
				return;
			}

			AppInfrastructure app = new AppInfrastructure();
			try
			{
				app.RunApp();
				int processId = Process.GetCurrentProcess().Id;
				// Reached only when RunApp returns normally.
				app.LogService.Write(MessageType.Information, OutputType.ToFileOnly, $"Application is stopped. ProcessId={processId}");
			}
			finally
			{
				// Runs even if RunApp throws, so the application is disposed in every case.
				app.Dispose();
			}
		}

		private static bool ParseArgs(string[] pArgs,out int someValue)
		{
			someValue = 0;

			return true;
		}

		private static void ShowHelp()
		{
			var args=Environment.GetCommandLineArgs();
			var exeName = args[0];
			exeName = Path.GetFileNameWithoutExtension(exeName);
			Console.WriteLine("Загрузка dtmx-файлов в SQL БД");
		}


	}
}
