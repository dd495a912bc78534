using System;
using System.Data;
using System.Security.Cryptography;

namespace DataLayer
{
    /// <summary>
    /// Generic class the presents common methods
    /// </summary>
    public class CommonDBMethods
    {
        public CommonDBMethods()
        {
        }

        /// <summary>
        /// Maps a flag to the 1/0 form stored in integer or bit columns.
        /// </summary>
        public static int BoolToInt(bool value)
        {
            if(value)
                return 1;
            return 0;
        }

        public static string DateTimeToString(bool sqlite, DateTime date)
        {
            // SQLite compares dates as text, so every part is zero-padded to a fixed width; 5
            // March 2024 9:07:03 becomes "2024-03-05 09:07:03".
            if (sqlite)
            {
                return string.Format("{0}-{1}-{2} {3}:{4}:{5}", string.Format("{0:0000}", date.Year),
                                     string.Format("{0:00}", date.Month), string.Format("{0:00}", date.Day), string.Format("{0:00}", date.Hour),
                                     string.Format("{0:00}", date.Minute), string.Format("{0:00}", date.Second));
            }
            // Unpadded form for SQL Server, which parses the literal; the same date gives
            // "2024-3-5 9:7:3".
            return string.Format("{0}-{1}-{2} {3}:{4}:{5}", date.Year, date.Month,
                                 date.Day, date.Hour, date.Minute, date.Second);
        }

        public static string DateTimeToString(DateTime date)
        {
            // Keeps milliseconds, e.g. "2024-03-05 09:07:03.250".
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static string DateTimeToStringDate(DateTime time)
        {
            return time.Date.ToString("dd-MM-yyyy");
        }

        public static bool ContainColumn(string columnName, DataTable table)
        {
            if (table.Columns.Contains(columnName))
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the bytes of the system ANSI code page, so the same text can hash differently on
        /// machines with other code pages. Output is 32 lowercase hex characters.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5 object.  
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.  
            byte[] data = md5Hasher.ComputeHash(System.Text.Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes  
            // and create a string.  
            var sBuilder = new System.Text.StringBuilder();

            // Loop through each byte of the hashed data   
            // and format each one as a hexadecimal string.  
            for (var i = 0; i < data.Length; i++)
            {
                // "x2" pads each byte to two digits, so 0x0A gives "0a" and the length stays
                // fixed.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.  
            return sBuilder.ToString();
        }

        public static bool verifyMd5Hash(string input, string hash)
        {
            // Hash the input.  
            var hashOfInput = getMd5Hash(input);

            // Create a StringComparer an comare the hashes.  
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // Case is ignored, so a hash stored in uppercase hex still matches.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            return false;

        }

    }
}
