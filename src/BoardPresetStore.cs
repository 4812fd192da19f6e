/*
 * Keeps one board preset in memory and mirrors it to the JSON file at AppPaths.BoardPresets. Load
 * replaces Current only when the file exists and deserialises to non-null, so a missing, corrupt
 * or null file keeps the previous value.
 */
using System.IO;
using System.Text.Json;

namespace LaserQuotingApp
{
    public static class BoardPresetStore
    {
        /// <summary>当前板型预设；没读到文件时为 3000 × 1500、0 工时、无备注。</summary>
        public static BoardPreset Current { get; private set; } = new();

        public static void Load()
        {
            try
            {
                if (!File.Exists(AppPaths.BoardPresets))
                {
                    return;
                }

                Current = JsonSerializer.Deserialize<BoardPreset>(File.ReadAllText(AppPaths.BoardPresets), GlobalDatabase.JsonOptions) ?? Current;
            }
            catch
            {
                // 文件损坏时保留当前值。
            }
        }

        public static void Save(BoardPreset preset)
        {
            // Set before writing, so Current changes even when the write fails.
            Current = preset;
            try
            {
                AppPaths.WriteAtomic(AppPaths.BoardPresets, JsonSerializer.Serialize(preset, GlobalDatabase.JsonOptions));
            }
            catch
            {
                // 预设落盘只是便利，写失败不打断报价。
            }
        }
    }
}
