// Stand-in for the TM server's client library (the connection object): only the members the
// project calls. No server is reached; EnsureConnected only hands out a connection id, and the
// tag tree behind it is read from a file (see HiLevel.cs).
using System;

namespace QUANOVAN.Eula.TmsClient.Misc
{
    public class TmsConnection
    {
        public string Server { get; set; }
        public string Pipe { get; set; }
        public string User { get; set; }

        /// <summary>
        /// Connection id; 0 while not connected.
        /// </summary>
        public int Cid { get; private set; }

        public void EnsureConnected()
        {
            if(Cid == 0)
                Cid = 1;
        }

        public void Close()
        {
            Cid = 0;
        }
    }
}
