// Stand-in for SevenZipSharp's SevenZipExtractor, which no registry serves and whose native
// 7z library does not load here. Only the members the program calls; SharpCompress reads the archive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives.SevenZip;

namespace SevenZip
{
    public class ArchiveFileInfo
    {
        public long Size { get; set; }
        public uint Crc { get; set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private SevenZipArchive archive;
        private List<SevenZipArchiveEntry> entries;
        private List<string> archiveFileNames;
        private List<ArchiveFileInfo> archiveFileData;

        public SevenZipExtractor(string path)
        {
            archive = SevenZipArchive.Open(path);
            entries = archive.Entries.ToList();
            // Built once: callers index both lists inside their loop over the entries.
            archiveFileNames = entries.Select(e => e.Key).ToList();
            archiveFileData = entries.Select(e => new ArchiveFileInfo { Size = e.Size, Crc = (uint)e.Crc }).ToList();
        }

        public int FilesCount { get { return entries.Count; } }

        public IList<string> ArchiveFileNames { get { return archiveFileNames; } }

        public IList<ArchiveFileInfo> ArchiveFileData { get { return archiveFileData; } }

        public void ExtractFile(int index, Stream stream)
        {
            using (Stream s = entries[index].OpenEntryStream())
            {
                s.CopyTo(stream);
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
