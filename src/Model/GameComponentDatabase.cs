/*
 * Indexes game components in two dictionaries: every component by its Sha1 value, and Disk
 * components also by Name. Add is the only writer. Each Contains method pairs with a search method
 * over the same key. A duplicate key adds to the existing list rather than replacing it. Lists are
 * handed out by reference, so changing a returned list changes the index.
 */
using System;
using System.Collections.Generic;
using Yarm.Model;
using Yarm.Stats;

namespace Yarm.Model
{
    /// <summary>
    /// Contains a mapping from hash codes, to games with matching components.
    /// Used to generate indexes, and to find matching games.
    /// </summary>
    [Serializable]
    class GameComponentDatabase
    {
        //handles the SHA1 case
        private Dictionary<Sha1Value, List<GameComponent>> db = new Dictionary<Sha1Value,List<GameComponent>>();
        /// <summary>
        /// Name-keyed index filled only through AddCHD; disks sharing a name share one list.
        /// </summary>
        private Dictionary<string, List<GameComponent>> chddb = new Dictionary<string, List<GameComponent>>();

        private void AddCHD(GameComponent gc)
        {
            if (chddb.ContainsKey(gc.Name))
                chddb[gc.Name].Add(gc);
            else
            {
                List<GameComponent> list = new List<GameComponent>();
                list.Add(gc);
                chddb.Add(gc.Name, list);
            }
        }

        public void Add(GameComponent gc)
        {
            if (db.ContainsKey(gc.Sha1))
                db[gc.Sha1].Add(gc);
            else
            {
                List<GameComponent> list = new List<GameComponent>();
                list.Add(gc);
                db.Add(gc.Sha1, list);
            }

            // A disk is indexed under its SHA-1 above as well, so it ends up in both dictionaries.
            if (gc is Disk)
                AddCHD(gc);            
        }

        public bool Contains(GameComponent gc)
        { 
            return db.ContainsKey(gc.Sha1);
        }

        //for 0-length files since no sha1
        public bool ContainsCRC(GameComponent gc)
        {
            bool ret = false;
            if (gc is Rom)
            { 
                Rom r = gc as Rom;
                // The CRC is looked up in the SHA-1-keyed dictionary; a component that is not a
                // Rom always gives false.
                ret = db.ContainsKey(r.Crc);
            }
            return ret;
        }

        public bool ContainsCHD(GameComponent gc)
        {
            return chddb.ContainsKey(gc.Name);
        }

        public List<GameComponent> search(GameComponent gc)
        {
            // Indexing a missing key throws KeyNotFoundException, so call Contains first.
            return db[gc.Sha1];
        }

        //for 0-length files since no sha1
        public List<GameComponent> searchCRC(GameComponent gc)
        {
            List<GameComponent> ret = null;
            if (gc is Rom)
            {
                Rom r = gc as Rom;
                // A non-Rom gives null, while a Rom whose CRC is absent throws; check with
                // ContainsCRC first.
                ret = db[r.Crc];
            }
            return ret;
        }

        //for diagnostics
        public void searchByName(string name)
        {       
            foreach ( List<GameComponent> gclist in db.Values)
            {
                foreach (GameComponent gc in gclist)
                {
                    // The match is exact and case-sensitive, and every matching component is
                    // logged.
                    if (gc.Name == name)
                        Logger.Singleton.Log(name + " found in " + (gc.Game as GameFile).Filename);
                }
            }
        }
        
        //no hashes on chd so just search the name database already generated
        public List<GameComponent> searchCHD(GameComponent gc)
        {
            return chddb[gc.Name];
        }
    }
}
