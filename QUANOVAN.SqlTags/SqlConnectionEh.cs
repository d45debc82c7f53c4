/*
 * Wraps a single SqlConnection that opens on demand. EnsureConnected opens it when it is missing
 * or not open, and throws ConnectException when the open fails. The first connection string that
 * opens successfully is remembered and reused for later reconnects. Each successful open raises
 * Opened so subscribers can configure the session, and disposal closes the connection and raises
 * Disposing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public class SqlConnectionEh : ISqlConnection, IDisposable, IOnDisposing
    {
        SqlConnection _connection;
        String mCatalog;
        String mSchema; //'dbo' | '[public]'

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public string Catalog { get => mCatalog; }
        public string Schema { get => mSchema; }

        /// <summary>
        /// Готов к обращению по TCP
        /// </summary>
        public void EnsureConnected()
        {
            if (_connection == null)
                Connect();
            else
            {
                if (_connection.State != ConnectionState.Open)
                    Connect();
            }
            // Checked again so that a connection Connect created but could not open is reported
            // rather than returned.
            if ((_connection == null) || (_connection.State != ConnectionState.Open))
                throw new ConnectException("No connection to target Db", true);
        }

        public void CloseConnection()
        {
            if (_connection != null)
            {
                _connection.Close();
            }
        }
        /// <summary>
        /// Unlike CloseConnection, this also disposes and drops the object, so the next
        /// EnsureConnected builds a new one.
        /// </summary>
        public void DisposeConnection()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        String mMemConnectionString;
        /// <summary>
        /// Settings come from the static Instance. The catalog is read from the settings string
        /// only when the string is built. The string is kept only after Open succeeds, so a failed
        /// first attempt rebuilds it next time, while later settings changes are ignored once one
        /// open has worked.
        /// </summary>
        void Connect()
        {
            IAppSettings settings = AppInfrastructureBase.Instance.AppSettings;
            if (_connection != null)
            {
                _connection.Close();
                _connection = null;
            }

            String connectionString;
            if (mMemConnectionString != null)
            {
                connectionString = mMemConnectionString;
            }
            else
            {
                var builder = new SqlConnectionStringBuilder(settings.ConnectionString);
                mCatalog = (String)builder["Initial Catalog"];
                connectionString = builder.ConnectionString;
            }
            _connection = new SqlConnection(connectionString);
            try
            {
                _connection.Open();
                mMemConnectionString = connectionString;
            }
            catch (Exception ex)
            {
                throw new ConnectException(GeneralExceptionCode.Undefined, "No connection to target Db", ex, true);
            }

            // Opened is raised last, after the schema is set, so handlers see an open connection.
            mSchema = "dbo";
            OnOpened();
        }

        public event EventHandler Opened;
        protected virtual void OnOpened()
        {
            var handler = Opened;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected virtual Boolean GetCredentials(out String pLogin, out String pPass)
        {
            throw new Exception("GetCredentials: Not implemented");
        }

        internal event EventHandler<EventArgs> Disposing;
        /// <summary>
        /// Освобождение управляемых
        /// </summary>
        public void Dispose()
        {
            OnDisposing();
        }
        /// <summary>
        /// Closes the connection without disposing it, then raises Disposing; Dispose only forwards
        /// here.
        /// </summary>
        public void OnDisposing()
        {
            CloseConnection();

            if (Disposing != null)
                Disposing(this, EventArgs.Empty);
        }
    } //class SqlConnectionEh

}
