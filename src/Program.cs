/*
 * Runs one update from the console and maps its outcome to an exit code: 0 when Updater.Execute
 * returns, and 1 when any exception escapes it.
 */
using System;

namespace AlmeVex
{
    internal class Program
    {
        /// <summary>
        ///   Point d'entree : stoppe les services en cours,
        ///   tue les processus concernes et remplace BRIDATOPdfTools.dll partout.
        /// </summary>
        private static int Main()
        {
            try
            {
                Console.WriteLine("=== Mise à jour BRIDATOPdfTools ===");
                Console.WriteLine();

                var updater = new Updater();
                updater.Execute();

                Console.WriteLine();
                Console.WriteLine("Mise à jour terminée avec succès.");

                return 0;
            }
            catch (Exception ex)
            {
                // ToString keeps the stack trace and inner exceptions for the log, while the
                // console shows only the message.
                Logger.Error(ex.ToString());

                Console.WriteLine();
                Console.WriteLine("Erreur :");
                Console.WriteLine(ex.Message);

                return 1;
            }
        }
    }
}
