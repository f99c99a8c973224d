using System;

namespace RfidStation.Utils.SIP2
{
    static class StringParser
    {
        /// <summary>
        /// Finds "|"+fieldId and returns the text up to the next '|', or exactly fieldLen
        /// characters when fieldLen is positive; GetField("x|ABbook|AY1", "AB") gives "book". If
        /// the piped tag is absent it searches for the bare tag, except for AE and AF. A missing
        /// tag, or a field with no closing '|', yields "".
        /// </summary>
        public static string GetField(string data, string fieldId, int fieldLen = 0)
        {
            fieldId = "|" + fieldId;
            var val = data.IndexOf(fieldId, StringComparison.Ordinal);
            if (val < 0 && !fieldId.ToUpper().EndsWith("AE") && !fieldId.ToUpper().EndsWith("AF"))
            {
                fieldId = fieldId.Remove(0, 1);
                val = data.IndexOf(fieldId, StringComparison.Ordinal);
            }
            if (val < 0)
            {
                return "";
            }
            val += fieldId.Length;
            var str = data.Substring(val);
            int end;
            if (fieldLen > 0)
            {
                end = val + fieldLen;
            }
            else
            {
                end = str.IndexOf('|');
            }
            if (end >= 0)
            {
                return str.Substring(0, fieldLen == 0 ? end : fieldLen);
            }
            return "";
        }
    }
}
