/*
 * Builds throwaway fixtures for rebuild tests: a temporary root with a source folder, a DAT made
 * from rom lines, and zips whose entries hold bytes derived from their names. Because Content
 * fixes each file's bytes, Rom can put the matching size, CRC32 and SHA-1 into the DAT, and
 * AssertHolds can check written entries against the same bytes. A test adds sources with Zip or
 * Copy, writes the DAT with Dat, calls Run, then reads the destination through Entries or
 * AssertHolds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Xunit;
using Yarm.Indexer;
using Yarm.Stats;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yarm.Tests
{
    /// <summary>
    /// A source folder, a destination and a DAT in a fresh temporary folder. Every file's bytes are
    /// its name repeated 100 times, as in the archives kept under data/.
    /// </summary>
    class TestData
    {
        /// <summary>
        /// A new GUID in "N" format gives each instance its own folder, so tests never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "romtest-" + Guid.NewGuid().ToString("N"));

        public string Source { get { return Path.Combine(Root, "src"); } }
        public string Dest { get { return Path.Combine(Root, "dest"); } }

        public TestData()
        {
            Directory.CreateDirectory(Source);
        }

        public static byte[] Content(string name)
        {
            // For example, "a.bin" (5 characters) yields 500 bytes. Non-ASCII characters would
            // become '?'.
            return Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(name, 100)));
        }

        public static uint Crc(string name)
        {
            byte[] c = Content(name);
            var crc = new Ionic.Crc.CRC32();
            crc.SlurpBlock(c, 0, c.Length);
            // Crc32Result is an int, so the cast keeps the bit pattern and the x8 format in Rom
            // prints eight hex digits.
            return (uint)crc.Crc32Result;
        }

        public static string Rom(string name, string merge = null)
        {
            byte[] c = Content(name);
            // Forty uppercase hex digits, since the dashes BitConverter inserts are removed.
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(c)).Replace("-", "");
            // The merge attribute appears only when a merge name is passed.
            return string.Format("<rom name=\"{0}\" size=\"{1}\" crc=\"{2:x8}\" sha1=\"{3}\"{4}/>", name, c.Length, Crc(name), sha1,
                merge != null ? " merge=\"" + merge + "\"" : "");
        }

        public string Zip(string file, params string[] names)
        {
            string path = Path.Combine(Source, file);
            using (var zip = new ZipFile())
            {
                foreach (string n in names) zip.AddEntry(n, Content(n));
                zip.Save(path);
            }
            return path;
        }

        public string Copy(string dataFile)
        {
            string path = Path.Combine(Source, dataFile);
            // Copies from the data folder beside the test binaries. File.Copy throws if the target
            // already exists.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", dataFile), path);
            return path;
        }

        public void Dat(string games)
        {
            // The games fragment is inserted verbatim between the mame tags.
            File.WriteAllText(Path.Combine(Root, "mame.xml"),
                "<?xml version=\"1.0\"?>\n<!DOCTYPE mame [\n<!ELEMENT mame (game+)>\n]>\n<mame>" + games + "</mame>");
        }

        public RomWorker Worker(int threads = 2)
        {
            var worker = new RomWorker();
            worker.DatabasePath = Path.Combine(Root, "mame.xml");
            worker.SourceFolders = new List<string> { Source };
            worker.RootFolder = Dest;
            worker.RomFolder = Path.Combine(Dest, "roms");
            worker.BiosFolder = Path.Combine(Dest, "bios");
            worker.SampleFolder = Path.Combine(Dest, "samples");
            worker.IncompleteFolder = Path.Combine(Dest, "incomplete");
            worker.NbThreads = threads;
            worker.ZipRatio = 6;
            return worker;
        }

        /// <summary>
        /// Runs a whole rebuild, as the Start button does, and waits for its end.
        /// </summary>
        public RomWorker Run(int threads = 2)
        {
            RomWorker worker = Worker(threads);
            var done = new ManualResetEvent(false);
            // The handler is attached before Start so a quick finish still sets the event.
            worker.TerminateEvent += () => done.Set();
            worker.Start(new WorkerContext());
            // WaitOne returns false after 60 seconds, which fails the test instead of hanging it.
            Assert.True(done.WaitOne(60000), "the rebuild did not end");
            return worker;
        }

        /// <summary>
        /// Entry names and bytes of a written zip under the destination.
        /// </summary>
        public Dictionary<string, byte[]> Entries(string relative)
        {
            var entries = new Dictionary<string, byte[]>();
            using (var zip = ZipFile.Read(Path.Combine(Dest, relative)))
            {
                foreach (ZipEntry e in zip)
                {
                    var ms = new MemoryStream();
                    e.Extract(ms);
                    // Entries are keyed by FileName, so a repeated name keeps only its last bytes.
                    entries[e.FileName] = ms.ToArray();
                }
            }
            return entries;
        }

        public void AssertHolds(string relative, params string[] names)
        {
            Dictionary<string, byte[]> entries = Entries(relative);
            // Both name lists are sorted before comparing, so entry order is ignored but any
            // missing or extra entry fails.
            Assert.Equal(names.OrderBy(n => n), entries.Keys.OrderBy(n => n));
            foreach (string n in names) Assert.Equal(Content(n), entries[n]);
        }
    }
}
