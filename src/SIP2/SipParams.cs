namespace RfidStation.SIP2
{
    // параметры протокола SIP2
    internal static class SipParams
    {
        public const string FieldDelimeter = "|"; // разделитель полей
    }
}
