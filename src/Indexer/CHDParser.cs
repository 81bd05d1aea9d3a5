using System;
using System.Text;
using Yarm.Model;
using System.IO;
using Yarm.Stats;

namespace Yarm.Indexer
{
    /// <summary>
    /// Parser of CHD files used by MAME for it's Laser Disk,
    /// Compact Discs and Hard Drive emulation.
    /// The parsing is pretty different depending on the
    /// version of MAME for which the file has been generated.
    /// There can also be parts of deprecated versions, which
    /// will also be added at the end of this code base.
    /// </summary>
    class CHDParser
    {
        //enum to indicate which of the old versions we're using
        public enum CHD_VERSION
        {
            /// <summary>
            /// These numbers are enum ordinals, not CHD version numbers: V1 is 0 and V4 is 3.
            /// </summary>
            V1 = 0,
            V2 = 1,
            V3 = 2,
            V4 = 3
        }

        CHD_VERSION version;
        string filename;
        Stream input;
        
        public CHD_VERSION Version
        {
            get { return version; }   
        }

        public string Filename
        {
            get { return filename; }
        }

        private byte[] readExactly(int size)
        {
            // Reads one byte at a time. If the stream ends before size bytes, it gives null and
            // drops the partial bytes.
            byte[] ret = new byte[size];
            int cur = 0;
            while (cur < size)
            {
                int val = input.ReadByte();
                if (val == -1)
                    return null;
                ret[cur] = (byte)val;
                cur++;
            }

            return ret;
        }

        private string readString(int size)
        {
            byte[] bytes = readExactly(size);
            if (bytes == null)
                return null;
            return Encoding.ASCII.GetString(bytes);
        }

        private int readUINT32()
        { 
            int d = input.ReadByte();
            int c = input.ReadByte();
            int b = input.ReadByte();
            int a = input.ReadByte();

            // -1 marks end of stream. A stored 0xFFFFFFFF also reads as -1, which matches no known
            // header size.
            if (d == -1 || c == -1 || b == -1 || a == -1)
                return -1;

            // Big-endian: the first byte read is the most significant, so 00 00 00 4C gives 76. A
            // value at or above 0x80000000 comes out negative.
            int size = (d << 24) | (c << 16) | (b << 8) | a;
            
            return size;
        }

        /// <summary>
        /// Open an existing CHD file. This function will parse the file
        /// header in order to identify what version of a chd it is.
        /// </summary>
        /// <param name="filename">the full/relative path to the chd to open</param>
        /// <returns>success or not</returns>
        public bool Open(String filename)
        {
            this.filename = filename;
            input = new FileStream(filename, FileMode.Open, FileAccess.Read);

            String tag = readString(8);
            // A file shorter than 8 bytes gives null, which also fails this test and closes the
            // stream.
            if (tag != "MComprHD")
            {
                Close();
                return false;
            }

            int headerSize = readUINT32();
            // The header length decides the version. Any length other than these four is rejected.
            if (headerSize == 76)
                version = CHD_VERSION.V1;
            else if (headerSize == 80)
                version = CHD_VERSION.V2;
            else if (headerSize == 120)
                version = CHD_VERSION.V3;
            else if (headerSize == 108)
                version = CHD_VERSION.V4;
            else
            {
                Close();
                return false;
            }

            // The stream stays open, positioned after the header length, until Close is called.
            // ReadSHA1 reads from it.
            return true;
        }

        /// <summary>
        /// Flushes all memory ressources after us, and detaches the
        /// stream/chd. We can still use it later if we want.
        /// </summary>
        public void Close()
        {
            // Setting input to null makes a repeated Close do nothing.
            if (input != null)
            {
                input.Close();
                input = null;
            }
        }

        /// <summary>
        /// Read if possible the SHA-1 signature(s) of the CHD. Normally this should be searched
        /// from the ROM file, via a CRC, or something similar, I just wanted to work with
        /// a thorough implementation.
        /// </summary>
        /// <returns>the value found, or null if reading failed.</returns>
        public Sha1Value ReadSHA1()
        {
            // version defaults to V1 until Open succeeds, so an unopened parser logs and returns
            // null.
            if (version == CHD_VERSION.V3)
                return readV3();
            else if (version == CHD_VERSION.V4)
                return readV4();
            else
                Logger.Singleton.Log("CHD too old (version < 3) for " + filename);
            return null;
        }

        private void readV1()
        {
            input.Seek(44,SeekOrigin.Begin);
            byte [] result = readExactly(16);
        }

        private void readV2()
        {
            input.Seek(44, SeekOrigin.Begin);
            byte[] result = readExactly(16);
        }

        private Sha1Value readV3()
        {
            // The seek is absolute from the file start, so earlier reads do not change where the
            // 20-byte SHA-1 is read from.
            input.Seek(80, SeekOrigin.Begin);
            
            byte[] result = readExactly(20);
            return Sha1Value.fromBytes(result);
        }

        private Sha1Value readV4()
        {
            input.Seek(48, SeekOrigin.Begin);

            byte[] result = readExactly(20);
            return Sha1Value.fromBytes(result);
        }

    }
}
