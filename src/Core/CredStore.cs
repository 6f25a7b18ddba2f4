using System.IO;
using System.Text.Json;

namespace DALTAVIO.Core;

/// <summary>The sign-in details last saved, as one record.</summary>
public sealed record SavedCredentials(string Username, string Password, bool Remember, bool AutoLogin, bool SelectMode);

/// <summary>
/// Keeps one sign-in record in the settings folder. It stores what it is given; which password is kept or blanked is
/// the windows' decision.
/// </summary>
public static class CredStore
{
    private static string FilePath => Path.Combine(AppPaths.SettingsDir, "credentials.json");

    public static void Save(string username, string password, bool remember = false, bool autoLogin = false,
        bool selectMode = false)
    {
        // DoLogin calls this outside any try: a record that cannot be written is skipped, not thrown.
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(
                new SavedCredentials(username, password, remember, autoLogin, selectMode)));
        }
        catch { }
    }

    /// <summary>The saved record, or null when nothing was saved or the file cannot be read.</summary>
    public static SavedCredentials? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(FilePath))
                : null;
        }
        catch { return null; }
    }
}
