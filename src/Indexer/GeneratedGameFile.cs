using System;

namespace Yarm.Indexer
{
    /// <summary>
    /// This class represents a file present in the game library
    /// which has been constructed through the combination of others.
    /// This is becausea MAME works with merged roms, however on-disk
    /// roms can also be un-merged as well (i.e. if they are part of
    /// several parent-clone games).
    /// </summary>
    class GeneratedGameFile
    {
        //done in memory, to keep disk footprint low...
        byte[] content;
        string filename;

        /// <summary>
        /// The whole file is kept in this array, so memory grows with file size. The setter keeps
        /// the reference it is given.
        /// </summary>
        public byte[] Content
        {
            get { return content; }
            set { content = value; }
        }

        public String Filename
        {
            get { return filename; }
            set { filename = value; }
        }
    }
}
