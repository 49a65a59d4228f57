/*
 * Writes each message to the console and appends it with a time stamp to a log file in the temp
 * folder, along with any exception and its stack trace. Each call opens and closes the file, and a
 * file past 100 KB is deleted so the next write starts it afresh.
 */
using System.IO;

namespace galvetia
{
    public class Log
    {
        static List<string> logEntries = new();

        public static void Info(string? text, Exception ee)
        {
            Console.WriteLine(text + ee);
            StreamWriter? o = null;
            try
            {
                // The second argument appends to the existing file or creates a new one.
                o = new StreamWriter(GetLogFile(), true);
                var s = DateTime.Now.ToString("HH:mm:ss");
                o.WriteLine(s + ": " + text);
                if (ee != null)
                {
                    o.Write(ee);
                    o.Write(ee.StackTrace);
                }
            }
            catch (Exception exxx)
            {
                Console.WriteLine($"Error writing log {exxx}");
            }
            finally
            {
                // Closing in finally releases the file even when a write fails.
                if (o != null) o.Close();
            }
        }

        public static void Info(string? text)
        {
            Info(text, null);
        }

        public static void Error(string? text, Exception ex)
        {
            Info(text, ex);
        }

        static string? path;
        static string GetLogFile()
        {
            var d = Path.GetTempPath();

            Directory.CreateDirectory(d);
            path = Path.Combine(d, "lu_log.txt");

            if (File.Exists(path))
            {
                try
                {
                    FileInfo fi = new(path);
                    // 100 * 1024 is 102400 bytes; the check runs before every write, so the file
                    // never grows far beyond that size.
                    if (fi.Length > 100 * 1024)
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception exx)
                {
                    Console.WriteLine($"Error deleting log {path}: {exx}");
                }
            }
            return path;
        }
    }
}
