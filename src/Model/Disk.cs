/*
 * Defines a serializable game component kind with no members of its own.
 */
using System;

namespace Yarm.Model {
    [Serializable()]
    class Disk : GameComponent {

        public Disk() : base() {}
    }
}
