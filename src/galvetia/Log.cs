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
            StreamWriter? writer = null;
            try
            {
                // The second argument appends to the existing file or creates a new one.
                writer = new StreamWriter(GetLogFile(), true);
                var time = DateTime.Now.ToString("HH:mm:ss");
                writer.WriteLine(time + ": " + text);
                if (ee != null)
                {
                    writer.Write(ee);
                    writer.Write(ee.StackTrace);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing log {ex}");
            }
            finally
            {
                // Closing in finally releases the file even when a write fails.
                if (writer != null) writer.Close();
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
            var tempFolder = Path.GetTempPath();

            Directory.CreateDirectory(tempFolder);
            path = Path.Combine(tempFolder, "lu_log.txt");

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
                catch (Exception ex)
                {
                    Console.WriteLine($"Error deleting log {path}: {ex}");
                }
            }
            return path;
        }
    }
}
