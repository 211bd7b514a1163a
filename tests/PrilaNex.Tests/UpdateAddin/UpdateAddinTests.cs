using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrilaNex.Tests.UpdateAddin
{
    public class UpdateAddinTests
    {
        // Runs UpdateAddin.exe from an Updates folder, as the add-in's UpdateManager starts it.
        [Fact]
        public void UpdateCopiesListedFilesAndRemovesUnlisted()
        {
            var install = Path.Combine(Path.GetTempPath(), "ua-" + Path.GetRandomFileName());
            var updates = Path.Combine(install, "Updates");
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(install, "PrilaNex.xll"), "old");
            File.WriteAllText(Path.Combine(install, "Stale.dll"), "old");
            File.WriteAllText(Path.Combine(install, "notes.txt"), "keep");
            var exeDir = System.AppDomain.CurrentDomain.BaseDirectory;
            foreach (var f in Directory.GetFiles(exeDir, "*.*"))
                if (Path.GetFileName(f).StartsWith("UpdateAddin") || Path.GetFileName(f).StartsWith("System."))
                    File.Copy(f, Path.Combine(updates, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(updates, "PrilaNex.xll"), "new");
            File.WriteAllText(Path.Combine(updates, "Lib.dll"), "lib");
            File.WriteAllLines(Path.Combine(updates, "addin_version.txt"), new[] {
                "Version", "1.2.3.4", "PrilaNex.xll", "h1", "Lib.dll", "h2", "UpdateAddin.exe", "h3" });

            var p = Process.Start(new ProcessStartInfo("mono", "UpdateAddin.exe") { WorkingDirectory = updates, UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));

            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "PrilaNex.xll")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(install, "Lib.dll")));
            Assert.False(File.Exists(Path.Combine(install, "Stale.dll")));
            Assert.True(File.Exists(Path.Combine(install, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(updates, "addin_version.txt")));
        }
    }
}
