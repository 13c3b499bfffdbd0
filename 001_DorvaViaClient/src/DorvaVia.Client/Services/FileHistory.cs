using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DorvaVia.Client.Services
{
    /// <summary>The persisted file history (<c>file-history.json</c> in the roaming data folder): the files the user sent or
    /// received, per account, newest last. Capped at <see cref="MaxEntries"/> so the file stays small; <see cref="Clear"/>
    /// drops one account's entries.</summary>
    public static class FileHistory
    {
        /// <summary>
        /// Trimming drops from the front, and entries are appended, so the oldest transfers go
        /// first.
        /// </summary>
        private const int MaxEntries = 2000;
        private static readonly object Gate = new();
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
        private static List<FileHistoryEntry>? _entries;
        private static string? _path;

        /// <summary>Test hook: point the history at a different file and forget anything cached.</summary>
        public static void UseFile(string path)
        {
            lock (Gate)
            {
                _path = path;
                _entries = null;
            }
        }

        /// <summary>
        /// Resolved on first use and then kept, so a path set by UseFile beforehand wins over the
        /// default.
        /// </summary>
        private static string FilePath => _path ??= Path.Combine(AppSettings.FolderPath, "file-history.json");

        /// <summary>
        /// Callers must hold Gate. Loads once and caches. A missing, unreadable or malformed file
        /// yields an empty list, which the next Save writes over.
        /// </summary>
        private static List<FileHistoryEntry> Entries()
        {
            if (_entries != null) return _entries;
            try
            {
                // A file holding JSON null deserializes to null, hence the fallback.
                _entries = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<FileHistoryEntry>>(File.ReadAllText(FilePath)) ?? new List<FileHistoryEntry>()
                    : new List<FileHistoryEntry>();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                _entries = new List<FileHistoryEntry>();
            }
            return _entries;
        }

        /// <summary>
        /// Callers must hold Gate. Rewrites the whole list each time.
        /// </summary>
        private static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_entries, JsonOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // History is best-effort — never fail a transfer over it.
            }
        }

        /// <summary>Record a finished transfer.</summary>
        public static void Add(FileHistoryEntry entry)
        {
            lock (Gate)
            {
                var entries = Entries();
                entries.Add(entry);
                // For example, 2001 entries remove one, at index 0.
                if (entries.Count > MaxEntries) entries.RemoveRange(0, entries.Count - MaxEntries);
                Save();
            }
        }

        /// <summary>The entries for one account (keys compare case-insensitively), newest first.</summary>
        public static List<FileHistoryEntry> For(string account)
        {
            // The comparison below is exact, so only entries stored with an already trimmed,
            // lower-cased Account match.
            var key = account.Trim().ToLowerInvariant();
            // Copied to a new list so callers can use it outside the lock.
            lock (Gate) return Entries().Where(e => e.Account == key).Reverse().ToList();
        }

        /// <summary>Forget one account's history.</summary>
        public static void Clear(string account)
        {
            var key = account.Trim().ToLowerInvariant();
            lock (Gate)
            {
                Entries().RemoveAll(e => e.Account == key);
                Save();
            }
        }
    }
}
