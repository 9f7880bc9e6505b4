/*
 * Redirects Console output to a log file in the roaming application data folder and prefixes each
 * line written through WriteLine with a timestamp. setup opens the file and swaps Console.Out;
 * finalize restores the earlier writer and closes the file. Lines written before setup or after
 * finalize go to whatever Console.Out is at that time.
 */
using System;
using System.Globalization;

namespace SignerPlugin
{
    public class LogUtils
    {
        #region Fields
        private static readonly String ENV_APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static System.IO.FileStream? ostrm;
        private static System.IO.StreamWriter? writer;
        private static System.IO.TextWriter? oldOut;
        #endregion

        #region Properties
        /// <summary>
        /// Year, month and day, a hyphen, then the time with milliseconds after a comma; formatted
        /// with the invariant culture.
        /// </summary>
        public static string DATE_FORMAT = "yyyyMMdd-HH:mm:ss,fff";
        #endregion

        #region Public methods
        public static void setup()
        {
            // Try open the log file and change the standard output
            try
            {
                oldOut = Console.Out;
                // The date in the name is fixed at setup, so a process running past midnight keeps
                // writing the same file; Append and FileShare.ReadWrite let several running copies
                // add to it.
                ostrm = new System.IO.FileStream($"{ENV_APPDATA}/{DateTime.Now.ToString("yyyyMMdd")}.SignerPlugin.log", System.IO.FileMode.Append,
                System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                writer = new System.IO.StreamWriter(ostrm);
                // Each line reaches the file as soon as it is written, without an explicit flush.
                writer.AutoFlush = true;
            }
            catch (Exception ex)
            {
                // On failure Console.Out is left unchanged, so this message goes to the earlier
                // writer.
                WriteLine("Cannot open Console.txt for writing====>{0}", ex);
                return;
            }
            // Redirect output stream
            Console.SetOut(writer);
        }
        public static void finalize()
        {
            // Ok, lets write to standard output stream again
            Console.SetOut(oldOut);
            writer?.Close();
            ostrm?.Close();
            // Written after the swap back, so it goes to the restored writer and not the file.
            WriteLine("Done");
        }
        private static string getDateLog()
        {
            return DateTime.Now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }
        private static string appendDate(string log)
        {
            // The timestamp becomes part of the format string, so placeholders in the log text
            // still receive their arguments.
            return string.Format("{0} {1}", getDateLog(), log);
        }
        public static void WriteLine(string value)
        {
            Console.WriteLine(appendDate(value));
        }

        public static void WriteLine(string format, object arg0)
        {
            Console.WriteLine(appendDate(format), arg0);
        }
        public static void WriteLine(string format, params object[] arg)
        {
            Console.WriteLine(appendDate(format), arg);
        }
        #endregion
    }
}
