/*
 * Buffers generated game files in memory and writes them to disk in batches. Add appends a file
 * under a mutex and flushes once the buffered content exceeds 50 MiB or more than 15 seconds have
 * passed since the last flush. Flush writes each buffered file, logs a failure for any file it
 * cannot save, then empties the buffer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using Yarm.Stats;

namespace Yarm.Indexer {
    class GeneratedGamesContainer {
        Mutex listGuardian = new Mutex();
        int currentSize = 0;
        DateTime prevSave=DateTime.Now;

        List<GeneratedGameFile> list = new List<GeneratedGameFile>();

        public void Add(GeneratedGameFile gf) {
            listGuardian.WaitOne();
            list.Add(gf);
            currentSize += gf.Content.Length;
            DateTime now = DateTime.Now;
            // 50 Mo
            if (currentSize > 50 * 1024 * 1024) {
                // Flush waits on the same mutex again, but a Mutex can be re-entered by the thread
                // that already owns it, so this nested call does not block.
                Flush();
            }
            else if (now.Subtract(prevSave).TotalSeconds > 15) {
                Flush();
            }
            listGuardian.ReleaseMutex();
        }

        public void Flush() {
            listGuardian.WaitOne();
            prevSave = DateTime.Now;
            Logger.Singleton.Log("Flushing " + currentSize + " bytes to disk");
            foreach (GeneratedGameFile ggf in list) {
                try { 
                    Logger.Singleton.Log("Save "+ggf.Filename);
                    File.WriteAllBytes(ggf.Filename, ggf.Content);
                }
                catch (Exception e) {
                    Logger.Singleton.Log("cant save game "+ggf.Filename+" on hard drive: "+ e.ToString());
                }
            }
            list.Clear();
            currentSize = 0;
            listGuardian.ReleaseMutex();
        }
    }
}
