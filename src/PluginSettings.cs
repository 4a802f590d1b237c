/*
 * Holds the plugin's user preferences and persists them as indented JSON in a TorbeRel folder
 * under the roaming application-data directory. Load and Save both go through GetSettingsPath,
 * which creates that folder on demand. Load returns defaults when the file is absent or
 * unreadable. It also replaces null strings and near-zero arrow sizes left by deserialization, so
 * callers can use each string property without null checks. Save discards every error silently.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TorbeRel
{
    /// <summary>
    /// Plugin settings serialized as JSON.
    /// Stores user preferences for import, marking, and export.
    /// </summary>
    public class PluginSettings
    {
        public string SdrFilePath { get; set; } = "";
        public double SelectedScale { get; set; } = 200.0;
        public double BaseTextHeight { get; set; } = 2.5;
        public BasePointType BaseType { get; set; } = BasePointType.Block;

        public bool DrawSquare { get; set; } = true;
        public bool DrawCenter { get; set; } = true;
        public bool DrawDeviations { get; set; } = true;
        public int PileType { get; set; } = 0;

        // Persisted key parameters
        public string SelectedSizeStr { get; set; } = "Авто";
        public int SdrContentType { get; set; } = 0;
        public bool DrawHeightDeviations { get; set; } = false;
        public bool DrawProjectPoints { get; set; } = false;
        public int SurveySourceType { get; set; } = 0;
        public bool DrawSurveyPoints { get; set; } = true;

        public double? FixedPileSize { get; set; } = null;

        public string LayerPoints { get; set; } = "Новые точки";
        public string LayerPiles { get; set; } = "Новые сваи";
        public string LayerDeviations { get; set; } = "Отклонения";
        public string LayerProjectPoints { get; set; } = "Проектные точки";

        // Arrow sizes for deviations
        public double ArrowLengthMm { get; set; } = 6.0;
        public double ArrowHeadMm { get; set; } = 2.0;
        public double ArrowAngleRad { get; set; } = 2.88; // ~165 degrees in radians

        // License info
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// Returns the absolute path to the settings file.
        /// </summary>
        private static string GetSettingsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "TorbeRel");
            // The folder is created here, on every path lookup, so both Load and Save can assume
            // it exists.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, "settings.json");
        }

        /// <summary>
        /// Loads settings from disk. Returns new PluginSettings if no file exists.
        /// </summary>
        public static PluginSettings Load()
        {
            string path = GetSettingsPath();
            // With no file yet, all property initializers supply the defaults.
            if (!File.Exists(path))
            {
                return new PluginSettings();
            }

            try
            {
                string json = File.ReadAllText(path);
                // The deserializer starts from the parameterless constructor, so properties
                // missing from the JSON keep their initializer values. An explicit null in the
                // JSON overrides them, which the checks below undo. A file holding just the
                // literal null deserializes to null and falls back to a new instance.
                var loaded = JsonSerializer.Deserialize<PluginSettings>(json) ?? new PluginSettings();
                if (loaded.SelectedSizeStr == null) loaded.SelectedSizeStr = "Авто";
                if (loaded.LicenseKey == null) loaded.LicenseKey = "";
                if (loaded.LayerPoints == null) loaded.LayerPoints = "Новые точки";
                if (loaded.LayerPiles == null) loaded.LayerPiles = "Новые сваи";
                if (loaded.LayerDeviations == null) loaded.LayerDeviations = "Отклонения";
                if (loaded.LayerProjectPoints == null) loaded.LayerProjectPoints = "Проектные точки";
                if (loaded.SdrFilePath == null) loaded.SdrFilePath = "";
                // The 0.01 threshold catches zero, negative and tiny values. For example, 0 or
                // 0.005 becomes 6.0 and 0.02 is kept.
                if (loaded.ArrowLengthMm <= 0.01) loaded.ArrowLengthMm = 6.0;
                if (loaded.ArrowHeadMm <= 0.01) loaded.ArrowHeadMm = 2.0;
                return loaded;
            }
            catch
            {
                // Malformed JSON or a read error discards the whole file, including LicenseKey, so
                // IsLicenseValid then reports false.
                return new PluginSettings();
            }
        }

        /// <summary>
        /// Saves current settings to disk.
        /// </summary>
        public void Save()
        {
            string path = GetSettingsPath();
            try
            {
                // The whole instance is written, including LicenseKey and the nullable
                // FixedPileSize.
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch
            {
                // Ignore save errors - non-critical
            }
        }
    }
}
