/*
 * Builds the SIP2 patron-information request (63) for one patron and parses the reply (64). The
 * result is a name, a PIN check, a category, an e-mail, an overdue flag and one list of item ids.
 * The UserBooksTypes value chosen at construction decides which position of the ten-character
 * summary carries 'Y' and which repeated field code is collected. One instance therefore serves
 * exactly one list.
 */
using System.Collections.Generic;

namespace RfidStation.Utils.SIP2
{
    class UserInfo : ICommand
    {
        public enum UserBooksTypes
        {
            Holds,
            Orders,
            Recommends
        }

        private const string RequestId = "63";
        private const string AnswerId = "64";

        private readonly string _userId;
        private readonly string _userPin;
        private readonly UserBooksTypes _type;
        public string UserName;
        public bool IsPinOk;
        public string UserCategory;
        public string EMail;
        /// <summary>
        /// Starts empty and stays empty when parsing fails, so SIP returns an empty list in that
        /// case.
        /// </summary>
        public List<string> BookIds = new List<string>();
        public bool hasOverdueBooks;
        

        public UserInfo(string userId, string userPin, UserBooksTypes type = UserBooksTypes.Holds)
        {
            _userId = userId;
            _userPin = userPin;
            _type = type;
        }

        public string CreateRequest(int seq)
        {
            // "015" is followed by the timestamp. The ten-character block after it has 'Y' at
            // index 2 for Holds, index 0 for Orders and index 5 for Recommends.
            var request = RequestId + "015" + DateConverter.DateToSipFormat(System.DateTime.Now);
            switch (_type)
            {
                case UserBooksTypes.Holds:
                    request += "  Y       ";
                    break;

                case UserBooksTypes.Orders:
                    request += "Y         ";
                    break;

                case UserBooksTypes.Recommends:
                    request += "     Y    ";
                    break;

                default:
                    request += "  Y       ";
                    break;

            }
            // AD carries the PIN; SIP passes "" for it everywhere except GetClientName.
            request += "AO" + Params.DbName + "|AA" + _userId + "|AC" +  "|AD" + _userPin + "|AY" + seq; 
            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            // Fixed positions are read below with Substring, so a reply under 61 characters is
            // rejected before any of them is touched.
            if (response.Length < 61 || response.Substring(0,2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }
            UserName = StringParser.GetField(response, "AE");
            // The PIN result is the single character after CQ.
            IsPinOk = StringParser.GetField(response, "CQ", 1) =="Y";
            UserCategory = StringParser.GetField(response, "BF");
            EMail = StringParser.GetField(response, "BE");

            int count;
            // Characters 41–44 hold a four-digit count. Any positive number sets hasOverdueBooks;
            // a non-numeric value leaves it false.
            hasOverdueBooks = int.TryParse(response.Substring(41, 4), out count) && count > 0;

            switch (_type)
            {
                case UserBooksTypes.Holds:
                    // Collects every field with the chosen code. Each pass reads the first
                    // occurrence, then cuts the reply just past that code. "…|AUb1|AUb2|AY0" adds
                    // b1, then b2, and stops because no "AU" remains. Empty values are skipped,
                    // and the two letters are matched anywhere in the text, not only after '|'.
                    while (response.IndexOf("AU", System.StringComparison.Ordinal) >= 0)
                    {
                        var data = StringParser.GetField(response, "AU");
                        if (!string.IsNullOrEmpty(data))
                        {
                            BookIds.Add(data);
                        }
                        response = response.Remove(0, response.IndexOf("AU", System.StringComparison.Ordinal) + 2);
                    }
                    break;

                case UserBooksTypes.Orders:
                    // Same loop as above, collecting AS fields for Orders.
                    while (response.IndexOf("AS", System.StringComparison.Ordinal) >= 0)
                    {
                        var data = StringParser.GetField(response, "AS");
                        if (!string.IsNullOrEmpty(data))
                        {
                            BookIds.Add(data);
                        }
                        response = response.Remove(0, response.IndexOf("AS", System.StringComparison.Ordinal) + 2);
                    }
                    break;

                case UserBooksTypes.Recommends:
                    // Same loop again, collecting CD fields for Recommends.
                    while (response.IndexOf("CD", System.StringComparison.Ordinal) >= 0)
                    {
                        var data = StringParser.GetField(response, "CD");
                        if (!string.IsNullOrEmpty(data))
                        {
                            BookIds.Add(data);
                        }
                        response = response.Remove(0, response.IndexOf("CD", System.StringComparison.Ordinal) + 2);
                    }
                    break;

            }
            
            return true;
        }
    }
}
