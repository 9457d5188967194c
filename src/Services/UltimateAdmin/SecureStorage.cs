using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;

namespace SpeedMonitor.Services.UltimateAdmin
{
    /// <summary>
    /// Stores a single string dictionary in one file encrypted with DPAPI for the current Windows
    /// user; every operation rereads and rewrites the whole file under one lock.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalvorixSpeedMonitor", "Security");
        private static readonly string StorageFile = Path.Combine(FolderPath, "vault.dat");
        private static readonly object FileLock = new object();

        public static void SaveString(string key, string value)
        {
            lock (FileLock)
            {
                try
                {
                    // CreateDirectory is a no-op when the folder exists; the check only avoids the
                    // call.
                    if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);

                    // If the existing file cannot be read right now, LoadAll throws and the save
                    // is given up, so the other keys in it are not overwritten.
                    var store = LoadAll(forWrite: true);
                    store[key] = value;

                    var json = JsonSerializer.Serialize(store);
                    var dataBytes = Encoding.UTF8.GetBytes(json);
                    var protectedBytes = ProtectedData.Protect(dataBytes, null, DataProtectionScope.CurrentUser);

                    // Failures are swallowed, so callers cannot tell whether a value was
                    // persisted.
                    File.WriteAllBytes(StorageFile, protectedBytes);
                }
                catch (Exception)
                {
                    // Ignore save failures
                }
            }
        }

        public static string? GetString(string key)
        {
            lock (FileLock)
            {
                var store = LoadAll();
                return store.TryGetValue(key, out var val) ? val : null;
            }
        }

        public static void Remove(string key)
        {
            lock (FileLock)
            {
                try
                {
                    var store = LoadAll();
                    // The file is rewritten only when the key was present, so removing a missing
                    // key leaves it untouched.
                    if (store.Remove(key))
                    {
                        var json = JsonSerializer.Serialize(store);
                        var dataBytes = Encoding.UTF8.GetBytes(json);
                        var protectedBytes = ProtectedData.Protect(dataBytes, null, DataProtectionScope.CurrentUser);
                        File.WriteAllBytes(StorageFile, protectedBytes);
                    }
                }
                catch (Exception)
                {
                    // Ignore remove failures
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary for a missing file, a file from another user, or corrupt
        /// JSON. It throws only for a write (forWrite) when the file exists but cannot be read
        /// right now, for example a sharing violation.
        /// </summary>
        private static Dictionary<string, string> LoadAll(bool forWrite = false)
        {
            try
            {
                if (!File.Exists(StorageFile)) return new Dictionary<string, string>();

                var protectedBytes = File.ReadAllBytes(StorageFile);
                var rawBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(rawBytes);
              return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch (Exception ex) when (!forWrite || ex is not (IOException or UnauthorizedAccessException))
            {
                return new Dictionary<string, string>();
            }
        }
    }
}
