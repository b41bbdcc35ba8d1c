/*
 * Tests the setup program's window and Package against a new temp XDG_DATA_HOME for each test.
 * Install is expected to fail partway and roll back, leaving no agent executable behind; uninstall
 * is expected to remove the agent's files and uninstall key but keep VellaTec.exe.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using VellaTec;
using Xunit;

public class SetupTests {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data folder.
    /// </summary>
    public SetupTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ui.TempFolder()); }

    [Fact] public void CheckPassesWithThePinnedAgent() { Assert.Equal(0, SetupWindow.Main(new[] { "--check" })); }

    /// <summary>Jobs 15 and 17: the printer count, then Kur / Güncelle runs the real install until a Windows-only step throws and rolls back.</summary>
    [Fact] public void WindowCountsPrintersAndInstallRollsBack() {
        Form shown = Ui.OnUi(() => { SetupWindow window = new SetupWindow(); window.Show(); return window; }); Label status = Ui.Field<Label>(shown, "status");
        Assert.StartsWith("1 fiziksel yazıcı", Ui.Until(() => status.Text.Contains("yazıcı") ? status.Text : null));
        // Install is clicked and Close called in one UI callback; the test expects the busy flag
        // to keep the window visible.
        bool closedWhileBusy = true; shown.Invoke(new Action(delegate { Ui.Field<Button>(shown, "install").PerformClick(); shown.Close(); closedWhileBusy = !shown.Visible; }));
        Assert.False(closedWhileBusy);
        // "Kurulum tamamla" matches both the success and the failure text, so this waits up to 60
        // seconds for either outcome.
        string result = Ui.Until(() => status.Text.StartsWith("Kurulum tamamla") ? status.Text : null, 60);
        Assert.DoesNotContain("bütünlüğü", result); Assert.DoesNotContain("Uygulama kontrolü", result);
        Assert.False(File.Exists(Path.Combine(Package.Destination, "JalreLor.exe"))); Assert.False(File.Exists(Path.Combine(Package.Destination, "JalreLor.new.exe")));
        Assert.True(Ui.Field<Button>(shown, "install").Enabled);
        shown.Invoke(new Action(shown.Close)); Ui.Until(() => shown.IsDisposed ? "" : null);
    }

    [Fact] public void UninstallRemovesTheAgentFilesAndKeepsItself() {
        Directory.CreateDirectory(Path.Combine(Package.Destination, "driver-profiles"));
        // Files the agent leaves behind, plus the setup program itself, which must survive the
        // uninstall.
        foreach (string file in new[] { "JalreLor.exe", "connection.dat", "job-ledger.json", "print-report.txt", "VellaTec.exe", @"driver-profiles/a.bin" }) File.WriteAllText(Path.Combine(Package.Destination, file), "x");
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalreLor"; Registry.CurrentUser.CreateSubKey(key).Dispose();
        Package.Uninstall();
        Assert.Equal(new[] { Path.Combine(Package.Destination, "VellaTec.exe") }, Directory.GetFileSystemEntries(Package.Destination));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
    }
}
