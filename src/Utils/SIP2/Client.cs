/*
 * Keeps one TCP socket to the SIP2 server and runs each ICommand as a request/response exchange.
 * SendCommand reconnects if needed, has the command build its request with the next sequence
 * number, sends it, reads one reply and hands it back to the command to parse. Replies starting
 * with "96", and in one configured case "98", make it rebuild and resend the request. When ShowLog
 * is on, requests and replies are appended to sip_log.txt with the CO value masked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace RfidStation.Utils.SIP2
{
    public class Client
    {
        private Socket _socket;
        readonly string _ip;
        readonly int _port;

        /// <summary>
        /// Each read advances the counter and wraps it to 0..9. Starting from -1 the first read
        /// returns 0, and after the setter stores 9 the next read also returns 0.
        /// </summary>
        public int SeqNumber
        {
            get
            {
                _seq++;
                if (_seq >= 10)
                    _seq = 0;
                return _seq;
            }
            set
            {
                _seq = value;
            }
        }
        private int _seq = -1;

        public Client(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        private void SocketInit()
        {
            // Send and receive each time out after 4000 ms; a timeout throws inside SendCommand
            // and makes it return false.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = 4000,
                ReceiveTimeout = 4000
            };
        }

        public bool Connect()
        {
            try
            {
                if(_socket != null)
                    Disconnect();

                SocketInit();

                _socket.Connect(_ip, _port);
                // A new connection restarts numbering, so its first request carries sequence 0.
                _seq = -1;
                return true;
            }
            catch(Exception e)
            {
                if (Params.ShowLog)
                    File.AppendAllText(@"sip_log.txt",
                        DateTime.Now.ToString(CultureInfo.InvariantCulture) + @"  CONNECT_ERROR:  " + e.Message +
                        Environment.NewLine);
                return false;
            }
        }

        private static string MaskSecrets(string str)
        {
            // Replaces the value after the first "|CO", up to the next '|', with "***":
            // "x|COabc|CPy" becomes "x|CO***|CPy". If no '|' follows, the rest of the string is
            // dropped.
            var start = str.IndexOf("|CO", StringComparison.Ordinal);
            if (start < 0)
                return str;
            start += 3;
            var end = str.IndexOf('|', start);
            return str.Substring(0, start) + "***" + (end < 0 ? "" : str.Substring(end));
        }

        public bool SendCommand(ICommand command)
        {

            if (_socket == null || !IsConnected)
            {
                // The result of Connect is not checked; if it fails, locking the null socket below
                // throws and the catch returns false.
                Connect();
            }

            string sData = string.Empty, str = string.Empty;
            try
            {
                int count = 0;
                while (true)
                {
                    // The request is rebuilt on every pass, so each resend carries a new sequence
                    // number and a fresh timestamp.
                    str = command.CreateRequest(SeqNumber) + "\r";
                    var data = Params.Enc.GetBytes(str);
                    var buffer = new byte[2000];

                    if (Params.ShowLog)
                        File.AppendAllText(@"sip_log.txt",
                            DateTime.Now.ToString(CultureInfo.InvariantCulture) + @"  Запрос:  " + MaskSecrets(str) +
                            Environment.NewLine);

                    lock (_socket)
                    {
                        _socket.Send(data);
                        // Only one Receive is made, into a 2000-byte buffer, so the reply is
                        // whatever arrived in that call; trailing NULs and line ends are trimmed
                        // afterwards.
                        _socket.Receive(buffer);
                    }

                    if (Params.UseUtf8)
                        sData = Encoding.UTF8.GetString(buffer).TrimEnd('\0', '\r', '\n');
                    else
                        sData = Params.Enc.GetString(buffer).TrimEnd('\0', '\r', '\n');
                    

                    if(sData.StartsWith("96"))
                    {
                        SeqNumber = 9;
                    }

                    ++count;
                    if (Params.ShowLog)
                        File.AppendAllText(@"sip_log.txt",
                            DateTime.Now.ToString(CultureInfo.InvariantCulture) + @"  Ответ:  " + sData + Environment.NewLine);


                    // A "96" reply is resent until five requests have been made. After that the
                    // "96" text itself goes to the command, whose id check then fails.
                    if (sData.StartsWith("96"))
                    {
                        if (count < 5)
                        {
                            continue;
                        }
                    }
                    // With IsUseSecondAbis set, an item-information request ("17") answered with
                    // "98" is sent once more.
                    if (Params.IsUseSecondAbis && str.StartsWith("17") && sData.StartsWith("98") && count < 2)
                    {
                        continue;
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                if (Params.ShowLog)
                    File.AppendAllText(@"sip_log.txt",
                        DateTime.Now.ToString(CultureInfo.InvariantCulture) + @"  ERROR:  " + e.Message +
                        Environment.NewLine);
                return false;
            }

            return command.ParseResponse(sData);
        }

        public void Disconnect()
        {
            try
            {
                if (_socket == null)
                    return;
                if(_socket.Connected)
                    _socket.Close();
                _socket = null;
            }
            catch
            {}
        }

        public bool IsConnected => _socket?.Connected == true;
    }
}
