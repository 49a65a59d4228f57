/*
 * Tracks per-store health from operation results and pushes it to the web view on a 5-second
 * timer. RecordOperationResult and IsStoreHealthy both take a store ID from the operation URL and
 * share one StoreHealthTracker. The timer callback serializes all tracked health into a
 * storeHealthUpdate message, and Dispose stops the timer.
 */
using System.Text.Json;
using belmetra.Operations;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations;

/// <summary>
///     Manages Outlook store health tracking and notifications to JavaScript.
/// </summary>
public class OutlookHealthManager
{
    private readonly StoreHealthTracker tracker;
    private Timer? pushTimer;
    private readonly WebViewTab webViewTab;

    public OutlookHealthManager(WebViewTab tab)
    {
        webViewTab = tab;
        tracker = new StoreHealthTracker();

        // Send updates every 5 seconds
        pushTimer = new Timer(PushHealthUpdate, null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(5));

        Logger.Info("[Store Manager Debug] OutlookHealthManager initialized with 5-second update interval");
    }

    public void Dispose()
    {
        Logger.Info("[Store Manager Debug] OutlookHealthManager disposing - stopping health updates");
        pushTimer?.Dispose();
        pushTimer = null;
    }

    /// <summary>
    /// Exceptions are caught and logged here because an unhandled exception in a thread-pool timer
    /// callback would end the process.
    /// </summary>
    private void PushHealthUpdate(object? state)
    {
        try
        {
            if (webViewTab != null)
            {
                var message = new
                {
                    type = "storeHealthUpdate",
                    data = tracker.GetAllHealth()
                };
                var json = JsonSerializer.Serialize(message);
                webViewTab.PostWebMessageAsJson(json);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[Store Manager Debug] Error pushing store health update", ex);
        }
    }

    public bool IsStoreHealthy(string url)
    {
        var storeId = GetStoreIdFromUrl(url);
        if (string.IsNullOrEmpty(storeId))
        {
            Logger.Info("[Store Manager Debug] IsStoreHealthy: Unknown store - optimistically healthy");
            return true; // Unknown store - optimistically healthy
        }

        var health = tracker.GetHealth(storeId);
        // A store with no recorded health counts as healthy.
        var isHealthy = health == null || health.IsHealthy;
        Logger.Info($"[Store Manager Debug] IsStoreHealthy: Store '{storeId}' = {isHealthy}");
        return isHealthy;
    }

    public void RecordOperationResult(string url, bool success, TimeSpan duration, bool isTimeout = false)
    {
        var storeId = GetStoreIdFromUrl(url);
        // Results for URLs that yield no store ID are not recorded.
        if (string.IsNullOrEmpty(storeId)) return;

        // A failure counts as a timeout only when isTimeout is set; success wins if both success
        // and isTimeout are true.
        if (success)
        {
            tracker.RecordSuccess(storeId, duration);
            Logger.Info($"[Store Manager Debug] RecordOperationResult: SUCCESS for '{storeId}' ({duration.TotalMilliseconds:F0}ms)");
        }
        else if (isTimeout)
        {
            tracker.RecordTimeout(storeId);
            Logger.Info($"[Store Manager Debug] RecordOperationResult: TIMEOUT for '{storeId}'");
        }
        else
        {
            tracker.RecordFailure(storeId);
            Logger.Info($"[Store Manager Debug] RecordOperationResult: FAILURE for '{storeId}'");
        }
    }

    private static string? GetStoreIdFromUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;

        try
        {
            var protocolIndex = url.IndexOf("://");
            if (protocolIndex < 0) return null;

            var atIndex = url.IndexOf('@', protocolIndex + 3);
            if (atIndex < 0) return null;

            return url.Substring(protocolIndex + 3, atIndex - protocolIndex - 3);
        }
        catch (Exception ex)
        {
            Logger.Error($"Error extracting storeId from URL: {url}", ex);
            return null;
        }
    }
}
