/*
 * Looks up a user ID by card UID in a SQL Server database with a caller-supplied query in which
 * %user_card% marks where the card value goes. GetUserId first makes sure the connection is open
 * through Reconnect. Reconnect reopens the connection when it is closed or when an earlier failure
 * set the error flag, and the query then runs with a 2-second timeout. Any failure along the way
 * yields null instead of an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace RfidStation
{
    public class WorkWithUserDb
    {
        private SqlConnection _sql;
        private readonly string _cmd;
        private readonly string _connectionString;
        bool _isError;

        public WorkWithUserDb(string cmd,
                              string connectionString)
        {
            
            _cmd = cmd;
            _connectionString = connectionString;
        }

        public bool IsDbOpened
        {
            get
            {
                try
                {
                    // An empty connection string or a missing connection counts as closed. The
                    // connecting, executing and fetching states count as open.
                    return (!((_sql == null) || (_connectionString == ""))) &&
                           ((_sql.State == ConnectionState.Open) || (_sql.State == ConnectionState.Connecting) ||
                            (_sql.State == ConnectionState.Executing) || (_sql.State == ConnectionState.Fetching));
                }
                catch
                {
                    return false;
                }
            }
        }

        private void InvalidateDb()
        {
            try
            {
                _isError = true;
                _sql.Close();
            }
            catch
            {
                
            }
        }

        bool Reconnect()
        {
            if (_connectionString == "")
            {
                return false;
            }

            if (!IsDbOpened || _isError)
            {
                try
                {
                    // A missing semicolon is added before the timeout, so Server=x;Database=y
                    // becomes Server=x;Database=y;Connection Timeout=2;.
                    _sql = new SqlConnection(_connectionString + (_connectionString.EndsWith(";") ? "" : ";") +
                          "Connection Timeout=2;");
                    _sql.Open();

                    _isError = !IsDbOpened;
                    if (_isError)
                        InvalidateDb();
                }
                catch
                {
                    InvalidateDb();
                }
            }
          return !_isError;
        }

        public string GetUserId(string cardUid)
        {
            if (!Reconnect()) return null;

            try
            {
                // Both the quoted and the bare placeholder become a parameter, so
                // card='%user_card%' turns into card=@user_card. A null card is sent as an empty
                // string.
                var cmd = new SqlCommand(_cmd.Replace("'%user_card%'", "@user_card").Replace("%user_card%", "@user_card"), _sql);
                cmd.Parameters.AddWithValue("@user_card", cardUid ?? string.Empty);
                cmd.CommandTimeout = 2; 
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.HasRows)
                {
                    return null;
                }
                reader.Read();
                // Only the first column of the first row is returned, and a result with no rows
                // gives null.
                return reader.GetString(0);
            }
            }
            catch
            {
                return null;
            }
        }
    }
}
