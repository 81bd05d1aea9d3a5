/*
 * Runs one indexing pass on a background thread. It checks the database path and the folder
 * layout, creates the destination folders and starts a second thread that tails the log. It then
 * parses the MAME XML into a GameDatabase, collects file names from the source folders, crawls
 * them and hands the crawler to an Analyzer. ThreadLoop reads the folder and path properties, so
 * they must be set before the worker starts. Progress flows through the shared WorkerContext and
 * is forwarded to MainWindow; the forwarding methods do nothing while MainWindow is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Threading;
using Yarm.Stats;
using Yarm.Model;
using System.IO;

namespace Yarm.Indexer
{
    /// <summary>
    /// ThreadLoop overrides the base worker's loop, and TerminateRequested from the base is checked
    /// between stages so a stop request ends the run early.
    /// </summary>
    public class RomWorker : AdvancedBackgroundWorker
    {


        private Analyzer analyzer;
        private Thread log;

        /// <summary>
        /// Replaced with a new GameDatabase at the start of every ThreadLoop run, so a value
        /// assigned through Games beforehand does not survive into the run.
        /// </summary>
        private GameDatabase games;

        /// <summary>
        /// Built by CollectFiles with the full list of file names, then crawled and passed to the
        /// Analyzer.
        /// </summary>
        private FolderCrawler folderCrawler;

        private MainWindow mainWindow;

        private List<String> sourceFolders;


        private String rootFolder;


        private String biosFolder;

        private String romFolder;

        private String sampleFolder;

        private String incompleteFolder;

        private String databasePath;

        private int nbThreads;

        private int zipRatio;

        public MainWindow MainWindow
        {
            get { return mainWindow; }
            set { mainWindow = value; }
        }


        internal Model.GameDatabase Games
        {
            get { return games; }
            set {
                games = value;            
            }
        }

        public List<String> SourceFolders
        {
            get { return sourceFolders; }
            set { sourceFolders = value; }
        }


        public String RootFolder
        {
            get { return rootFolder; }
            set { rootFolder = value; }


        }

        public String BiosFolder
        {
            get { return biosFolder; }
            set { biosFolder = value; }
        }

        public String RomFolder
        {
            get { return romFolder; }
            set { romFolder = value; }
        }

        public String SampleFolder
        {
            get { return sampleFolder; }
            set { sampleFolder = value; }
        }


        public String IncompleteFolder
        {
            get { return incompleteFolder; }
            set { incompleteFolder = value; }
        }

        public String DatabasePath
        {
            get { return databasePath; }
            set { databasePath = value; }
        }


        public int NbThreads
        {
            get { return nbThreads; }
            set { nbThreads = value; }
        }

        public int ZipRatio
        {
            get { return zipRatio; }
            set { zipRatio = value; }
        }


        /// <summary>
        /// Reports failure with a message box and a false result instead of throwing, so ThreadLoop
        /// can stop quietly. A folder that already exists counts as success.
        /// </summary>
        private bool CreateDirectory(String dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to create folder "+dir, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
               return false;
            }
        }

        /// <summary>
        /// Recursive count of "game" elements at any depth, the root included; a root holding three
        /// game children yields 3. The total sizes the parse progress, which ParseXMLData advances
        /// once per game.
        /// </summary>
        private int CountGames(XElement root)
        {
            int c = 0;

            if (root.Name == "game")
            {
                c++;
            } 
            foreach (var e in root.Elements())
            {

               c += CountGames(e);
            }

            return c;
        }






        /// <summary>
        /// If the database file is missing, only the error box is shown: no log thread starts, no
        /// stats are pushed and the log is not reloaded.
        /// </summary>
        protected override void ThreadLoop(object data)
        {
            WorkerContext context = data as WorkerContext;
            context.RefreshDuration = 250;
            games = new GameDatabase();

            


            if (!File.Exists(DatabasePath))
            {
                MessageBox.Show("MAME/DAT file does not exists", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {

                bool ok = true;

                foreach (String folder in SourceFolders)
                {
                    // Case-insensitive substring test both ways, so a source path is rejected if it
                    // contains the root path anywhere, not only as a prefix, or the root path
                    // contains it. Every overlapping source is reported before returning.
                    if (folder.ToLower().IndexOf(rootFolder.ToLower()) != -1 || rootFolder.ToLower().IndexOf(folder.ToLower()) != -1)
                    {
                        MessageBox.Show("folders overlap !\nSource and Destination cannot be inside each other:\n"+RootFolder+"\n"+folder, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        ok = false;
                    }
                }

                // All overlap checks finish before any folder is created, so a bad layout leaves
                // the disk untouched.
                if (!ok) return;

                // The && short-circuits, so after the first failed folder the later ones are not
                // attempted and at most one error box appears.
                ok = ok && CreateDirectory(RootFolder);
                ok = ok && CreateDirectory(RomFolder);
                ok = ok && CreateDirectory(SampleFolder);

                if (!ok) return;

                // Starts only after validation passes. It runs until it sees TerminateRequested
                // after one of its two-second sleeps.
                log = new Thread(ThreadLogger);
                log.Start();

                try
                {
                    updateStatus(context, "Parse db ....", true);
                    MAMEDatabase mameDatabase = new MAMEDatabase();

                    mameDatabase.Path = DatabasePath;

                    XElement mameData = mameDatabase.Load();
                    // When Load returns null, parsing, crawling and analysis are skipped, but
                    // stats and "Done" are still reported below.
                    if (mameData != null)
                    {
                        // TotalCount is reused: here it holds the number of games for parsing, and
                        // CollectFiles later resets it to the number of files.
                        context.TotalCount = CountGames(mameData);

                        updateStatus(context, "Read db ....", true);
                        ParseXMLData(context, mameData, 0, null, null);
                        // A return inside the try leaves the method at once, skipping the
                        // "terminated" log entry, the final stats push and the final log reload.
                        if (TerminateRequested) return;

                        games.CheckMAMEDb();
                        
                        context.TotalGamesCount = games.Db.Count;

                        updateStatus(context, "Collect files ....", true);
                        folderCrawler = CollectFiles(context);
                        if (TerminateRequested) return;

                        // Flushes the messages logged while collecting (such as missing folders)
                        // before the crawl begins.
                        Logger.Singleton.Flush();

                        updateStatus(context, "Read files ....", true);
                        folderCrawler.Crawl(context);

                        if (TerminateRequested) return;
                        
                        updateStatus(context, "Analyze ....", true);
                        analyzer = new Analyzer(folderCrawler, this);
                        analyzer.Analyze(context);
                                                                        
                    }
                    UpdateStats(context, true);
                    updateStatus(context, "Done", true);
                    Logger.Singleton.Flush();

                    
                   
                }
                catch (ThreadAbortException)
                {
                    Logger.Singleton.Log("RomWorker aborted");
                }
                catch (Exception e)
                {
                    Logger.Singleton.Log(e.ToString());
                    updateStatus(context, e.ToString(), true);
                }

                Logger.Singleton.Log("RomWorker terminated");
                UpdateStats(context, true);

                // One last reload so the window shows the log tail written at the end of the run.
                loadLog();
            }
        }




        /// <summary>
        /// Gathers every file name into one list shared across all source folders. A missing folder
        /// is logged and skipped rather than ending the run. A stop request ends the loop at the
        /// next folder, but the crawler is still returned with the partial list; the caller checks
        /// TerminateRequested.
        /// </summary>
        private FolderCrawler CollectFiles(WorkerContext ctx)
        {
            FolderCrawler folderCrawler = null;

            folderCrawler = new FolderCrawler(this);
            var files = new List<string>();

            foreach (String folder in SourceFolders)
            {
                if (TerminateRequested) break;
                if (Directory.Exists(folder))
                {
                    updateStatus(ctx, "Read folder " + folder, true);
                    folderCrawler.CollectFilenames(ctx, folder, files);
                }
                else
                {
                    Logger.Singleton.Log("Folder does not exists: "+folder);
                    updateStatus(ctx, "Folder does not exists: " + folder, true);
                }
            }

            updateStatus(ctx, "Scan " + files.Count + " files...", true);
            // Resets the progress total to the file count, for example 1200 files gives a total of
            // 1200 for the crawl.
            ctx.TotalCount = files.Count;


            folderCrawler.Files = files;

            return folderCrawler;
        }



        /// <summary>
        /// Depth-first walk. The current game and sample set are passed down, so manufacturer, rom,
        /// disk and sample elements attach to the nearest enclosing game element. A game element
        /// starts a new Game and SampleSet that its descendants fill in.
        /// </summary>
        private void ParseXMLData(WorkerContext ctx, XElement root, int depth, Game game, SampleSet sampleSet)
        {
            if (TerminateRequested) return;
            if (root.Name == "game")
            {
                XAttribute cloneOf = root.Attribute("cloneof");
                XAttribute romOf = root.Attribute("romof");
                XAttribute sampleOf = root.Attribute("sampleof");
                XAttribute isBios = root.Attribute("isbios");
                
                game = new Game();
                // The name attribute's Value is read without a null check, so game, rom, disk and
                // sample elements are expected to carry it.
                game.Name = root.Attribute("name").Value;
                // Compared in lower case, so "YES" or "Yes" also mark a BIOS. A missing attribute
                // means false.
                game.IsBios = isBios != null ? isBios.Value.ToLower().Equals("yes") : false;
                game.CloneOf = cloneOf != null ? cloneOf.Value : null;
                game.RomOf = romOf != null ? romOf.Value : null;
                game.SampleOf = sampleOf != null ? sampleOf.Value : null;


                sampleSet = new SampleSet();
                sampleSet.Name = game.Name;
                sampleSet.SamplesOf = game;


                // One progress step per game, matching the total from CountGames.
                ctx.ConcurrentIncCurrentCount();
                UpdateStats(ctx);
            }
            else if (root.Name == "manufacturer")
            {
                game.Manufacturer = root.Value;
            }
            else if (root.Name == "rom")
            {
                XAttribute size = root.Attribute("size");
                XAttribute sha1 = root.Attribute("sha1");
                XAttribute crc = root.Attribute("crc");
                XAttribute merge = root.Attribute("merge");
                XAttribute status = root.Attribute("status");

                Rom rom = new Rom();
                rom.Name = root.Attribute("name").Value;

                // A missing size becomes 0. A non-numeric size makes int.Parse throw, which
                // ThreadLoop's general catch reports.
                rom.Size = int.Parse(size != null ? size.Value : "0");
                rom.Sha1 = Sha1Value.fromString(sha1 != null ? sha1.Value : "0000000000000000000000000000000000000000");
                // The CRC is parsed as hexadecimal, so "1a2b3c4d" gives 439041101, and a missing
                // CRC gives 0.
                rom.Crc = Sha1Value.fromCRC(long.Parse(crc != null ? crc.Value: "0", System.Globalization.NumberStyles.HexNumber));
                // Any merge attribute marks the rom as a clone, whatever its value.
                rom.Clone = merge != null;
                rom.Status = status != null ? status.Value : "";



                game.addComponent(rom);
            }
            else if (root.Name == "disk")
            {

                XAttribute sha1 = root.Attribute("sha1");
                XAttribute status = root.Attribute("status");

                Disk disk = new Disk();
                // The disk name gets ".chd" appended, so a disk named "abc" is stored as
                // "abc.chd".
                disk.Name = root.Attribute("name").Value+".chd";

                disk.Sha1 = Sha1Value.fromString(sha1 != null ? sha1.Value : "0000000000000000000000000000000000000000");
                disk.Status = status != null ? status.Value : "";


                game.addComponent(disk);
            }
            else if (root.Name == "sample")
            {
                Sample sample = new Sample();
                sample.Name = root.Attribute("name").Value;
                sample.Sha1 = Sha1Value.fromSample(sample);
                sampleSet.addComponent(sample);
            }

            foreach (var e in root.Elements())
            {
 
                ParseXMLData(ctx, e, depth + 1, game, sampleSet);
            }

            // The game is added only after its children have been walked, so every component is
            // attached by then. The sample set is added only when at least one sample was found.
            if (root.Name == "game")
            {
                games.Add(game);
                if (sampleSet.Components.Count > 0)
                {
                    games.Add(sampleSet);
                }
            }





        }

        /// <summary>
        /// Reads at most the last 2048 bytes of Yarm.log, resolved against the current working
        /// directory. For a 5000-byte file it starts at byte 2952, so the first line read may be
        /// cut off. FileShare.ReadWrite lets it open the file while it is still open for writing.
        /// </summary>
        private void loadLog()
        {
            String logFilename = "Yarm.log";
            if (File.Exists(logFilename))
            {

                List<String> lastLines = new List<String> ();

                Stream file = new FileStream(logFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                StreamReader reader = new StreamReader(file);

                file.Seek(0, SeekOrigin.End);
                long len = file.Position;
                
                file.Seek(Math.Max(0, len-2048), SeekOrigin.Begin);

                String lastLine;

                while (true)
                {
                    lastLine = reader.ReadLine();
                    if (lastLine == null) break;
                    lastLines.Add(lastLine);
                }

                file.Close();

                UpdateLog(lastLines);
            }
        }

        private void ThreadLogger()
        {
            try
            {
                while(true)
                {
                    // The stop flag is checked only after each sleep, so this thread can take up
                    // to two seconds to notice a stop request.
                    Thread.Sleep(2000);
                    if (TerminateRequested)
                        break;
                    loadLog();
                }
            }
            catch (ThreadAbortException)
            {
                Logger.Singleton.Log("Logger reader aborted");
            }

            Logger.Singleton.Log("Logger reader terminated");
            Logger.Singleton.Flush();
        }


        /// <summary>
        /// Uses Form.ActiveForm rather than the MainWindow property, so the lines are shown only
        /// while a MainWindow is the active form and are dropped otherwise.
        /// </summary>
        public void UpdateLog(List<String> log)
        {
            var mainForm = Form.ActiveForm as MainWindow; 

            if (mainForm !=null)
            {
                mainForm.UpdateLog(log);
            }
        }

        public void UpdateStats(WorkerContext ctx, bool forceUpdate = false)
        {
            // Set on every call, so a forced update does not carry over; plain calls reset it to
            // false.
            ctx.ForceUpdate = forceUpdate;
            if (MainWindow != null)
            {
                MainWindow.UpdateStats(ctx);
            }
        }

        public void updateStatus(WorkerContext ctx, String txt, bool force = false)
        {
            if (MainWindow != null)
            {
                MainWindow.updateStatus(ctx, txt, force);
            }
        }

       
        
    }
}
