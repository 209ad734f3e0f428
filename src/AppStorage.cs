/*
 * Persists the language code and the user-added DNS entries as indented JSON in a settings file
 * under the roaming application-data folder. Load and Save use the same file, and both swallow
 * every exception, so failures stay silent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GamingDnsChanger;

public sealed class SavedDns
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string P { get; set; } = "";
    public string S { get; set; } = "";
}

public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public List<SavedDns> CustomDns { get; set; } = new();
}

public static class AppStorage
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GamingDnsChanger");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A missing, unreadable or malformed file, or one holding the JSON literal null,
                // all yield default settings.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch { }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // Creating the folder first lets the initial save succeed, and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
