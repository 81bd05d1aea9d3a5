using System;
using System.Collections.Generic;

namespace Yarm.Model
{
    /// <summary>
    /// One rom, disk or sample of a container.
    /// </summary>
    [Serializable()]
    class GameComponent
    {
        private string name;
        private Sha1Value sha1;
        private string status;
        private GameContainer game;
        private List<GameComponent> founds;
        private bool missing;

        public GameComponent() { }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public Sha1Value Sha1
        {
            get { return sha1; }
            set { sha1 = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// The container this component belongs to; set by GameContainer.addComponent.
        /// </summary>
        public GameContainer Game
        {
            get { return game; }
            set { game = value; }
        }

        /// <summary>
        /// Matching components that the Analyzer found in the sources.
        /// </summary>
        public List<GameComponent> Founds
        {
            get { return founds; }
            set { founds = value; }
        }

        public bool Missing
        {
            get { return missing; }
            set { missing = value; }
        }
    }
}
