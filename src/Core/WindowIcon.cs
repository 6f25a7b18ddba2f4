using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DALTAVIO.Core;

public static class WindowIcon
{
    /// <summary>
    /// The first of the paths, taken relative to the program's folder, whose file exists becomes the window's icon;
    /// when none exists, or it cannot be read, the default icon stays.
    /// </summary>
    public static void Apply(Window window, params string[] paths)
    {
        foreach (var p in paths)
        {
            var full = Path.Combine(AppContext.BaseDirectory, p);
            if (!File.Exists(full)) continue;
            try { window.Icon = BitmapFrame.Create(new Uri(full)); }
            catch { }
            return;
        }
    }
}
