/*
 * Implements IDataBase over a SIP2 connection. Each method creates one command object, sends it
 * through the shared Client and maps the parsed fields into the result types the rest of the
 * program uses. Connect reopens the socket, logs in when the address string calls for it and then
 * confirms through a status exchange that the server is online. Failed exchanges return empty
 * lists, default objects, null, "-1" or false rather than throwing.
 */
using System.Collections.Generic;
using BriviRix;

namespace RfidStation.Utils.SIP2
{
    public class SIP : IDataBase
    {
        private readonly string _ip;
        private readonly int _port;
        private readonly string _login;
        private readonly string _password;
        private readonly string _dbName;
        private readonly Client _client;
        private readonly bool _isLoginNeed;

        public SIP(string ip, int port, string login, string password, string dbName)
        {
            // A ';' in the address string turns login off: "host" alone needs a login, while
            // "host;x" connects to host without one.
            string[] arr = ip.Split(';');
            this._ip = arr[0];
            _isLoginNeed = arr.Length == 1;
            this._port = port;
            this._login = login;
            this._password = password;
            this._dbName = dbName;
            _client = new Client(_ip, _port);
        }

        public bool IsConnected => _client.IsConnected;

        public List<string> GetClientChargedDocs(string clientId)
        {
            var result = new List<string>();
            UserInfo cmd = new UserInfo(clientId,"");
            if (_client.SendCommand(cmd))
                result = cmd.BookIds;

            return result;
        }

        public UserWithPin GetClientName(string clientId, out UserDebt debt, string pin = null)
        {
            debt = null;
            // On a failed exchange the default UserWithPin is returned unchanged; debt is null in
            // every case.
            UserWithPin res = new UserWithPin();
            UserInfo cmd = new UserInfo(clientId, pin);
            if (_client.SendCommand(cmd))
            {
                res.readerInfo.Fio = cmd.UserName;
                res.IsPinOk = cmd.IsPinOk;
                res.Category = cmd.UserCategory;
                res.EMail = cmd.EMail;
                res.HasOverdueBooks = cmd.hasOverdueBooks;
            }
            return res;
        }

        public DocInfo GetDocInfo(string docId)
        {
            DocInfo res = null;
            var cmd = new BookInfo(docId);
            
            if (!_client.SendCommand(cmd))
            {
                return null;
            }

            // Status 4 with an owner other than the current user is demoted to -1 unless
            // AllowReturnForeignBooks is set. An empty owner or an empty current user id leaves
            // the status alone.
            if (!Params.AllowReturnForeignBooks && cmd.State == 4 && cmd.Owner != "" && App.CurrentUser.Id != "" &&
                cmd.Owner != App.CurrentUser.Id)
            {
                cmd.State = -1;
            }

            // For status 3 with a non-empty place, AllowedPlaces is a ';'-separated list that must
            // contain the book's place exactly; otherwise the status becomes -1.
            if (cmd.State == 3 && Params.AllowedPlaces != "" && cmd.BookPlace != "")
            {
                bool isPlaceAllowed = false;
                var places = Params.AllowedPlaces.Split(';');
                foreach (var s in places)
                {
                    if (s == cmd.BookPlace)
                    {
                        isPlaceAllowed = true;
                        break;
                    }
                }
                if (!isPlaceAllowed)
                {
                    cmd.State = -1;
                }
            }
           
            // Only 3 and 4 survive, as "03" and "04"; any other status, including a parse failure,
            // is passed on as "-1".
            var state = (cmd.State == 3) ? "03" : (cmd.State == 4) ? "04" : "-1";
            res = new DocInfo(cmd.BookName, cmd.DueDate.ToString(), cmd.InvNumber, cmd.Shifr, cmd.BookPlace,
                state, cmd.Owner, cmd.BookType, cmd.NeedUnsetEas);

            // A reply without a title is treated as no book.
            if (string.IsNullOrWhiteSpace(res.Title))
            {
                return null;
            }

            return res;
        }

        public string GetDocState(string docId)
        {
            var cmd = new BookInfo(docId);
            if(_client.SendCommand(cmd))
            {
                // Any status other than 3 reports "04", including -1 from an unparsed status. "-1"
                // is returned only when the exchange itself fails.
                return (cmd.State != 3)  ?  "04" : "03";
            }
            return "-1";
        }

        public CheckoutResult Checkout(string clientID, string bookID)
        {
            var res = new CheckoutResult();
            
            var cmd = new CheckOut(clientID, bookID);
            var isSuccess = _client.SendCommand(cmd);
            res.Result = isSuccess && cmd.IsCheckOutOk;
            // The due date is the one computed when the request was built, and it is filled in
            // even when checkout fails.
            res.DueDate = cmd.DateReturn;

            return res;
        }

        public CheckinResult Checkin(string docId)
        {
            var res = new CheckinResult();

            var cmd = new CheckIn(docId);
            var isSuccess = _client.SendCommand(cmd);
            res.Result = isSuccess && cmd.IsCheckInOk;
            
            return res;
        }

        public List<string> GetRequestedDocs(string clientId)
        {
            var result = new List<string>();
            UserInfo cmd = new UserInfo(clientId, "", UserInfo.UserBooksTypes.Orders);
            if (_client.SendCommand(cmd))
                result = cmd.BookIds;

            return result;
        }

        public List<string> GetRecomendedDocs(string clientId)
        {
            var result = new List<string>();
            UserInfo cmd = new UserInfo(clientId, "", UserInfo.UserBooksTypes.Recommends);
            if (_client.SendCommand(cmd))
                result = cmd.BookIds;

            return result;
        }

        public bool Renew(string itemID, string clientId, System.DateTime date, out string message)
        {
            RfidStation.SIP2.Renew cmd = new RfidStation.SIP2.Renew(clientId, itemID, date);
            var bres =  _client.SendCommand(cmd);
            // The message is copied even when the send fails.
            message = cmd.Message;
            return bres && cmd.IsRenewOk;
        }

        public bool Disconnect()
        {
            try
            {
                _client.Disconnect();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Connect()
        {
            // Closing first means every Connect starts from a new socket and sequence number 0.
            Disconnect();
            if (!_client.Connect())
                return false;

            var isOk = true;
            if (_isLoginNeed)
            {
                Login cmd = new Login(_login, _password);
                isOk = (_client.SendCommand(cmd) && cmd.IsLoginOk);
            }
            return isOk && IsDbOk;
        }

        /// <summary>
        /// Every read sends a status request over the network; when the socket is down it returns
        /// false without trying.
        /// </summary>
        public bool IsDbOk
        {
            get
            {
                if (!_client.IsConnected)
                    return false;

                ScStatus cmd = new ScStatus();
                return (_client.SendCommand(cmd) && cmd.IsOnline);
            }
        }
    }
}
