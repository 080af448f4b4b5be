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

        public int ConnectionTimeout { get; set; }

        public int CommandTimeout { get; set; }

        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            this.connection = new SqlConnection(string.Join(";", ConnectionString.Split(';')
                .Where(part => !part.Trim().StartsWith("provider", StringComparison.OrdinalIgnoreCase))));
            this.connection.Open();
        }

        public void Close()
        {
            this.connection.Close();
        }
    }
}
