// Stand-in for the TM server's client library (trace output and the process monitor's calls):
// only the members the project calls, written from those callers. Nothing here talks to a
// server or to a process monitor. Trace text goes to the console, and the stop event is set
// by a line on standard input or by the end of standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace QUANOVAN.Eula.TmsClient.Wraps
{
    public enum SERVER_STATE_MSG
    {
        SSM_STARTING,
        SSM_RUNNING,
        SSM_STOPPED
    }

    /// <summary>
    /// The task's trace entry, filled by strac_AllocServer.
    /// </summary>
    public struct TRACE_ITEM_STORAGE
    {
        public uint ProcessId;
        public string Name;
        public string Description;
    }

    public static class CfShare
    {
        static readonly object _lock = new object();

        public static void d_printf(string text)
        {
            Write(text);
        }

        public static void m_printf(string text)
        {
            Write(text);
        }

        public static void e_printf(string text)
        {
            Write(text);
        }

        // Every call ends its output with a line break, so texts given without one still show
        // as lines of their own.
        internal static void Write(string text)
        {
            if(text == null)
                return;
            lock(_lock)
            {
                Console.Write(text.EndsWith("\n") ? text : text + "\n");
            }
        }

        /// <summary>
        /// Accepted and ignored: the printf calls above always write to the console.
        /// </summary>
        public static void strac_SetConsoleDebug(bool enable)
        {
        }

        /// <summary>
        /// Fills the trace entry. name and description are ANSI strings.
        /// </summary>
        public static bool strac_AllocServer(ref TRACE_ITEM_STORAGE tis, uint processId, uint reserved,
          IntPtr name, IntPtr description)
        {
            tis.ProcessId = processId;
            tis.Name = name == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(name);
            tis.Description = description == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(description);
            return true;
        }

        public static void strac_SetServerState(ref TRACE_ITEM_STORAGE tis, SERVER_STATE_MSG state)
        {
            Write(String.Format("[trace] {0}{1} (pid {2}): {3}", tis.Name, tis.Description, tis.ProcessId, state));
        }

        /// <summary>
        /// Registers the task. argv[0] is the executable path, argv[1] the monitor's pipe name.
        /// Hands out a start and a stop event; the stop event is set by a line on standard input
        /// or by the end of standard input.
        /// </summary>
        public static bool cfsPmonLocalRegisterProcess(int argc, string[] argv, ref uint hStartEvent, ref uint hStopEvent)
        {
            if(argv == null || argc < 2 || argv.Length < 2 || String.IsNullOrEmpty(argv[1]))
                return false;

            hStartEvent = Win32.CreateEvent("start event of " + argv[1]);
            hStopEvent = Win32.CreateEvent("stop event of " + argv[1]);
            Write(String.Format("[pmon] {0} registered on pipe {1}: start event {2}, stop event {3}; "
              + "a line on standard input or its end stops the task", argv[0], argv[1], hStartEvent, hStopEvent));

            uint stopEvent = hStopEvent;
            Thread t = new Thread(() =>
            {
                string line;
                try
                {
                    line = Console.In.ReadLine();
                }
                catch(Exception)
                {
                    line = null;
                }
                Write(line == null ? "[pmon] end of standard input" : "[pmon] line on standard input");
                Win32.SetEvent(stopEvent);
            });
            t.IsBackground = true;
            t.Start();
            return true;
        }
    }

    public static class Win32
    {
        const uint WAIT_OBJECT_0 = 0;
        const uint WAIT_TIMEOUT = 0x102;
        const uint WAIT_FAILED = 0xFFFFFFFF;

        // An event handed out by CreateEvent; the handle is the key of _events.
        class Event
        {
            public readonly ManualResetEvent Signal = new ManualResetEvent(false);
            public string Name;
        }

        static readonly Dictionary<uint, Event> _events = new Dictionary<uint, Event>();
        static uint _lastHandle;

        internal static uint CreateEvent(string name)
        {
            lock(_events)
            {
                _lastHandle++;
                _events[_lastHandle] = new Event { Name = name };
                return _lastHandle;
            }
        }

        static Event Find(uint handle)
        {
            lock(_events)
            {
                Event ev;
                return _events.TryGetValue(handle, out ev) ? ev : null;
            }
        }

        public static uint GetCurrentProcessId()
        {
            return (uint) Process.GetCurrentProcess().Id;
        }

        public static bool SetEvent(uint handle)
        {
            Event ev = Find(handle);
            if(ev == null)
                return false;
            if(!ev.Signal.WaitOne(0))
                CfShare.Write("[pmon] " + ev.Name + " set");
            ev.Signal.Set();
            return true;
        }

        /// <summary>
        /// Returns 0 when the event is signalled, WAIT_TIMEOUT when it is not signalled within ms
        /// milliseconds (0xFFFFFFFF waits without end), WAIT_FAILED for an unknown handle.
        /// </summary>
        public static uint WaitForSingleObject(uint handle, uint ms)
        {
            Event ev = Find(handle);
            if(ev == null)
                return WAIT_FAILED;
            bool signalled = ms == 0xFFFFFFFF ? ev.Signal.WaitOne() : ev.Signal.WaitOne(TimeSpan.FromMilliseconds(ms));
            return signalled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }
    }
}
