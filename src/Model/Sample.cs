using System;
using Yarm.Model;

namespace Yarm.Model
{
    /// <summary>
    /// This class represents the xml node type <sample>.
    /// Samples don't have a SHA1, so in fine only CRCs.
    /// </summary>
    [Serializable]
    class Sample:GameComponent
    {
    }
}
