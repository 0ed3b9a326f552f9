/*
 * Helpers for web pages: reversible string protection with AesComplex plus Base64, and parsing and
 * formatting of dates, amounts and card expiry dates. Encode turns each char into one byte,
 * encrypts, maps the result back to chars and Base64-encodes their UTF-8 bytes; Decode runs the
 * same steps backwards, so it expects text produced by Encode. The expiry helpers pad single
 * digits and accept input only when DateTime parsing succeeds.
 */
using System;
using System.Text;
using System.Data;

using net.welvevel.Encryption;
using MainLibrary;

namespace WebLibrary
{
    public class WebUtility
    {
        public static String Encode(String s, AesComplex aes)
        {
            // Encrypt the string and then Base64 encode it
            string ret = StringFromBytes(aes.Encode(BytesFromString(s)));
            ret = Base64Encode(ret);

            return ret;
        }

        public static String Decode(String s, AesComplex aes)
        {
            // Do the reverse operation of the Encrypt

            string ret = s;
            ret = Base64Decode(ret);
            ret = StringFromBytes(aes.Decode(BytesFromString(ret)));

            return ret;
        }

        public static String FormatDate(String s)
        {
            // Both the parsing and the short date output follow the current culture; text that
            // cannot be parsed throws.
            return System.Convert.ToDateTime(s).ToShortDateString();
        }

        public static String FormatCurrency(String s)
        {
            string ret = string.Format("{0:$##,###.##}", s);

            // Pads one decimal to two; an amount with no "." is left as it is.
            if (ret.IndexOf(".") != -1 && ret.Length - ret.IndexOf(".") <= 2)
                ret = ret + "0";

            // An empty input is zero.
            if (ret.Length == 0)
                ret = ret + "0.00";

            // Cuts the text two characters after the first ".", e.g. "12.345" becomes "12.34";
            // with no "." the Substring keeps the whole string.
            if (ret.Length - ret.IndexOf(".") > 2)
                ret = ret.Substring(0, ret.IndexOf(".") == -1 ? ret.Length : ret.IndexOf(".") + 3);

            return ret;
        }

        /// <summary>
        /// Each char is cast to a byte, so only its low 8 bits survive: U+0141 becomes 0x41.
        /// StringFromBytes maps each byte back to the char of the same value.
        /// </summary>
        public static byte[] BytesFromString(String s)
        {
            char[] ch = s.ToCharArray();
            byte[] bytes = new byte[ch.Length];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)ch[i];
            }

            return bytes;
        }

        public static String StringFromBytes(byte[] b)
        {
            String s = "";

            for (int i = 0; i < b.Length; i++)
            {
                s = s + ((char)b[i]);
            }

            return s;
        }

        public static string Base64Encode(string str)
        {
            // UTF-8 is used because strings from StringFromBytes hold chars up to U+00FF; those
            // above U+007F take two bytes, and Base64Decode undoes this.
            byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(encbuff);
        }

        public static string Base64Decode(string str)
        {
            byte[] decbuff = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(decbuff);
        }

        /// <summary>
        /// A "/" guarantees the two parts read below; later parts are ignored. One-digit parts get
        /// a leading zero ("3/25" becomes "03/25"), the year part must then be 2 or 4 characters,
        /// and the date is valid only if Convert.ToDateTime parses it under the current culture.
        /// </summary>
        public static bool CheckExpirationDateMMYY(string vCardExpir)
        {
            if (!vCardExpir.Contains("/"))
                return false;

            string[] vCardDate = vCardExpir.Split('/');
            for (int i = 0; i < 2; i++)
            {
                if (vCardDate[i].Length == 1)
                    vCardDate[i] = "0" + vCardDate[i];

                if (i == 1 && vCardDate[i].Length != 2 && vCardDate[i].Length != 4)
                    return false;
            }

            try
            {
                DateTime vDate = Convert.ToDateTime(vCardDate[0] + "/" + vCardDate[1]);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stricter than CheckExpirationDateMMYY: after padding, both parts must be exactly two
        /// characters, so "3/2025" returns "". With withSlash false the slash is dropped, e.g.
        /// "3/25" gives "0325". Any failure returns an empty string.
        /// </summary>
        public static string FormatExpirationDateMMYY(string vCardExpir, bool withSlash)
        {
            if (!vCardExpir.Contains("/"))
                return "";

            string[] vCardDate = vCardExpir.Split('/');
            for (int i = 0; i < 2; i++)
            {
                if (vCardDate[i].Length == 1)
                    vCardDate[i] = "0" + vCardDate[i];

                if (vCardDate[i].Length != 2)
                    return "";
            }

            try
            {
                DateTime vDate = Convert.ToDateTime(vCardDate[0] + '/' + vCardDate[1]);
            }
            catch (Exception ex)
            {
                return "";
            }

            if (withSlash)
                return vCardDate[0] + '/' + vCardDate[1];
            else
                return (vCardDate[0] + '/' + vCardDate[1]).Replace("/", "");
        }
    }
}
