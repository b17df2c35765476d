/*
 * Removes tab characters and "\n" line feeds from strings using two static Regex instances shared
 * by all the methods. It can also clean each argument before string.Format, or turn each tab into
 * four spaces.
 */
using System;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace WiFiTunesSync.Util
{
    public class StringUtils
    {

        public StringUtils()
        {
        }


        private static Regex tabRegex = new Regex("\t");
        /// <summary>
        /// Matches only the line feed, so "a\r\nb" becomes "a\rb" and the carriage return is kept.
        /// </summary>
        private static Regex newLineRegex = new Regex(@"\n");

        public static string RemoveTabAndNewLine(string target)
        {
            target = tabRegex.Replace(target, string.Empty);
            target = newLineRegex.Replace(target, string.Empty);
            return target;
        }

        public static string RemoveNewLine(string target)
        {
            target = newLineRegex.Replace(target, string.Empty);
            return target;
        }

        /// <summary>
        /// Each argument is reduced to its cleaned ToString text, and a null argument stays null,
        /// which string.Format renders as empty: a format of "{0}-{1}" with "x\ty" and null gives
        /// "xy-".
        /// </summary>
        public static string RemoveTabAndNewLineFormat(string format, params object[] args)
        {
            string[] replacedArr = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                string replaced = null;
                if (args[i] != null)
                {
                    replaced = args[i].ToString();
                    replaced = tabRegex.Replace(replaced, string.Empty);
                    replaced = newLineRegex.Replace(replaced, string.Empty);
                }
                replacedArr[i] = replaced;
            }
            // The string[] is passed where params object[] is expected, and array covariance makes
            // its elements the separate format arguments.
            return string.Format(format, replacedArr);
        }

        public static String ReplaceTab2Spaces(string str)
        { 
            // Each tab becomes exactly four spaces wherever it stands, so "a\tb" becomes "a    b".
            str = tabRegex .Replace(str, "    ");
            return str;
        }

    }
}
