/*
 * Reads one document's metadata from the server's documents API, with the tab's cookies synced
 * into CookieManager first, and works out where an item lies on this machine.
 */
using System.Net.Http;
using System.Text.Json;
using Belmetra.Client.Util;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations
{
    public class DocumentOperations
    {
        private readonly WebViewTab tab;
        private readonly CancellationToken token;

        public DocumentOperations(WebViewTab tab, CancellationToken token)
        {
            this.tab = tab;
            this.token = token;
        }

        /// <summary>The server's JSON for the document, its values as JsonElement; null when it fails.</summary>
        public async Task<Dictionary<string, object>> Document(string id)
        {
            string url = WebViewOperations.DocUrl("/api/v1/documents/{id}", new Dictionary<string, object> { { "id", id } });
            try
            {
                await CookieManager.SyncFromWebView2(tab, Base.GetServerUrl(), token).ConfigureAwait(false);
                using var handler = new HttpClientHandler { UseCookies = true, CookieContainer = ItemOperations.cookieContainer(url), AllowAutoRedirect = false };
                using var client = new HttpClient(handler);
                using var response = await client.GetAsync(url, token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Info("Error getting document " + url + ": " + response.StatusCode);
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                return JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting document " + url, ex);
                return null;
            }
        }

        /// <summary>
        /// The item's file on this machine: its originalId when that file exists, else the folder of a
        /// file:// URL with the item's name. Without one, the item's URL, or null when localOnly.
        /// </summary>
        public string? DocumentPath(Item item, bool localOnly = false)
        {
            if (item.originalId != null && File.Exists(item.originalId))
            {
                return item.originalId;
            }
            if (item.url != null && item.url.StartsWith("file://"))
            {
                return Path.Combine(BelmetraUrlParser.Path(item.url), item.name);
            }
            return localOnly ? null : item.url;
        }
    }
}
