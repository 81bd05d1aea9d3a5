using System;

namespace Yarm.Model
{
    /// <summary>
    /// Class for storing game entry record. i.e. all roms, discs... in a gameXX.zip file
    /// </summary>
    [Serializable()]
    class GameFile : GameContainer
    {

        /// <summary>
        /// path of the original file or archive
        /// </summary>
        private string filename;

        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
            }
        }
    }
}
