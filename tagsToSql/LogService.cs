/*
 * Writes log messages to the console, each with a rolling three-digit sequence number and the
 * local time, followed by any extra lines indented by two spaces.
 */
using QUANOVAN.SqlTags;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AppNs
{
	class LogService : LogServiceBase
	{
		private int _num;

		protected override void WriteToConsole(bool debug, EventLogEntryType messageType, bool toConsoleOnly, string pValue, IList<string> extraLines, ref bool handled)
		{
			// Wraps at 1000, so the value after 999 is printed as 000.
			_num = (_num + 1) % 1000;
			Console.WriteLine($"{_num:000} {DateTime.Now:T} {pValue}");
			if (extraLines != null && extraLines.Count > 0)
			{
				foreach (string extraLine in extraLines)
				{
					Console.WriteLine("  " + extraLine);
				}
			}
		}

		protected override void WriteEmptyLineToConsoleCore()
		{
			Console.WriteLine();
		}
	}
}
