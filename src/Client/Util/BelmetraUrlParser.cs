/*
 * Reads the local folder out of an item URL: a management URL names it as
 * ".../d/FILE/<folder>/<name>" (URL-encoded), a plain file:// URL as its own path.
 * The callers add the item's name.
 */
using System.Net;

namespace Belmetra.Client.Util
{
    internal static class BelmetraUrlParser
    {
        private const string FileMarker = "/d/FILE/";

        public static string Path(string url)
        {
            int marker = url.IndexOf(FileMarker, StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                string folderAndName = url.Substring(marker + FileMarker.Length);
                return WebUtility.UrlDecode(folderAndName.Substring(0, Math.Max(0, folderAndName.LastIndexOf('/'))));
            }
            return System.IO.Path.GetDirectoryName(new Uri(url).LocalPath);
        }
    }
}
