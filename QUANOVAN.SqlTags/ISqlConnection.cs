/*
 * Wraps a SqlConnection with its catalog and schema, explicit connect and close calls, an Opened
 * event and disposal.
 */
using System;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public interface ISqlConnection : IDisposable
    {
        SqlConnection Connection { get; }
        string Catalog { get; }
        string Schema { get; }
        void EnsureConnected();
        void CloseConnection();
        event EventHandler Opened;
    }
}
