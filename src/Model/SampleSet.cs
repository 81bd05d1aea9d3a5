using System;

namespace Yarm.Model
{
    /// <summary>
    /// The samples of a game, stored as a set of their own.
    /// </summary>
    [Serializable]
    class SampleSet : GameContainer
    {
        private Game samplesOf;

        /// <summary>
        /// The game whose sample elements built this set; null for a set built by CheckMAMEDb.
        /// </summary>
        public Game SamplesOf
        {
            get { return samplesOf; }
            set { samplesOf = value; }
        }
    }
}
