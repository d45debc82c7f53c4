/*
 * Starts the task by prepending the executable's path to the command-line arguments and handing
 * them to AppInfrastructure.RunApp, reporting any exception that escapes.
 */
using System;
using System.Reflection;
using QUANOVAN.Eula.TmsClient.Wraps;
using QUANOVAN.Eula.Util;

namespace AppNs
{
    class Program
    {
        static void Main( string[] args )
        {
            AppInfrastructure ai = new AppInfrastructure();

            try
            {
                string[] newArgs = new string[args.Length + 1];
                newArgs[0] = Assembly.GetEntryAssembly().Location;  // Для аргументов - первым сделать исполняемый файл
                args.CopyTo( newArgs, 1 );
                ai.RunApp( newArgs );
            }
            catch (Exception exc)
            {
                CfShare.e_printf(ExceptionFns.ParseException(exc, true) + "\n");
                // Only exceptions escaping RunApp, such as a missing first argument, get here;
                // failures during registration are caught earlier.
                Environment.ExitCode = 1;
            }
        }
    }
}
