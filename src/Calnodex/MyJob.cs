/*
 * The base of every long-running piece of work (servers, downloads, recorders, checkers). A job
 * shows its state through IsRun, IsDone, Status, Percent and Info, and Register puts it in
 * Cache.MyJobs under a fresh ID, where the web route func/JobId reads it back. Status holds 0
 * while stopped, Running (1) while working, Done (2) when finished and TimeOut (4) when it gave
 * up; func/JobId takes 2 and 4 as final. MyJobs runs lists of jobs, timing each from StartAt for
 * Live milliseconds (0 or less: no limit).
 */
using System;
using System.Threading;

namespace Calnodex
{
    public class MyJob
    {
        public const int Running = 1;
        public const int Done = 2;
        public const int TimeOut = 4;

        private static int _LastID = 0;

        /// <summary>
        /// Given by Register, counting up from 1; 0 until then.
        /// </summary>
        public int ID = 0;
        public string Info = "";
        public int Status = 0;
        /// <summary>
        /// Progress, normally 0 to 100; func/JobId leaves it out while it is 0.
        /// </summary>
        public double Percent = 0;
        public bool IsRun = false;
        public bool IsDone = false;
        public Thread MyThread = null;
        public DateTime StartAt = DateTime.Now;
        /// <summary>
        /// Milliseconds a running job may take before MyJobs stops it; 0 or less for no limit.
        /// </summary>
        public int Live = 0;
        /// <summary>
        /// The object the job works for, e.g. the HttpClient of a download.
        /// </summary>
        public object Target = null;

        /// <summary>
        /// Gives the job the next ID if it has none yet and adds it to Cache.MyJobs once.
        /// </summary>
        public void Register()
        {
            lock (Cache.MyJobs)
            {
                if (ID == 0)
                {
                    ID = Interlocked.Increment(ref _LastID);
                }
                if (!Cache.MyJobs.Contains(this))
                {
                    Cache.MyJobs.Add(this);
                }
            }
        }

        /// <summary>
        /// Takes the job out of Cache.MyJobs; the ID stays.
        /// </summary>
        public void UnRegister()
        {
            lock (Cache.MyJobs)
            {
                Cache.MyJobs.Remove(this);
            }
        }

        public virtual void Start()
        {
            StartAt = DateTime.Now;
            IsRun = true;
            IsDone = false;
            Status = Running;
        }

        public virtual void Stop()
        {
            IsRun = false;
            Status = 0;
        }
    }
}
