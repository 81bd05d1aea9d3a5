// Stand-in for the unrar.dll wrapper (namespace Schematrix), which no registry serves and whose
// native library does not load here. Only the members the program calls; SharpCompress reads the archive.
using System;
using System.IO;
using SharpCompress.Readers.Rar;

namespace Schematrix
{
    public class DataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public object CallbackContext { get; set; }
    }

    public delegate void DataAvailableHandler(object sender, DataAvailableEventArgs e);

    public class RARFileInfo
    {
        public string FileName { get; set; }
        public bool IsDirectory { get; set; }
        public long UnpackedSize { get; set; }
        public uint FileCRC { get; set; }
    }

    public class Unrar
    {
        public enum OpenMode { Extract }

        private Stream file;
        private RarReader reader;

        public event DataAvailableHandler DataAvailable;

        public object CallbackContext { get; set; }

        public RARFileInfo CurrentFile { get; private set; }

        public void Open(string path, OpenMode mode)
        {
            file = File.OpenRead(path);
            reader = RarReader.Open(file);
        }

        /// <summary>
        /// Moves to the next entry; an entry left unread is skipped by the reader.
        /// </summary>
        public bool ReadHeader()
        {
            if (!reader.MoveToNextEntry())
            {
                CurrentFile = null;
                return false;
            }
            var entry = reader.Entry;
            CurrentFile = new RARFileInfo { FileName = entry.Key, IsDirectory = entry.IsDirectory, UnpackedSize = entry.Size, FileCRC = (uint)entry.Crc };
            return true;
        }

        public void Skip() { }

        /// <summary>
        /// Decompresses the current entry and hands its bytes, chunk by chunk, to DataAvailable.
        /// </summary>
        public void Test()
        {
            byte[] buffer = new byte[65536];
            using (Stream s = reader.OpenEntryStream())
            {
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    DataAvailable?.Invoke(this, new DataAvailableEventArgs { Data = data, CallbackContext = CallbackContext });
                }
            }
        }

        public void Close()
        {
            reader.Dispose();
            file.Close();
        }
    }
}
