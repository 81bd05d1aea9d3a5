/*
 * Indexes game containers by SHA-1, and separately indexes games and sample sets by name. Add
 * computes each container's hash before filing it, so Contains and search depend on that hash.
 * CheckMAMEDb walks every game and logs clone, sample and rom parents it cannot resolve. When a
 * game names a missing sample set, it builds a replacement. It then purges sample sets whose
 * SamplesOf link has its own SampleOf set, and logs the sample sets still indexed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Yarm.Stats;

namespace Yarm.Model {
    [Serializable()]
    class GameDatabase {
        /// <summary>
        /// Several containers can share one hash, so each key maps to a list; the purge in
        /// CheckMAMEDb removes a key once its list is empty.
        /// </summary>
        private Dictionary<Sha1Value, List<GameContainer>> db = new Dictionary<Sha1Value, List<GameContainer>>();

        private Dictionary<string, Game> mameDb = new Dictionary<string, Game>();
        private Dictionary<string, SampleSet> mameSampleSet = new Dictionary<string, SampleSet>();

        public void Add(GameContainer game) {
            game.ComputeSHA1();
            if (game is Game) {
                // Dictionary.Add throws ArgumentException on a duplicate name, and that throw
                // happens before the container reaches db.
                mameDb.Add(game.Name, game as Game);
            } else if (game is SampleSet) {
                mameSampleSet.Add(game.Name, game as SampleSet);
            }
            if (db.ContainsKey(game.Sha1)) {
                db[game.Sha1].Add(game);
            } else {
                List<GameContainer> li = new List<GameContainer>();
                li.Add(game);
                db.Add(game.Sha1, li);
            }
        }

        public bool Contains(GameContainer game) {
            return db.ContainsKey(game.Sha1);
        }

        public List<GameContainer> search(GameContainer game) {
            // Throws KeyNotFoundException when no container has this hash, so call Contains first.
            return db[game.Sha1];
        }

        public Dictionary<Sha1Value, List<GameContainer>> Db {
            get { return db; }
        }

        public Game getMAMEGame(string name) {
            if (mameDb.ContainsKey(name))
                return mameDb[name];
            return null;
        }

        public SampleSet getMAMESampleSet(string name) {
            if (mameSampleSet.ContainsKey(name))
                return mameSampleSet[name];
            return null;
        }

        public void CheckMAMEDb() {
            Logger.Singleton.Log("Check Database integrity...");
            List<Game> l = mameDb.Values.ToList();
            foreach (GameContainer g in l) {
                if (g is Game) {
                    Game game = g as Game;
                    if (game.CloneOf != null) {
                        Game parent = getMAMEGame(game.CloneOf);
                        if (parent == null) {
                            Logger.Singleton.Log(game.Name + " cloneOf unknown: " + game.CloneOf);
                        }
                    }
                    if (game.SampleOf != null) {
                        // sample not found, create something
                        SampleSet parent = getMAMESampleSet(game.SampleOf);
                        if (parent == null) {
                            Logger.Singleton.Log(game.Name + " sampleOf unknown: " + game.SampleOf);
                            Logger.Singleton.Log("Create new SampleSet " + game.SampleOf);
                            // Built only from a sample set registered under the game's own
                            // name; without one there is nothing to copy.
                            SampleSet gameSampleOf = getMAMESampleSet(game.Name);
                            if (gameSampleOf != null) {
                                // The new set takes the name the game asked for. It copies the
                                // name, hash and status of each Sample in the set registered under
                                // the game's own name, and skips other component kinds.
                                SampleSet ss = new SampleSet();
                                ss.Name = game.SampleOf;
                                foreach (GameComponent s in gameSampleOf.Components) {
                                    if (s is Sample) {
                                        Sample sample = new Sample();
                                        sample.Name = s.Name;
                                        sample.Sha1 = s.Sha1;
                                        sample.Status = s.Status;
                                        ss.addComponent(sample);
                                    }
                                }
                                Logger.Singleton.Log("Add sampleSet " + ss.Name);
                                // Add computes the new set's hash and files it in db and
                                // mameSampleSet. A later game naming the same missing set then
                                // finds this one in the lookup above and does not build it again.
                                Add(ss);
                            }
                        }
                    }
                    if (game.RomOf != null) {
                        Game parent = getMAMEGame(game.RomOf);
                        if (parent == null) {
                            Logger.Singleton.Log(game.Name + " romOf unknown: " + game.RomOf);
                        }
                    }
                }
            }
            // by creating new components, we may have created some unused SampleSet
            // we need to remove them from db
            List<SampleSet> lss = mameSampleSet.Values.ToList();
            // Iterates over a copy because entries are removed from mameSampleSet inside the loop,
            // and removing from a Dictionary while enumerating it would throw.
            foreach (SampleSet ss in lss) {
                if (ss.SamplesOf != null && ss.SamplesOf.SampleOf != null) {
                    // The set is first taken out of the list under its hash, and the key is
                    // dropped once that list is empty, so db keeps no empty lists.
                    db[ss.Sha1].Remove(ss);
                    if (db[ss.Sha1].Count == 0)
                        db.Remove(ss.Sha1);
                    mameSampleSet.Remove(ss.Name);
                    Logger.Singleton.Log("Purge sampleset " + ss.Name + " SampleSet clone of " + ss.SamplesOf.SampleOf);
                }
            }
            // Logs the contents of each sample set left after the purge; the empty-list check at
            // the end only reports and changes nothing.
            foreach (Sha1Value k in db.Keys) {
                List<GameContainer> ll = db[k];
                foreach (GameContainer gc in ll) {
                    if (gc is SampleSet) {
                        Logger.Singleton.Log("SampleSet: " + gc.Name);
                        foreach (GameComponent gce in gc.Components) {
                            Logger.Singleton.Log("     " + gce.GetType().Name + " " + gce.Name);
                        }
                    }
                }
                if (ll.Count == 0) {
                    Logger.Singleton.Log("no roms for SHA" + k);
                }
            }
            Logger.Singleton.Log("Check Database integrity Done.");
            Logger.Singleton.Flush();
        }
    }
}
