/*
 * Holds progress data for a worker: current item, status, counts and timing. Setting TotalCount
 * restarts the clock and the count. After that, each ConcurrentIncCurrentCount call advances the
 * count under a mutex and recomputes percent progress, elapsed time and estimated remaining time.
 * The other properties are plain fields with no locking.
 */
using System;
using System.Threading;

namespace Yarm.Stats {
    public class WorkerContext {
        Mutex countMutex = new Mutex();
        
        string currentItem;
        int currentGamesCount;
        int currentElementsCount;
        int totalGamesCount;
        int refreshDuration = 500;
        int currentCount = 0;
        bool forceUpdate;
        
        
        TimeSpan remain;
        TimeSpan elapsed;
        DateTime startWork;
        int totalCount;
        DateTime lastUpdate;
        int currentProgress;
        string currentStatus;

        public string CurrentItem {
            get { return currentItem; }
            set { currentItem = value; }
        }
        public int CurrentGamesCount {
            get { return currentGamesCount; }
            set { currentGamesCount = value; }
        }

        public int TotalGamesCount {
            get { return totalGamesCount; }
            set { totalGamesCount = value; }
        }
        public int CurrentElementsCount {
            get { return currentElementsCount; }
            set { currentElementsCount = value; }
        }
        public int RefreshDuration {
            get { return refreshDuration; }
            set { refreshDuration = value; }
        }

        public bool ForceUpdate {
            get { return forceUpdate; }
            set { forceUpdate = value; }
        }

        #region This is where potential race conditions lies in
        public int CurrentCount {
            get { return currentCount; }
        }

        public void ConcurrentIncCurrentCount() {
            countMutex.WaitOne();
            currentCount++;
            // Integer percent: 3 of 8 gives 300 / 8 = 37. TotalCount must first be set to a
            // non-zero value or this divides by zero.
            currentProgress = currentCount * 100 / totalCount;
            elapsed = DateTime.Now.Subtract(startWork);
            // The projected total scales elapsed time by total over done. With 30 s elapsed after
            // 3 of 8 items, 8 * 30 / 3 = 80 s, so remain is 50 s; fractional seconds are truncated
            // by the int cast.
            TimeSpan tot = new TimeSpan(0, 0, (int)((totalCount * elapsed.TotalSeconds) / currentCount));
            remain = tot.Subtract(elapsed);
            countMutex.ReleaseMutex();
        }
        public TimeSpan Remain {
            get { return remain; }
        }

        public TimeSpan Elapsed {
            get { return elapsed; }
        }
        public int TotalCount {
            get { return totalCount; }
            set {
                // Restarts the clock and the count, but currentProgress, elapsed and remain keep
                // their old values until the next increment.
                startWork = DateTime.Now;
                totalCount = value;
                currentCount = 0;
            }
        }
        public DateTime LastUpdate {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }

        public int CurrentProgress {
            get { return currentProgress; }
            set { currentProgress = value; }
        }

        #endregion

        public string CurrentStatus {
            get { return currentStatus; }
            set { currentStatus = value; }
        }
    }
}
