/*
 * Keeps per-store counts of successes, failures and timeouts, plus a running average duration, in
 * a dictionary persisted as indented JSON in stores.json under the data path. The constructor
 * loads the file, and every Record call updates the entry and then rewrites the whole file while
 * holding the lock. Lookups and updates share one lock object, so calls from several threads run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Belmetra.Client;

namespace belmetra.Operations
{
    /// <summary>
    /// Tracks health metrics for search stores
    /// </summary>
    public class StoreHealthTracker
    {
        private readonly string settingsPath;
        private Dictionary<string, StoreHealth> storeHealth;
        private readonly object lockObject = new object();

        public StoreHealthTracker()
        {
            settingsPath = Path.Combine(Base.GetPaths().dataPath, "stores.json");
            storeHealth = new Dictionary<string, StoreHealth>();
            Load();
        }

        /// <summary>
        /// A missing file keeps the current dictionary. A JSON null or a read or parse error leaves
        /// an empty dictionary, so stored history can be lost without an exception.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    storeHealth = JsonSerializer.Deserialize<Dictionary<string, StoreHealth>>(json) ?? new Dictionary<string, StoreHealth>();
                    Logger.Info("Loaded store health from " + settingsPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading store health: " + ex.Message);
                storeHealth = new Dictionary<string, StoreHealth>();
            }
        }

        /// <summary>
        /// Write errors are only printed to the console, so the in-memory counts can get ahead of
        /// the file.
        /// </summary>
        public void Save()
        {
            try
            {
                string folder = Path.GetDirectoryName(settingsPath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(storeHealth, options);
                File.WriteAllText(settingsPath, json);
                Logger.Info("Saved store health to " + settingsPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving store health: " + ex.Message);
            }
        }

        public void RecordSuccess(string storeId, TimeSpan duration)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);
                health.SuccessCount++;
                health.LastAttempt = DateTime.Now;
                
                // The first success sets the average directly. After that, the old mean is
                // weighted by the earlier count: with an average of 100 ms over 1 success, a 200
                // ms call gives (100×1+200)/2 = 150 ms.
                if (health.SuccessCount == 1)
                {
                    health.AvgDurationMs = duration.TotalMilliseconds;
                }
                else
                {
                    // Update running average
                    health.AvgDurationMs = ((health.AvgDurationMs * (health.SuccessCount - 1)) + duration.TotalMilliseconds) / health.SuccessCount;
                }
                
                Save();
            }
        }

        public void RecordTimeout(string storeId)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);
                health.TimeoutCount++;
                health.LastAttempt = DateTime.Now;
                Save();
            }
        }

        public void RecordFailure(string storeId)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);
                health.FailureCount++;
                health.LastAttempt = DateTime.Now;
                Save();
            }
        }

        /// <summary>
        /// Returns the live entry, or null for an unknown id. Its fields can still change after the
        /// lock is released.
        /// </summary>
        public StoreHealth GetHealth(string storeId)
        {
            lock (lockObject)
            {
                return storeHealth.TryGetValue(storeId, out var health) ? health : null;
            }
        }

        public Dictionary<string, StoreHealth> GetAllHealth()
        {
            lock (lockObject)
            {
                // Copies the dictionary but not the StoreHealth objects, which stay shared with
                // the tracker.
                return new Dictionary<string, StoreHealth>(storeHealth);
            }
        }

        /// <summary>
        /// Does not lock itself, so callers must already hold lockObject.
        /// </summary>
        private StoreHealth GetOrCreate(string storeId)
        {
            if (!storeHealth.ContainsKey(storeId))
            {
                storeHealth[storeId] = new StoreHealth
                {
                    SuccessCount = 0,
                    FailureCount = 0,
                    TimeoutCount = 0,
                    LastAttempt = DateTime.Now,
                    AvgDurationMs = 0
                };
            }
            return storeHealth[storeId];
        }

        public class StoreHealth
        {
            public int SuccessCount { get; set; }
            public int FailureCount { get; set; }
            public int TimeoutCount { get; set; }
            public DateTime LastAttempt { get; set; }
            public double AvgDurationMs { get; set; }
            
            /// <summary>
            /// Any second timeout makes a store unhealthy. Otherwise successes must exceed three
            /// times the failures: with 2 failures, 7 successes is healthy and 6 is not.
            /// </summary>
            public bool IsHealthy => TimeoutCount < 2 && (FailureCount == 0 || SuccessCount > FailureCount * 3);
        }
    }
}
