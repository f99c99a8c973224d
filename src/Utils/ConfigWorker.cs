/*
 * Keeps this station's configuration in step with the database. On the first successful poll it
 * finds or registers the station's serial in lib_Serials, then writes the local settings from
 * Params through lib_ConfigUpdate and reports those. Later polls read lib_ModulesConfigs for that
 * serial and report the list only when it differs from the last one. A timer tick queues DoWork,
 * which holds locker while it reconnects and loads, and RunWorkerCompleted compares and stores the
 * result. The serial ids and the first-launch flag persist across ticks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Threading;

namespace RfidStation.Utils
{
    public class ConfigWorker
    {
        private readonly DispatcherTimer _timer; // таймер

        private string  _connectionString = "";
        /// <summary>
        /// Last list reported; null until the first non-null load, which therefore always reaches
        /// the callback.
        /// </summary>
        private List<Config> _value;

        private SqlConnection _db;
        private object locker = new object();
        private BackgroundWorker _bwCheckData; //performance issue

        private UpdateConfigCallback _updateConfigCallback;
        private bool _isError;
        /// <summary>
        /// -1 means the station's serial id is not known yet; LoadConfig looks it up on every poll
        /// until it is set.
        /// </summary>
        private int _serialId = -1;
        /// <summary>
        /// Same for the shelf serial, looked up only when Params.UseShelf is set.
        /// </summary>
        private int _shelfSerial = -1;
        /// <summary>
        /// Cleared by the first load that gets past the serial lookup; until then LoadConfig writes
        /// local settings instead of reading them.
        /// </summary>
        private bool _isFirstLaunch = true;

        public ConfigWorker(string connectionString, UpdateConfigCallback configUpdated, TimeSpan checkInterval)
        {
            _connectionString = connectionString;
            _updateConfigCallback = configUpdated;
            _db = new SqlConnection(_connectionString);
            _bwCheckData = new BackgroundWorker();
            _bwCheckData.DoWork += _bwCheckData_DoWork;
            _bwCheckData.RunWorkerCompleted += _bwCheckData_RunWorkerCompleted;
            _timer = new DispatcherTimer();
            _timer.Interval = checkInterval;
            _timer.Tick += TimerOnTick;
            _timer.Start();
            // The timer is started before the first poll is queued; TimerOnTick stops and restarts
            // it anyway.
            TimerOnTick(this, null);
        }

        private void _bwCheckData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (locker)
            {
                if (e.Result == null) return;
                var result = (List<Config>)e.Result;
                if (!IsEquals(_value, result)) _updateConfigCallback(result);
                _value = result;
            }
        }

        private bool IsEquals(List<Config> list1, List<Config> list2)
        {
            // Null on either side counts as different. Except uses Config.Equals, so a change in
            // any Section, KeyName or KeyValue shows. Example: two three-item lists with one
            // KeyValue changed leave that item, so the callback runs.
            return list1 != null && list2 != null &&
                    list1.Count == list2.Count && !list1.Except(list2).Any();
        }
   
        private void _bwCheckData_DoWork(object sender, DoWorkEventArgs e)
        {
            lock (locker)
            {
                e.Result = ExecuteTick();
            }
        }
        

        public void Stop()
        {
            _timer.Stop();
        }

        public void Start()
        {
            _timer.Start();
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // приостанавливаем таймер на время ожидания операции и выполняем опрос
            try
            {
                _timer.Stop();
                // A tick while the previous load is still running makes RunWorkerAsync throw; the
                // catch swallows it and that tick is skipped.
                lock (locker) { _bwCheckData.RunWorkerAsync(); }
            }
            // включаем таймер обратно
            catch { }
            finally { _timer.Start(); }
        }

        /// <summary>
        /// основная операция, выполняемая на каждом "тике" таймера
        /// </summary>
        private List<Config> ExecuteTick()
        {
            return ExecuteCommand();
        }

        /// <summary>
        /// рабочая операция, выполняемая на каждом тике таймера
        /// </summary>
        private List<Config> ExecuteCommand()
        {
            List<Config> result = new List<Config>();
            lock (_db)
            {
                result = LoadConfig();
            }
            return result;
        }

        /// <summary>
        /// соединение с БД открыто?
        /// </summary>
        public bool IsDbOpened
        {
            get
            {
                try
                {
                    if (_db == null || _connectionString == "")
                        return false;

                    return (_db.State == ConnectionState.Open ||
                            _db.State == ConnectionState.Connecting ||
                            _db.State == ConnectionState.Executing ||
                            _db.State == ConnectionState.Fetching);
                }
                catch
                {
                    return false;
                }
            }
        }

        private bool Reconnect()
        {
            if (_connectionString == "")
                return false;

            if (!IsDbOpened || _isError)
            {
                // Builds a fresh connection with a 2-second connect timeout when the current one
                // is not open or the last attempt failed, adding a semicolon before the timeout
                // only if the string lacks one.
                try
                {
                    // уменьшаем таймаут подключения до минимума
                    _db = new SqlConnection(_connectionString + (_connectionString.EndsWith(";") ? "" : ";") + "Connection Timeout=2;");
                    _db.Open();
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
        /// сбрасывает состояние БД
        /// </summary>
        private void InvalidateDb()
        {
            try
            {
                // Set before Close so a throwing Close still forces a new connection next time.
                _isError = true;
                _db.Close();
            }
            catch { }
        }

        // загрузка параметров
        public List<Config> LoadConfig()
        {
            List<Config> parameters = new List<Config>();
            if (!Reconnect()) return null;
            // SetSerialID returns true on every path. A failed lookup leaves _serialId at -1, so
            // the load stops and is retried on the next poll.
            if (_serialId == -1 && (!SetSerialID() || _serialId == -1)) return null;
            // A failed shelf lookup does not stop the load; it is tried again on the next poll.
            if (Params.UseShelf && _shelfSerial == -1) SetShelfSerialID();
            if (_isFirstLaunch)
            {
                // The first load writes the local settings under this serial and returns them, so
                // the first callback receives them and database reads start with the next poll.
                // The flag clears even if writes failed, since SaveConfigToDb swallows errors.
                var parametersToDb = Params.GetConfigToDbSave();
                SaveConfigToDb(parametersToDb);
                _isFirstLaunch = false;
                return parametersToDb;
            }
            try
            {
                // Reads every setting stored for this serial; the 2-second timeout bounds how long
                // a stalled query holds locker.
                SqlCommand cmd = new SqlCommand("SELECT Section, KeyName, KeyValue FROM lib_ModulesConfigs WHERE SerialID = @serialId", _db);
                cmd.CommandTimeout = 2;
                cmd.Parameters.Add("@serialId", SqlDbType.Int).Value = _serialId;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            parameters.Add(new Config() { Section = rdr[0].ToString(), KeyName = rdr[1].ToString(), KeyValue = rdr[2].ToString() });
                        }
                    }
                    // No rows gives null rather than an empty list, so the previous list stays and
                    // no callback runs.
                    return (parameters?.Count > 0) ? parameters : null;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Finds the id registered for Params.Sn; if none, registers it through lib_SerialAdd with
        /// module id 2, takes the id from the procedure's first row and sets the caption. Failures
        /// are swallowed, and _serialId stays -1 unless a step already set it.
        /// </summary>
        private bool SetSerialID()
        {
            try
            {
                SqlCommand cmd = new SqlCommand("select id from lib_Serials where Serial = @Serial", _db);
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar).Value = Params.Sn;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        _serialId = rdr.GetInt32(0);
                        // A serial already registered keeps its caption; it is not rewritten.
                        return true;
                    }
                }
                //Добавим серийник.
                SqlCommand addSerialCmd = new SqlCommand();
                addSerialCmd.Connection = _db;
                addSerialCmd.CommandType = CommandType.StoredProcedure;
                addSerialCmd.CommandText = "lib_SerialAdd";
                addSerialCmd.Parameters.Add("@Serial", SqlDbType.VarChar).Value = Params.Sn;
                addSerialCmd.Parameters.Add("@ModuleID", SqlDbType.Int).Value = 2;
                using (SqlDataReader rdr = addSerialCmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        _serialId = rdr.GetInt32(0);
                    }                  
                }
                // задаём описание устройству
                if (_serialId > -1)
                {
                    // Runs only when the procedure returned an id.
                    SqlCommand captionCmd = new SqlCommand("Update lib_Serials set Caption = 'Станция книговыдачи' where ID = @serialId", _db);
                    captionCmd.Parameters.Add("@serialId", SqlDbType.Int).Value = _serialId;
                    captionCmd.ExecuteNonQuery();
                }
                return true;
            }
            catch {  }
            // все равно возвращаем true, так как это просто задание описания, оно не критично до чтения конфига
            return true;
        }

        /// <summary>
        /// Same find-or-register sequence for Params.ShelfSn, with module id 3 and the shelf
        /// caption; the id goes to _shelfSerial.
        /// </summary>
        private bool SetShelfSerialID()
        {
            try
            {
                SqlCommand cmd = new SqlCommand("select id from lib_Serials where Serial = @Serial", _db);
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar).Value = Params.ShelfSn;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        _shelfSerial = rdr.GetInt32(0);
                        return true;
                    }
                }
                //Добавим серийник.
                SqlCommand addSerialCmd = new SqlCommand();
                addSerialCmd.Connection = _db;
                addSerialCmd.CommandType = CommandType.StoredProcedure;
                addSerialCmd.CommandText = "lib_SerialAdd";
                addSerialCmd.Parameters.Add("@Serial", SqlDbType.VarChar).Value = Params.ShelfSn;
                addSerialCmd.Parameters.Add("@ModuleID", SqlDbType.Int).Value = 3;
                using (SqlDataReader rdr = addSerialCmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        _shelfSerial = rdr.GetInt32(0);
                    }                  
                }
                // задаём описание устройству
                if (_shelfSerial > -1)
                {
                    SqlCommand captionCmd = new SqlCommand("Update lib_Serials set Caption = 'Умный стеллаж' where ID = @serialId", _db);
                    captionCmd.Parameters.Add("@serialId", SqlDbType.Int).Value = _shelfSerial;
                    captionCmd.ExecuteNonQuery();
                }
                return true;
            }
            catch { }
            // все равно возвращаем true, так как это просто задание описания, оно не критично до чтения конфига
            return true;
        }

        private void SaveConfigToDb(List<Config> parameters)
        { 
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "lib_ConfigUpdate";
            cmd.Connection = _db;
            cmd.Parameters.Add("@SerialID", SqlDbType.Int).Value = _serialId;
            cmd.Parameters.Add("@Section", SqlDbType.NVarChar, 50); 
            cmd.Parameters.Add("@KeyName", SqlDbType.NVarChar, 50);
            cmd.Parameters.Add("@KeyValue", SqlDbType.VarChar);
            try
            {
                foreach (var item in parameters)
                {
                    cmd.Parameters["@Section"].Value = item.Section;
                    cmd.Parameters["@KeyName"].Value = item.KeyName;
                    cmd.Parameters["@KeyValue"].Value = item.KeyValue; 
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// One setting row; two settings are equal when Section, KeyName and KeyValue all match by
    /// ordinal string comparison.
    /// </summary>
    public class Config {
        public string Section { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }

        public Config(string section, string keyName, string keyValue) 
        {
            Section = section;
            KeyName = keyName;
            KeyValue = keyValue;
        }

        public Config() { }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;
            Config other = (Config)obj;

            return this.Section == other.Section && this.KeyName == other.KeyName && this.KeyValue == other.KeyValue; 
        }

        public override int GetHashCode()
        {
            // Constant hash so equal settings land in one bucket, as Except needs.
            return 12;
        }
    }
    
}
