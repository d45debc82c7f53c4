/*
 * Hands out SQL connections and keeps a list of those still alive, so they can all be shut down
 * together. Each connection's Disposing event removes it from the list, and OnDisposing, also
 * reached through Dispose, shuts down the rest. Every list access happens under a lock on the
 * provider.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace QUANOVAN.SqlTags
{
    public class SqlConnectionProvider : ISqlConnectionProvider, IDisposable, IOnDisposing
    {
        private readonly List<SqlConnectionEh> mContainer =
            new List<SqlConnectionEh>();

        public SqlConnectionProvider()
        {
        }

        public ISqlConnection CreateConnection()
        {
            SqlConnectionEh res = new SqlConnectionEh();
            res.Disposing += new EventHandler<EventArgs>(connection_Disposing);
            lock (this)
            {
                mContainer.Add(res);
            }
            return res;
        }

        void connection_Disposing(object sender, EventArgs e)
        {
            SqlConnectionEh conn =
                (SqlConnectionEh)sender;

            lock (this)
            {
                mContainer.Remove(conn);
            }
        }

        public void OnDisposing()
        {
            lock (this)
            {
                foreach (SqlConnectionEh conn in mContainer)
                {
                    // The handler is detached before each connection is shut down. If the
                    // connection raises Disposing at that point, it then cannot remove itself from
                    // the list being enumerated.
                    conn.Disposing -= 
                        new EventHandler<EventArgs>(connection_Disposing);
                    conn.OnDisposing();
                }
            }
        }

        public void Dispose()
        {
            OnDisposing();
        }
    }
}
