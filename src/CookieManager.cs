/*
 * Keeps a per-server cookie store in memory and saves it to cookies.dat in the roaming settings
 * folder as JSON, encrypted with Windows DPAPI for the current user. Each server is keyed by its
 * host plus any non-default port. LoadCookies replaces the whole cache from disk. StoreCookies,
 * SyncFromWebView2 and the clear methods change the cache and then call SaveCookies, which writes
 * the file or deletes it when nothing is left. GetCookieHeader and GetCookies read from the cache.
 * Every access to the shared dictionary happens under one lock, while disk work and logging happen
 * outside it.
 */
using Belmetra.Client.Webview;
using Belmetra.Client;
using System.Net;
using System.Text;
using System.Text.Json;


internal class CookieManager
{
    /// <summary>
    /// Guards _cookieCache; each method holds it only for dictionary work, so file I/O and
    /// encryption never run while it is held.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// The outer key is host[:port] as built by hostAndPort, and the inner map is cookie name to
    /// value; a later value for the same name replaces the earlier one.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> _cookieCache = new();


    // Load cookies from disk.
    public static void LoadCookies()
    {
        // A failure in reading, decrypting or parsing the file is logged and leaves the cache as
        // it was.
        try
        {
            var paths = Base.GetPaths();
            var cookiePath = Path.Combine(paths.roamingSettingsPath, "cookies.dat");


            if (File.Exists(cookiePath))
            {
                var encryptedData = File.ReadAllBytes(cookiePath);
                var decryptedData = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // A file holding JSON null yields an empty store rather than a null cache.
                var cookies = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(Encoding.UTF8.GetString(decryptedData)) ?? new Dictionary<string, Dictionary<string, string>>();


                lock (_lock)
                {
                    // The whole dictionary is swapped rather than merged, so any cookies stored
                    // before loading are dropped.
                    _cookieCache = cookies;
                }

                Logger.Info("(Server) Cookies loaded securely.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("(Server) Failed to load cookies: ", ex);
        }
    }


    // Save cookies to disk securely.
    private static void SaveCookies()
    {
        try
        {
            var paths = Base.GetPaths();
            var appDataPath = paths.roamingSettingsPath;

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
                Logger.Info("(Server) Created directory for cookies.");
            }

            var cookiePath = Path.Combine(appDataPath, "cookies.dat");
            bool hasNoCookies;
            string? plainText = null;

            // Serializing under the lock gives a snapshot consistent with concurrent StoreCookies
            // calls; encryption and writing then run outside it.
            lock (_lock)
            {
                // Check if there are no cookies stored
                hasNoCookies = _cookieCache.Count == 0 || _cookieCache.All(s => s.Value.Count == 0);

                if (!hasNoCookies)
                {
                    plainText = JsonSerializer.Serialize(_cookieCache);
                }
            }

            // If no cookies, delete file if it exists
            if (hasNoCookies)
            {
                if (File.Exists(cookiePath))
                {
                    File.Delete(cookiePath);
                    Logger.Info("(Server) No cookies to save, deleted the cookie file.");
                }
                return; // Exit early  
            }

            // CurrentUser scope ties the file to this Windows account; LoadCookies under another
            // account fails to decrypt and only logs.
            var encryptedData = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText!), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The whole file is replaced on every save.
            File.WriteAllBytes(cookiePath, encryptedData);
            Logger.Info("(Server) Cookies saved securely.");

        }
        catch (Exception ex)
        {
            Logger.Error("(Server) Failed to save cookies: ", ex);
        }
    }


    public static void StoreCookie(string server, string name, string value)
    {
        // Wraps the single pair in a one-element collection, so the filtering and saving rules of
        // StoreCookies apply to it too.
        StoreCookies(server, [(name, value)]);
    }

    public static void StoreCookies(string server, IEnumerable<(string name, string value)> cookies)
    {
        // hostAndPort throws ArgumentException for an empty or non-absolute URL, so those inputs
        // raise an exception instead of being skipped.
        var hostAndPort = CookieManager.hostAndPort(server);
        if (string.IsNullOrWhiteSpace(hostAndPort)) return;

        bool modified = false;
        lock (_lock)
        {
            // The host entry is created even when every pair is later skipped, which leaves an
            // empty map that SaveCookies treats as no cookies.
            if (!_cookieCache.ContainsKey(hostAndPort))
                _cookieCache[hostAndPort] = new Dictionary<string, string>();
            foreach (var (name, value) in cookies)
            {
                // Expires, SameSite and Path are skipped by exact, case-sensitive match, so a pair
                // named "path" is still stored; GetCookies filters the same names ignoring case.
                if (string.IsNullOrWhiteSpace(name) ||
                    name == "Expires" || name == "SameSite" || name == "Path")
                    continue;

                _cookieCache[hostAndPort][name] = value;
                modified = true;
            }
        }
        // Saving runs only when at least one pair was stored, happens outside the lock, and writes
        // the whole store each time.
        if (modified)
            SaveCookies();
    }

