/*
 * Indexes ROM files by content hash into two in-memory databases: one of single components, and
 * one of games that group the components of one archive or loose file. Crawl splits the Files list
 * by drive and runs one ThreadCrawler per list. Each thread sends every file, by extension, to the
 * zip, 7z, RAR or plain-file crawler. Those crawlers push each component into the component
 * database and then the finished game into the game database, through two mutex-guarded methods
 * that also advance the shared WorkerContext counters and report stats. Only the two databases
 * survive toFile and fromFile, so a loaded crawler needs Init and a new Files list before Crawl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Schematrix;
using System.Security.Cryptography;
using Ionic.Zip;
using SevenZip;
using Yarm.Stats;
using Yarm.Model;

namespace Yarm.Indexer
{
    /// <summary>
    /// Object to store Sha1 values for a complete
    /// folder storage. It supports serialization.
    /// </summary>
    [Serializable()]
    class FolderCrawler
    {
        /// <summary>
        /// Guards gcdb, while gdbGuardian below guards gdb. Both are created by Init, so they are
        /// null until it runs, and serialization does not keep them.
        /// </summary>
        [NonSerialized()]
        private System.Threading.Mutex gcdbGuardian = null;
        [NonSerialized()]
        private System.Threading.Mutex gdbGuardian = null;
        
        /// <summary>
        /// Parent Worker
        /// </summary>
        [NonSerialized()]
        private RomWorker app;

        /// <summary>
        /// Holds one thread per file list; Crawl creates and joins them.
        /// </summary>
        [NonSerialized()]
        private Thread[] threads;

        /// <summary>
        /// List of all files
        /// </summary>
        [NonSerialized()]
        private List<string> files;

        /// <summary>
        /// List of all files processed
        /// </summary>
        public List<string> Files
        {
            get
            {
                return files;
            }
            set
            {
                // Must be set before Crawl. After fromFile the field is null, because it is not
                // serialized, and Crawl then returns without doing any work.
                files = value;
            }
        }

        /// <summary>
        /// Counter shared between threads
        /// </summary>
        [NonSerialized()]
        private WorkerContext wctx = null;

        /// <summary>
        /// synchronized GameDb update
        /// </summary>
        private void ConcurrentUpdateGameDb(GameContainer game)
        {

            // Holds gdbGuardian across the add, the current item name, the game counter and the
            // stats call, so each game's counter and name update happen together with its
            // insertion.
            gdbGuardian.WaitOne();
            gdb.Add(game);
            wctx.CurrentItem = game.Name;
            wctx.ConcurrentIncCurrentCount();
            app.UpdateStats(wctx, false);
            gdbGuardian.ReleaseMutex();
        }

        /// <summary>
        /// synchronized GameComponentDb update
        /// </summary>
        private void ConcurrentUpdateGameComponentDb(GameComponent gc)
        {
            // Takes gcdbGuardian, not gdbGuardian, so one thread can add components while another
            // adds a game. CurrentElementsCount counts components, while the game update counts
            // games.
            gcdbGuardian.WaitOne();
            gcdb.Add(gc);
            wctx.CurrentElementsCount++;
            app.UpdateStats(wctx, false);
            gcdbGuardian.ReleaseMutex();
        }


        /// <summary>
        /// Dictionary of all files and CRC of games/bios
        /// </summary>
		GameComponentDatabase gcdb = new GameComponentDatabase();

        /// <summary>
        /// dictionary of all games/bios and archive content with sha1 to name.
        /// </summary>
        GameDatabase gdb = new GameDatabase();

        /// <summary>
        /// Must we compute sha1 of recurent content of file?
        /// </summary>
        [NonSerialized()]
        bool computeSHA1 = false;

        /// <summary>
        /// create the crawler
        /// </summary>
        public FolderCrawler(RomWorker app)
        {
            Init(app);
        }

        /// <summary>
        /// Sets the parent worker and creates both mutexes. Deserialization through fromFile runs
        /// no constructor, so a loaded crawler has neither of them until Init is called.
        /// </summary>
        public void Init(RomWorker app)
        {
            this.app = app;
            this.gdbGuardian = new System.Threading.Mutex();
            this.gcdbGuardian = new System.Threading.Mutex();
        }

        /// <summary>
        /// Getter for component database of all samples
        /// </summary>
        internal GameComponentDatabase GameComponentsDb
        {
            get
            {
                return gcdb;
            }
        }

        /// <summary>
        /// Getter for all game database
        /// </summary>
        internal GameDatabase GameDb
        {
            get
            {
                return gdb;
            }
        }

        /// <summary>
        /// Cuts at the first dot, not the last: "pacman.zip" gives "pacman" and "sf2.set.zip" gives
        /// "sf2". A name with no dot comes back whole.
        /// </summary>
        string GetName(string filename)
        {
            string name = System.IO.Path.GetFileName(filename);
            int ext = name.IndexOf('.');
            if (ext == -1) return name;
            name = name.Substring(0, ext);
            return name;
        }

        /// <summary>
        /// Returns the name of the immediate parent folder: for "C:\roms\pacman\a.bin" it is
        /// "pacman".
        /// </summary>
        string GetFolder(string filename)
        {
            string name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(filename));
            return name;
        }

        /// <summary>
        /// Recursive method for collecting all filenames in current folder and subfolders
        /// </summary>
        public void CollectFilenames(WorkerContext ctx, string folder, List<string> outputlist)
        {

            // The stop flag is checked on entering each folder, so a stop request leaves
            // outputlist partly filled rather than throwing.
            if (app.TerminateRequested) return;

            // Subfolders are walked before this folder's own files, so the list is depth-first,
            // with each folder's files coming after those of its subfolders.
            string[] folders = Directory.GetDirectories(folder);
            foreach (string sfolder in folders)
            {
                CollectFilenames(ctx, sfolder, outputlist);
            }

            string[] files = Directory.GetFiles(folder);
            foreach (string filename in files)
            {
                outputlist.Add(filename);
            }

        }

        /// <summary>
        /// Crawl each file concurrently for SHA1 computing
        /// </summary>
        public void ThreadCrawler(object data)
        {
                    
            try
            {
                // Each thread gets its own ThreadContext, holding its file list and its own SHA1
                // provider, which the hashing helpers reset and reuse for each file.
                ThreadContext ctx = (ThreadContext)data;
                foreach (string filename in ctx.Files)
                {

                    // The stop flag is tested only between files, so a file already being hashed
                    // runs to its end.
                    if (app.TerminateRequested) break;

                    try
                    {

                        // Extension matching ignores case through ToLower. Any other extension, or
                        // none, goes to CrawlFile.
                        if (Path.GetExtension(filename).ToLower().Equals(".zip"))
                        {
                            CrawlZip(ctx, filename);
                        }
                        else if (Path.GetExtension(filename).ToLower().Equals(".7z"))
                        {
                            Crawl7Zip(ctx, filename);
                        }
                        else if (Path.GetExtension(filename).ToLower().Equals(".rar"))
                        {
                            CrawlRAR(ctx, filename);
                        }
                        else
                        {
                            CrawlFile(ctx, filename);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and the loop moves on to the next file,
                        // so one unreadable archive does not end the thread.
                        Logger.Singleton.Log("Unable to read file "+filename);
                        Logger.Singleton.Log(ex.ToString());
                    }

                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                Logger.Singleton.Log("FolderCrawler Aborted");
            }
            // Flush writes this thread's buffered log lines, since Logger keeps a separate buffer
            // for each thread.
            Logger.Singleton.Log("FolderCrawler Thread Terminated");
            Logger.Singleton.Flush();
        }

        private string getDrive(string path)
        {
            if (path.Length < 2) return null;
            // Searches from index 2 to skip the leading backslashes of a network path, so a share
            // root is kept whole as the key; for "C:\roms\a.zip" the key is "C:", for
            // "/data/roms/a.zip" it is "/data".
            int i1 = path.IndexOf(Path.DirectorySeparatorChar,2);
            return path.Substring(0, i1);
        }

        /// <summary>
        /// Split file list by drives
        /// </summary>
        private List<List<string>> splitFileListByDrive(List<string> files)
        {
            List<List<string>> output = new List<List<string>>();
            Dictionary<string, List<string>> driveb = new Dictionary<string, List<string>>();

            foreach (string file in files)
            {
                string drive = getDrive(file);

                if (!driveb.ContainsKey(drive))
                {
                    driveb.Add(drive, new List<string>());
                }
                driveb[drive].Add(file);
            }

            // Files keep their input order within each drive list. Crawl later appends extra
            // drives onto the list at index 0.
            foreach (string key in driveb.Keys)
            {
                output.Add(driveb[key]);
            }

            return output;
        }

        /// <summary>
        /// Split list by thread number
        /// </summary>
        private List<List<string>> splitFileListByThread(int nbThread, List<string> files) { 

            List<List<string>> output = new List<List<string>>();

            // Rounded up, so there are never more lists than threads: with 10 files and 3 threads
            // the chunks hold 4, 4 and 2.
            int nbElemByThread = (files.Count + nbThread - 1) / nbThread;

            List<string> list = new List<string>();

            foreach (string file in files) {
                list.Add(file);

                // A list is closed as soon as it reaches nbElemByThread items, and the last list
                // holds the remainder. This can give fewer lists than threads: 2 files with 4
                // threads give 1 file per list and only 2 lists.
                if (list.Count == nbElemByThread)
                {
                    output.Add(list);
                    list = new List<string>();
                }
            }

            if (list.Count > 0) {
                output.Add(list);
            }

            return output;
        }

        /// <summary>
        /// Main Crawl entry point
        /// </summary>
        public void Crawl(WorkerContext wctx)
        {
            this.wctx = wctx;
            // wctx is stored first, because the update methods read it from this field rather than
            // from the ThreadContext.
            if (files == null || files.Count == 0) return;

            List<List<string>> ffilesDrive = splitFileListByDrive(files);

            int nbt = 1;

            // When there are more drives than threads, the files of every drive list from index
            // NbThreads onward are appended to list 0, and only the first NbThreads lists get a
            // thread. With 3 drives and 2 threads, list 0 takes its own files plus those of the
            // third drive, and list 1 keeps the second drive's files.
            if (app.NbThreads < ffilesDrive.Count)
            {
                for (int i = app.NbThreads; i < ffilesDrive.Count; i++)
                {
                    foreach (string file in ffilesDrive[i])
                    {
                        ffilesDrive[0].Add(file);
                    }
                }
                nbt = app.NbThreads;
            }
            else {
                // A single drive is split evenly across all threads. With several drives but no
                // more than the thread count, each drive gets exactly one thread.
                if (ffilesDrive.Count == 1)
                {
                    ffilesDrive = splitFileListByThread(app.NbThreads, files);
                    nbt = app.NbThreads;
                }
                else
                {
                    nbt = ffilesDrive.Count;
                }
            }

            // Clamps the thread count to the number of lists, which splitFileListByThread can make
            // smaller than NbThreads.
            if (nbt > ffilesDrive.Count)
            {
                nbt = ffilesDrive.Count;
            }

            threads = new Thread[nbt];


            Logger.Singleton.Log("Scan "+files.Count+" files with "+nbt+" threads (1 thread per drive)");
            
            for (int i = 0; i < nbt; i++)
            {
                ThreadContext ctx = new ThreadContext();
                ctx.Wctx = wctx;
                ctx.Files = ffilesDrive[i];
                // Every list here holds at least one file, so index 0 exists. A merged list 0 is
                // logged and named after its own first drive only.
                string drive = getDrive(ctx.Files[0]);
                Logger.Singleton.Log("Run thread "+i+" on Drive: "+drive);
                threads[i] = new Thread(new ParameterizedThreadStart(ThreadCrawler));
                threads[i].Name = "FolderCrawler on drive "+drive;
                threads[i].Start(ctx);
            }

            // Crawl blocks until every thread has finished its list or stopped on
            // TerminateRequested.
            for (int i = 0; i < nbt; i++)
            {
                threads[i].Join();
            }

            Logger.Singleton.Log("Crawler terminated");
        }

        private string getSHA1FromStream(ThreadContext ctx, Stream s)
        {

            // The provider belongs to the calling thread's context, so threads do not share hash
            // state. Initialize clears whatever the previous file left in it.
            SHA1CryptoServiceProvider sha = ctx.CryptoTransformSHA1;
            sha.Initialize();

            byte[] buff = new byte[4096];


            while (true)
            {
                int count = s.Read(buff, 0, buff.Length);

                // A Read returning zero marks the end of the stream; for a ZipInputStream, that is
                // the end of the current entry.
                if (count <= 0) break;
                sha.TransformBlock(buff, 0, count, buff, 0);
            }
            sha.TransformFinalBlock(buff, 0, 0);
            // BitConverter gives dash-separated uppercase hex pairs, and removing the dashes
            // leaves the 40-digit string that Sha1Value.fromString splits.
            string hash = BitConverter.ToString(sha.Hash).Replace("-", "");

            return hash;
        }


        private void CrawlFile(ThreadContext ctx, string filename)
        {

            FileInfo fi = new FileInfo(filename);
            // Empty files are skipped with no log entry and no database record.
            if (fi.Length == 0) return;

            CHDParser parser = new CHDParser();
            GameFile game = new GameFile();

            // parent folder is expected to store game name
            game.Name = GetFolder(filename);

            // store filename
            game.Filename = filename;

            // initialize value
            Sha1Value hash = null;

            // init flags
            bool isDisk = false;
            bool isSample = false;

            // sample or disk name from filename
            string filen = Path.GetFileName(filename);

            // Special case of sample
            if (filename.ToLower().EndsWith(".wav"))
            {
                // A loose .wav file is keyed by the SHA1 of its file name, not its content, the
                // same way as samples inside archives.
                Logger.Singleton.Log("ooops WAV file not in ZIP (game name will be the folder):"+filename);
                hash = Sha1Value.fromSampleName(filen);
                isSample = true;
            }
            else
            {

                // Every non-wav file is first offered to the CHD parser. When it opens, the value
                // from parser.ReadSHA1 is used instead of hashing the file's bytes.
                if (parser.Open(filename)) // Special case of CHD
                {
                    hash = parser.ReadSHA1();
                    parser.Close();
                    isDisk = true;
                }
                else // Normal file
                {
                    Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                    string shhash = getSHA1FromStream(ctx, stream);

                    hash = Sha1Value.fromString(shhash);
                    stream.Close();
                }
            }

            // If no hash was obtained, nothing is recorded and the file is only logged.
            if (hash != null)
            {

                // Create record for GameComponentDb (to compare to game)
                GameComponent gc;

                // The component subtype records how the hash was obtained: Disk for a CHD, Sample
                // for a wav, and a plain GameComponent for a content hash.
                if (isDisk)
                {
                    gc = new Disk();
                } else if (isSample) {
                    gc = new Sample();
                } else {
                    gc = new GameComponent();
                }

                gc.Name = filen;
                gc.Sha1 = hash;
                game.addComponent(gc);

                // Push component to database
                ConcurrentUpdateGameComponentDb(gc);
                // Each loose file becomes its own one-component game named after its folder, so
                // several files in one folder give several games with the same name.
                ConcurrentUpdateGameDb(game);

            }
            else
            {
                Logger.Singleton.Log("Unable to compute SHA1 for " + filename);
            }            

        }

        /// <summary>
        /// Rar Data Available
        /// </summary>
        private void unrar_DataAvailable(object sender, DataAvailableEventArgs e)
        {
            // getSHA1FromRAREntry set CallbackContext to the thread's provider, so each
            // decompressed chunk is fed into the hash of the current entry.
            SHA1CryptoServiceProvider sha = e.CallbackContext as SHA1CryptoServiceProvider;
            byte[] buf = e.Data;
            sha.TransformBlock(buf, 0, buf.Length, buf, 0);
        }

        private string getSHA1FromRAREntry(ThreadContext ctx, Unrar unrar)
        {
            SHA1CryptoServiceProvider sha = ctx.CryptoTransformSHA1;
            sha.Initialize();
            unrar.CallbackContext = sha;

            // Test decompresses the current entry without writing it out, raising DataAvailable
            // for its data, which the handler above hashes.
            unrar.Test();

            sha.TransformFinalBlock(null,0,0);
            string hash = BitConverter.ToString(sha.Hash).Replace("-", "");
            return hash;

        }


        private void CrawlRAR(ThreadContext ctx, string filename)
        {

            GameFile game = new GameFile();
            game.Name = GetName(filename);
            game.Filename = filename;

            // Open Rar archive
            Unrar unrar = new Unrar();
            // One handler serves every entry, and the hash it feeds is chosen per entry through
            // CallbackContext.
            unrar.DataAvailable +=new DataAvailableHandler(unrar_DataAvailable);
            unrar.Open(filename, Unrar.OpenMode.Extract);
            try
            {
                // Read entries
                while (unrar.ReadHeader())
                {

                    // Directories and empty entries are passed over with Skip, so the reader moves
                    // on to the next header.
                    if (unrar.CurrentFile.IsDirectory || unrar.CurrentFile.UnpackedSize <=0)
                    {
                        unrar.Skip();
                        continue;
                    }

                    GameComponent gc = new GameComponent();
                    gc.Name = Path.GetFileName(unrar.CurrentFile.FileName);

                    if (gc.Name.ToLower().EndsWith(".wav"))
                    {
                            gc.Sha1 = Sha1Value.fromSample(gc);
                            unrar.Skip();
                    }
                    else
                    {

                        // Without computeSHA1, the CRC from the RAR header is used instead of a
                        // hash, marked by IsCRC, and the entry is skipped without being extracted.
                        if (computeSHA1)
                        {
                            gc.Sha1 = Sha1Value.fromString(getSHA1FromRAREntry(ctx,unrar));
                        }
                        else
                        {
                            gc.Sha1 = Sha1Value.fromCRC(unrar.CurrentFile.FileCRC);
                            unrar.Skip();   // Do not extract entries (save time)
                        }
                    }
                                
                    game.addComponent(gc);
                    ConcurrentUpdateGameComponentDb(gc);


                }
            }
            finally
            {
                // Closed even when a corrupt archive throws, so its file is not left locked.
                unrar.Close();
            }
            // The game goes into the game database once, after all its components, and only when
            // the whole archive was read without an exception.
            ConcurrentUpdateGameDb(game);

        }

        private void Crawl7Zip(ThreadContext ctx, string filename)
        {

            GameFile game = new GameFile();
            game.Name = GetName(filename);
            game.Filename = filename;

            SevenZipExtractor arch = new SevenZipExtractor(filename);
            try
            {
                // Process all entries
                for (int i = 0; i < arch.FilesCount; i++)
                {

                    // ArchiveFileData and ArchiveFileNames are read at the same index i, so both
                    // describe the same entry. Zero-size entries are skipped.
                    ArchiveFileInfo entry = arch.ArchiveFileData[i];
                    if (entry.Size == 0)
                    {
                        continue;
                    }

                    GameComponent gc = new GameComponent();
                    gc.Name = System.IO.Path.GetFileName(arch.ArchiveFileNames[i]);

                    if (gc.Name.ToLower().EndsWith(".wav"))
                    {
                            gc.Sha1 = Sha1Value.fromSample(gc);
                    }else{

                        if (computeSHA1)
                        {
                            // The entry is extracted into a SHA1Stream that hashes bytes as they
                            // are written. Close finishes the digest, and only after that does
                            // getHash return it.
                            SHA1Stream stream = new SHA1Stream();
                            arch.ExtractFile(i, stream);
                            stream.Close();
                            string hash = stream.getHash();
                            gc.Sha1 = Sha1Value.fromString(hash);
                        }
                        else
                        {
                            gc.Sha1 = Sha1Value.fromCRC(entry.Crc);
                        }
                    }

                    game.addComponent(gc);
                    ConcurrentUpdateGameComponentDb(gc);
                }
            }
            finally
            {
                // Disposed in finally, so the archive is released even when an entry throws.
                arch.Dispose();
            }
            ConcurrentUpdateGameDb(game);

        }

        private void CrawlZip(ThreadContext ctx, string filename)
        {


            GameFile game = new GameFile();
            game.Name = GetName(filename);
            game.Filename = filename;

            // The ZipInputStream reads entries one after another from streamA, which is closed
            // only after the using block ends.
            FileStream streamA = new FileStream(filename, FileMode.Open, FileAccess.Read);

            using (ZipInputStream zipStream = new ZipInputStream(streamA))
            {

                ZipEntry entry;
                while((entry =zipStream.GetNextEntry()) != null)
                {

                    // ignore directories and empty files
                    if (entry.UncompressedSize == 0){
                        continue;
                    }


                    GameComponent gc = new GameComponent();
                    gc.Name = Path.GetFileName(entry.FileName);

                    // this will be a nodump
                    if (gc.Name.ToLower().EndsWith(".wav"))
                    {
                        gc.Sha1 = Sha1Value.fromSample(gc);
                    }
                    else
                    {
                        if (computeSHA1)
                        {
                            // Reading zipStream here hashes only the current entry's decompressed
                            // bytes, using the same per-thread provider as CrawlFile.
                            string hash = getSHA1FromStream(ctx, zipStream);
                            gc.Sha1 = Sha1Value.fromString(hash);
                        }
                        else
                        {
                            // entry.Crc is a signed int. The uint cast keeps a CRC with its high
                            // bit set positive when it is widened to Int64, so 0xFFFFFFFF becomes
                            // 4294967295 instead of -1.
                            gc.Sha1 = Sha1Value.fromCRC((uint)entry.Crc);
                        }
                    }

                    game.addComponent(gc);
                    ConcurrentUpdateGameComponentDb(gc);

                }
            }
            streamA.Close();
            ConcurrentUpdateGameDb(game);

        }

        /// <summary>
        /// Serialize this object
        /// </summary>
        public void toFile(string filename)
        {
            // BinaryFormatter writes every field not marked NonSerialized, which here means only
            // gcdb and gdb, together with the objects they hold.
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
            formatter.Serialize(stream, this);

            stream.Close();
        }

        /// <summary>
        /// Deserialize a file storing the cache
        /// </summary>
        public static FolderCrawler fromFile(string filename)
        {
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

            // Deserialization does not run the constructor, so the result has no worker, mutexes
            // or file list, and Init must be called before Crawl.
            FolderCrawler o = (FolderCrawler)formatter.Deserialize(stream);

            stream.Close();

            return o;

        }
    }
}
