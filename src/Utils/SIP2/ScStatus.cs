/*
 * Builds the SIP2 status request (99) and reads the reply (98). IsOnline is set only when the
 * character after the reply id is 'Y'.
 */
namespace RfidStation.Utils.SIP2
{
    class ScStatus : ICommand
    {
        private const string RequestId = "99";
        private const string AnswerId = "98";

        public bool IsOnline;

        public string CreateRequest(int seq)
        {
            var request = RequestId + "01" + "002.00AY" + seq;
            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            if (response.Length < 11 || response.Substring(0,2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }
            IsOnline = response[2] == 'Y';
            return true;
        }
    }
}
