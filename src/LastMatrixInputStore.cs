/*
 * Holds the latest matrix input snapshot in memory and mirrors it to indented JSON at
 * AppPaths.LastMatrixInput. Load fills Current from disk, and Save replaces it and writes it back,
 * with file errors swallowed in both.
 */
using System.IO;
using System.Text.Json;

namespace LaserQuotingApp
{
    public static class LastMatrixInputStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
        };

        public static LastMatrixSnapshot? Current { get; private set; }

        public static void Load()
        {
            try
            {
                // A missing file leaves Current as it was rather than clearing it.
                if (!File.Exists(AppPaths.LastMatrixInput))
                {
                    return;
                }

                string json = File.ReadAllText(AppPaths.LastMatrixInput);
                Current = JsonSerializer.Deserialize<LastMatrixSnapshot>(json);
            }
            catch
            {
                // Unreadable or malformed JSON resets Current to null.
                Current = null;
            }
        }

        public static void Save(LastMatrixSnapshot? snapshot)
        {
            // A null snapshot is ignored, so Current keeps its previous value.
            if (snapshot == null)
            {
                return;
            }

            // This is set before writing, so the in-memory value is updated even when the write
            // fails.
            Current = snapshot;

            try
            {
                string json = JsonSerializer.Serialize(snapshot, JsonOptions);
                AppPaths.WriteAtomic(AppPaths.LastMatrixInput, json);
            }
            catch
            {
                // Persisting the snapshot is a convenience; failures should not crash calculations.
            }
        }
    }
}
