/*
 * Builds and parses the SIP2 item-information exchange (request 17, answer 18) for one book id.
 * ParseResponse fills the public fields with the parsed title, owner, shelf data, status and due
 * date.
 */
using System;

namespace RfidStation.Utils.SIP2
{
    class BookInfo : ICommand
    {
        private const string RequestId = "17";
        private const string AnswerId = "18";

        private readonly string _bookId;
        public string BookName, InvNumber, Shifr, BookPlace, BookType, Owner;
        /// <summary>
        /// Stays -1 until a response is parsed; SIP.GetDocInfo treats only 3 and 4 as meaningful
        /// values.
        /// </summary>
        public int State = -1;
        public DateTime DueDate = new DateTime(1990, 1, 1);
        public bool NeedUnsetEas;

        public BookInfo(string bookId)
        {
            _bookId = bookId;
        }

        public string CreateRequest(int seq)
        {
            var request = RequestId + DateConverter.DateToSipFormat(DateTime.Now) + "AO" + Params.DbName + "|AB" + _bookId + "|AC|AY" + seq;
            return CheckSum.CheckSumAdd(request);
        }

        public bool ParseResponse(string response)
        {
            if (response.Length < 11 || response.Substring(0, 2) != AnswerId || !CheckSum.IsCheckSumCorrect(response))
            {
                return false;
            }
            // The two characters after the status are checked, and "01" sets NeedUnsetEas.
            NeedUnsetEas = response.Substring(4, 2) == "01";
            BookName = StringParser.GetField(response, "AJ");
            Owner = StringParser.GetField(response, "BG");
            // CH holds up to three parts separated by ":: ", so "S:: I:: T" gives Shifr "S",
            // InvNumber "I" and BookType "T". A missing field yields one empty part, so all three
            // end up empty.
            var sh = StringParser.GetField(response, "CH").Split(new[] {":: "}, StringSplitOptions.None);
            Shifr = sh.Length >= 1 ? sh[0] : "";
            InvNumber = sh.Length >= 2 ? sh[1] : "";
            BookType = sh.Length >= 3 ? sh[2] : "";
            BookPlace = StringParser.GetField(response, "AQ");
            if (!int.TryParse(response.Substring(2, 2), out State))
            {
                State = -1;
            }
            var dt = StringParser.GetField(response, "AH");
            // A failed TryParse writes DateTime.MinValue into DueDate, so the 1990 default
            // survives only when AH is empty. The 8-digit yyyyMMdd fallback may then overwrite it.
            if (dt != string.Empty && !DateTime.TryParse(dt, out DueDate))
            {
                //yyyyMMdd
                if(dt.Length == 8)
                {
                    try
                    {
                       DueDate = DateTime.ParseExact(dt, "yyyyMMdd", null);
                    }
                    catch{}
                }
            }
            return true;
        }
    }
}
