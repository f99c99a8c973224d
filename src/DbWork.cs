/*
 * Handles the station's SQL Server traffic in two ways. Reads run synchronously on a shared
 * SqlConnection that Reconnect reopens on demand with two-second timeouts. Writes are wrapped in
 * small record objects and pushed to the static MainDataSender with a CmdDbTypes tag. Each record
 * class pairs a PrepareCmd, which builds its SqlCommand only when the passed reference is null so
 * one command can be reused, with a FillCmd that writes one record's values into it;
 * DbSendCmdCreator maps each tag to that pair. An empty connection string switches everything off:
 * no sender is created, every write wrapper returns early and reads return their fallback values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using RfidStation.Utils.AsyncData;

namespace RfidStation
{
    public class DbWork
    {
        private Thread loadRatesThread;
        public event BookRatingLoadedHandle BookRatingLoaded;
        /// <summary>
        /// True only while a connection object exists, the connection string is non-empty and the
        /// state is Open, Connecting, Executing or Fetching; any exception while reading the state
        /// yields false. Reconnect uses this to decide whether a new connection must be opened.
        /// </summary>
        public bool IsDbOpened
        {
            get
            {
                try
                {
                    if (_con == null || _connectionString == "")
                        return false;
                    return _con.State == ConnectionState.Open || _con.State == ConnectionState.Connecting || _con.State == ConnectionState.Executing ||
                           _con.State == ConnectionState.Fetching;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Static, so every DbWork instance shares one sender and one creator; they are assigned
        /// only by a constructor given a non-empty connection string, and the write wrappers below
        /// rely on that.
        /// </summary>
        public static MultiDataToDBSender<CmdDbTypes> MainDataSender;
        public static DbSendCmdCreator Creator;
        /// <summary>
        /// Tags for pushed writes; each value is handled by exactly one record class in both
        /// switches of DbSendCmdCreator.
        /// </summary>
        public enum CmdDbTypes
        {
            SaveUserInfo,
            SaveRating,
            SaveBookOpInfo,
            SaveEvent,
            SaveStat,
            Online,
        };
        /// <summary>
        /// Column order matters here: GetUsers reads these fields by ordinal 0 to 5.
        /// </summary>
        private const string QueryGetUsers =
            "select Id, ReaderID, LanguageID, FontID, VkToken, FbToken from lib_Users";
        public class UserInfo
        {
            public string UserId;
            public int LangId;
            public int FontId;
            public string VkToken;
            public string FbToken;
            public string Category;
            /// <summary>
            /// Builds the lib_AddUpdateUser stored-procedure command once; if cmd already holds a
            /// command it is left unchanged, so parameters are declared a single time and later
            /// calls only refill their values.
            /// </summary>
            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_AddUpdateUser]",
                };
                cmd.Parameters.Add("@userCode", SqlDbType.VarChar, 50);
                cmd.Parameters.Add("@langId", SqlDbType.Int);
                cmd.Parameters.Add("@fontId", SqlDbType.Int);
                cmd.Parameters.Add("@VkToken", SqlDbType.VarChar);
                cmd.Parameters.Add("@FbToken", SqlDbType.VarChar);
                cmd.Parameters.Add("@Category", SqlDbType.VarChar, 50);
            }

            /// <summary>
            /// Sets every parameter declared by PrepareCmd, so PrepareCmd must have run on this
            /// command first or the name lookup throws; a null u throws NullReferenceException.
            /// </summary>
            public static void FillCmd(SqlCommand cmd, UserInfo u)
            {
                cmd.Parameters["@userCode"].Value = u.UserId;
                cmd.Parameters["@langId"].Value = u.LangId;
                cmd.Parameters["@fontId"].Value = u.FontId;
                cmd.Parameters["@VkToken"].Value = u.VkToken;
                cmd.Parameters["@FbToken"].Value = u.FbToken;
                cmd.Parameters["@Category"].Value = u.Category;
            }
        }
        public class OnlineInfo
        {
            public string Sn;
            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_SerialOnlineUpdateBySerial]",
                };
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar);
            }

            public static void FillCmd(SqlCommand cmd, OnlineInfo o)
            {
                cmd.Parameters["@Serial"].Value = o.Sn;
            }
        }
        public class ClientEvent
        {
            public ErrorEvents EventType;
            public string Comment;
            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_EventAdd]",
                };
                cmd.Parameters.Add("@Version", SqlDbType.VarChar, 10);
                cmd.Parameters.Add("@EventType", SqlDbType.Int);
                cmd.Parameters.Add("@DateCreated", SqlDbType.DateTime);
                cmd.Parameters.Add("@Comment", SqlDbType.VarChar);
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar, 30);
            }

            public static void FillCmd(SqlCommand cmd, ClientEvent ev)
            {
                cmd.Parameters["@Version"].Value =
                    Version;
                cmd.Parameters["@EventType"].Value = (int)ev.EventType;
                // The timestamp is taken when the command is filled, not when SaveErrorEvent
                // pushed the record, and the serial comes from Params.Sn rather than from the
                // record itself.
                cmd.Parameters["@DateCreated"].Value = DateTime.Now;
                cmd.Parameters["@Comment"].Value = ev.Comment;
                cmd.Parameters["@Serial"].Value = Params.Sn;
            }
        }
        public class ClientStat
        {
            public StatEvents EventType;
            public string Comment;
            public int Value;
            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_StatAdd]",
                };
                cmd.Parameters.Add("@Version", SqlDbType.VarChar, 10);
                cmd.Parameters.Add("@StatID", SqlDbType.Int);
                cmd.Parameters.Add("@DateCreated", SqlDbType.DateTime);
                cmd.Parameters.Add("@Comment", SqlDbType.VarChar);
                cmd.Parameters.Add("@Value", SqlDbType.Int);
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar, 30);
            }

            public static void FillCmd(SqlCommand cmd, ClientStat st)
            {
                cmd.Parameters["@Version"].Value =
                    Version;
                cmd.Parameters["@StatID"].Value = (int)st.EventType;
                cmd.Parameters["@DateCreated"].Value = DateTime.Now;
                cmd.Parameters["@Comment"].Value = st.Comment;
                cmd.Parameters["@Value"].Value = st.Value;
                cmd.Parameters["@Serial"].Value = Params.Sn;
            }
        }
        public class Rating
        {
            public string UserId;
            public string BookId;
            public int Rate;
            public int Volume;
            /// <summary>
            /// Plain-text INSERT rather than a stored procedure, so each pushed Rating issues a new
            /// INSERT into lib_BooksRate.
            /// </summary>
            private const string AddRating = "Insert into lib_BooksRate (BookId, UserId, Rate, ReadedVolume) Values (@bookid, @uid, @rate, @readed)";

            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.Text,
                    CommandText = AddRating,
                };
                cmd.Parameters.Add("@bookid", SqlDbType.VarChar, 50);
                cmd.Parameters.Add("@uid", SqlDbType.VarChar, 50);
                cmd.Parameters.Add("@rate", SqlDbType.Int);
                cmd.Parameters.Add("@readed", SqlDbType.Int);
            }

            public static void FillCmd(SqlCommand cmd, Rating r)
            {
                cmd.Parameters["@bookid"].Value = r.BookId;
                cmd.Parameters["@uid"].Value = r.UserId;
                cmd.Parameters["@rate"].Value = r.Rate;
                cmd.Parameters["@readed"].Value = r.Volume;
            }
        }
        public class UserOperInfo
        {
            public BookOperations.Operations OperType;
            public string UserId;
            public string BooksLabels;
            public static void PrepareCmd(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_SelfStation_Log]",
                };
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar, 30);
                cmd.Parameters.Add("@ReaderCode", SqlDbType.VarChar, 30);
                cmd.Parameters.Add("@OperationId", SqlDbType.Int);
                cmd.Parameters.Add("@BookCodeList", SqlDbType.VarChar);
            }

            public static void FillCmd(SqlCommand cmd, UserOperInfo u)
            {
                // The serial is the station's Params.Sn; BooksLabels is passed through unchanged
                // as one string in @BookCodeList, and the operation enum is sent as its integer.
                cmd.Parameters["@Serial"].Value = Params.Sn;
                cmd.Parameters["@ReaderCode"].Value = u.UserId;
                cmd.Parameters["@OperationId"].Value = (int)u.OperType;
                cmd.Parameters["@BookCodeList"].Value = u.BooksLabels;
            }
        }
        /// <summary>
        /// Adapter handed to MainDataSender: it turns a CmdDbTypes tag into the matching record
        /// class's PrepareCmd and FillCmd calls.
        /// </summary>
        public class DbSendCmdCreator : IDBMultiCmdCreator<CmdDbTypes>
        {
            public void PrepareStoredProc(SqlConnection con, CmdDbTypes cmdType, ref SqlCommand command)
            {
                // A tag not listed leaves command untouched, so it stays null if it came in null.
                switch (cmdType)
                {
                    case CmdDbTypes.SaveBookOpInfo:
                        UserOperInfo.PrepareCmd(con, ref command);
                        break;
                    case CmdDbTypes.SaveRating:
                        Rating.PrepareCmd(con, ref command);
                        break;
                    case CmdDbTypes.SaveUserInfo:
                        UserInfo.PrepareCmd(con, ref command);
                        break;
                    case CmdDbTypes.SaveEvent:
                        ClientEvent.PrepareCmd(con, ref command);
                        break;
                    case CmdDbTypes.SaveStat:
                        ClientStat.PrepareCmd(con, ref command);
                        break;
                    case CmdDbTypes.Online:
                        OnlineInfo.PrepareCmd(con, ref command);
                        break;
                }
            }
            public void ProcParamFill(SqlCommand cmd, CmdDbTypes cmdType, object element)
            {
                // element is cast with as, so an element of the wrong class becomes null and the
                // chosen FillCmd then throws NullReferenceException; tag and element type must
                // match as they do in the write wrappers below.
                switch (cmdType)
                {
                    case CmdDbTypes.SaveBookOpInfo:
                        UserOperInfo.FillCmd(cmd, element as UserOperInfo);
                        break;
                    case CmdDbTypes.SaveRating:
                        Rating.FillCmd(cmd, element as Rating);
                        break;
                    case CmdDbTypes.SaveUserInfo:
                        UserInfo.FillCmd(cmd, element as UserInfo);
                        break;
                    case CmdDbTypes.SaveEvent:
                        ClientEvent.FillCmd(cmd, element as ClientEvent);
                        break;
                    case CmdDbTypes.SaveStat:
                        ClientStat.FillCmd(cmd, element as ClientStat);
                        break;
                    case CmdDbTypes.Online:
                        OnlineInfo.FillCmd(cmd, element as OnlineInfo);
                        break;
                }
            }
        }
        public class DbRecvCmdCreator : IDBRecvCmdCreator<UserInfo>
        {
            public void PrepareCheckStoredProc(SqlConnection con, ref SqlCommand chkCmd)
            {

            }

            public void ProcCheckParamFill(SqlCommand chkCmd)
            {

            }

            public bool ProcCheckResult(SqlCommand chkCmd)
            {
                return true;
            }
            private const string SelectUsersUpdates = "SELECT * FROM [lib_Users] WHERE TS>@lasttime";
            public void PrepareRecvStoredProc(SqlConnection con, ref SqlCommand cmd)
            {
                if (cmd != null)
                    return;
                cmd = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.Text,
                    CommandText = SelectUsersUpdates,
                };
            }

            public void ProcRecvParamFill(SqlCommand recvCmd)
            {
                
            }

            public UserInfo ParseRow(SqlDataReader reader)
            {
                return null;
            }
        }

        private readonly string _connectionString;
        /// <summary>
        /// Stores the connection string; an empty string returns before the static creator and
        /// sender are assigned, so this instance's write wrappers and reads all take their early
        /// exits.
        /// </summary>
        public DbWork(string conStr)
        {
            _connectionString = conStr;
            if (_connectionString == string.Empty)
                return;
            Creator = new DbSendCmdCreator();
            MainDataSender = new MultiDataToDBSender<CmdDbTypes>(conStr, Creator, null);
            
        }
        /// <summary>
        /// Appends the short time, a tab and the message as one line to sql_log.txt in the current
        /// working directory; any I/O failure is swallowed so logging never throws to the caller.
        /// </summary>
        private void SaveLog(string log)
        {
            try
            {
                System.IO.File.AppendAllText("sql_log.txt", DateTime.Now.ToShortTimeString() + "\t" + log + Environment.NewLine);
            }
            catch
            {
                
            }
        }
        private SqlConnection _con;
        private bool _isError;
        /// <summary>
        /// Returns whether a usable connection exists, opening a fresh one when none is open or the
        /// last attempt failed. Example: "Server=s;Database=d" becomes
        /// "Server=s;Database=d;Connection Timeout=2;", while a string already ending in ";" only
        /// gets the timeout appended. A failed open goes through InvalidateDb, so _isError stays
        /// true and the next call tries again.
        /// </summary>
        private bool Reconnect()
        {
            if (_connectionString == "")
                return false;
            if (!IsDbOpened || _isError)
            {
                try
                {
                    _con = new SqlConnection(_connectionString + (_connectionString.EndsWith(";") ? "" : ";") + "Connection Timeout=2;");
                    _con.Open();
                    // Rechecks the state after Open and marks an error unless it is one that
                    // IsDbOpened accepts.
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
        /// <summary>
        /// The flag is set before Close so it holds even when Close throws, for example while _con
        /// is still null; that exception is swallowed.
        /// </summary>
        private void InvalidateDb()
        {
            try
            {
                _isError = true;
                _con.Close();
            }
            catch
            {
            }
        }
        private readonly Dictionary<ErrorEvents, DateTime> _logsTimes = new Dictionary<ErrorEvents, DateTime>();
        /// <summary>
        /// Throttles error events per type: the first occurrence passes and is timestamped; later
        /// ones pass only once 60 minutes have elapsed since the last one that passed, which resets
        /// the timestamp. Example: passed at minute 0, blocked at minute 30, passed again at minute
        /// 60.
        /// </summary>
        private bool CanSendErrorEvent(ErrorEvents ev)
        {
            if (_logsTimes.ContainsKey(ev))
            {
                if ((DateTime.Now - _logsTimes[ev]).TotalMinutes >= 60)
                {
                    _logsTimes[ev] = DateTime.Now;
                    return true;
                }
                return false;
            }
            _logsTimes.Add(ev, DateTime.Now);
            return true;
        }
        /// <summary>
        /// Returns an empty list when no connection can be made or the table has no rows, and null
        /// when the query or a row read throws, so callers must handle both results.
        /// </summary>
        public List<User> GetUsers()
        {
            var users = new List<User>();
            if (!Reconnect())
                return users;
            try
            {
                // The 2-second command timeout matches the 2-second connection timeout added by
                // Reconnect.
                var cmd = new SqlCommand(QueryGetUsers, _con) { CommandTimeout = 2 };
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.HasRows)
                        return new List<User>();
                    while (dr.Read())
                    {
                        // Language and font ids are cast to enums without range checks; NULL
                        // tokens become empty strings, while a NULL in columns 0 to 3 throws and
                        // makes the method return null.
                        var u = new User
                        {
                            SqlId = dr.GetInt32(0),
                            Id = dr.GetString(1),
                            Lang = (Utils.Enums.Languages)dr.GetInt32(2),
                            FontType = (Utils.Enums.FontTypes)dr.GetInt32(3),
                            VkToken = dr.IsDBNull(4) ? "" : dr.GetString(4),
                            FbToken = dr.IsDBNull(5) ? "" : dr.GetString(5),
                        };
                        users.Add(u);
                    }
                    return users;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Reads key/value pairs from the first two columns of lib_GlobalConfig; returns null when
        /// there is no connection, no rows or any error, so an empty table and a failure look the
        /// same to callers.
        /// </summary>
        public Dictionary<string, string> LoadGlobalConfig()
        {
            var conf = new Dictionary<string, string>();
            if (!Reconnect())
                return null;
            try
            {
                var cmd = new SqlCommand("Select * from lib_GlobalConfig", _con) { CommandTimeout = 2 };
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.HasRows)
                        return null;
                    while (dr.Read())
                    {
                        // Indexer assignment rather than Add: a key appearing twice keeps the
                        // value from the last row read instead of throwing.
                        conf[dr.GetString(0)] = dr.GetString(1);
                    }
                    return conf;
                }
            }
            catch
            {
                return null;
            }
        }
        private const string Version = "2.2.0";
        private List<string> tagsToGetRate = new List<string>();
        /// <summary>
        /// Records a tag once; repeated tags are ignored by the Contains check.
        /// </summary>
        public void SetTagToGetRate(string tag)
        {
            if (!tagsToGetRate.Contains(tag))
            {
                tagsToGetRate.Add(tag);
            }
        }
        public double GetBookRate(string bookLabel)
        {
            if (!Reconnect())
                return 0;
            try
            {
                var cmd = new SqlCommand
                {
                    Connection = _con,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "[lib_GetBookRate]",
                    Parameters = { { "@bookLabel", SqlDbType.VarChar, 50 } }
                };
                cmd.Parameters["@bookLabel"].Value = bookLabel;
                cmd.Parameters.Add("@avgRate", SqlDbType.Float);
                cmd.Parameters["@avgRate"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                return (double)cmd.Parameters["@avgRate"].Value;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Looks up the lib_Users id for a reader code, returning the first row's id, or 0 when
        /// there is no connection, no match or an error; a null code is sent as an empty string.
        /// </summary>
        public int GetUserId(string userCode)
        {
            if (!Reconnect())
                return 0;
            try
            {
                int ret = 0;

                var cmd = new SqlCommand("Select top 1 id from lib_Users where ReaderId = @readerId", _con) { CommandTimeout = 2 };
                cmd.Parameters.AddWithValue("@readerId", userCode ?? "");
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.HasRows)
                        return 0;
                    while (dr.Read())
                    {
                        ret = dr.GetInt32(0);
                        break;
                    }
                }
                return ret;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Each write wrapper returns silently when no connection string was given; otherwise it
        /// builds a record and pushes it to MainDataSender with the tag whose FillCmd expects that
        /// record class.
        /// </summary>
        public void SaveRating(string bookId, string userId, int rate, int volume)
        {
            if (_connectionString == "")
                return;
            MainDataSender.Push(CmdDbTypes.SaveRating, new Rating
            {
                BookId = bookId,
                UserId = userId,
                Rate = rate,
                Volume = volume
            });
        }
        public void UpdateUser(string userId, int langID, int fontID, string vkToken, string fbToken, string category)
        {
            if (_connectionString == "")
                return;
            MainDataSender.Push(CmdDbTypes.SaveUserInfo, new UserInfo
            {
                UserId = userId,
                LangId = langID,
                FontId = fontID,
                VkToken = vkToken,
                FbToken = fbToken,
                Category = category
            });
        }
        public void SaveStationLog(BookOperations.Operations operType, string userId, string booksLabels)
        {
            if (_connectionString == "")
                return;
            MainDataSender.Push(CmdDbTypes.SaveBookOpInfo, new UserOperInfo
            {
                UserId = userId,
                OperType = operType,
                BooksLabels = booksLabels
            });
        }
        public void SaveStat(StatEvents ev, string comment, int value)
        {
            if (_connectionString == "")
                return;
            MainDataSender.Push(CmdDbTypes.SaveStat, new ClientStat
            {
                EventType = ev,
                Comment = comment,
                Value = value
            });
        }
        public void SaveErrorEvent(ErrorEvents ev, string comment)
        {
            // Short-circuit order matters: with no connection string CanSendErrorEvent isn't
            // called, so no throttle timestamp is recorded.
            if (_connectionString == "" || !CanSendErrorEvent(ev))
                return;

            MainDataSender.Push(CmdDbTypes.SaveEvent, new ClientEvent
            {
                EventType = ev,
                Comment = comment
            });
        }
        /// <summary>
        /// Pushes an Online record for the station serial and, when Params.UseShelf is set, a
        /// second one for the shelf serial, so both serials reach lib_SerialOnlineUpdateBySerial.
        /// </summary>
        public void SetStationOnline()
        {
            if (_connectionString == "")
                return;

            MainDataSender.Push(CmdDbTypes.Online, new OnlineInfo
            {
                Sn = Params.Sn
            });
            if (Params.UseShelf)
            {
                MainDataSender.Push(CmdDbTypes.Online, new OnlineInfo
                {
                    Sn = Params.ShelfSn
                });
            }
        }
    }
}
