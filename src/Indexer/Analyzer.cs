/*
 * Copies or rebuilds game sets from scanned files into the rom, bios, sample or incomplete
 * folders. Analyze(wctx) splits the app's groups of games into contiguous index ranges, one thread
 * per range, and each thread walks its own groups. When the crawler's game database holds a whole
 * set, the matching file is copied. Otherwise each component is looked up in the component
 * database; found roms and samples are zipped in memory, while disks are written as loose files.
 * Generated zips collect in a container shared by all threads, which is flushed only after every
 * thread has been joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Yarm.Model;
using Schematrix;
using Ionic.Zip;

namespace Yarm.Indexer
{
    class Analyzer
    {
        private Thread[] threads;
        private RomWorker app;
        private FolderCrawler fc;
        /// <summary>
        /// Created anew at the start of each Analyze(wctx) run and filled from every worker thread
        /// through GenerateGame; it is flushed once all threads have ended.
        /// </summary>
        private GeneratedGamesContainer generatedGamesContainer;

        public Analyzer(FolderCrawler fc, RomWorker app)
        {
            this.app = app;
            this.fc = fc;

        }
        /// <summary>
        /// Copies the source file byte for byte to the set's destination path rather than repacking
        /// it, so the copy keeps the source's archive format and entries.
        /// </summary>
        private void CopyGameFile(GameContainer game, GameFile found)
        {
            string dest = getGameDestPath(game);
            Yarm.Stats.Logger.Singleton.Log("copy " + found.Filename + " to " + dest);
            try
            {
                using (Stream os = System.IO.File.Create(dest))
                    ExtractFromFile(found.Filename, os);
            }
            catch (Exception ex)
            {
                Yarm.Stats.Logger.Singleton.Log(ex.ToString());
                // A partial copy is removed, so a later run does not take the set as done.
                if (System.IO.File.Exists(dest))
                    System.IO.File.Delete(dest);
            }

        }
        /// <summary>
        /// Chooses the output zip path from two facts: whether the set is marked Incomplete, and
        /// whether it is a sample set, a bios game or anything else. For example, an incomplete
        /// bios set named x goes to IncompleteFolder\bios\x.zip and a complete one to
        /// BiosFolder\x.zip. Analyze can set Incomplete, so the same game may map to different
        /// paths before and after its components are checked.
        /// </summary>
        private string getGameDestPath(GameContainer game)
        {
            string dest;
            if (game.Incomplete)
            {
                if (game is SampleSet)
                {
                    dest = app.IncompleteFolder + "\\samples\\" + game.Name + ".zip";
                }
                else if (game is Game && (game as Game).IsBios)
                {
                    dest = app.IncompleteFolder + "\\bios\\" + game.Name + ".zip";
                }
                else
                {
                    dest = app.IncompleteFolder + "\\roms\\" + game.Name + ".zip";
                }
            }
            else
            {
                if (game is SampleSet)
                {
                    dest = app.SampleFolder + "\\" + game.Name + ".zip";
                }
                else if (game is Game && (game as Game).IsBios)
                {
                    dest = app.BiosFolder + "\\" + game.Name + ".zip";
                }
                else
                {
                    dest = app.RomFolder + "\\" + game.Name + ".zip";
                }

            }
            return dest;
        }
        /// <summary>
        /// Counts non-clone roms and samples that have at least one found source. Disks are never
        /// counted, so a set whose only found parts are disks counts zero and GenerateGame makes
        /// nothing for it.
        /// </summary>
        private int nbComponentsFound(GameContainer game)
        {
            int nb = 0;
            foreach (GameComponent comp in game.Components)
            {
                if (comp is Rom && !(comp as Rom).Clone && comp.Founds != null && comp.Founds.Count > 0)
                    nb++;
                else if (comp is Disk)
                {
                }
                else if (comp is Sample && comp.Founds != null && comp.Founds.Count > 0)
                    nb++;
            }
            return nb;
        }
        /// <summary>
        /// Builds the set's zip in memory from the components' found sources and hands the bytes to
        /// the shared container instead of writing the zip here. It stops early when no rom or
        /// sample was found or when the destination already exists.
        /// </summary>
        private void GenerateGame(GameContainer game)
        {
            string dest = getGameDestPath(game);

            if (nbComponentsFound(game) == 0)
                return;

            if (System.IO.File.Exists(dest))
            {
                Yarm.Stats.Logger.Singleton.Log("Already Generated " + dest);
                return;
            }

            Yarm.Stats.Logger.Singleton.Log("Generate " + dest);
            /* important sinon le ZipOutputStream crash */
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            MemoryStream msOut;
            // The archive is built in a MemoryStream. Disks bypass it and go to a folder named
            // after the game, beside the zip.
            ZipOutputStream os = new ZipOutputStream(msOut = new MemoryStream());
            try
            {
                os.CompressionLevel = (Ionic.Zlib.CompressionLevel)app.ZipRatio;
                // Zip64 is turned off, so the archive stays in the classic zip format.
                os.EnableZip64 = Ionic.Zip.Zip64Option.Never;
                foreach (GameComponent gc in game.Components)
                {                
                    if (gc is Rom && !(gc as Rom).Clone && gc.Founds != null && gc.Founds.Count > 0)
                    {
                        os.PutNextEntry(gc.Name);
                        ExtractFromSources(gc, os);
                    }
                    else if (gc is Disk)
                    {
                        string dir = Path.GetDirectoryName(dest) + "\\" + game.Name;
                        string filename = dir + "\\" + gc.Name;
                        // An existing disk file is left untouched, so disks written by an earlier
                        // run are reused rather than extracted again.
                        if (!System.IO.File.Exists(filename) && gc.Founds != null && gc.Founds.Count > 0)
                        {
                            Directory.CreateDirectory(dir);
                            Yarm.Stats.Logger.Singleton.Log("  Generate Disk: " + filename);
                            Stream s = System.IO.File.Create(filename);
                            try
                            {
                                ExtractFromSources(gc, s);
                            }
                            catch
                            {
                                // A partial disk is removed, so a later run does not skip it as
                                // existing.
                                s.Close();
                                System.IO.File.Delete(filename);
                                throw;
                            }
                            s.Close();
                        }
                    }
                    else if (gc is Sample && gc.Founds != null && gc.Founds.Count > 0)
                    {
                        os.PutNextEntry(gc.Name);
                        ExtractFromSources(gc, os);
                    }
                }
            }
            finally
            {

                // The zip stream is disposed before its bytes are read, because the archive is
                // only complete once the stream is finished.
                if (os != null)
                    os.Dispose();
            }
            msOut.Close();

            GeneratedGameFile ggf = new GeneratedGameFile();
            ggf.Filename = dest;
            // ToArray still returns the buffer after the MemoryStream has been closed.
            ggf.Content = msOut.ToArray();

            generatedGamesContainer.Add(ggf);
        }


        /// <summary>
        /// Picks the file to copy for a sample set from the games the crawler matched. A candidate
        /// fits when its name equals the set's name or the CloneOf of the game the samples belong
        /// to. With one fit, that fit is returned. With several, all are logged and the first in
        /// list order is used. With none, the only candidate is used if the list has exactly one,
        /// and the manufacturer check changes just the log text. Otherwise the result is null and
        /// nothing is copied.
        /// </summary>
        private GameFile getRightSampleSetSource(SampleSet ss, List<GameContainer> founds)
        {
            List<GameContainer> match = new List<GameContainer>();
            foreach (GameContainer g in founds)
            {
                if (g.Name == ss.Name || ((ss.SamplesOf != null && ss.SamplesOf.CloneOf != null) && g.Name == ss.SamplesOf.CloneOf))
                {
                    match.Add(g);
                }
            }
            if (match.Count == 1)
            {
                return match[0] as GameFile;
            }
            else if (match.Count > 1)
            {
                Yarm.Stats.Logger.Singleton.Log("multiple match (" + match.Count + ") for sampleset: " + ss.Name);
                GameFile choose = match[0] as GameFile;
                foreach (GameContainer g in match)
                {
                    Yarm.Stats.Logger.Singleton.Log("    " + (g as GameFile).Filename);
                }
                Yarm.Stats.Logger.Singleton.Log("Choose this one:" + choose.Filename);
                return choose;

            }
            else if (match.Count == 0)
            {
                //if there is only one available it's maybe the right one
                if (founds.Count == 1)
                {
                    GameFile choose = founds[0] as GameFile;
                    Game mameGame = app.Games.getMAMEGame(choose.Name);
                    if (mameGame != null && ss.SamplesOf != null && mameGame.Manufacturer == ss.SamplesOf.Manufacturer)
                        Yarm.Stats.Logger.Singleton.Log("Samples from " + ss.Name + " taken from " + choose.Name + " may be wrong but same manufacturer:" + ss.SamplesOf.Manufacturer);
                    else
                        Yarm.Stats.Logger.Singleton.Log("Samples from " + ss.Name + " taken from " + choose.Name + " may be wrong");
                    return choose;
                }
                else
                    Yarm.Stats.Logger.Singleton.Log("no match for sampleset " + ss.Name);

                return null;
            }

            return null;
        }

        /// <summary>
        /// Among a sample's found sources, keeps those whose game has the same name as the sample's
        /// own game. It returns the first of them, or null when none fits, so a sample is never
        /// taken from another game's set.
        /// </summary>
        private GameComponent getRightSampleSource(GameComponent gc)
        {
            List<GameComponent> match = new List<GameComponent>();
            foreach (GameComponent g in gc.Founds)
            {
                if (g.Game.Name == gc.Game.Name)
                {
                    match.Add(g);
                }
            }
            if (match.Count == 1)
            {
                return match[0];
            }
            else if (match.Count > 1)
            {
                Yarm.Stats.Logger.Singleton.Log("multiple match for sample " + gc.Name);

                GameComponent choose = match[0];
                foreach (GameComponent g in match)
                {
                    Yarm.Stats.Logger.Singleton.Log("    " + (g.Game as GameFile).Filename);
                }
                Yarm.Stats.Logger.Singleton.Log("Choose this one:" + (choose.Game as GameFile).Filename);
                return choose;

            }
            else if (match.Count == 0)
            {
                Yarm.Stats.Logger.Singleton.Log("no match for sample " + gc.Name);
                return null;
            }

                return null;
        }        
        /// <summary>
        /// Runs whenever Unrar raises data during Test, writing each chunk to the stream stored as
        /// the callback context.
        /// </summary>
        void unrar_DataAvailable(object sender, Schematrix.DataAvailableEventArgs e)
        {
            Stream ms = e.CallbackContext as Stream;
            byte[] data = e.Data;
            ms.Write(data, 0, data.Length);
        }


        /// <summary>
        /// Walks the rar headers until an entry name matches exactly, then calls Test, which
        /// decompresses that entry, raises DataAvailable and so streams the bytes into os. If no
        /// header matches, os gets nothing and no error is raised.
        /// </summary>
        private void ExtractFromRAR(string filename, string entry, Stream os)
        {
            Unrar unrar = new Unrar();
            unrar.CallbackContext = os;
            unrar.DataAvailable += unrar_DataAvailable;
            unrar.Open(filename, Unrar.OpenMode.Extract);
            try
            {
                while (unrar.ReadHeader())
                    if (unrar.CurrentFile.FileName == entry)
                    {
                        unrar.Test();
                        break;
                    }
                    else
                        unrar.Skip();
            }
            finally
            {
                unrar.Close();
            }
        }

        /// <summary>
        /// Streams one entry from a zip into os. Only the archive's entry name is lowered before
        /// comparing, so the name passed in must already be lower case to match. A missing entry
        /// writes nothing and raises no error.
        /// </summary>
        private void ExtractFromZip(string filename, string entry, Stream os)
        {
            try
            {
                FileStream fsInput = new FileStream(filename, FileMode.Open, FileAccess.Read);
                using (ZipInputStream zis = new ZipInputStream(fsInput))
                {
                    ZipEntry ze = null;
                    while ((ze = zis.GetNextEntry()) != null)
                    {
                        if (ze.FileName.ToLower() == entry)
                        {
                            int size;
                            byte[] data = new byte[1024];

                            // Reads are capped at the bytes still expected. For a 2500-byte entry
                            // the loop reads 1024, 1024 and then 452, and stops when total reaches
                            // 2500; a zero read also ends it.
                            int total = 0;
                            while (true)
                            {
                                // Read the next file segment into the data array.
                                size = (int)Math.Min(ze.UncompressedSize - total, data.Length);
                                size = zis.Read(data, 0, size);
                                if (size <= 0)
                                    break;

                                os.Write(data, 0, size);
                                total += size;
                                if (total == ze.UncompressedSize)
                                    break;
                            }

                            break;
                        }
                    }
                }
                fsInput.Close();
            }
            catch (Exception ex)
            {
                Yarm.Stats.Logger.Singleton.Log(ex.ToString());
                // Passed on, so a set is not written with a truncated or empty rom.
                throw;
            }
        }
        /// <summary>
        /// Extracts the first entry whose lowered name equals entry. As on the zip path, entry must
        /// already be lower case, and no match writes nothing.
        /// </summary>
        private void ExtractFrom7Zip(string filename, string entry, Stream os)
        {
            SevenZip.SevenZipExtractor sz = new SevenZip.SevenZipExtractor(filename);
            try
            {
                for (int i = 0; i < sz.FilesCount; i++)
                {

                    if (sz.ArchiveFileNames[i].ToLower() == entry)
                    {
                        sz.ExtractFile(i, os);

                        break;
                    }
                }
            }
            finally
            {
                sz.Dispose();
            }
        }
        /// <summary>
        /// Copies a whole file into os in 1024-byte chunks until a read returns nothing.
        /// </summary>
        private void ExtractFromFile(string filename, Stream os)
        {
            byte[] bytes = new byte[1024];
            using (Stream ips = System.IO.File.OpenRead(filename))
            {
                while (true)
                {
                    int len = ips.Read(bytes, 0, bytes.Length);
                    if (len <= 0)
                        break;

                    os.Write(bytes, 0, len);
                }
            }

        }
        /// <summary>
        /// Chooses one source for the component and extracts it into os. Samples must come from a
        /// source of the same game, while other parts take the first found source. The source
        /// file's extension selects zip, 7z or rar extraction. Any other file is copied whole, but
        /// only for disks and samples, so a rom whose source is not one of those archives writes
        /// nothing. A source file that no longer exists is logged and also writes nothing.
        /// </summary>
        private void ExtractFromSources(GameComponent gc, Stream os)
        {
            if (gc.Founds == null || gc.Founds.Count == 0)
                return;
            GameComponent found = null;
            if (gc is Sample)
            {
                found = getRightSampleSource(gc);
                if (found == null)
                {
                    return;
                }
            }
            else
                found = gc.Founds[0];

            GameFile gameFile = found.Game as GameFile;
            if (!System.IO.File.Exists(gameFile.Filename))
            {
                Yarm.Stats.Logger.Singleton.Log("Cannot extract components from non existent file:" + gameFile.Filename);
                return;
            }

            if (gameFile.Filename.ToLower().EndsWith(".zip"))
            {
                ExtractFromZip(gameFile.Filename, found.Name, os);
            }
            else if (gameFile.Filename.ToLower().EndsWith(".7z"))
            {
                ExtractFrom7Zip(gameFile.Filename, found.Name, os);
            }
            else if (gameFile.Filename.ToLower().EndsWith(".rar"))
            {
                ExtractFromRAR(gameFile.Filename, found.Name, os);
            }
            else if (gc is Disk || gc is Sample)
            {
                //it's a chd
                ExtractFromFile(gameFile.Filename, os);
            }
        }
        /// <summary>
        /// Handles one game. It skips the game when its destination zip exists, copies a whole
        /// matching set when the crawler's game database holds one, and otherwise resolves each
        /// component and rebuilds the set.
        /// </summary>
        private void Analyze(GameContainer game, Yarm.Stats.WorkerContext ctx, FolderCrawler fc)
        {
            Yarm.Stats.Logger.Singleton.Log("------------------------- Game: " + game.Name);
            string dest=getGameDestPath(game);


            if (System.IO.File.Exists(dest))
            {
                //already analyzed and created by the RomWorker, skipping
                return;
            }

            if (!fc.GameDb.Contains(game))
            {
                //game not found but is it right ?
                bool generate = true;
                foreach (GameComponent gc in game.Components)
                {
                    // The order matters here. An exact match from search() is replaced by the CRC
                    // search whenever the CRC matches. A CHD with a different SHA1 is used only
                    // when no CRC match exists. A component is missing only when none of the three
                    // searches finds it.
                    if (fc.GameComponentsDb.Contains(gc))
                    {
                        gc.Founds = fc.GameComponentsDb.search(gc);
                    }
                    if (fc.GameComponentsDb.ContainsCRC(gc))
                    {
                        gc.Founds = fc.GameComponentsDb.searchCRC(gc);
                        continue;
                    }
                    else if (fc.GameComponentsDb.ContainsCHD(gc))
                    {
                        Yarm.Stats.Logger.Singleton.Log("Using wrong SHA1 CHD...");
                        gc.Founds = fc.GameComponentsDb.searchCHD(gc);
                        continue;
                    }
                    else if (!fc.GameComponentsDb.Contains(gc))
                    {
                        Yarm.Stats.Logger.Singleton.Log("Missing component:" + gc.Name+" "+gc.GetType().Name);
                        // Marking the game Incomplete moves the destination path that GenerateGame
                        // computes into the incomplete folders.
                        gc.Missing = true;
                        game.Incomplete = true;
                        generate = false;
                    }
                }
                // Both branches call GenerateGame, so a set with missing parts is still built into
                // the incomplete folder from whatever was found.
                if (generate)
                {
                    GenerateGame(game);
                }
                else
                {
                    Yarm.Stats.Logger.Singleton.Log("Cannot be reconstructed:" + game.Name);
                    GenerateGame(game);
                }
            }
            else
            {
                //wahouu ! a game found !
                List<GameContainer> founds = fc.GameDb.search(game);
                if (game is SampleSet)
                {                    
                    GameFile gameSrc=getRightSampleSetSource(game as SampleSet, founds);
                    if (gameSrc != null)
                    {
                        CopyGameFile(game, gameSrc);
                    }
                }
                else
                {
                    // For a game that is not a sample set, the first matched file is copied.
                    GameFile gameSrc = (GameFile)founds[0];
                    CopyGameFile(game, gameSrc);
                }
            }
        }
        /// <summary>
        /// Processes one group of duplicate games and counts the group once in the progress
        /// figures, naming it after its first game. An empty group throws at dups[0], and the
        /// thread loop logs that.
        /// </summary>
        private void Analyze(Yarm.Stats.WorkerContext ctx, FolderCrawler fc, List<GameContainer> dups)
        {
            foreach (GameContainer game in dups)
            {
                Analyze(game, ctx, fc);
            }
            ctx.CurrentItem = dups[0].Name;
            ctx.ConcurrentIncCurrentCount();
            app.UpdateStats(ctx, false);

        }
        /// <summary>
        /// Runs the groups from FromIdx to ToIdx inclusive. TerminateRequested is checked before
        /// each group, so a stop request ends the thread between groups and not in the middle of
        /// one.
        /// </summary>
        public void ThreadAnalyzer(object data)
        {
            try
            {
                Yarm.Stats.ThreadContext ctx = (Yarm.Stats.ThreadContext)data;

                for (int i = ctx.FromIdx; i <= ctx.ToIdx && app.TerminateRequested == false; i++)
                {
                    List<GameContainer> dups = ctx.Games[i];//list of duplicated game (same md5) but known as different zip (+ neogeo stuffs priority et al)
                    try
                    {
                        Analyze(ctx.Wctx, fc, dups);
                    }
                    catch (Exception e)
                    {
                        // A group that fails is logged and the thread goes on with the next one.
                        Yarm.Stats.Logger.Singleton.Log(e.ToString());
                    }
                }

            }
            catch (ThreadAbortException)
            {
                Yarm.Stats.Logger.Singleton.Log("Analyzer Thread Aborted");
            }
            catch (Exception e)
            {
                Yarm.Stats.Logger.Singleton.Log(e.ToString());
            }
            Yarm.Stats.Logger.Singleton.Log("Analyzer Thread terminated");
            Yarm.Stats.Logger.Singleton.Flush();
        }

        /// <summary>
        /// Splits the group list into one contiguous range per thread, starts all the threads,
        /// waits for each one and then flushes the generated zips.
        /// </summary>
        public void Analyze(Yarm.Stats.WorkerContext wctx)
        {
            generatedGamesContainer = new GeneratedGamesContainer();

            int nbThreads = app.NbThreads;
            List<List<GameContainer>> games = app.Games.Db.Values.ToList();//we could split but for just analyze it's useless (it's the create game dest path part that is heavy)
            int gamesCount = games.Count;
            wctx.TotalCount = gamesCount;


            // Each thread gets gamesCount / nbThreads groups, and the last also takes the
            // remainder: with 10 groups and 3 threads the ranges are 0-2, 3-5 and 6-9. With fewer
            // groups than threads the size is 0, so every thread but the last gets an empty range
            // and the last takes them all.
            int subgamesSize = gamesCount / nbThreads;
            threads = new Thread[nbThreads];
            Yarm.Stats.Logger.Singleton.Log("Scan " + gamesCount + " games with " + nbThreads + " threads");

            for (int i = 0; i < nbThreads; i++)
            {

                Yarm.Stats.ThreadContext ctx = new Yarm.Stats.ThreadContext();
                ctx.Wctx = wctx;
                ctx.Games = games;
                ctx.FromIdx = subgamesSize * i;
                ctx.ToIdx = ctx.FromIdx + subgamesSize - 1;
                if (i == nbThreads - 1)
                {
                    ctx.ToIdx = games.Count - 1;
                }
                Yarm.Stats.Logger.Singleton.Log("Thread " + i + " will scan " + ctx.FromIdx + " to " + ctx.ToIdx);

                threads[i] = new Thread(ThreadAnalyzer);
                threads[i].Name = "Analyzer from " + ctx.FromIdx + " to " + ctx.ToIdx;
                threads[i].Start(ctx);



            }

            // Joining every thread before Flush makes sure no GenerateGame call is still adding to
            // the container.
            for (int i = 0; i < nbThreads; i++)
            {
                threads[i].Join();
            }
            generatedGamesContainer.Flush();
            Yarm.Stats.Logger.Singleton.Log("Analyzer terminated");
        }
    }
}
