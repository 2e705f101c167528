/*
 * Runs the updater in-process by invoking its entry point through reflection, with console output
 * captured, against a Mono registry stored in a "registry" folder beside the test binaries. The
 * constructor clears that registry's SOFTWARE and SYSTEM trees and the log, then creates a fresh
 * temporary work folder for each test. Each test seeds install folders as REPINST values and
 * services as ImagePath and Status values, calls Run, then checks the exit code, output, log,
 * files and the Status values that ServiceController writes back. Dispose removes the work folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AlmeVex.Tests
{
    /// <summary>
    /// Runs the program through its entry point against a Mono registry folder of the tests' own;
    /// one class, so the tests never run in parallel.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Both the entry point and the embedded BRIDATOPdfTools.dll resource come from this
        /// assembly.
        /// </summary>
        private static readonly Assembly Program = Assembly.Load("AlmeVex");

        /// <summary>
        /// Tests read the program's log here, so it must write beside the test binaries.
        /// </summary>
        private static readonly string LogFile =
            Path.Combine(AppContext.BaseDirectory, "UpdatePdfTools.log");

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string workDirectory =
            Path.Combine(Path.GetTempPath(), "AlmeVexTests_" + Guid.NewGuid().ToString("N"));

        static UpdaterTests()
        {
            // Set before the first registry access, so the machine's registry is never read.
            Environment.SetEnvironmentVariable(
                "MONO_REGISTRY_PATH", Path.Combine(AppContext.BaseDirectory, "registry"));
        }

        public UpdaterTests()
        {
            // Passing false means no error when the tree is absent, as on the first run; the
            // registry folder persists on disk, so this clears what earlier tests left.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            // Removes the previous run's log so assertions only see this run; deleting a missing
            // file does not throw.
            File.Delete(LogFile);
            Directory.CreateDirectory(workDirectory);
        }

        public void Dispose()
        {
            // Recursive, since the folder holds the install folders and the sleep copies.
            Directory.Delete(workDirectory, true);
        }

        [Fact]
        public void ReplacesExistingDllKeepingBackupAndSkipsFolderWithoutIt()
        {
            var withDll = Folder("withDll");
            var withoutDll = Folder("withoutDll");
            File.WriteAllText(Path.Combine(withDll, "BRIDATOPdfTools.dll"), "old");
            SetValue(@"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed", "REPINST", withDll);
            SetValue(@"SOFTWARE\SuiteExpert\BridatoServices\Other", "REPINST", withoutDll);

            var (exitCode, output) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("Mise à jour terminée avec succès.", output);
            // The installed DLL must match the embedded resource byte for byte, compared here as
            // text.
            using (var embedded = new StreamReader(Program.GetManifestResourceStream("BRIDATOPdfTools.dll")))
            {
                Assert.Equal(embedded.ReadToEnd(), File.ReadAllText(Path.Combine(withDll, "BRIDATOPdfTools.dll")));
            }
            // The backup keeps the previous content, "old".
            Assert.Equal("old", File.ReadAllText(Path.Combine(withDll, "BRIDATOPdfTools.dll.bak")));
            // A folder without the DLL gets neither a new copy nor a backup.
            Assert.Empty(Directory.GetFiles(withoutDll));
            Assert.Contains($"absente dans '{withoutDll}'", File.ReadAllText(LogFile));
        }

        [Fact]
        public void InstallFoldersComeFromBothKeysEachOnce()
        {
            var first = Folder("first");
            var second = Folder("second");
            SetValue(@"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed", "REPINST", first);
            // Same folder as first, but upper case with a trailing backslash; the assertion
            // expects it to be logged once, in its first spelling.
            SetValue(@"SOFTWARE\SuiteExpert\BridatoServices\Again", "REPINST", first.ToUpperInvariant() + @"\");
            // A subkey with no REPINST value must add no folder.
            SetValue(@"SOFTWARE\SuiteExpert\BridatoServices\NoFolder", "Version", "1");
            SetValue(@"SOFTWARE\SuiteExpert\BridatoServices\Second", "REPINST", second);

            var (exitCode, _) = Run();

            Assert.Equal(0, exitCode);
            // " : " is three characters, so "Répertoire trouvé : /tmp/x" yields "/tmp/x"; the sort
            // makes the check independent of discovery order.
            var found = File.ReadAllLines(LogFile)
                .Where(l => l.Contains("Répertoire trouvé : "))
                .Select(l => l.Substring(l.IndexOf(" : ") + 3))
                .OrderBy(d => d);
            Assert.Equal(new[] { first, second }, found);
        }

        [Fact]
        public void StopsRunningServicesUnderInstallFoldersAroundTheCopy()
        {
            var folder = Folder("app");
            File.WriteAllText(Path.Combine(folder, "BRIDATOPdfTools.dll"), "old");
            SetValue(@"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed", "REPINST", folder);
            // Quoted path followed by arguments; the service still counts as being under the
            // folder.
            AddService("running", $"\"{folder}/service.exe\" -run", "Running");
            // No Status value, so ServiceController reports Stopped.
            AddService("idle", $"{folder}/idle.exe", null);
            AddService("script", $"{folder}/run.sh", "Running");
            AddService("elsewhere", "/opt/elsewhere/service.exe", "Running");

            var (exitCode, _) = Run();

            Assert.Equal(0, exitCode);
            var log = File.ReadAllText(LogFile);
            var stop = log.IndexOf("Arrêt du service running");
            var copy = log.IndexOf("Mise à jour de ");
            var restart = log.IndexOf("Redémarrage du service running");
            // The log is passed as the message so a failure shows the actual order.
            Assert.True(stop >= 0 && stop < copy && copy < restart, log);
            // Exactly two service lines: the stop and the restart of "running".
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains(" du service ")));
            Assert.Equal("Running", ServiceStatus("running"));
            // Still null means nothing wrote Status: a Stop call would have written "Stopped".
            Assert.Null(ServiceStatus("idle"));
            Assert.Equal("Running", ServiceStatus("script"));
            Assert.Equal("Running", ServiceStatus("elsewhere"));
        }

        [Fact]
        public void RestartsStoppedServicesWhenTheCopyFails()
        {
            var folder = Folder("app");
            File.WriteAllText(Path.Combine(folder, "BRIDATOPdfTools.dll"), "old");
            // A folder where the backup would go makes the copy fail.
            Directory.CreateDirectory(Path.Combine(folder, "BRIDATOPdfTools.dll.bak", "BRIDATOPdfTools.dll"));
            SetValue(@"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed", "REPINST", folder);
            AddService("running", $"{folder}/service.exe", "Running");

            var (exitCode, _) = Run();

            Assert.Equal(1, exitCode);
            // The service is back to Running even though the run failed with exit code 1.
            Assert.Equal("Running", ServiceStatus("running"));
        }

        [Fact]
        public void KillsTheNamedProcessesOnly()
        {
            SetValue(@"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed", "REPINST", Folder("app"));
            var targets = new[] { "BRIDATOGestionServiceGED", "BRIDATOServiceGed", "ACDOCRRest" }
                .Select(StartSleep).ToList();
            var bystander = StartSleep("Bystander");

            try
            {
                var (exitCode, _) = Run();

                Assert.Equal(0, exitCode);
                // Each target must exit within 5 seconds of the run.
                Assert.All(targets, p => Assert.True(p.WaitForExit(5000)));
                Assert.False(bystander.HasExited);
            }
            finally
            {
                // Kills any process still alive so no 60-second sleep outlives the test.
                foreach (var process in targets.Append(bystander).Where(p => !p.HasExited))
                    process.Kill();
            }
        }

        [Fact]
        public void EmptyRegistryFailsAndLogsTheError()
        {
            var (exitCode, output) = Run();

            Assert.Equal(1, exitCode);
            // The console shows "Erreur :" and the message on the next line.
            Assert.Contains("Erreur :" + Environment.NewLine + "Aucun répertoire d'installation trouvé.", output);
            Assert.Contains("[ERREUR] System.Exception: Aucun répertoire d'installation trouvé.", File.ReadAllText(LogFile));
        }

        private static (int, string) Run()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);

            try
            {
                // Invoke with no arguments requires a parameterless Main, and the cast requires it
                // to return int.
                var exitCode = (int)Program.EntryPoint.Invoke(null, null);
                return (exitCode, output.ToString());
            }
            finally
            {
                // Restores the real console even when the entry point throws.
                Console.SetOut(console);
            }
        }

        private string Folder(string name)
        {
            // Returns the absolute path, the form the program logs and the tests compare against.
            return Directory.CreateDirectory(Path.Combine(workDirectory, name)).FullName;
        }

        private Process StartSleep(string name)
        {
            var copy = Path.Combine(workDirectory, name);
            // A renamed copy of sleep runs under that name, so the program can match it by process
            // name; "60" keeps it alive for a minute.
            File.Copy("/bin/sleep", copy);
            return Process.Start(copy, "60");
        }

        private static void SetValue(string keyName, string name, string value)
        {
            // Creates any missing intermediate keys or opens the existing key.
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
            }
        }

        private static void AddService(string name, string imagePath, string status)
        {
            var keyName = $@"SYSTEM\CurrentControlSet\Services\{name}";
            SetValue(keyName, "ImagePath", imagePath);

            // A null status leaves Status absent, which reads as Stopped.
            if (status != null)
                SetValue(keyName, "Status", status);
        }

        private static string ServiceStatus(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}"))
            {
                // Returns null when Status is absent, without mapping it to Stopped.
                return key.GetValue("Status")?.ToString();
            }
        }
    }
}
