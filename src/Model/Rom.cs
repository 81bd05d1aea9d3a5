using System;

namespace Yarm.Model
{
    /// <summary>
    /// This class represents the <rom> xml node type.
    /// </summary>
    [Serializable]
    class Rom : GameComponent
    {
        private int size;
        private Sha1Value crc;
        private bool clone;

        public int Size
        {
            get { return size; }
            set { size = value; }
        }

        public Sha1Value Crc
        {
            get { return crc; }
            set { crc = value; }
        }

        /// <summary>
        /// A merged rom, which belongs to the parent set.
        /// </summary>
        public bool Clone
        {
            get { return clone; }
            set { clone = value; }
        }
    }
}
