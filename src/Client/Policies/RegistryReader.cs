/*
 * Builds a Policy settings object, either from a JSON file or by merging four Windows registry
 * keys. The parameterless Read creates an empty Policy and has read open the per-user and
 * per-machine keys, first under the plain branch and then under the Policies branch. read hands
 * each key to ReadRegistryKeys, which maps each value name to Policy members through a lowercased
 * switch and then derives two aggregate flags. Boolean values go through asBool, integers through
 * int.TryParse, and strings are stored as read. All four passes fill the same Policy in place, so
 * a value set by one key persists unless a later key names it again.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;

namespace Belmetra.Client.Policies
{
    public class RegistryReader
    {
        /*
         * Command-line
         */
        public Policy Read (string file)
        {
          // Takes the Policy entirely from the JSON text in the file: no registry key is read and
          // the derived Files/Outlook flags are not applied. A missing or unreadable file throws
          // from File.ReadAllText, and malformed JSON throws from the deserializer.
          return JsonSerializer.Deserialize<Policy>(File.ReadAllText(file));
        }

        /*
         * Registry
         */
        public Policy Read ()
        {
            // Starts from the Policy defaults, so any setting that none of the four keys names
            // keeps whatever value a fresh Policy gives it.
            Policy policy = new Policy();

            // Fills the same instance in place; nothing is returned from read, and the merged
            // result is what this method hands back.
            read(policy);

            return policy;
        }

        private void read(Policy policy)
        {
            // Later reads win: the user's and machine's own settings first, the policies last.
            ReadRegistryKeys(Registry.CurrentUser.OpenSubKey("Software\\Belmetra\\Desktop"), policy);
            // OpenSubKey returns null when the key does not exist. ReadRegistryKeys accepts that
            // and then only reruns the derived-flag checks. A value absent from a later key leaves
            // the earlier key's value untouched, because only names present in a key are assigned.
            ReadRegistryKeys(Registry.LocalMachine.OpenSubKey("Software\\Belmetra\\Desktop"), policy);
            ReadRegistryKeys(Registry.CurrentUser.OpenSubKey("Software\\Policies\\Belmetra\\Desktop"), policy);
            ReadRegistryKeys(Registry.LocalMachine.OpenSubKey("Software\\Policies\\Belmetra\\Desktop"), policy);
        }

        /// <summary>
        /// Copies every value of one opened key into policy, then disposes the key, and returns
        /// true when the key held at least one value. Because it mutates the shared policy, calling
        /// it in a different order changes which key wins.
        /// </summary>
        private bool ReadRegistryKeys(RegistryKey key, Policy policy)
        {
            bool found = false;
            // The using statement disposes the registry key when the block ends. A null key is
            // allowed by using and simply skips the loop.
            using (key)
            if (key != null)
            {
                var keys = key.GetValueNames();
                // Names in one key are handled in the order GetValueNames returns them. If two
                // names write the same member, as "p1" and "disableoutlook" both do, the one
                // handled later in that order wins.
                foreach (var currentKey in keys)
                {
                    found = true;
                    // Values of any registry kind are turned into text, so a DWORD 1 becomes "1"
                    // and reaches asBool or int.TryParse as that string. A null value stays null.
                    var value = key.GetValue(currentKey)?.ToString();
                    // Computed for every name, string-valued or not; only the boolean cases read
                    // it.
                    var boolValue = asBool(value);
                    // Lowercasing makes matching case-insensitive, so "License" and "LICENSE" both
                    // reach the "license" case. Names with no matching case are ignored without
                    // error.
                    switch (currentKey.ToLower()) {
                        case "license":
                            // Stored as raw text with no check. A null value overwrites any
                            // license set by an earlier key with null.
                            policy.License = value;
                            break;
                        case "p1":
                            // "p1" writes two members at once. A later "disableoutlook" value can
                            // overwrite DisableOutlook again, and the PST/OST check after the loop
                            // can force it back to true.
                            policy.DisablePST = boolValue;
                            policy.DisableOutlook = boolValue;
                            break;
                        case "p2":
                            policy.DisableExchange = boolValue;
                            break;
                        case "p3":
                            policy.DisablePublicFolder = boolValue;
                            break;
                        case "p4":
                            policy.DisableLocalFiles = boolValue;
                            break;
                        case "p5":
                            policy.DisableNetworkFiles = boolValue;
                            break;
                        case "p6":
                            policy.DisableUpdates = boolValue;
                            break;
                        case "sp":
                            // Paths are stored exactly as read, without validation, expansion or a
                            // check that the folder exists.
                            policy.SettingsPath = value;
                            break;
                        case "ip":
                            policy.IndexPath = value;
                            break;
                        case "p12":
                            policy.DisableIndexing = boolValue;
                            break;
                        case "p13":
                            policy.DisableIndexClearing = boolValue;
                            break;
                        case "p14":
                            policy.DisableIndexPathChange = boolValue;
                            break;
                        case "p15":
                            policy.DisableOptions = boolValue;
                            break;
                        case "p16":
                            policy.DisableIndexingOffline = boolValue;
                            break;
                        case "p26":
                            policy.DisableWizard = boolValue;
                            break;
                        case "p27":
                            policy.DisableAddOutlookStores = boolValue;
                            break;
                        case "p28":
                            policy.DisableAddLocalStores = boolValue;
                            break;
                        case "p29":
                            policy.DisableRemoveStores = boolValue;
                            break;
                        case "p30":
                            policy.EnableStoreResolving = boolValue;
                            break;
                        case "p31":
                            policy.StoreAllPSTs = boolValue;
                            break;
                        case "p33":
                            policy.StorePrimaryExchangeStore = boolValue;
                            break;
                        case "p35":
                            policy.StoreLocalOwnFiles = boolValue;
                            break;
                        case "p36":
                            policy.DisableBelmetraPermanently = boolValue;
                            break;
                        case "stlp":
                            policy.StoreLocalPaths = value;
                            break;
                        case "stmpp":
                            policy.StorePstByPath = value;
                            break;
                        case "p49":
                            policy.DisableAddNetworkFolders = boolValue;
                            break;
                        case "nomappedfiles":
                            policy.DisableMappedFolders = boolValue;
                            break;
                        case "p50":
                            int parsedTime;
                            // If the text is not an integer, for example "ten", the earlier value
                            // is kept rather than cleared. That earlier value is either the
                            // default or one set by a previous key. The other integer cases behave
                            // the same way.
                            if (int.TryParse(value, out parsedTime))
                            {
                                policy.TimeBeforeFirstIndexStart = parsedTime;
                            }
                            break;
                        case "stlpbl":
                            policy.StoreLocalDriveBlacklist = value;
                            break;
                        case "disable_manual_stop":
                            policy.DisableManualIndexStop = boolValue;
                            break;
                        case "disable_manual_start":
                            policy.DisableManualIndexStart = boolValue;
                            break;
                        case "disable_manual_pause":
                            policy.DisableManualIndexPause = boolValue;
                            break;
                        case "result_count":
                            int parsedResultCount;
                            if (int.TryParse(value, out parsedResultCount))
                            {
                                policy.ResultCount = parsedResultCount;
                            }
                            break;
                        case "time_betweenindexing_in_hours":
                            int parsedBetweenIndexTime;
                            if (int.TryParse(value, out parsedBetweenIndexTime))
                            {
                                // A stored "3" becomes 180, so TimeBetweenIndexRuns is kept in
                                // minutes while the registry value is given in hours.
                                policy.TimeBetweenIndexRuns = parsedBetweenIndexTime * 60; //hours to minutes
                            }
                            break;
                        case "indexing_speed_1_to_20":
                            int parsedSpeed;
                            if (int.TryParse(value, out parsedSpeed))
                            {
                                // Stored as parsed with no range check, so "25" yields 25.
                                policy.IndexingSpeed = parsedSpeed;
                            }
                            break;
                        case "disable_indexing_speed":
                            policy.DisableIndexingSpeed = boolValue;
                            break;
                        case "disableindexattachments":
                            policy.DisableIndexAttachments = boolValue;
                            break;
                        case "disablesystraypopups":
                            policy.DisableSystrayPopups = boolValue;
                            break;
                        case "disablereindexing":
                            policy.DisableReindexing = boolValue;
                            break;
                        case "disableprevieworiginal":
                            policy.DisablePreviewingOriginalFile = boolValue;
                            break;
                        case "disableopenoutlook":
                            policy.DisableOpenOutlook = boolValue;
                            break;
                        case "disableglobalshortcut":
                            policy.DisableGlobalShortcut = boolValue;
                            break;
                        case "disablenotificationicon":
                            policy.DisableNotificationIcon = boolValue;
                            break;
                        case "indexschedule":
                            policy.IndexSchedule = value;
                            break;
                        case "disableindexschedule":
                            policy.DisableIndexSchedule = boolValue;
                            break;
                        case "exchangeserver":
                            policy.ExchangeServer = value;
                            break;
                        case "storeost":
                            policy.StoreOST = boolValue;
                            break;
                        case "exitonclose":
                            policy.ExitOnClose = boolValue;
                            break;
                        case "hotkey":
                            policy.Hotkey = value;
                            break;
                        case "disableo365":
                            policy.DisableO365 = boolValue;
                            break;
                        case "disablefiles":
                            policy.DisableFiles = boolValue;
                            break;
                        case "disableoutlook":
                            policy.DisableOutlook = boolValue;
                            break;
                        case "disableost":
                            policy.DisableOST = boolValue;
                            break;
                        case "noindexflag":
                            policy.NoIndexBetween = boolValue;
                            break;
                        case "noindexstart":
                            int parsedNoIndexStart;
                            if (int.TryParse(value, out parsedNoIndexStart))
                            {
                                // The start and end values are parsed independently of each other
                                // and of the noindexflag switch. Any one of them can be set or
                                // skipped without affecting the others.
                                policy.NoIndexStart = parsedNoIndexStart;
                            }
                            break;
                        case "noindexend":
                            int parsedNoIndexEnd;
                            if (int.TryParse(value, out parsedNoIndexEnd))
                            {
                                policy.NoIndexEnd = parsedNoIndexEnd;
                            }
                            break;
                        case "indexonlyflag":
                            policy.IndexOnlyBetween = boolValue;
                            break;
                        case "indexonlystart":
                            int parsedIndexOnlyStart;
                            if (int.TryParse(value, out parsedIndexOnlyStart))
                            {
                                policy.IndexOnlyStart = parsedIndexOnlyStart;
                            }
                            break;
                        case "indexonlyend":
                            int parsedIndexOnlyEnd;
                            if (int.TryParse(value, out parsedIndexOnlyEnd))
                            {
                                policy.IndexOnlyEnd = parsedIndexOnlyEnd;
                            }
                            break;
                        case "p45":
                            policy.DisableChangeNetworkDetection = boolValue;
                            break;
                        case "p46":
                            policy.NetworkDetection = value;
                            break;
                        case "p38":
                            policy.DisableAnalytics = boolValue;
                            break;
                        case "p40":
                            policy.DisableChangeArchiveDetection = boolValue;
                            break;
                        case "p41":
                            policy.ArchiveDetectionOnStart = boolValue;
                            break;
                        case "p41outlook":
                            policy.ArchiveDetectionOnStartOutlook = boolValue;
                            break;
                        case "p41filesystem":
                            policy.ArchiveDetectionOnStartFilesystem = boolValue;
                            break;
                        case "p41remove":
                            policy.ArchiveDetectionOnStartRemove = boolValue;
                            break;
                        case "p42":
                            policy.ArchiveDetectionOnStartConfirmation = boolValue;
                            break;
                        case "p44":
                            policy.AddNewArchivesToIndex = boolValue;
                            break;
                        case "sif":
                            policy.SharedIndexFixed = boolValue;
                            break;
                        case "siu":
                            policy.SharedIndexUsed = boolValue;
                            break;
                        case "sip":
                            policy.SharedIndexPath = value;
                            break;
                        case "disablechangesettingslocation":
                            policy.DisableChangeSettingsLocation = boolValue;
                            break;
                        case "disabletags":
                            policy.DisableTags = boolValue;
                            break;
                        case "disableai":
                            policy.DisableAi = boolValue;
                            break;
                        case "disableocr":
                            policy.DisableOcr = boolValue;
                            break;
                        case "blockexternalcontent":
                            policy.BlockExternalContent = boolValue;
                            break;
                        case "blocklinks":
                            policy.BlockLinks = boolValue;
                            break;
                        case "disablereport":
                            policy.DisableReport = boolValue;
                            break;
                        case "disablebelmetraserver":
                            policy.DisableBelmetraServer = boolValue;
                            break;
                        case "belmetraserver":
                            policy.BelmetraServer = value;
                            break;
                        case "disablesharedindex":
                            policy.DisableSharedIndex = boolValue;
                            break;
                        case "disableexportsettings":
                            policy.DisableExportSettings = boolValue;
                            break;
                    }
                }
            }
            // Runs after every key, including a missing one, so the aggregate is rechecked against
            // the merged state so far. It only ever sets DisableFiles to true. If an earlier key
            // caused it and a later key turns DisableLocalFiles off, DisableFiles stays true
            // unless a "disablefiles" value resets it.
            if (policy.DisableLocalFiles && policy.DisableNetworkFiles)
            {
                policy.DisableFiles = true;
            }

            // Same rule for Outlook. For example, "p1"=1 followed in a later key by
            // "disableoutlook"=0 and "disableost"=1 ends with DisableOutlook true again, because
            // DisablePST is still true from "p1".
            if (policy.DisablePST && policy.DisableOST)
            {
                policy.DisableOutlook = true;
            }
            // The result reflects only whether this one key had values, not whether any of them
            // matched a known name.
            return found;
        }

        /// <summary>
        /// Accepts exactly "1", or "yes", "true" or "on" in any letter case. Everything else is
        /// false, such as "0", "2" or "true " with a trailing space.
        /// </summary>
        private bool asBool(string value)
        {
            // A null value maps to false, so it switches a boolean setting off instead of leaving
            // the earlier key's value in place.
            if (value == null) {
                return false;
            }
            try {
                return ("1".Equals(value) || "yes".Equals(value, StringComparison.OrdinalIgnoreCase) || "true".Equals(value, StringComparison.OrdinalIgnoreCase) || "On".Equals(value, StringComparison.OrdinalIgnoreCase));
            } catch (Exception e) {
                Console.WriteLine("Error getting Registry path" + e);
                return false;
            }
        }
    }
}
