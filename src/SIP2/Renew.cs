using System;
using RfidStation;
using RfidStation.Utils.SIP2;

namespace RfidStation.SIP2
{
    // запрос на продление.
    // см. документ Standard Interchange Protocol SC/3M v.2.00, раздел 5.25 Renew Item

    internal class Renew : ICommand
    {
        /// <summary>
        /// A reply is accepted only if it starts with AnswerId; any other two-character prefix
        /// makes ParseResponse return false.
        /// </summary>
        private const string RequestId = "29";
        private const string AnswerId = "30";

        private readonly string _userId; // логин пользователя
        private readonly string _bookId; // идентификатор книги
        private readonly DateTime _renewDate; // дата продления книги
        public bool IsRenewOk; // удачна ли операция
        public DateTime NewReturnDate; // новая дата возврата
        public string Message; // сообщение, полученное в ответе

        public Renew(string userId, string bookId, DateTime renewDate)
        {
            _userId = userId;
            _bookId = bookId;
            _renewDate = renewDate;
            // NewReturnDate starts as the requested date, so a reply without an AH field leaves
            // the caller with the date it asked for.
            NewReturnDate = _renewDate;
        }


        // формируем команду для отправки
        public string CreateRequest(int seq)
        {
            // The fixed-length part (id, two flags, two SIP dates) comes first, then the delimited
            // variable fields. AD is sent empty and AY with the sequence number is last, because
            // the checksum is appended right after it.
            string cmd =
                RequestId + // команда
                "Y" + // можно ли продлить книгу без пользователя
                "N" + // блокировка не требуется
                 // текущая дата
                DateConverter.DateToSipFormat(DateTime.Now) +
                 // дата для продления
                DateConverter.DateToSipFormat(_renewDate) +
                "AO" + // код учреждения
                Params.DbName +
                SipParams.FieldDelimeter + // разделитель полей
                "AA" + // логин читателя
                _userId +
                SipParams.FieldDelimeter + // разделитель полей
                "AD" +// медиапароль
                SipParams.FieldDelimeter + // разделитель полей
                "AB" +  // идентификатор книги
                _bookId +
                SipParams.FieldDelimeter + // разделитель полей
                "AY" + // порядковый номер
                seq;
            return CheckSum.CheckSumAdd(cmd);
        }

        /// <summary>
        /// False means only that the reply is malformed. A well-formed refusal returns true with
        /// IsRenewOk false.
        /// </summary>
        public bool ParseResponse(string response)
        {
            // проверям длину строки и контрольную сумму
            if ((response.Length < 11) || (response.Substring(0, 2) != AnswerId) || (!CheckSum.IsCheckSumCorrect(response)))
                return false;

            // Success needs status "1Y" and the echoed book and user ids to match this request.
            // The length check above keeps Substring(2, 2) in range.
            IsRenewOk = ((response.Substring(2, 2) == "1Y") && (StringParser.GetField(response, "AB", 0) == _bookId) && (StringParser.GetField(response, "AA", 0) == _userId));
            Message = StringParser.GetField(response, "AF", 0);
            string newDate = StringParser.GetField(response, "AH", 0);
            if (newDate != string.Empty)
            {
                // не забываем, что дата в нашем формате (YYYYMMDD) DateTime.TryParse работать не будет
                if (!DateTime.TryParse(newDate, out NewReturnDate))
                {
                    // A failed TryParse has already set NewReturnDate to DateTime.MinValue; if both
                    // fallbacks throw, the requested date is taken back.
                    try
                    {
                        // The SIP converter is tried first. ParseExact with "yyyyMMdd" runs only
                        // when it returns null.
                        DateTime? d = DateConverter.DateFromSipFormat(newDate);
                        if (!d.HasValue)
                            NewReturnDate = DateTime.ParseExact(newDate, "yyyyMMdd", null);
                        else
                            NewReturnDate = d.Value;

                    }
                    catch 
                    {
                        NewReturnDate = _renewDate;
                    }
                }
            }
            return true;
        }
    }
}
