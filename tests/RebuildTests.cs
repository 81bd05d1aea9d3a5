/*
 * Runs whole rebuilds end to end. TestData writes source archives and a DAT, and Run drives
 * RomWorker. The tests then check what lands under roms, bios, samples and incomplete in the
 * destination, and what the log holds. They cover zip, 7z and rar sources, a corrupted archive, a
 * stop request, a CHD disk, sample sets whole and assembled, and a set with a rom missing.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Xunit;
using Yarm.Indexer;
using Yarm.Stats;

namespace Yarm.Tests
{
    /// <summary>
    /// Whole rebuilds through RomWorker, as the window starts them.
    /// </summary>
    public class RebuildTests
    {
        /// <summary>
        /// Builds pacman from a zip, its clone pacmanc from a 7z, and galaxy from a rar. pacmanc
        /// declares a.bin with two arguments and its zip is checked for c.bin.
        /// </summary>
        [Fact]
        public void RebuildsSetsFromZip7zAndRarSources()
        {
            var t = new TestData();
            t.Zip("pacman.zip", "a.bin", "b.bin");
            t.Copy("pacmanc.7z");
            t.Copy("galaxy.rar");
            string bad = Path.Combine(t.Source, "bad.zip");
            using (var zip = new ZipFile())
            {
                // With no compression the entry bytes sit in the file as they are. Flipping the
                // byte at half the length damages the archive, and the bad set must then not be
                // written.
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                zip.AddEntry("bad.bin", TestData.Content("bad.bin"));
                zip.Save(bad);
            }
            byte[] corrupt = File.ReadAllBytes(bad);
            corrupt[corrupt.Length / 2] ^= 0xff;
            File.WriteAllBytes(bad, corrupt);
            t.Dat("<game name=\"bad\">" + TestData.Rom("bad.bin") + "</game>"
                + "<game name=\"pacman\">" + TestData.Rom("a.bin") + TestData.Rom("b.bin") + "</game>"
                + "<game name=\"pacmanc\" cloneof=\"pacman\">" + TestData.Rom("a.bin", "a.bin") + TestData.Rom("c.bin") + "</game>"
                + "<game name=\"galaxy\">" + TestData.Rom("g1.bin") + TestData.Rom("g2.bin") + "</game>");

            t.Run();

            t.AssertHolds("roms/pacman.zip", "a.bin", "b.bin");
            t.AssertHolds("roms/pacmanc.zip", "c.bin");
            t.AssertHolds("roms/galaxy.zip", "g1.bin", "g2.bin");
            Assert.False(File.Exists(Path.Combine(t.Dest, "roms", "bad.zip")));
        }

        /// <summary>
        /// A stop requested before Start and one right after it must both still let the worker
        /// raise TerminateEvent within 20 seconds. No set may be written.
        /// </summary>
        [Fact]
        public void StopBeforeOrRightAfterStartEndsTheRunWithNoSetWritten()
        {
            var t = new TestData();
            t.Zip("pacman.zip", "a.bin");
            t.Dat("<game name=\"pacman\">" + TestData.Rom("a.bin") + "</game>");
            RomWorker worker = t.Worker();
            var done = new ManualResetEvent(false);
            worker.TerminateEvent += () => done.Set();

            worker.Terminate();
            worker.Start(new WorkerContext());
            worker.Terminate();

            Assert.True(done.WaitOne(20000), "the stopped worker never ran");
            Assert.False(File.Exists(Path.Combine(t.Dest, "roms", "pacman.zip")));
        }

        /// <summary>
        /// A game marked isbios="yes" must land under bios and not under roms.
        /// </summary>
        [Fact]
        public void BiosSetGoesToBiosFolder()
        {
            var t = new TestData();
            t.Zip("neobios.zip", "bios.bin");
            t.Dat("<game name=\"neobios\" isbios=\"yes\">" + TestData.Rom("bios.bin") + "</game>");

            t.Run();

            t.AssertHolds("bios/neobios.zip", "bios.bin");
            Assert.False(File.Exists(Path.Combine(t.Dest, "roms", "neobios.zip")));
        }

        /// <summary>
        /// The disk file sits in a folder named after the set, and the DAT lists its SHA1 as
        /// lowercase hex. The rebuilt disk must be byte-for-byte identical under roms/chdgame.
        /// </summary>
        [Fact]
        public void ChdDiskIsWrittenBesideTheSetZip()
        {
            var t = new TestData();
            t.Zip("chdgame.zip", "x.bin");
            byte[] sha1 = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("disk"));
            byte[] chd = ChdHeader(108, 48, sha1);
            Directory.CreateDirectory(Path.Combine(t.Source, "chdgame"));
            File.WriteAllBytes(Path.Combine(t.Source, "chdgame", "disk1.chd"), chd);
            t.Dat("<game name=\"chdgame\">" + TestData.Rom("x.bin") + "<disk name=\"disk1\" sha1=\""
                + string.Concat(sha1.Select(b => b.ToString("x2"))) + "\"/></game>");

            t.Run();

            t.AssertHolds("roms/chdgame.zip", "x.bin");
            Assert.Equal(chd, File.ReadAllBytes(Path.Combine(t.Dest, "roms", "chdgame", "disk1.chd")));
        }

        /// <summary>
        /// Returns 200 zero bytes with the ASCII signature at offset 0, the length at offset 11 and
        /// the SHA1 at the given offset. Only the low byte of the length is stored, so a length
        /// above 255 would wrap.
        /// </summary>
        internal static byte[] ChdHeader(int length, int sha1Offset, byte[] sha1)
        {
            byte[] chd = new byte[200];
            Encoding.ASCII.GetBytes("MComprHD").CopyTo(chd, 0);
            chd[11] = (byte)length;
            sha1.CopyTo(chd, sha1Offset);
            return chd;
        }

        /// <summary>
        /// sndwhole's zip holds exactly its samples and must be copied byte for byte. g2.zip holds
        /// what shgame's "shared" list names, so it becomes shared.zip unchanged. sndgame must be
        /// assembled from the zip and the 7z, and nothing may go to incomplete.
        /// </summary>
        [Fact]
        public void SampleSetsFoundWholeOrAssembledGoToSamples()
        {
            var t = new TestData();
            t.Zip("sndwhole.zip", "w1.wav", "w2.wav");
            t.Zip("sndgame.zip", "boom.wav");
            t.Copy("sndgame.7z");
            t.Zip("g2.zip", "s1.wav", "s2.wav");
            t.Dat("<game name=\"sndwhole\"><sample name=\"w1.wav\"/><sample name=\"w2.wav\"/></game>"
                + "<game name=\"sndgame\"><sample name=\"boom.wav\"/><sample name=\"zap.wav\"/></game>"
                + "<game name=\"shgame\" sampleof=\"shared\"><sample name=\"s1.wav\"/><sample name=\"s2.wav\"/></game>"
                + "<game name=\"g2\"/><game name=\"nosnd\" sampleof=\"ghost\"/>");

            t.Run();

            Assert.Equal(File.ReadAllBytes(Path.Combine(t.Source, "sndwhole.zip")), File.ReadAllBytes(Path.Combine(t.Dest, "samples", "sndwhole.zip")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(t.Source, "g2.zip")), File.ReadAllBytes(Path.Combine(t.Dest, "samples", "shared.zip")));
            t.AssertHolds("samples/sndgame.zip", "boom.wav", "zap.wav");
            Assert.False(Directory.Exists(Path.Combine(t.Dest, "incomplete")));
        }

        /// <summary>
        /// The set is missing p2.bin, so it goes under incomplete/roms holding only p1.bin and
        /// never under roms.
        /// </summary>
        [Fact]
        public void IncompleteSetGoesToIncompleteWithTheRomsFound()
        {
            var t = new TestData();
            t.Zip("partial.zip", "p1.bin");
            t.Dat("<game name=\"partial\">" + TestData.Rom("p1.bin") + TestData.Rom("p2.bin") + "</game>");

            t.Run();

            t.AssertHolds("incomplete/roms/partial.zip", "p1.bin");
            Assert.False(File.Exists(Path.Combine(t.Dest, "roms", "partial.zip")));
        }

        /// <summary>
        /// broken.7z is the first 40 bytes of a real archive and must log a read failure. The run
        /// uses one thread.
        /// </summary>
        [Fact]
        public void LogHoldsCrawlerAndAnalyzerLines()
        {
            var t = new TestData();
            t.Zip("pacman.zip", "a.bin");
            string broken = Path.Combine(t.Source, "broken.7z");
            File.WriteAllBytes(broken, File.ReadAllBytes(t.Copy("pacmanc.7z")).Take(40).ToArray());
            t.Dat("<game name=\"pacman\">" + TestData.Rom("a.bin") + "</game>");

            t.Run(1);

            string log;
            // Opened with FileShare.ReadWrite so the log can be read while the logger still has it
            // open.
            using (var reader = new StreamReader(new FileStream("Yarm.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                log = reader.ReadToEnd();
            Assert.Contains("Unable to read file " + broken, log);
            Assert.Contains("FolderCrawler Thread Terminated", log);
            Assert.Contains("Generate " + Path.Combine(t.Dest, "roms") + "\\pacman.zip", log);

            // Closing twice must be tolerated, and a line logged after Close must still reach the
            // file.
            Logger.Singleton.Close();
            Logger.Singleton.Log("logged after the file was closed");
            Logger.Singleton.Close();
            Assert.Contains("logged after the file was closed", File.ReadAllText("Yarm.log"));
        }
    }
}
