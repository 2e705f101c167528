using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlmeVex
{
    /// <summary>
    /// Order matters: services and processes must be stopped before the DLL is replaced, or the
    /// file may be locked.
    /// </summary>
    internal class Updater
    {
        /// <summary>
        ///   Mise a jour conforme aux procedures metier.
        ///   La DLL est EMBARQUEE dans l'executable (resource) et copiee
        ///   dans chaque repertoire d'installation trouve.
        /// </summary>
        public void Execute()
        {
            Logger.Info("Début de la mise à jour.");

            var installDirectories = RegistryHelper.GetInstallDirectories();

            // Logs every folder found before any change is made.
            foreach (var dir in installDirectories)
            {
                Logger.Info($"Répertoire trouvé : {dir}");
            }

            // 1. Arreter les services qui tournent deja
            var runningServices = ServiceHelper.StopServices(installDirectories);

            try
            {
                // 2. Tuer les processus lances manuellement
                ServiceHelper.KillProcesses();

                // 3. Remplacer BRIDATOPdfTools.dll si elle existe deja
                //    (pas de creation ni de suppression de fichier)
                UpdateDlls(installDirectories);
            }
            finally
            {
                // 4. Redemarrer uniquement les services deja actifs, meme si une etape a echoue
                ServiceHelper.RestartServices(runningServices);
            }

            Logger.Info("Fin de la mise à jour.");
        }

        /// <summary>
        /// Folders without an existing DLL are skipped, so this only ever replaces files and never
        /// installs new ones.
        /// </summary>
        private void UpdateDlls(IEnumerable<string> installDirectories)
        {
            // Extraction de la DLL embarquee vers le repertoire temporaire
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                "AlmeVex_" + Guid.NewGuid().ToString("N"));

            // The DLL is extracted once into a unique temp folder and copied to every destination
            // from there.
            var sourceDll = Path.Combine(tempPath, "BRIDATOPdfTools.dll");

            Directory.CreateDirectory(tempPath);

            try
            {
                ExtractEmbeddedDll(sourceDll);

                foreach (var destinationDirectory in installDirectories)
                {
                    var destinationDll = Path.Combine(destinationDirectory, "BRIDATOPdfTools.dll");

                    if (!File.Exists(destinationDll))
                    {
                        Logger.Info(
                            $"BRIDATOPdfTools.dll absente dans '{destinationDirectory}', copie ignorée.");
                    }
                    else
                    {
                        Logger.Info($"Mise à jour de '{destinationDll}'");

                        // Sauvegarde de l'ancienne version
                        var backup = destinationDll + ".bak";

                        // An older .bak is overwritten, so only the version just before this run
                        // is kept.
                        File.Copy(destinationDll, backup, overwrite: true);

                        // Remplacement de la DLL avec copie du fichier extrait
                        File.Copy(sourceDll, destinationDll, overwrite: true);
                    }
                }
            }
            finally
            {
                // Temp cleanup failure is only logged so it does not hide the result of the copy.
                try
                {
                    Directory.Delete(tempPath, true);
                }
                catch (Exception ex)
                {
                    Logger.Info(
                        $"Suppression du dossier temporaire impossible : {ex.Message}");
                }
            }
        }

        private void ExtractEmbeddedDll(string destinationPath)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Matches by suffix because manifest resource names carry a namespace prefix; the
            // first match is used.
            var resourceName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(
                    "BRIDATOPdfTools.dll",
                    StringComparison.OrdinalIgnoreCase));

            if (resourceName == null)
            {
                throw new Exception(
                    "La DLL BRIDATOPdfTools.dll n'est pas embarquée dans l'exécutable.");
            }

            // FileMode.Create overwrites any file already at the destination.
            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
            {
                resourceStream.CopyTo(fileStream);
            }

            Logger.Info($"BRIDATOPdfTools.dll extraite dans '{destinationPath}'");
        }
    }
}
