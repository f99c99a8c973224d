/*
 * Builds the SIP2 checkin request (09) for one book and reads the reply (10). The checkin counts
 * as successful only when the reply's ok flag is '1' and it echoes the same book id.
 */
using System;

namespace RfidStation.Utils.SIP2
{
    class CheckIn : ICommand
    {
        private const string RequestId = "09";
        private const string AnswerId = "10";

        private readonly string _bookId;

        public bool IsCheckInOk;
        

        public CheckIn(string bookId)
        {
            _bookId = bookId;
        }

        public string CreateRequest(int seq)
        {  
            // Both timestamps are the current time, and the sequence number from Client goes into
            // AY before CheckSumAdd appends AZ and the checksum.
            var request = RequestId + "Y" + DateConverter.DateToSipFormat(DateTime.Now) + DateConverter.DateToSipFormat(DateTime.Now) + "AP" + "|AO" + Params.DbName + "|AB" + _bookId + "|AC" + "|BIN" + "|AY" + seq ;

            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            if (response.Length < 11 || response.Substring(0,2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }   
            IsCheckInOk = (response[2] =='1') && StringParser.GetField(response, "AB") == _bookId;
            return true;
        }
    }
}
