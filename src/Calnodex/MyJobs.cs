/*
 * Runs a list of jobs on a thread of its own, at most Concurrent at a time. Once a second the loop
 * starts idle jobs until the running count reaches Concurrent, removes jobs that report IsDone,
 * and stops and removes running jobs that have passed their Live milliseconds since StartAt. The
 * loop ends when the list is empty or IsRun is cleared. OnDone is raised (through Fire) for each job
 * removed as done.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calnodex
{
    public class MyJobs : MyJob
    {
        private SenderHandle hc;

        public event SenderHandle OnDone
        {
            add
            {
                hc += value;
            }
            remove
            {
                hc -= value;
            }
        }

        public List<MyJob> Jobs = new List<MyJob>();
        public int Concurrent = 2;
        private bool CheckTimeout = true;
        /// <summary>
        /// Job total at Start, used only in progress messages.
        /// </summary>
        private int _Count = 0;

        public int Count()
        {
            int n = 0;
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (item.IsRun)
                {
                    n++;
                }
            }
            return n;
        }
        public void Fire(MyJob job)
        {
            if(hc!=null)
                hc(this,job);
        }
        /// <summary>
        /// Counts jobs neither running nor done, that is, jobs not yet started.
        /// </summary>
        public int CountZin()
        {
            int n = 0;
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (!item.IsRun && !item.IsDone)
                {
                    n++;
                }
            }
            return n;
        }
        public int CountIsRun()
        {
            int n = 0;
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (item.IsRun)
                {
                    n++;
                }
            }
            return n;
        }
        /// <summary>
        /// Errors from Stop are ignored. After a removal the index steps back, so the job that
        /// moved into the slot is checked too. At index 0 it cannot step back, so the new first job
        /// waits for the next pass.
        /// </summary>
        public void ClearDone()
        {
            bool re = false;
            lock (Jobs)
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (item.IsDone)
                {
                    try
                    {
                        item.Stop();
                    }
                    catch
                    {
                    }
                    Jobs.Remove(item);
                    Fire(item);
                    re = true;
                    if (i > 0)
                        i--;
                }
            }
            if (re)
                Console.WriteLine("Complete " + Jobs.Count + "/" + _Count);
        }
        /// <summary>
        /// Only running jobs with a positive Live are timed: a job started at T with Live 5000 is
        /// removed once the clock passes T plus five seconds.
        /// </summary>
        public void ClearTimeOut()
        {
            bool re = false;
            lock (Jobs)
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (item.IsRun && item.Live>0 && item.StartAt.AddMilliseconds(item.Live) < DateTime.Now)
                {
                    try
                    {
                        item.Stop();
                    }
                    catch
                    {
                    }
                    Console.WriteLine("Job Time out " + Jobs.Count + "/" + _Count);
                    Jobs.Remove(item);
                    re = true;
                    if (i > 0)
                        i--;
                }
            }
            if (re)
                Console.WriteLine("Complete " + Jobs.Count + "/" + _Count);
        }
        /// <summary>
        /// Starts the first idle job in list order and only then stamps StartAt, so the timeout
        /// counts from after Start returns.
        /// </summary>
        public void RunOne()
        {
            for (int i = 0; i < Jobs.Count;i++)
            {
                MyJob item = Jobs[i];
                if (!item.IsRun && !item.IsDone)
                {
                    item.Start();
                    item.StartAt = DateTime.Now;
                    item.IsRun = true;
                    break;
                }
            }
        }
        /// <summary>
        /// IsRun is set before the thread starts, because Run exits at once while it is false.
        /// </summary>
        public override void Start()
        {
            _Count = Jobs.Count;
            IsRun = true;
            MyThread = new Thread(Run);
            MyThread.Start();
        }
        /// <summary>
        /// Clears IsRun, stops each running job, then aborts the runner thread.
        /// </summary>
        public override void Stop()
        {
            IsRun = false;
            lock (Jobs)
            for (int i = 0; i < Jobs.Count; i++)
            {
                MyJob item = Jobs[i];
                if (item.IsRun)
                {
                    item.Stop();
                }
            }
            if (MyThread != null)
            {
                MyThread.Abort();
            }
        }
        public void Run()
        {
            while (Jobs.Count > 0 && IsRun)
            {
                // A slot freed by a finished job is refilled only on the next pass, because
                // removal happens after this loop.
                while (CountZin() > 0 && Count() < Concurrent)
                {
                    RunOne();
                }
                ClearDone();
                if (CheckTimeout)
                {
                    ClearTimeOut();
                }
                Thread.Sleep(1000);
            }
            Console.WriteLine("Jobs Done!");
        }
    }
}
