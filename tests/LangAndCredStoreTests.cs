/*
 * Checks that the language setting and saved credentials are written under AppPaths.SettingsDir
 * and read back, deleting each file first so that each test starts with nothing saved.
 */
using DALTAVIO.Core;

namespace DALTAVIO.Tests;

public class LangAndCredStoreTests
{
    private static string SettingsFile(string name) => Path.Combine(AppPaths.SettingsDir, name);

    [Fact]
    public void Language_starts_Korean_toggles_with_Changed_and_is_kept_for_the_next_start()
    {
        // With no lang.txt, Load is expected to fall back to Korean.
        File.Delete(SettingsFile("lang.txt"));
        Lang.Load();
        Assert.Equal("로그인", Lang.T("Login"));
        Assert.Equal("NoSuchKey", Lang.T("NoSuchKey"));

        int changed = 0;
        Action onChanged = () => changed++;
        Lang.Changed += onChanged;
        Lang.Toggle();
        Lang.Changed -= onChanged;
        Assert.Equal(1, changed);
        Assert.Equal("Sign in", Lang.T("Login"));

        Lang.Load();
        Assert.Equal("Sign in", Lang.T("Login"));
        // Toggling back leaves the kept language as Korean for later runs.
        Lang.Toggle();
    }

    [Fact]
    public void Credentials_come_back_as_saved_and_null_when_none_or_unreadable()
    {
        File.Delete(SettingsFile("credentials.json"));
        Assert.Null(CredStore.Load());

        CredStore.Save("demo", "demo-pass", remember: true, autoLogin: true);
        var saved = CredStore.Load();
        // The fifth field, which Save is not given, is expected to come back false.
        Assert.Equal(new SavedCredentials("demo", "demo-pass", true, true, false), saved);

        File.WriteAllText(SettingsFile("credentials.json"), "{not json");
        Assert.Null(CredStore.Load());
    }
}
