/*
 * Builds the SIP2 checkout request (11) for one patron and book and reads the reply (12). Success
 * needs the ok flag '1' plus echoes of both the book id and the patron id.
 */
using System;

namespace RfidStation.Utils.SIP2
{
    class CheckOut : ICommand
    {
        private const string RequestId = "11";
        private const string AnswerId = "12";

        private readonly string _bookId, _clientId;

        public bool IsCheckOutOk;
        /// <summary>
        /// Holds the construction time until a request is built; SIP.Checkout reports this value as
        /// the due date.
        /// </summary>
        public DateTime DateReturn = DateTime.Now;

        public CheckOut(string clientId, string bookId)
        {
            _bookId = bookId;
            _clientId = clientId;
        }

        public string CreateRequest(int seq)
        {     
            // The due date sent to the server is computed locally and stored, so callers see the
            // date that was requested. Each rebuild on a resend recomputes it.
            var retdate = DateConverter.GetReturnDate();
            DateReturn = retdate;
            var request = RequestId + "YN" + DateConverter.DateToSipFormat(DateTime.Now) + DateConverter.DateToSipFormat(retdate) + "AO" + Params.DbName + "|AA" + _clientId + "|AB" +
                _bookId + "|AC" + "|BIN" +
                "|AY" + seq;
                
            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            if (response.Length < 11 || response.Substring(0, 2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }   
            IsCheckOutOk = (response[2] =='1') && StringParser.GetField(response, "AB") == _bookId && StringParser.GetField(response, "AA") == _clientId;
            return true;
        }
    }
}
