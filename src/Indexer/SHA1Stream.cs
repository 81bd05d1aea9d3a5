/*
 * A write-only stream that hashes whatever is written to it, so an archive library can extract an
 * entry straight into a SHA1 digest with no buffer or temporary file. Write feeds each block to
 * the provider, the first Close or Dispose finishes the digest, and getHash then returns it as 40
 * uppercase hex digits.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Yarm.Indexer
{

    /// <summary>
    /// Class to chain sha1 calculation over zip and 7z stream
    /// </summary>
    class SHA1Stream : Stream
    {

        private SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
        private string hash = null;

        public SHA1Stream() {
            cryptoTransformSHA1.Initialize();
        }
        /// <summary>
        /// The hash is finished only on the first Dispose, which also releases the provider, so
        /// getHash must be called after Close, not before.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Stops a second Dispose from finishing the hash again, since the provider has already
            // been released by then.
            if (hash != null) return;
            byte[] buf = new byte[0];
            cryptoTransformSHA1.TransformFinalBlock(buf, 0, 0);
            hash = BitConverter.ToString(cryptoTransformSHA1.Hash).Replace("-", "");
            cryptoTransformSHA1.Dispose();
        }

        /// <summary>
        /// Returns null until the stream has been closed.
        /// </summary>
        public string getHash() {
            return hash; 
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return 0; }
        }

        public override long Position
        {
            get
            {
                return 0;
            }
            set
            {

            }
        }

        public override void Flush() { }

        public override void SetLength(long value) {
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return 0;
        }

        /// <summary>
        /// Reading is not supported: CanRead is false and Read returns -1.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            return -1;
        }


        public override void Write(byte[] buffer, int offset, int count) {
            // The output buffer is null because only the hash state is wanted, not a copy of the
            // bytes.
            cryptoTransformSHA1.TransformBlock(buffer, offset, count, null, 0);        
        }

    }
}
