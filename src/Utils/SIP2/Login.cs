/*
 * Builds the SIP2 login request (93) from the user id, password and Params.Cp, and reads the reply
 * (94). IsLoginOk is set only when the character after the id is '1'.
 */
namespace RfidStation.Utils.SIP2
{
    class Login : ICommand
    {
        private const string RequestId = "93";
        private const string AnswerId = "94";
        
        private readonly string _login, _password;

        public bool IsLoginOk;

        public Login(string login, string password)
        {
            _login = login;
            _password = password;
        }

        public string CreateRequest(int seq)
        {
            // The password travels in the CO field, which Client.MaskSecrets hides in the log.
            var request = RequestId + "00" + "CN" + _login + "|CO" + _password + "|CP" + Params.Cp + "|AY" + seq; 
            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            if (response.Length < 11 || response.Substring(0,2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }
            IsLoginOk = response[2] == '1';
            return true;
        }
    }
}
