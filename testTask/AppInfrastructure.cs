/*
 * Runs a console task as a traced, registered server process. RegisterAndRun allocates a trace
 * server entry and registers the process to get start and stop event handles. It then signals the
 * start event and polls the stop event in RunMainCycle. Server state moves through STARTING,
 * RUNNING and STOPPED. The two ANSI name buffers are kept in fields so RunApp can free them
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using QUANOVAN.Eula.TmsClient.Wraps;
using QUANOVAN.Eula.Util;

namespace AppNs
{
	public class AppInfrastructure
	{
		/// <summary>
		/// Holds the most recently constructed instance, set by the constructor.
		/// </summary>
		public static AppInfrastructure Instance { get; private set; }

		public AppInfrastructure()
		{
			Instance = this;
		}

		internal void RunApp(string[] pArgs)
		{
			// pArgs[1] is the first user argument because Main puts the executable path at index
			// 0; with no arguments this throws before the try, and Main reports it with exit code
			// 1.
			_tmcPipeName = pArgs[1];
			try 
			{
				RegisterAndRun(pArgs);
			}
			finally 
			{
				// Both names are allocated with StringToCoTaskMemAnsi inside RegisterAndRun, so they are
				// freed here even when registration throws or is only partly done.
				if(_nameBuffer != IntPtr.Zero)
					Marshal.FreeCoTaskMem(_nameBuffer);

				if(_descriptionBuffer != IntPtr.Zero)
					Marshal.FreeCoTaskMem(_descriptionBuffer);
			}
		}
			
		/// <summary>
		/// Catches and prints every exception itself, so a failed registration never reaches Main
		/// and the exit code stays 0.
		/// </summary>
		private void RegisterAndRun(string[] pArgs)
		{
			try
			{
				CfShare.strac_SetConsoleDebug(false);			// Запрет вывода трассы в консоль
				_tis = new TRACE_ITEM_STORAGE();

				_nameBuffer = Marshal.StringToCoTaskMemAnsi("TestTask");
				_descriptionBuffer = Marshal.StringToCoTaskMemAnsi(", TestTask");

				bool b = CfShare.strac_AllocServer( ref _tis, Win32.GetCurrentProcessId(), 0u, _nameBuffer, _descriptionBuffer );

				if( ! b )
					throw new Exception( "!strac_AllocServer" );

				CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_STARTING);

				hStartEvent = 0;
				hStopEvent = 0;
				
				// Passes the whole array, executable path included; both handles were zeroed
				// first, so a zero afterwards means that event was not created.
				b = CfShare.cfsPmonLocalRegisterProcess(pArgs.Length, pArgs, ref hStartEvent, ref hStopEvent);

				if( ! b )
					throw new Exception( "!cfsPmonLocalRegisterProcess" );

				if( hStopEvent == 0 )
					throw new Exception( "Cannot create stop event!" );
				if( hStartEvent == 0 )
					throw new Exception( "Cannot create start event!" );

				b = Win32.SetEvent( hStartEvent );

				if( ! b )
					throw new Exception( "Couldn't fire start event!" );

				CfShare.m_printf( "Задача запущена\n");
				
				CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_RUNNING);

				try
				{
					RunMainCycle();
				}
				finally
				{
					CfShare.m_printf( "Задача остановлена\n");
					// Reached only once the main cycle was entered; an earlier failure leaves the
					// state at STARTING, or unset if allocation failed.
					CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_STOPPED);
				}
			}
			catch( Exception pX )
			{
				CfShare.e_printf( ExceptionFns.ParseException( pX, true ) + "\n" );
			}
		}

		void RunMainCycle()
		{
			for( int i=1; ; i++ )
			{
				Thread.Sleep( 2000 );

				// A zero timeout polls without blocking; a result of 0 means the stop event is
				// signaled, so a stop is noticed up to 2 seconds late.
				uint res = Win32.WaitForSingleObject(hStopEvent, 0);

				if( res == 0 )
				{
					return;
				}

				// Every fifth pass (i = 5, 10, ...), about every 10 seconds, writes one test line
				// to each of the three output channels.
				if( (i % 5) == 0 )
				{
					CfShare.d_printf("TEST d_printf XXX");
					CfShare.m_printf("TEST m_printf XXX");
					CfShare.e_printf("TEST e_printf XXX");
				}
			}
		}

		private string _tmcPipeName;

		private TRACE_ITEM_STORAGE _tis;

		private IntPtr _nameBuffer = IntPtr.Zero;
		private IntPtr _descriptionBuffer = IntPtr.Zero;
		private uint hStartEvent;
		private uint hStopEvent;
	}
}
