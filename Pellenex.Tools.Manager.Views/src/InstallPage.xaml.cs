/*
 * Drives installation and removal of the Pellenex deployment by running the PowerShell scripts in
 * a deploy folder, either found from the app's base directory or chosen by the user. The page
 * holds the chosen deploy folder and licence file in fields. Each control change feeds those
 * fields or the form, and OnInstall turns the form into a setup.ps1 argument string.
 * RunScriptAsync runs the script, streams its output into the log and then calls
 * UpdateInstallEnabled. UpdateInstallEnabled re-derives the button state from the deploy folder
 * and from whether the PellenexApi service exists.
 */
using Pellenex.Tools.Manager.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Pellenex.Tools.Manager.Views;

public sealed partial class InstallPage : Page
{
    private string? _deployDir;
    private string? _licenseFile;

    /// <summary>
    /// Shows the machine code first. When a deploy folder is found, the page pre-fills the folder
    /// box and both port boxes from that folder's configuration. Otherwise the fields keep their
    /// XAML defaults.
    /// </summary>
    public InstallPage()
    {
        InitializeComponent();
        MachineCodeText.Text = MachineCodeProvider.Get();

        string? deployDir = DeployConfig.FindDeployDir(AppContext.BaseDirectory);
        if (deployDir != null)
        {
            _deployDir = deployDir;
            var cfg = DeployConfig.Load(deployDir);
            DeployDirBox.Text = deployDir;
            ApiPortBox.Value = cfg.ApiPort;
            PgPortBox.Value = cfg.PgPort;
        }
        UpdateInstallEnabled();
    }

    /// <summary>
    /// Called after every state change so that the Install button, the warning and the PIN box
    /// always reflect the current deploy folder and service state.
    /// </summary>
    private void UpdateInstallEnabled()
    {
        var ok = _deployDir != null;
        InstallBtn.IsEnabled = ok;
        WarnText.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        if (!ok)
            WarnText.Text = "Deploy klasörü (setup.ps1) bulunamadı — 'Gözat' ile seçin.";
        // An existing PellenexApi service turns the run into an update, and the admin PIN can only
        // be edited on a fresh install.
        var hasApi = ServiceManager.GetState("PellenexApi") != ServiceController.ScStates.NotFound;
        InstallBtn.Content = hasApi ? "Güncelle (veriler korunur)" : "KUR";
        AdminPinBox.IsEnabled = !hasApi;
    }

