/*
 * Builds source archives with TestData and runs a FolderCrawler over them in RomWorker's order:
 * collect the filenames, set the total, hand over the list, crawl. The crawler is then passed to
 * an Analyzer checked against a one-game database. The tests cover five things. A terminate
 * request must stop both stages. A saved index must reload into an equivalent crawler. Five files
 * split over two threads must all be read. SHA1Stream must hash only the slice written to it.
 * CHDParser must accept some headers and refuse others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Yarm.Indexer;
using Yarm.Model;
using Yarm.Stats;

namespace Yarm.Tests
{
    /// <summary>
    /// The crawler, the analyzer and the CHD parser, each driven as RomWorker drives it.
    /// </summary>
    public class IndexerTests
    {
        /// <summary>
        /// Collects every file under the source folder before crawling. TotalCount is set to that
        /// count, and the same list is given to the crawler. The returned crawler holds the GameDb
        /// built from those files.
        /// </summary>
        private static FolderCrawler Crawl(TestData t, RomWorker worker)
        {
            var crawler = new FolderCrawler(worker);
            var files = new List<string>();
            var ctx = new WorkerContext();
            crawler.CollectFilenames(ctx, t.Source, files);
            ctx.TotalCount = files.Count;
            crawler.Files = files;
            crawler.Crawl(ctx);
            return crawler;
        }

        /// <summary>
        /// The rom's SHA1 comes from an unrelated string, and only its CRC is that of a.bin. So any
        /// rebuild of pacman from this database depends on matching by CRC.
        /// </summary>
        private static GameDatabase PacmanDb()
        {
            var game = new Game();
            game.Name = "pacman";
            var rom = new Rom();
            rom.Name = "a.bin";
            rom.Sha1 = Sha1Value.fromSampleName("not the rom's bytes");
            rom.Crc = Sha1Value.fromCRC(TestData.Crc("a.bin"));
            game.addComponent(rom);
            var games = new GameDatabase();
            games.Add(game);
            return games;
        }

        /// <summary>
        /// Swaps the worker's Games for the one-game database and analyzes with a fresh context.
        /// </summary>
        private static void Analyze(FolderCrawler crawler, RomWorker worker)
        {
            worker.Games = PacmanDb();
            new Analyzer(crawler, worker).Analyze(new WorkerContext());
        }

        /// <summary>
        /// With the terminate flag set before crawling, no file is indexed. After a normal crawl,
        /// setting the flag just before analysis must keep the destination folder from being
        /// created at all.
        /// </summary>
        [Fact]
        public void StopReadsNoFileAndWritesNothing()
        {
            var t = new TestData();
            t.Zip("pacman.zip", "a.bin");
            RomWorker worker = t.Worker();

            worker.TerminateRequested = true;
            Assert.Empty(Crawl(t, worker).GameDb.Db);

            worker.TerminateRequested = false;
            FolderCrawler crawler = Crawl(t, worker);
            worker.TerminateRequested = true;
            Analyze(crawler, worker);
            Assert.False(Directory.Exists(t.Dest));
        }

        /// <summary>
        /// The reloaded crawler is given the worker through Init before it is compared or analyzed.
        /// Keys are sorted by their text because dictionary order is not fixed.
        /// </summary>
        [Fact]
        public void SavedIndexReloadsAndRebuilds()
        {
            var t = new TestData();
            t.Zip("pacman.zip", "a.bin");
            t.Zip("other.zip", "o.bin");
            RomWorker worker = t.Worker();
            FolderCrawler crawler = Crawl(t, worker);
            string index = Path.Combine(t.Root, "index.bin");

            crawler.toFile(index);
            FolderCrawler reloaded = FolderCrawler.fromFile(index);
            reloaded.Init(worker);

            Assert.Equal(crawler.GameDb.Db.Keys.OrderBy(k => k.ToString()), reloaded.GameDb.Db.Keys.OrderBy(k => k.ToString()));
            Analyze(reloaded, worker);
            t.AssertHolds("roms/pacman.zip", "a.bin");
        }

        /// <summary>
        /// Five one-file zips over two threads leave a remainder. The entries summed across all
        /// GameDb lists must still be five, one per file.
        /// </summary>
        [Fact]
        public void EveryFileIsReadWhenFilesDoNotDivideAmongThreads()
        {
            var t = new TestData();
            foreach (string n in new[] { "f1", "f2", "f3", "f4", "f5" }) t.Zip(n + ".zip", n + ".bin");

            FolderCrawler crawler = Crawl(t, t.Worker(2));

            Assert.Equal(5, crawler.GameDb.Db.Values.Sum(l => l.Count));
        }

        /// <summary>
        /// Writing offset 4, count 4 of "headdata" must hash only "data" and leave the buffer
        /// unchanged. The hash is compared as uppercase hex with the dashes removed, read after
        /// both Close and Dispose.
        /// </summary>
        [Fact]
        public void Sha1StreamHashesABlockAtAnOffsetOnceAndLeavesTheBufferAlone()
        {
            byte[] buffer = Encoding.ASCII.GetBytes("headdata");
            var stream = new SHA1Stream();

            stream.Write(buffer, 4, 4);
            stream.Close();
            stream.Dispose();

            Assert.Equal("headdata", Encoding.ASCII.GetString(buffer));
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("data"))).Replace("-", ""), stream.getHash());
        }

        /// <summary>
        /// SHA1 is read only when Open succeeded, otherwise null is returned. The parser is closed
        /// in both cases, and the out flag tells a refused file from a header with no SHA1.
        /// </summary>
        private static Sha1Value ReadChd(TestData t, byte[] bytes, out bool opened)
        {
            string path = Path.Combine(t.Root, "disk.chd");
            File.WriteAllBytes(path, bytes);
            var parser = new CHDParser();
            opened = parser.Open(path);
            Sha1Value sha1 = opened ? parser.ReadSHA1() : null;
            parser.Close();
            return sha1;
        }

        /// <summary>
        /// Headers of length 120 (SHA1 at offset 80) and 108 (offset 48) yield the SHA1. Length 80
        /// with offset 44 opens but yields null. Length 100 and a file lacking the signature are
        /// refused outright.
        /// </summary>
        [Fact]
        public void ChdParserReadsV3AndV4HeadersAndRefusesOthers()
        {
            var t = new TestData();
            byte[] sha1 = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("disk"));
            bool opened;

            Assert.Equal(Sha1Value.fromBytes(sha1), ReadChd(t, RebuildTests.ChdHeader(120, 80, sha1), out opened));
            Assert.Equal(Sha1Value.fromBytes(sha1), ReadChd(t, RebuildTests.ChdHeader(108, 48, sha1), out opened));
            Assert.Null(ReadChd(t, RebuildTests.ChdHeader(80, 44, sha1), out opened));
            Assert.True(opened);

            ReadChd(t, RebuildTests.ChdHeader(100, 48, sha1), out opened);
            Assert.False(opened);
            ReadChd(t, TestData.Content("plain"), out opened);
            Assert.False(opened);
        }
    }
}
