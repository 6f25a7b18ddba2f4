using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace DALTAVIO.Core;

public static class UpdateService
{
    /// <summary>The program's version, from the project's Version.</summary>
    public static string CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Asks the API server for the product's latest version. A newer one is offered over owner, and Yes opens its
    /// download address; otherwise "up to date" or the failure is shown unless silentIfLatest. It never throws.
    /// </summary>
    public static async Task CheckAndPromptAsync(Window owner, string product, bool silentIfLatest = false)
    {
        try
        {
            var (version, url, error) = await ApiClient.LatestVersionAsync(product);
            if (error != null || !Version.TryParse(version, out var latest))
            {
                if (!silentIfLatest)
                    MessageBox.Show(owner, $"{Lang.T("UpdateFailed")}\n{error}", Lang.T("CheckUpdate"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (latest > Version.Parse(CurrentVersion))
            {
                if (MessageBox.Show(owner, string.Format(Lang.T("UpdateAvailable"), version), Lang.T("CheckUpdate"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
            }
            else if (!silentIfLatest)
            {
                MessageBox.Show(owner, Lang.T("UpToDate"), Lang.T("CheckUpdate"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch { }
    }
}