    /// <summary>
    /// A folder is accepted only if it contains setup.ps1, and accepting it reloads the ports from
    /// that folder's configuration. Cancelling the dialog (null) leaves the current folder, fields
    /// and warning as they were.
    /// </summary>
    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dir = FileDialogs.PickFolder(WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowHandleHost));
        if (dir != null && File.Exists(Path.Combine(dir, "setup.ps1")))
        {
            _deployDir = dir;
            DeployDirBox.Text = dir;
            var cfg = DeployConfig.Load(_deployDir);
            ApiPortBox.Value = cfg.ApiPort;
            PgPortBox.Value = cfg.PgPort;
        }
        else if (dir != null)
        {
            WarnText.Text = "Seçilen klasörde setup.ps1 yok.";
            WarnText.Visibility = Visibility.Visible;
        }
        UpdateInstallEnabled();
    }

    private void OnPickLicense(object sender, RoutedEventArgs e)
    {
        var file = FileDialogs.PickFile(WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowHandleHost), "Lisans dosyası", "*.lic");
        if (file != null)
        {
            _licenseFile = file;
            LicenseBox.Text = file;
        }
    }

    /// <summary>
    /// Reads the selected item's Tag. It falls back to "Standalone" when the combo is null, nothing
    /// is selected, or the Tag is not a string.
    /// </summary>
    private string SelectedRole => (SyncRoleCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "Standalone";

    private void OnSyncRoleChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while either panel is still null, which is the case if the event fires
        // while the XAML is still loading.
        if (BranchPanel == null || CenterPanel == null) return;
        BranchPanel.Visibility = SelectedRole == "Branch" ? Visibility.Visible : Visibility.Collapsed;
        CenterPanel.Visibility = SelectedRole == "Center" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnGenerateKey(object sender, RoutedEventArgs e)
    {
        // Produces 32 random bytes in unpadded base64url form. Base64 gives 44 characters ending
        // in one '=', the trimmed result has 43, and '+' and '/' are swapped for '-' and '_'.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        IncomingApiKeyBox.Text = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_deployDir == null) return;
        // NumberBox values are doubles, so the casts truncate them; 5432.9 becomes 5432. The
        // firewall checkbox maps to 1 or 0, and an unchecked or indeterminate box gives 0.
        var args = $"-ApiPortOverride {(int)ApiPortBox.Value} -PgPortOverride {(int)PgPortBox.Value} -FirewallOverride {(FirewallChk.IsChecked == true ? 1 : 0)}";
        if (_licenseFile != null) args += $" -LicenseFile {Quote(_licenseFile)}";
        // The admin PIN is passed only when non-blank, so a blank box sends no -AdminPin.
        if (!string.IsNullOrWhiteSpace(AdminPinBox.Password)) args += $" -AdminPin {Quote(AdminPinBox.Password)}";

        // Şube modu: Merkeze kayıt (setup.ps1 -SyncRole Branch -CenterUrl ...).
        switch (SelectedRole)
        {
            case "Branch":
                // Each role with a required field stops here with a warning and never starts the
                // script; optional fields are appended only when non-blank.
                if (string.IsNullOrWhiteSpace(CenterUrlBox.Text))
                {
                    ShowWarn("Şube rolü için merkez API adresi zorunlu.");
                    return;
                }
                args += $" -SyncRole Branch -CenterUrl {Quote(CenterUrlBox.Text.Trim())}";
                if (!string.IsNullOrWhiteSpace(SyncApiKeyBox.Text))
                    args += $" -SyncApiKey {Quote(SyncApiKeyBox.Text.Trim())}";
                if (!string.IsNullOrWhiteSpace(BranchIdBox.Text))
                    args += $" -BranchId {Quote(BranchIdBox.Text.Trim())}";
                break;

            // Merkez mod: gelen şube isteklerini doğrular (setup.ps1 -SyncRole Center -IncomingApiKey ...).
            case "Center":
                if (string.IsNullOrWhiteSpace(IncomingApiKeyBox.Text))
                {
                    ShowWarn("Merkez rolü için paylaşımlı sır zorunlu ('Üret' ile oluşturabilirsiniz).");
                    return;
                }
                args += $" -SyncRole Center -IncomingApiKey {Quote(IncomingApiKeyBox.Text.Trim())}";
                if (!string.IsNullOrWhiteSpace(TenantControlBox.Text))
                    args += $" -TenantControlConn {Quote(TenantControlBox.Text.Trim())}";
                break;
            // Standalone: ek SyncRole argumanı yok.
        }

        await RunScriptAsync(Path.Combine(_deployDir, "setup.ps1"), args);
    }

    /// <summary>
    /// Wraps a value in double quotes after removing any embedded quotes. Trailing backslashes are
    /// doubled so they cannot escape the closing quote. For C:\lic\ the trailing count is 1, so the
    /// result is "C:\lic\\".
    /// </summary>
    private static string Quote(string value)
    {
        var v = value.Replace("\"", "");
        var trailing = v.Length - v.TrimEnd('\\').Length;
        return "\"" + v + new string('\\', trailing) + "\"";
    }

    private void ShowWarn(string message)
    {
        WarnText.Text = message;
        WarnText.Visibility = Visibility.Visible;
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        if (_deployDir == null) return;
        // An unchecked box passes an empty argument string, so uninstall.ps1 runs with no
        // switches.
        var args = RemoveDataChk.IsChecked == true ? "-RemoveData" : "";
        await RunScriptAsync(Path.Combine(_deployDir, "uninstall.ps1"), args);
    }

    /// <summary>
    /// Disables both buttons and clears the log before running. OutputLine handlers are marshalled
    /// through DispatcherQueue because the UI text must be changed on the UI thread. Either the
    /// exit code or the exception message is appended to the log.
    /// </summary>
    private async Task RunScriptAsync(string script, string args)
    {
        Busy.IsActive = true;
        InstallBtn.IsEnabled = UninstallBtn.IsEnabled = false;
        LogText.Text = "";
        var runner = new ScriptRunner();
        runner.OutputLine += line => DispatcherQueue.TryEnqueue(() =>
        {
            LogText.Text += line + "\n";
            LogScroll.ChangeView(null, LogScroll.ScrollableHeight, null);
        });
        try
        {
            var code = await runner.RunAsync(script, args);
            LogText.Text += "\n[Çıkış kodu: " + code + "]\n";
        }
        catch (Exception ex)
        {
            LogText.Text += "\n[HATA: " + ex.Message + "]\n";
        }
        finally
        {
            Busy.IsActive = false;
            InstallBtn.IsEnabled = UninstallBtn.IsEnabled = true;
            // After the buttons are re-enabled, this re-checks the deploy folder and service. The
            // button label can switch to update mode once the script has created the service.
            UpdateInstallEnabled();
        }
    }

    private void OnCopyMachineCode(object sender, RoutedEventArgs e)
    {
        // Copies the displayed machine code text, not a freshly computed one, to the system
        // clipboard.
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(MachineCodeText.Text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
    }
}
