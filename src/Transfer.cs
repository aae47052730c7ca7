/*
 * Start raises Started, then starts the worker for File jobs and for DVD or DVDChanger jobs whose
 * destType is single or multiple; the worker body only sets a result. Completion raises Cancelled,
 * Error with the exception text, or Finished. Progress reports must carry a TransferEventArgs,
 * which is forwarded as Status and Progress events.
 */
using System;
using System.Windows.Forms;
using Vellenor;
using System.IO;
using System.ComponentModel;
using Vellenor.Util;

namespace TotalImport
{
    /// <summary>
    /// Runs a job's transfer on a BackgroundWorker and turns the worker callbacks into Transfer
    /// events.
    /// </summary>
    class Transfer
    {
        public delegate void StartedEvent(object sender, TransferEventArgs transArgs);
        public delegate void ProgressEvent(object sender, TransferEventArgs transArgs);
        public delegate void StatusEvent(object sender, TransferEventArgs transArgs);
        public delegate void FinishedEvent(object sender, TransferEventArgs transArgs);
        public delegate void ErrorEvent(object sender, TransferEventArgs transArgs);
        public delegate void CancelledEvent(object sender, TransferEventArgs transArgs);

        public event StartedEvent Started;
        public event ProgressEvent Progress;
        public event StatusEvent Status;
        public event FinishedEvent Finished;
        public event ErrorEvent Error;
        public event CancelledEvent Cancelled;

        private Job job;
        private BackgroundWorker worker;

        public Transfer()
        {
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        public void Start(Job job)
        {
            // Started fires before the switch, so for a job type or destType not listed, no worker
            // runs and no completion event follows.
            this.job = job;
            FireStartedEvent(job.jobDescription);
            switch (job.jobType)
            {
                case Job.JobType.DVD:
                    TransferDVD(job);
                    break;
                case Job.JobType.DVDChanger:
                    TransferDVD(job);
                    break;
                case Job.JobType.File:
                    // File jobs bypass TransferDVD and start the worker whatever their destType.
                    worker.RunWorkerAsync();
                    break;
            }

        }

        public void Cancel()
        {
            // This only requests cancellation. Cancelled is raised if the completion then reports
            // e.Cancelled.
            worker.CancelAsync();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = 1;
        }
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every ReportProgress call must pass a TransferEventArgs as its user state, because
            // this cast throws otherwise.
            TransferEventArgs args = (TransferEventArgs)e.UserState;
            // When status is set, the reported percent is copied into the same args and sent as a
            // Status event. Progress is then raised either way, with fresh args holding
            // args.percentComplete; without a status, that is the value the reporter put there.
            if (args.status != null)
            {
                args.percentComplete = e.ProgressPercentage;
                FireStatusEvent(args);
            }
            FireProgressEvent(args.percentComplete);
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                FireCancelledEvent();
                return;
            }

            // The job's error count rises, and subscribers get the full exception text, stack
            // trace included, in args.message.
            if (e.Error != null)
            {
                job.errorCount++;
                FireErrorEvent(e.Error.ToString());
                return;
            }

            // All three job types end the same way; any other type raises nothing here.
            switch (job.jobType)
            {
                case Job.JobType.DVD:
                    FireFinishedEvent();
                    break;
                case Job.JobType.DVDChanger:
                    FireFinishedEvent();
                    break;
                case Job.JobType.File:
                    FireFinishedEvent();
                    break;
            }
        }

        private void TransferDVD(Job job)
        {
            // Both destination types start the same worker.
            switch (job.destType)
            {
                case Job.DestType.single:
                    worker.RunWorkerAsync();
                    break;
                case Job.DestType.multiple:
                    worker.RunWorkerAsync();
                    break;
            }
        }

        private void FireStartedEvent(string sourceName)
        {
            if (Started != null)
            {
                Started(this, new TransferEventArgs());
            }
        }
        private void FireProgressEvent(int percOfFile)
        {
            TransferEventArgs args = new TransferEventArgs();
            args.percentComplete = percOfFile;
            if (Progress != null)
            {
                Progress(this, args);
            }
        }
        private void FireStatusEvent(TransferEventArgs args)
        {
            if (Status != null)
            {
                Status(this, args);
            }
        }
        private void FireFinishedEvent()
        {
            if (Finished != null)
            {
                Finished(this, new TransferEventArgs());
            }
        }
        private void FireCancelledEvent()
        {
            if (Cancelled != null)
            {
                Cancelled(this, new TransferEventArgs());
            }
        }
        /// <summary>
        /// Error text goes in message, unlike Ingest, whose error events use the error field.
        /// </summary>
        private void FireErrorEvent(string msg)
        {
            TransferEventArgs args = new TransferEventArgs();
            args.message = msg;
            if (Error != null)
                Error(this, args);
        }
    }
}
