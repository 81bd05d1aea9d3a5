using System;
using System.Xml;
using System.Xml.Linq;
using Yarm.Stats;

namespace Yarm.Model
{
    /// <summary>
    /// The MAME -listxml output or XML DAT file the sets are checked against.
    /// </summary>
    class MAMEDatabase
    {
        private string path;

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Gives the root element of the file, or null when it cannot be read or parsed. The inline
        /// DOCTYPE of -listxml is parsed; external DTDs are not fetched.
        /// </summary>
        public XElement Load()
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Parse;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    return XDocument.Load(reader).Root;
                }
            }
            catch (Exception e)
            {
                Logger.Singleton.Log("Unable to load " + path + ": " + e.Message);
                return null;
            }
        }
    }
}
