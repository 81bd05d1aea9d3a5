using System;
using System.Threading;

namespace Yarm.Indexer
{
    /// <summary>
    /// Base for a job that runs ThreadLoop on its own thread; only one run at a time, since Start
    /// does nothing unless the state is IDLE.
    /// </summary>
    public abstract class AdvancedBackgroundWorker
    {
        private Thread thread;
        private ABWSTATE state = ABWSTATE.IDLE;
        private bool terminateRequested = false;

        protected abstract void ThreadLoop(object data);

        public bool TerminateRequested
        {
            get { return terminateRequested; }
            set { terminateRequested = value; }
        }

        public bool IsRunning()
        {
            return state == ABWSTATE.RUNNING;
        }

        public void Start(Object context)
        {
            lock (this) {
                if (state == ABWSTATE.IDLE) {
                    // Set before the thread begins, so a second Start sees this run and a stop
                    // requested right after Start is kept; a stop from a previous run is cleared.
                    terminateRequested = false;
                    state = ABWSTATE.RUNNING;
                    thread = new Thread(MainThreadLoop);
                    thread.Start(context);
                }
            }
        }

        public delegate void TerminateEventHandler();
        public event TerminateEventHandler TerminateEvent;

        private void MainThreadLoop(Object data)
        {
            try {
                ThreadLoop(data);
            } finally {
                // Set even on normal or failing exit, so loops polling TerminateRequested see the
                // job as stopped.
                TerminateRequested = true;
                lock (this)
                    state = ABWSTATE.IDLE;
                // Copied to a local so a listener removed meanwhile is not called through a null
                // field.
                TerminateEventHandler handler = TerminateEvent;
                if (handler != null)
                    handler();
                thread = null;
            }

            // Skipped when ThreadLoop throws, because the exception leaves the method after the
            // finally block runs.
            Stats.Logger.Singleton.Flush();
        }

        public void Terminate()
        {
            lock (this) {
                terminateRequested = true;
                // An idle worker stays IDLE, so a stop with no run active does not block later
                // starts.
                if (state == ABWSTATE.RUNNING)
                    state = ABWSTATE.TERMINATING;
            }
        }

        private enum ABWSTATE
        {
            RUNNING,
            TERMINATING,
            IDLE
        }
    }
}
