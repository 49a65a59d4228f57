/*
 * Finds Outlook folders by name within a store and caches only the folder's EntryID, keyed by path
 * and store ID. GetFolderByPath fills the cache. It also stores null when a completed search finds
 * nothing, and StoresFor uses those null entries to leave out stores already known to lack the
 * path.
 */
using Microsoft.Office.Interop.Outlook;

namespace Belmetra.Client.Operations;

public class OutlookFolderCache
{
    private readonly Dictionary<(string FolderPath, string StoreId), string?> _folderEntryIdCache = new();

    public IEnumerable<Store> StoresFor(Stores stores, string path)
    {
        // A store with no cache entry for this path is kept, because it has not been searched yet.
        return stores.Cast<Store>().ToList()
            .Where(store => !_folderEntryIdCache.TryGetValue((path, store.StoreID), out var folderEntryId) ||
                            folderEntryId != null);
    }

    public MAPIFolder? GetFolderByPath(NameSpace mapiNamespace, Store? store, string path)
    {
        if (store == null || string.IsNullOrEmpty(path)) return null;

        var cacheKey = (FolderPath: path, StoreId: store.StoreID);

        if (_folderEntryIdCache.TryGetValue(cacheKey, out var cachedEntryId))
            return cachedEntryId != null ? mapiNamespace.GetFolderFromID(cachedEntryId, store.StoreID) : null;

        try
        {
            var adjustedPath = AdjustPathForStore(store, path);
            // The search compares folder names, not full paths. It walks depth-first from the root
            // folder and returns the first folder whose Name matches adjustedPath, ignoring case.
            var folder = FindFolderByPath(store.GetRootFolder(), adjustedPath);
            if (folder != null)
            {
                _folderEntryIdCache[cacheKey] = folder.EntryID;
                return folder;
            }
        }
        catch
        {
            // A failed walk is not cached, so the next lookup tries again.
            return null;
        }

        _folderEntryIdCache[cacheKey] = null;
        return null;
    }

    private static string AdjustPathForStore(Store store, string path)
    {
        if ((store.ExchangeStoreType == OlExchangeStoreType.olExchangePublicFolder ||
             store.ExchangeStoreType == OlExchangeStoreType.olAdditionalExchangeMailbox) &&
            path.Contains("/"))
            return path[(path.IndexOf('/') + 1)..];
        return path;
    }

    private static MAPIFolder? FindFolderByPath(MAPIFolder? parentFolder, string targetPath)
    {
        if (parentFolder == null) return null;

        if (parentFolder.Name.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
            return parentFolder;

        foreach (MAPIFolder childFolder in parentFolder.Folders)
            if (FindFolderByPath(childFolder, targetPath) is { } foundFolder)
                return foundFolder;

        return null;
    }
}
