/*
 * Keeps an install referrer and an advertising ID in memory and mirrors both to a small JSON file
 * under Application.persistentDataPath. Initialize sets the file path and loads the file; getters
 * and setters also trigger that load if it has not happened yet. Each setter rewrites the whole
 * file, and only when its value actually changes. Every read and write of the two values goes
 * through one lock.
 */
using System;
using System.IO;
using UnityEngine;

namespace App.Capture
{
    internal static class AttributionCache
    {
        private const string CacheDirectoryName = "IxdaRex";
        private const string CacheFileName = "AttributionCache.json";
        private const string PlaceholderAdvertisingId = "00000000-0000-0000-0000-000000000000";
        private static readonly object Sync = new object();

        /// <summary>
        /// Set once and never cleared, so the file is read at most once per process; Initialize
        /// must run before any getter or setter, because an earlier call loads with a null path,
        /// finds no file and still marks the cache loaded.
        /// </summary>
        private static bool _loaded;
        private static string _installReferrer = string.Empty;
        private static string _advertisingId = string.Empty;
        private static string _filePath;

        public static void Initialize()
        {
            _filePath = Path.Combine(Application.persistentDataPath, CacheDirectoryName, CacheFileName);
            EnsureLoaded();
        }

        public static string GetInstallReferrer()
        {
            EnsureLoaded();
            lock (Sync)
                return _installReferrer ?? string.Empty;
        }

        public static string GetAdvertisingId()
        {
            EnsureLoaded();
            lock (Sync)
                return _advertisingId ?? string.Empty;
        }

        public static void SetInstallReferrer(string value)
        {
            // Null or empty input is ignored, so a stored referrer cannot be cleared through this
            // setter.
            if (string.IsNullOrEmpty(value))
                return;

            EnsureLoaded();

            lock (Sync)
            {
                // Ordinal equality skips the disk write when nothing changed; Persist runs inside
                // the lock, so concurrent setters write the file one at a time.
                if (string.Equals(_installReferrer, value, StringComparison.Ordinal))
                    return;

                _installReferrer = value;
                Persist();
            }
        }

        public static void SetAdvertisingId(string value)
        {
            // Empty input and the placeholder constant, in any letter case, are dropped so they
            // never overwrite a stored ID.
            if (string.IsNullOrEmpty(value) || string.Equals(value, PlaceholderAdvertisingId, StringComparison.OrdinalIgnoreCase))
                return;

            EnsureLoaded();

            lock (Sync)
            {
                if (string.Equals(_advertisingId, value, StringComparison.Ordinal))
                    return;

                _advertisingId = value;
                Persist();
            }
        }

        private static void EnsureLoaded()
        {
            // The first check avoids the lock once loaded; the second, inside the lock, stops two
            // racing threads from both loading.
            if (_loaded)
                return;

            lock (Sync)
            {
                if (_loaded)
                    return;

                LoadLocked();
                _loaded = true;
            }
        }

        private static void LoadLocked()
        {
            try
            {
                var path = GetFilePath();
                if (!File.Exists(path))
                    return;

                var json = File.ReadAllText(path);
                // A null parse result leaves both values as they were, while any read or parse
                // exception resets both to empty.
                var envelope = JsonUtility.FromJson<CacheData>(json);
                if (envelope == null)
                    return;

                _installReferrer = envelope.installReferrer ?? string.Empty;
                _advertisingId = envelope.advertisingId ?? string.Empty;
            }
            catch
            {
                _installReferrer = string.Empty;
                _advertisingId = string.Empty;
            }
        }

        /// <summary>
        /// Writes both current values together; on failure the in-memory values stay updated but
        /// the file keeps its older contents, and the InvalidOperationException below lands in the
        /// same catch.
        /// </summary>
        private static void Persist()
        {
            try
            {
                var path = GetFilePath();
                var directory = Path.GetDirectoryName(path);
                if (directory == null)
                    throw new InvalidOperationException("Invalid attribution cache path.");

                Directory.CreateDirectory(directory);
                var envelope = new CacheData
                {
                    installReferrer = _installReferrer ?? string.Empty,
                    advertisingId = _advertisingId ?? string.Empty
                };

                File.WriteAllText(path, JsonUtility.ToJson(envelope));
            }
            catch
            {
                // Keep attribution work non-fatal. The next successful persist may repair the cache.
            }
        }

        private static string GetFilePath()
        {
            return _filePath ?? string.Empty;
        }

        /// <summary>
        /// JsonUtility serializes these public fields by name, so renaming them changes the file's
        /// keys and values saved under the old names would not be read back.
        /// </summary>
        [Serializable]
        private sealed class CacheData
        {
            public string installReferrer;
            public string advertisingId;
        }
    }
}
