/*
 * Turns one file path or a list of paths into a small parameter object. It keeps only the file
 * name for a single path, or only the count for several paths.
 */
namespace Belmetra.Client.Webview
{
    using System.Collections.Generic;
    using System.IO;

    public class MessageParams
    {
        public string Name
        {
            get;
            set;
        }

        public int Count
        {
            get;
            set;
        }

        /// <summary>
        /// Any exception from GetFileName is swallowed, so a path it rejects leaves Name null, as
        /// does null input.
        /// </summary>
        public static MessageParams from(string s)
        {
            var args = new MessageParams();
            try
            {
                if (s != null)
                    args.Name = Path.GetFileName(s);
            }
            catch (System.Exception)
            {
                // Ignore errors when parsing file paths
            }

            return args;
        }

        public static MessageParams from(List<string> strings)
        {
            var args = new MessageParams();
            try
            {
                if (strings != null)
                {
                    // For example, one path "C:\a\b.txt" gives Name "b.txt" with Count 0, three
                    // paths give Count 3 with Name null, and an empty list leaves both at
                    // defaults.
                    if (strings.Count == 1)
                        args.Name = Path.GetFileName(strings[0]);
                    else if (strings.Count > 1)
                        args.Count = strings.Count;
                }
            }
            catch (System.Exception)
            {
                // Ignore errors when parsing file paths
            }

            return args;
        }
    }
}
