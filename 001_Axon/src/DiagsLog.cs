/*
 * Appends timestamped diagnostic messages to a log file in the temp folder and echoes each one to
 * the console. Errors while opening or writing the file are swallowed so that logging does not
 * disturb the caller.
 */
using System;
using System.IO;
using System.Globalization;

namespace Axon
{
    //
    // DiagsLog
    //
    class DiagsLog
    {
        private const string logFilename = "CubeX diagnostics log.txt";

        public static void WriteLine(string logMessage)
        {
            WriteLine(logMessage, null);
        }

        public static void WriteLine(string logMessage, Exception ex)
        {
            StreamWriter streamW = null;
            try
            {
                string tempPath = Path.GetTempPath();
                // Append mode keeps earlier entries. The file is opened and closed again for every
                // message.
                streamW = new StreamWriter(tempPath + "\\" + logFilename, true);
                streamW.AutoFlush = true;
                // The en-GB date and time are followed by the raw millisecond count, so 5 ms
                // prints as ".5" and not ".005".
                string msg = (DateTime.Now.ToString(new CultureInfo("en-GB", false)) + "." + DateTime.Now.Millisecond.ToString(new CultureInfo("en-GB", false))) + " " + logMessage;
                if (ex != null)
                {
                    msg += "\r\n" + ex;
                }
                streamW.WriteLine(msg);
                Console.WriteLine(msg);
            }
            catch
            {
            }
            finally
            {
                if (streamW != null)
                {
                    streamW.Close();
                    streamW = null;
                }
            }
        }
    }
}