    /// <summary>
    /// Copies the cookies a WebView2 tab returns for serverUrl into this store, so that
    /// GetCookieHeader and GetCookies return them afterwards; in fat-client mode, or with no tab,
    /// it returns without changing anything.
    /// </summary>
    public static async Task SyncFromWebView2(WebViewTab? tab, string serverUrl, CancellationToken cancellationToken = default)
    {
        // Skip if running as fat client or no tab available
        if (Base.IsFatClient() || tab == null)
        {
            Logger.Info("[Cookie Sync] Skipping cookie sync - fat client or no tab available");
            return;
        }

        try
        {
            Logger.Info("[Cookie Sync] Syncing cookies from WebView2 for " + serverUrl);
            cancellationToken.ThrowIfCancellationRequested();

            // Get cookies from WebView2 on the UI thread via Dispatcher
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Logger.Error("[Cookie Sync] Application dispatcher not available");
                return;
            }

            // InvokeAsync returns a dispatcher operation that wraps the lambda's Task. The first
            // await runs the lambda on the UI thread and yields that task, and the second await
            // yields the cookie list.
            var cookies = await await dispatcher.InvokeAsync(async () =>
            {
                return await tab.GetCookiesNoDispatch(serverUrl);
            });

            if (cookies == null)
            {
                Logger.Error("[Cookie Sync] Failed to retrieve cookies from WebView2");
                return;
            }

            Logger.Info($"[Cookie Sync] Retrieved {cookies.Count} cookies from WebView2");
            cancellationToken.ThrowIfCancellationRequested();

            // Convert to IEnumerable for StoreCookies
            var cookieTuples = cookies
                .Where(c => c.Name != "Expires" && c.Name != "SameSite" && c.Name != "Path")
                .Select(c => (c.Name, c.Value))
                .ToList();

            // Store in C# CookieManager
            StoreCookies(serverUrl, cookieTuples);
            Logger.Info($"[Cookie Sync] Cookie sync completed successfully");
        }
        catch (TaskCanceledException)
        {
            // Only TaskCanceledException reaches the caller; every other exception is logged and
            // swallowed.
            throw; // Re-throw cancellation
        }
        catch (Exception ex)
        {
            // Log error but don't throw - downloads can still proceed
            Logger.Error("[Cookie Sync] Failed to sync cookies from WebView2 - downloads may use stale cookies", ex);
        }
    }

    /// <summary>
    /// Joins the stored pairs as name=value separated by "; " in dictionary order, e.g. sid=1 and
    /// lang=en give "sid=1; lang=en"; a host with nothing stored gives an empty string, and values
    /// are sent exactly as stored.
    /// </summary>
    public static string GetCookieHeader(string server)
    {
        var hostAndPort = CookieManager.hostAndPort(server);

        lock (_lock)
        {
            if (!_cookieCache.TryGetValue(hostAndPort, out var cookies) || cookies.Count == 0)
                return string.Empty;
            return string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value}"));
        }
    }

    public static void ClearCookies(string server)
    {
        bool cookiesCleared;
        lock (_lock)
            cookiesCleared = _cookieCache.Remove(hostAndPort(server));

        if (cookiesCleared)
            SaveCookies();
    }

    public static void ClearAllCookies()
    {
        lock (_lock)
            _cookieCache.Clear();
        // Saves even when the cache was already empty, which deletes cookies.dat if it exists.
        SaveCookies();
    }

    public static void Shutdown()
    {
        // Writes the current cache once more, so the file matches memory at exit.
        SaveCookies();
        Belmetra.Client.Logger.Info("(Server) CookieManager shutdown completed.");
    }

    /// <summary>
    /// Gets the cookies stored for the host of the specified URL.
    /// </summary>
    /// <remarks>The cached cookies are copied and returned with the host as domain and "/" as path;
    /// entries named Expires, SameSite or Path are left out.</remarks>
    /// <param name="url">The URL string representing the host. Cannot be null or empty.</param>
    /// <returns>A list of cookies for the specified host. If no cookies are found, the list will be empty.</returns>
    /// <exception cref="ArgumentException">Thrown when the URL is null, empty, consists only of whitespace, or is not a valid absolute URL.</exception>
    internal static List<Cookie> GetCookies(String url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("Server URL cannot be null or empty.", nameof(url));

        var hostAndPort = CookieManager.hostAndPort(url);
        // DnsSafeHost drops the port, so a URL on example.com:8443 gives domain example.com while
        // the lookup key keeps ":8443".
        string domain = new Uri(url).DnsSafeHost;

        Dictionary<string, string> cookieSnapshot;
        List<Cookie> cookies;


        lock (_lock)
        {
            if (!_cookieCache.TryGetValue(hostAndPort, out var cookieValues) || cookieValues.Count == 0)
            {
                Belmetra.Client.Logger.Info("No cookies found in cache for host: " + hostAndPort);
                return new List<Cookie>();
            }
            // Copy then process outside the lock to promote concurrency
            cookieSnapshot = new Dictionary<string,string>(cookieValues);
        }

        // Unlike StoreCookies, this filter ignores case, so names such as "path" or "EXPIRES"
        // stored earlier are left out here.
        HashSet<string> excludedCookieNames = new(StringComparer.OrdinalIgnoreCase) { "Expires", "SameSite", "Path" };
        // Every cookie gets path "/" and the URL's host as its domain, because the store keeps no
        // cookie attributes.
        cookies = cookieSnapshot
            .Where(kv => !excludedCookieNames.Contains(kv.Key))
            .Select(kv => new Cookie
            {
                Name = kv.Key,
                Value = kv.Value,
                Domain = domain,
                Path = "/"
            })
            .ToList();

        Logger.Info($"Retrieved {cookies.Count} cookies for host: {hostAndPort} (domain: {domain})");
        return cookies;
    }

    private static string hostAndPort(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL cannot be null or empty.", nameof(url));

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException("Invalid URL format.", nameof(url));

        return uri.DnsSafeHost + (uri.IsDefaultPort ? string.Empty : $":{uri.Port}");
    }
}
