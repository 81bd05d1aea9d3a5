/*
 * Bundles the state one unit of stats work needs: its own SHA-1 provider, a worker context, nested
 * game lists, a file list and a pair of indices, all exposed through plain properties.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Yarm.Model;

namespace Yarm.Stats
{
    internal class ThreadContext
    {
		/// <summary>
		/// Created per instance, so hashing through one context shares no provider state with any
		/// other context.
		/// </summary>
		private SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();

        private WorkerContext wctx;
        private List<List<GameContainer>> games;

        private List<string> files;

        /// <summary>
        /// FromIdx and ToIdx are stored as given; nothing here checks their order or range against
        /// Files.
        /// </summary>
        private int fromIdx;
        private int toIdx;

        public SHA1CryptoServiceProvider CryptoTransformSHA1
        {
            get { return cryptoTransformSHA1; }
        }

        public WorkerContext Wctx
        {
            get { return wctx; }
            set { wctx = value; }
        }

        internal List<List<GameContainer>> Games
        {
            get { return games; }
            set { games = value; }
        }

        public List<string> Files
        {
            get { return files; }
            set { files = value; }
        }

        public int FromIdx
        {
            get { return fromIdx; }
            set { fromIdx = value; }
        }

        public int ToIdx
        {
            get { return toIdx; }
            set { toIdx = value; }
        }
    }
}
