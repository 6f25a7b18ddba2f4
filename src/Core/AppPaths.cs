using System;
using System.IO;

namespace DALTAVIO.Core;

/// <summary>
/// The program's settings folder under the user's application data. Lang, CredStore and WgService keep their files
/// here; it is read on every use so that a changed profile folder is followed.
/// </summary>
internal static class AppPaths
{
    public static string SettingsDir => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALTAVIO")).FullName;
}
