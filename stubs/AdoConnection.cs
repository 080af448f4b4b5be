// Stand-in for the ADO COM class ADODB.Connection, which can't be had here: Open drops the
// OLE DB "Provider=" part of the connection string and opens a System.Data.SqlClient connection.
namespace ADODB
{
    using System;
    using System.Data.SqlClient;
    using System.Linq;

    public class Connection
    {
        private SqlConnection connection;

        public int ConnectionTimeout { get; set; } = 15;

        public int CommandTimeout { get; set; }

        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(string.Join(";", ConnectionString.Split(';')
                .Where(part => !part.Trim().StartsWith("provider", StringComparison.OrdinalIgnoreCase))));
            builder.ConnectTimeout = this.ConnectionTimeout;
            this.connection = new SqlConnection(builder.ConnectionString);
            this.connection.Open();
        }

        public void Close()
        {
            this.connection.Close();
        }
    }
}
