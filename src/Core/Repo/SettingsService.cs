/*
 * Loads and saves AppSettings as indented JSON in a JALROREX folder under the user's local
 * application data, and also sets the database path there. LoadOrCreateDefaults must run before
 * Save, because it fills the Paths that Save writes to. If the file is missing, defaults are
 * created and written at once. If the file cannot be read or parsed, defaults are used in memory
 * and the file is left as it was.
 */
using System;
using System.IO;
using System.Text.Json;
using JalroRex.Core.Models;

namespace JalroRex.Core.Repo
{
    public sealed class SettingsService
    {
        public AppPaths Paths { get; } = new AppPaths();
        public AppSettings Current { get; private set; } = new AppSettings();

        public void LoadOrCreateDefaults()
        {
            // AppData\Local\JALROREX
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALROREX");

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(root);

            Paths.AppDataDir = root;
            Paths.SettingsFilePath = Path.Combine(root, "settings.json");
            Paths.DatabasePath = Path.Combine(root, "jalrorex.db");

            if (!File.Exists(Paths.SettingsFilePath))
            {
                Current = new AppSettings();
                Save();
                return;
            }

            try
            {
                var json = File.ReadAllText(Paths.SettingsFilePath);
                // A JSON "null" body deserializes to null and falls back to defaults. Properties
                // missing from the file keep their initializer values.
                Current = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                Current = new AppSettings();
            }
        }

        public void Save()
        {
            // Recreates the folder in case it was removed after loading.
            Directory.CreateDirectory(Paths.AppDataDir!);

            var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Replaces the whole file on each save.
            File.WriteAllText(Paths.SettingsFilePath!, json);
        }
    }
}
