/*
 * Collects log lines in a separate buffer for each managed thread and appends them to Yarm.log in
 * the working directory, so threads seldom contend for the file. Log stamps and buffers a line,
 * and flushes that thread's buffer once it passes 1000 lines. Flush writes only the calling
 * thread's buffer, while Close writes every buffer, waiting as long as needed, before closing the
 * file. The file is created, replacing any earlier one, on the first write after startup or after
 * Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Yarm.Stats
{
    class Logger
    {

        private static Logger singleton = new Logger();
        private StreamWriter stream;

        private Mutex ioMutex = new Mutex();
        private Dictionary<int, List<string>> threadsLog = new Dictionary<int, List<string>>();


        public static Logger Singleton
        {
            get
            {
                return singleton;
            }
        }

        public void Delete()
        {
            if (stream != null)
                Close();
            if (File.Exists("Yarm.log"))
            {
                File.Delete("Yarm.log");                
            }            
        }

        private void concurrentLog(List<string> list, int timeout = 1)
        {
            // Waits only one millisecond unless Close asks for longer; if another thread is
            // writing, this flush is dropped and the messages stay buffered for a later try.
            bool ret = ioMutex.WaitOne(timeout);
            
            if (!ret)
            {
                return;
            }

            try
            {
                if (stream == null)
                {
                    // With stream null, Delete only removes any old Yarm.log before the file is
                    // created again.
                    Delete();
                    stream = new StreamWriter(new FileStream("Yarm.log",
                        System.IO.FileMode.Create,
                        System.IO.FileAccess.ReadWrite,
                        System.IO.FileShare.ReadWrite, 1024 * 1024));
                }

                foreach (string msg in list)
                {

                    stream.WriteLine(msg);

                }

                // The buffer is cleared only after a write made under the mutex, so an attempt
                // that timed out keeps its lines.
                list.Clear();

                stream.Flush();
            }
            finally
            {
                ioMutex.ReleaseMutex();
            }            
        }

        private List<string> getThreadLog() {
            lock (threadsLog)
            {
                // Buffers are keyed by ManagedThreadId. The lock covers only lookup and creation,
                // and each list is then filled by its own thread.
                if (!threadsLog.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    threadsLog[Thread.CurrentThread.ManagedThreadId] = new List<string>();
                }
                return threadsLog[Thread.CurrentThread.ManagedThreadId];
            }
        }

        public void Log(string msg)
        {
            System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
            long m = p.WorkingSet64;            
            DateTime d = DateTime.Now;
            // A line looks like "Thread[07] 000052428800 14:03:09 message": the thread id, the
            // process working set in bytes padded to 12 digits, then the local time.
            string nmsg = String.Format("Thread[{3:d2}] {4:d12} {0:d2}:{1:d2}:{2:d2} ", d.Hour, d.Minute, d.Second,Thread.CurrentThread.ManagedThreadId,m);
                
            getThreadLog().Add(nmsg + msg);

            if (getThreadLog().Count > 1000)
            {
                Flush();
            }
        }

        public void Flush()
        {
            if (getThreadLog().Count == 0) return;
            concurrentLog(getThreadLog());
        }

        public void Close()
        {
            // Close all sub log files; a buffer still holding lines opens the file if no flush
            // has yet, and each waits for the file instead of being skipped.
            lock (threadsLog)
            {
                foreach (List< string> thlog in threadsLog.Values) {
                    if (thlog.Count > 0)
                        concurrentLog(thlog, Timeout.Infinite);
                }
            }

            // stream is set to null so that a Log after Close creates a fresh file through
            // concurrentLog.
            if (stream != null)
            {
                stream.Flush();
                stream.Close();
                stream = null;

            }
        }
    }
}
