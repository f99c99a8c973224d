/*
 * Computes and verifies the SIP2 message checksum. The checksum is the sum of all encoded bytes up
 * to and including the "AZ" tag, negated modulo 65536 and written as four uppercase hex digits.
 */
using System;
using System.Windows;

namespace RfidStation.Utils.SIP2
{
    public static class CheckSum
    {     
        public static string CheckSumAdd(string request)
        {  
            int sum = 0;
            request += "AZ";
            var data = Params.Enc.GetBytes(request);
            for (var i = 0; i < data.Length; i++)
            {
                sum += data[i];
            }
            // This is 65536 minus the sum, so a sum of 0x0100 gives 0xFF00, written "FF00". Sums
            // above 65536 go negative; X4 then prints eight digits and the last four keep the low
            // 16 bits.
            sum = 65535 - sum + 1;
            var res = sum.ToString("X4");
            res = res.Substring(res.Length-4, 4);
            return request + res;
        }

        public static bool IsCheckSumCorrect(string response)
        {
            // With IgnoreCheckSum set, every response passes, including ones without AZ.
            if (Params.IgnoreCheckSum)
            {
                return true;
            }

            try
            {
                int cs = response.LastIndexOf("AZ", StringComparison.Ordinal);
                if (cs < 0)
                {
                    return false;
                }

                int sum = 0;
                // Takes the four characters after the last "AZ"; a shorter tail throws and the
                // catch reports failure.
                var sSum = response.Substring(cs + 2, 4);
                var request = response.Substring(0, cs + 2);
                var data = Params.Enc.GetBytes(request);

                for (var i = 0; i < data.Length; i++)
                {
                    sum += data[i];
                }
                sum = 65535 - sum + 1;
                var sCh = sum.ToString("X4");
                if (sCh.Length > 4)
                    sCh = sCh.Substring(sCh.Length - 4, 4);

                return sCh == sSum;
            }
            catch
            {
                return false;
            }

        }
    }
}
