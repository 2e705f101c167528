/*
 * Collects installation folders from the REPINST value of one fixed registry key and of every
 * subkey under a second key, normalized and deduplicated. The result drives both service matching
 * in ServiceHelper and DLL replacement in Updater.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace AlmeVex
{
    internal static class RegistryHelper
    {
        /// <summary>
        ///   Retourne les chemins REPINST lus dans le registre.
        /// </summary>
        public static IReadOnlyCollection<string> GetInstallDirectories()
        {
            // The set is case-insensitive, so a folder reached from several keys with different
            // casing is kept once.
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddInstallDir(
                Registry.LocalMachine,
                @"SOFTWARE\Wow6432Node\SuiteExpert\BRIDATOGestionServiceGed",
                directories);

            // Unlike AddInstallDir, this walks every subkey of the parent key, and each subkey can
            // contribute its own REPINST folder.
            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SuiteExpert\BridatoServices"))
            {
                if (root != null)
                {
                    foreach (var subKeyName in root.GetSubKeyNames())
                    {
                        using (var subKey = root.OpenSubKey(subKeyName))
                        {
                            if (subKey == null)
                                continue;

                            var value = subKey.GetValue("REPINST")?.ToString();

                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                // Trailing backslashes are trimmed so that no entry ends with a
                                // separator, which ServiceHelper relies on when it appends one;
                                // for example "C:\App\" becomes "C:\App".
                                directories.Add(
                                    Path.GetFullPath(value.TrimEnd('\\')));
                            }
                        }
                    }
                }
            }

            // An empty result stops the update before any service or process is touched.
            if (directories.Count == 0)
            {
                throw new Exception("Aucun répertoire d'installation trouvé.");
            }

            return directories;
        }

        private static void AddInstallDir(
            RegistryKey root,
            string keyName,
            HashSet<string> directories)
        {
            using (var key = root.OpenSubKey(keyName))
            {
                if (key == null)
                    return;

                var value = key.GetValue("REPINST")?.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    directories.Add(
                        Path.GetFullPath(value.TrimEnd('\\')));
                }
            }
        }
    }
}
