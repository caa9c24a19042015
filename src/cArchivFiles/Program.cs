/*
 * Collects every file under the folder given as the first argument, hands them to the archive
 * checker, prints its error text in red if it reports one, and returns 0, 1 or 9 as the exit code.
 */
using System;
using cCheckandArchivFile;
using System.IO;

namespace cArchivFiles
{
    class Program
    {
        static int Main(string[] args)
        {
            // With no folder argument the program exits with 9 before touching the file system.
            if (args.Length < 1)
            {
                return 9;
            }

            // The search includes all subdirectories.
            String[] aFilesToProof = Directory.GetFiles(args[0], "*.*", System.IO.SearchOption.AllDirectories);
            int iReturnValue = 0;

            CCheckandArchivFileClass cArchive = new CCheckandArchivFileClass(aFilesToProof);

            if (cArchive.Error)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(String.Format("Es ist ein Fehler aufgetreten:"));
                Console.WriteLine(String.Format("{0}", cArchive.Errortext));
                Console.ForegroundColor = ConsoleColor.White;
                iReturnValue = 1;
            }

            // This runs whether or not an error was reported, before the exit code is returned.
            CCheckandArchivFileClass.Dispose();
            return iReturnValue;
        }
    }
}
