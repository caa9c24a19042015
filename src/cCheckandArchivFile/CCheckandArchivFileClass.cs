/*
 * Archives files into a folder tree and records each one in an SQLite table, so a file is copied
 * once for each combination of full path, last write time and length. All the work runs inside a
 * constructor. Init resets the counters, opens the statistics file and reads the settings. Then,
 * for each input file, MakeFileId builds a key, SeekFileinDb looks the key up, and ArchivFile
 * copies and registers the file when the key is absent. HouseKeeper runs in a finally block after
 * the loop to write the run's statistics and close the writer that Init opened, while _filename
 * and _fileid carry the current file between these steps.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace cCheckandArchivFile
{
    /// <summary>
    /// Constructing an instance does the whole job; afterwards the instance only exposes Error and
    /// Errortext.
    /// </summary>
    public class CCheckandArchivFileClass
    { 
        #region private Felder
        /// <summary>
        /// Path of the file being handled; the constructors set it before MakeFileId, SeekFileinDb
        /// and ArchivFile, which all read it instead of taking a parameter.
        /// </summary>
        private string _filename;
        /// <summary>
        /// Key of the current file, used as the primary key in the files table and as the prefix of
        /// the archived file name; it is null when the key could not be built.
        /// </summary>
        private string _fileid;
        /// <summary>
        /// Error is set and Errortext gains a newline-prefixed entry for each failure in MakeFileId
        /// or ArchivFile; both collect across all files of a run, and files rejected for path
        /// length are not recorded here.
        /// </summary>
        private bool _error;
        private string _errortext;

        private DateTime _starttime;
        private DateTime _endtime;
        private TimeSpan _during;
        /// <summary>
        /// Number of input files, set before Init so that the start log and the statistic header
        /// can show it; HouseKeeper also uses it for throughput, even when the loop stopped early.
        /// </summary>
        private readonly long _filecount;
        /// <summary>
        /// Counts and byte sums for the statistic file, filled by ArchivFile.
        /// </summary>
        private long _filecountarchiv;
        private long _filecountsizearchive;
        private long _filecounterror;
        private long _filecountsizeerror;

        private string _dbpath;
        private string _outpath;
        private bool _debug;
        /// <summary>
        /// Statistic writer opened by Init and closed by HouseKeeper, so those two calls must stay
        /// paired.
        /// </summary>
        private StreamWriter _sw;


        readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Konstruktoren
        public CCheckandArchivFileClass(IEnumerable<string> files)
        {
            // Count enumerates the sequence here and the loop enumerates it again, so a lazily
            // built sequence is walked twice.
            _filecount = files.Count();
            Init();
            int i = 0;
            try
            {
                foreach (string fname in files)
                {
                    _filename = fname;
                    i++;

                    // The counter rises before the check, so files 1 to 1000 are processed and the
                    // loop stops at the 1001st, whether or not the earlier files had a key.
                    if (i > 1000)
                    {
                        _logger.Info("DEMOVERSION maximale Anzahl von 1000 Dateien erreicht");
                        _logger.Info("Programm wird beendet.");

                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Write("DEMOVERSION maximale Anzahl von 1000 Dateien erreicht");
                        Console.Write("Programm wird beendet.");
                        Console.ForegroundColor = ConsoleColor.White;
                        break;
                    }

                    //Länge der Dateien und Verzeichnisse
                    var thisFileInfo = new FileInfo(_filename);
                    int namelengt = thisFileInfo.Name.Length;
                    int pathlengt = thisFileInfo.DirectoryName.Length;


                    _fileid = MakeFileId();
                    // A file whose key cannot be built, already logged by MakeFileId, is skipped
                    // without console output.
                    if (_fileid == null)
                    {
                        continue;
                    }
                    // Already registered: only a green dot is printed, so a rerun over unchanged
                    // files shows a row of dots.
                    if (SeekFileinDb())
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.Write("·");
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(string.Format("\nFilename: {0}", _filename));
                        Console.ForegroundColor = ConsoleColor.White;
                        ArchivFile();
                    }

                }
            }
            finally
            {
                // Runs even when the loop throws, so the statistics block is finished; an
                // exception from the lookup or the connection still reaches the caller afterwards.
                HouseKeeper();
            }
        }

   
        public CCheckandArchivFileClass(string filename)
        {
            _filecount = 1;
            Init();
            _filename = filename;
            try
            {
                _fileid = MakeFileId();
                // Short-circuit evaluation means the database is queried only when a key exists; a
                // missing key and an existing row both mean nothing is copied.
                if (_fileid == null || SeekFileinDb())
                {
                   
                }
                else
                {
                    ArchivFile();
                }
            }
            finally
            {
                HouseKeeper();
            }
        }

        #endregion

        #region Destruktor
        public static void Dispose()
        {
          
        }
        #endregion

        #region öffentliche Eigenschaften für Fehlertext usw.

        public bool Error
        {
            get { return _error; }
        }

        public string Errortext
        {
            get { return _errortext; }
        }
        #endregion
        #region private und statische Methoden

        private void Init()
        {
            _error = false;
            _errortext = "";
            _fileid = "";
            _filename = "";
            // Start time for the duration computed in HouseKeeper.
            _starttime = DateTime.Now;
            _filecountsizearchive = 0;
            _filecountarchiv = 0;
            _filecounterror = 0;
            _filecountsizeerror = 0;

            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(string.Format("DEMOVERSION cCheckanArchivFile v{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            Console.ForegroundColor = ConsoleColor.White;

            _logger.Info(string.Format("DEMOVERSION cCheckanArchivFile v{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            _logger.Info(string.Format("{0:G}", _starttime));
            _logger.Info(string.Format("Anzahl Dateien {0}", _filecount));

            var thistype = typeof(CCheckandArchivFileClass);
            string exedir = thistype.Assembly.CodeBase.ToString();
            exedir = exedir.Replace("file:///", "");
            exedir = Path.GetDirectoryName(exedir);


            // Opened relative to the current working directory in append mode with UTF-16 text, so
            // each run adds one block framed by the arrow lines.
            _sw = new StreamWriter("statistic.txt", true, Encoding.Unicode) { AutoFlush = true };

            _sw.WriteLine(">>>>>>>>>>>>>>>>>");
            _sw.WriteLine(string.Format("cCheckanArchivFile v{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            _sw.WriteLine(string.Format("{0:G}", _starttime));
            _sw.WriteLine(string.Format("Anzahl Dateien {0}", _filecount));
            _sw.Flush();

            // Every later database and copy call takes its paths from these settings.
            _dbpath = Properties.Settings.Default.dbpath;
            _outpath = Properties.Settings.Default.outpath;
            _debug = Properties.Settings.Default.debug;

            // With debug on, the program waits for Enter here at start and again in HouseKeeper.
            if (_debug)
            {
                Console.ReadLine();
            }

        }

        private void HouseKeeper()
        {
            _endtime = DateTime.Now;
            _during = _endtime - _starttime;

            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(string.Format("Auftrag abgeschlossen"));
            Console.ForegroundColor = ConsoleColor.White;

            _sw.WriteLine(string.Format("Auftrag abgeschlossen"));
            _sw.WriteLine(string.Format("{0:G}", _endtime));

            _sw.WriteLine(string.Format("Dauer {0} Tage {1} Stunden {2} Minuten {3} Sekunden", _during.Days, _during.Hours, _during.Minutes, _during.Seconds));
            // Rate is the total input count divided by TotalSeconds, e.g. 500 files in 20 seconds
            // gives 25.
            _sw.WriteLine(string.Format("Durchsatz {0:0} Dateien pro Sekunde", _filecount / _during.TotalSeconds));

            // Integer division: 3,500,000 bytes gives 3417 KB and 3 MB.
            _sw.WriteLine(string.Format("Neu archivierte Dateien: Anzahl:{0}, {1:0}Bytes / {2:0}KB / {3:0}MB", _filecountarchiv, _filecountsizearchive, _filecountsizearchive / 1024, _filecountsizearchive / 1024 / 1024));
            _sw.WriteLine(string.Format("Dateien die nicht archiviert werden konnten: Anzahl:{0}, {1:0}Bytes / {2:0}KB / {3:0}MB", _filecounterror, _filecountsizeerror, _filecountsizeerror / 1024, _filecountsizeerror / 1024 / 1024));
            _sw.WriteLine(string.Format("<<<<<<<<<<<<<<<<<<"));
            _sw.Close();

            //In Debug wird das Programm auf Tastendruck beendet
            if (_debug)
            {
                Console.ReadLine();
            }

        }

        private string MakeFileId()
        {
            string makefileid = "";
            try
            {
                //hier ist eine Datei
                //in Info stehen Länge ändeurng zeit
                var info = new FileInfo(_filename);

                // Key text is the full path, the last write time in the universal sortable pattern
                // and the length in decimal; a change to any of these gives a new key, so an
                // edited or moved file is archived again as a new row.
                makefileid = string.Format("{0}-{1:u}-{2:d}", info.FullName, info.LastWriteTimeUtc, info.Length);

                _logger.Debug(string.Format("FileID: {0}", makefileid));

            }
            catch (Exception e)
            {
                // Any failure while reading the file information, such as a missing file, is
                // logged and recorded, and null is returned so that callers skip the file.
                _logger.Error(string.Format("Filename: {0}", _filename));
                _logger.Error(string.Format("Error in MakeFileID {0}", e.Message));
                _error = true;
                _errortext += string.Format("\nError in MakeFileID {0}", e.Message);
                return null;
            }


            // The result is 32 uppercase hex characters, because MD5 gives 16 bytes and
            // BitConverter writes two hex digits per byte; it is null when the file cannot be read.
            return Md5HashString(makefileid);
        }

        private bool SeekFileinDb()
        {
            bool found = false;
            var thistype = typeof(CCheckandArchivFileClass);
            string exedir = thistype.Assembly.CodeBase.ToString();
            exedir = exedir.Replace("file:///", "");
            exedir = Path.GetDirectoryName(exedir);

            _logger.Debug(string.Format("SeekFileinDB DB: {0}", _dbpath));

            // Each lookup opens its own connection to the configured database file.
            using (SQLiteConnection dbconnection = new SQLiteConnection { ConnectionString = "Data Source=" + _dbpath })
            {
                dbconnection.Open();
                using (SQLiteCommand dbcommand = new SQLiteCommand(dbconnection))
                {
                    // The table is created on first use, so a fresh database file needs no setup;
                    // fileid as primary key makes a second insert of the same key fail.
                    dbcommand.CommandText = "Create Table IF not exists files (fileid TEXT not NULL Primary Key, filename TEXT, filetype TEXT, cdate TEXT, wdate TEXT, ldate TEXT, adate TEXT, sourcepath TEXT, archivpath TEXT)";
                    dbcommand.ExecuteNonQuery();

                    dbcommand.CommandText = "select * from files where fileid = @fileid";
                    // Parameter binding keeps the key out of the SQL text.
                    dbcommand.Parameters.AddWithValue("@fileid", _fileid);
                    SQLiteDataReader reader = dbcommand.ExecuteReader();
                    // Only existence matters; the row's columns are not read.
                    if (reader.HasRows)
                    {
                        //DatenSatz gefunden
                        found = true;
                    }

                    reader.Close();
                    reader.Dispose();
                    dbcommand.Dispose();
                    dbconnection.Close();
                    dbconnection.Dispose();
                }
            }

            return found;
        }

        private void ArchivFile()
        {

            //hier ist eine Datei
            //In info stehen Angaben wie Länge Änderungszeit usw.
            var info = new FileInfo(_filename);
            _logger.Debug(string.Format("ArchivFile DB: {0}", _dbpath));

            using (SQLiteConnection dbconnection = new SQLiteConnection {ConnectionString = "Data Source=" + _dbpath})
            {
                dbconnection.Open();
                using (SQLiteCommand dbcommand = new SQLiteCommand(dbconnection))
                {
                    var filename = info.Name;

                    string PathRoot = Path.GetPathRoot(info.FullName);
                    // Archive layout is outpath, then a folder LW- plus the upper-cased drive
                    // letter, then the source directory with its root replaced by a backslash, all
                    // upper-cased; e.g. outpath c:\out and source D:\Docs\a.txt give folder LW-D
                    // and the tail \DOCS under C:\OUT.
                    string DriveFolder = "LW-" +  PathRoot.Substring(0,1).ToUpper();
                    var DestPath = _outpath.ToUpper() + "\\" + DriveFolder + "\\" + info.DirectoryName.Replace(PathRoot, "\\").ToUpper();

                    var filetype = info.Extension.ToUpper();
                    // Times are stored as text in the universal sortable pattern, so they compare
                    // correctly as strings.
                    string Zerstellt = string.Format("{0:u}", info.CreationTimeUtc);
                    string ZLeztzugr = string.Format("{0:u}", info.LastAccessTimeUtc);
                    string ZLeztger = string.Format("{0:u}", info.LastWriteTimeUtc);

                    string SourcePath = info.FullName;

                    //kurze Dateinamen
                    filename = MakeOutputFilename(filename);

                    // Prefixing the key keeps archived names distinct, even when cleaning makes
                    // two file names equal, because the key includes the full source path.
                    string neudatename = string.Format("{0}-{1}", _fileid, filename);
                    string destpath = DestPath + "\\" + neudatename;

                    // Either part longer than 240 characters counts as a failure: nothing is
                    // copied or inserted, so the file is tried again on the next run.
                    if ((DestPath.Length > 240) || (neudatename.Length > 240))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(string.Format("Dateiname oder Verzeichnisname zu lange: V:{0}/D:{1}",DestPath.Length,neudatename.Length));
                        Console.ForegroundColor = ConsoleColor.White;

                        _logger.Error("Dateiname oder Verzeichnisname zu lang");
                        _logger.Error(string.Format("Dateiname oder Verzeichnisname zu lange: V:{0}/D:{1}", DestPath.Length, neudatename.Length));
                        _logger.Error(string.Format("sourcepath: {0}", SourcePath));
                        _logger.Error(string.Format("destpath: {0}", destpath));

                        //Statistik
                        _filecounterror++;
                        _filecountsizeerror += info.Length;
                    }
                    else
                    {
                        string SQLCMD = "";
                        //Statistik
                        _filecountarchiv++;
                        _filecountsizearchive += info.Length;
                        try
                        {
                            //Verzeichnis anlegen
                            if (!Directory.Exists(DestPath))
                            {
                                Directory.CreateDirectory(DestPath);
                            }

                            //Datei kopieren (ein vorhandenes Ziel ohne DB-Eintrag wird überschrieben)
                            File.Copy(SourcePath, destpath, true);

                            //Datei in DB eintragen
                            SQLCMD = "INSERT INTO files (fileid, filename, filetype, cdate, wdate, ldate, adate, sourcepath, archivpath) VALUES (@fileid, @filename, @filetype, @cdate, @wdate, @ldate, @adate, @sourcepath, @archivpath)";
                            // The row is written only after a successful copy, so a failed copy
                            // leaves no row and the file is retried on the next run.
                            dbcommand.CommandText = SQLCMD;
                            dbcommand.Parameters.AddWithValue("@fileid", _fileid);
                            dbcommand.Parameters.AddWithValue("@filename", filename);
                            dbcommand.Parameters.AddWithValue("@filetype", filetype);
                            dbcommand.Parameters.AddWithValue("@cdate", Zerstellt);
                            dbcommand.Parameters.AddWithValue("@wdate", ZLeztger);
                            dbcommand.Parameters.AddWithValue("@ldate", ZLeztzugr);
                            // Archive time uses the current culture's default text form, unlike
                            // the three file times, which use the universal pattern.
                            dbcommand.Parameters.AddWithValue("@adate", DateTime.Now.ToUniversalTime().ToString());
                            dbcommand.Parameters.AddWithValue("@sourcepath", SourcePath);
                            dbcommand.Parameters.AddWithValue("@archivpath", destpath);
                            dbcommand.ExecuteNonQuery();

                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine(string.Format("File Archiviert Key: {0}",_fileid));
                            Console.ForegroundColor = ConsoleColor.White;


                        }
                        catch (Exception e)
                        {
                            // Copy and insert errors are caught per file so that the loop goes on;
                            // errors while opening the connection above are not caught here.
                            _logger.Error(string.Format("Filename: {0}", _filename));
                            _logger.Error(string.Format("SQLCMD: {0}", SQLCMD));
                            _logger.Error(string.Format("Error in ArchivFile {0}", e.Message));
                            _error = true;
                            _errortext += string.Format("\nError in ArchivFile {0}", e.Message);
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(string.Format("Fehler: {0}", e.Message));
                            Console.ForegroundColor = ConsoleColor.White;
                        }

                        dbcommand.Dispose();
                    }

                }
            }
        }

        private static string Md5HashString(string sTextToHash)
        {

            #region Hashingverfahren
            //Array of bytes to hold our MD5 Hash
            byte[] arrbytHashValue;

            //Array of bytes to hold our UTF encoded text
            byte[] arrbytDataToHash = Encoding.Unicode.GetBytes(sTextToHash);
            #endregion

            
            var md5Hasher = MD5.Create();

            // The input bytes are the UTF-16 form of the key text, so the same text always gives
            // the same hash; changing the encoding would make every stored key miss.
            arrbytHashValue = md5Hasher.ComputeHash(arrbytDataToHash);

            return BitConverter.ToString(arrbytHashValue).Replace("-", "");
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, dot and underscore, then upper-cases the result, so
        /// "Über uns (1).doc" becomes "BERUNS1.DOC"; a name made only of other characters becomes
        /// empty.
        /// </summary>
        private static string MakeOutputFilename(string filename)
        {
            //Ungültige Zeichen entfernen
            filename = Regex.Replace(filename, "[^a-zA-Z0-9._]", "");

            //in Großbuchstaben umwandeln
            filename = filename.ToUpper();

            return filename;
        }

        #endregion
    }
}
