/*
 * Runs a batch of jobs through a three-stage pipeline and republishes every stage event to its own
 * subscribers. Dispatcher owns one Ingest, one Transcode and one Transfer instance and chains them
 * through their events: a finished ingest starts the transcode, a finished transcode starts the
 * transfer, and a finished transfer either ingests the next disc of a changer job or marks the job
 * done and picks the next one. currentJob is the state all handlers share, and the Started, Error
 * and Cancelled handlers update its status before forwarding the stage event. Start must be called
 * to begin a batch. Errors and cancellations leave the chain stopped until Continue is called or
 * the ingest stage raises its Continue event.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;

namespace TotalImport
{
    class Dispatcher
    {
        /// <summary>
        /// Each public event has its own delegate type, but each group shares one signature per
        /// argument class, so a method with the matching signature can subscribe to any event in
        /// that group.
        /// </summary>
        public delegate void LogableDataEvent(object sender, DispatchEventArgs args);
        public delegate void BatchStartedEvent(object sender, DispatchEventArgs args);
        public delegate void BatchFinishedEvent(object sender, DispatchEventArgs args);
        public delegate void JobStartedEvent(object sender, DispatchEventArgs args);
        public delegate void JobStatusUpdateEvent(object sender, DispatchEventArgs args);
        public delegate void JobFinishedEvent(object sender, DispatchEventArgs args);
        public delegate void JobCancelledEvent(object sender, DispatchEventArgs args);

        public delegate void IngestStartedEvent(object sender, IngestEventArgs args);
        public delegate void IngestProgressEvent(object sender, IngestEventArgs args);
        public delegate void IngestFinishedEvent(object sender, IngestEventArgs args);
        public delegate void IngestErrorEvent(object sender, IngestEventArgs args);
        public delegate void IngestCancelledEvent(object sender, IngestEventArgs args);

        public delegate void TranscodeStartedEvent(object sender, TranscodeEventArgs args);
        public delegate void TranscodeProgressEvent(object sender, TranscodeEventArgs args);
        public delegate void TranscodeStatusEvent(object sender, TranscodeEventArgs args);
        public delegate void TranscodeFinishedEvent(object sender, TranscodeEventArgs args);
        public delegate void TranscodeErrorEvent(object sender, TranscodeEventArgs args);
        public delegate void TranscodeCancelledEvent(object sender, TranscodeEventArgs args);

        public delegate void TransferStartedEvent(object sender, TransferEventArgs args);
        public delegate void TransferProgressEvent(object sender, TransferEventArgs args);
        public delegate void TransferStatusEvent(object sender, TransferEventArgs args);
        public delegate void TransferFinishedEvent(object sender, TransferEventArgs args);
        public delegate void TransferErrorEvent(object sender, TransferEventArgs args);
        public delegate void TransferCancelledEvent(object sender, TransferEventArgs args);

        /// <summary>
        /// These events are raised only through the private Fire methods below; a null event means
        /// nobody has subscribed.
        /// </summary>
        public event LogableDataEvent LogableData;
        public event BatchStartedEvent BatchStarted;
        public event BatchFinishedEvent BatchFinished;
        public event JobStartedEvent JobStarted;
        public event JobStatusUpdateEvent JobStatusUpdate;
        public event JobFinishedEvent JobFinished;
        public event JobCancelledEvent JobCancelled;

        public event IngestStartedEvent IngestStarted;
        public event IngestProgressEvent IngestProgress;
        public event IngestFinishedEvent IngestFinished;
        public event IngestErrorEvent IngestError;
        public event IngestCancelledEvent IngestCancelled;

        public event TranscodeStartedEvent TranscodeStarted;
        public event TranscodeProgressEvent TranscodeProgress;
        public event TranscodeStatusEvent TranscodeStatus;
        public event TranscodeFinishedEvent TranscodeFinished;
        public event TranscodeErrorEvent TranscodeError;
        public event TranscodeCancelledEvent TranscodeCancelled;

        public event TransferStartedEvent TransferStarted;
        public event TransferProgressEvent TransferProgress;
        public event TransferStatusEvent TransferStatus;
        public event TransferFinishedEvent TransferFinished;
        public event TransferErrorEvent TransferError;
        public event TransferCancelledEvent TransferCancelled;

        /// <summary>
        /// Shared batch settings: supplies the job list scanned by GetNextJob and the executable
        /// path, name and extra parameters used by the transcode stage.
        /// </summary>
        private Data data;
        /// <summary>
        /// Handed to the ingest stage only; the dispatcher itself never calls it.
        /// </summary>
        private SonyChangerController changerCtl;
        /// <summary>
        /// The job every stage handler acts on; DoNextJob replaces it and sets it to null once no
        /// job qualifies.
        /// </summary>
        private Job currentJob;
        /// <summary>
        /// The three stage objects live as long as the dispatcher and are reused for every job and
        /// every changer disc.
        /// </summary>
        private Ingest ingest;
        private Transcode transcode;
        private Transfer transfer;

        /// <summary>
        /// Subscribes to every stage event once here and never unsubscribes, so each stage reports
        /// to this dispatcher for its whole lifetime.
        /// </summary>
        public Dispatcher(Data data, SonyChangerController changerCtl)
        {
            this.data = data;
            this.changerCtl = changerCtl;
            ingest = new Ingest(this.changerCtl);
            ingest.Started += new Ingest.StartedEvent(ingest_Started);
            ingest.Progress += new Ingest.ProgressEvent(ingest_Progress);
            ingest.Finished += new Ingest.FinishedEvent(ingest_Finished);
            ingest.Continue += new Ingest.ContinueEvent(ingest_Continue);
            ingest.Error += new Ingest.ErrorEvent(ingest_Error);
            ingest.Cancelled += new Ingest.CancelledEvent(ingest_Cancelled);

            // The executable path and name are read from data only at construction, so later
            // changes to those fields do not reach this Transcode instance.
            transcode = new Transcode(data.exePath, data.exeName);
            transcode.Started += new Transcode.StartedEvent(transcode_Started);
            transcode.Progress += new Transcode.ProgressEvent(transcode_Progress);
            transcode.Status += new Transcode.StatusEvent(transcode_Status);
            transcode.Finished += new Transcode.FinishedEvent(transcode_Finished);
            transcode.Error += new Transcode.ErrorEvent(transcode_Error);
            transcode.Cancelled += new Transcode.CancelledEvent(transcode_Cancelled);

            transfer = new Transfer();
            transfer.Started += new Transfer.StartedEvent(transfer_Started);
            transfer.Progress += new Transfer.ProgressEvent(transfer_Progress);
            transfer.Status += new Transfer.StatusEvent(transfer_Status);
            transfer.Finished += new Transfer.FinishedEvent(transfer_Finished);
            transfer.Error += new Transfer.ErrorEvent(transfer_Error);
            transfer.Cancelled += new Transfer.CancelledEvent(transfer_Cancelled);

        }

        /// <summary>
        /// The status is set to ingesting before forwarding, so JobStatusUpdate subscribers see the
        /// new stage before IngestStarted subscribers do.
        /// </summary>
        private void ingest_Started(object sender, IngestEventArgs ingestArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.ingesting);
            FireIngestStartedEvent(ingestArgs);
        }

        private void ingest_Progress(object sender, IngestEventArgs ingestArgs)
        {
            FireIngestProgressEvent(ingestArgs);
        }

        /// <summary>
        /// Hands the same job to the transcode stage with the extra parameters read from data at
        /// this moment, so edits made between jobs apply to the next transcode.
        /// </summary>
        private void ingest_Finished(object sender, IngestEventArgs ingestArgs)
        {
            FireIngestFinishedEvent(ingestArgs);
            
            transcode.Start(currentJob,data.extraFFMpegParams);
        }

        /// <summary>
        /// The ingest stage can ask the dispatcher to move on without finishing the current job;
        /// this handler leaves the job's status and jobCompleted flag untouched.
        /// </summary>
        private void ingest_Continue(object sender, IngestEventArgs ingestArgs)
        {
            DoNextJob();
        }

        /// <summary>
        /// The error text is stored before the status change so JobStatusUpdate subscribers can
        /// read it together with the error status; no further stage or job is started.
        /// </summary>
        private void ingest_Error(object sender, IngestEventArgs ingestArgs)
        {
            currentJob.errorMsg = ingestArgs.error;
            UpdateCurrentJobStatus(Job.JobStatus.error);
            FireIngestErrorEvent(ingestArgs);
        }

        /// <summary>
        /// Cancellation only records the status; the batch stays stopped until Continue is called.
        /// </summary>
        private void ingest_Cancelled(object sender, IngestEventArgs ingestArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.cancelled);
            FireIngestCancelledEvent(ingestArgs);
        }

        private void transcode_Started(object sender, TranscodeEventArgs transArgs)
        {
           UpdateCurrentJobStatus(Job.JobStatus.transcoding);
           FireTranscodeStartedEvent(transArgs);
        }
        private void transcode_Progress(object sender, TranscodeEventArgs transArgs)
        {
            FireTranscodeProgressEvent(transArgs);
        }
        private void transcode_Status(object sender, TranscodeEventArgs transArgs)
        {
            FireTranscodeStatusEvent(transArgs);
        }
        /// <summary>
        /// Leaves the status at transcoding until the transfer stage raises Started, then starts
        /// the transfer for the same job.
        /// </summary>
        private void transcode_Finished(object sender, TranscodeEventArgs transArgs)
        {
        
            FireTranscodeFinishedEvent(transArgs);

            transfer.Start(currentJob);
        }
        private void transcode_Cancelled(object sender, TranscodeEventArgs transArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.cancelled);
            FireTranscodeCancelledEvent(transArgs);
        }
        /// <summary>
        /// An error stops the chain: neither the transfer nor the next job is started.
        /// </summary>
        private void transcode_Error(object sender, TranscodeEventArgs transArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.error);
            FireJobStatusUpdateEvent(currentJob);
            FireTranscodeErrorEvent(transArgs);
        }

        private void transfer_Started(object sender, TransferEventArgs transArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.transfering);
            FireTransferStartedEvent(transArgs);
        }
        private void transfer_Progress(object sender, TransferEventArgs transArgs)
        {
            FireTransferProgressEvent(transArgs);
        }
        private void transfer_Status(object sender, TransferEventArgs transArgs)
        {
            FireTransferStatusEvent(transArgs);
        }
        /// <summary>
        /// For a changer job with discs left, the same job goes back through ingest with the next
        /// index, and the return skips the completion steps. Example: with three discs, finishing
        /// index 0 and then index 1 each restart ingest; at index 2, 2 + 1 &lt; 3 is false and the
        /// job completes.
        /// </summary>
        private void transfer_Finished(object sender, TransferEventArgs transArgs)
        {
            FireTransferFinishedEvent(transArgs);
            if (currentJob.jobType == Job.JobType.DVDChanger)
            {
                if (currentJob.currentDVDIndex + 1 < currentJob.sourceDVDmulti.Count)
                {
                    currentJob.currentDVDIndex++;
                    ingest.Start(currentJob);
                    return;
                }

            }
            // jobCompleted makes GetNextJob skip this job from now on; DoNextJob then starts the
            // next job or ends the batch.
            UpdateCurrentJobStatus(Job.JobStatus.finished);
            currentJob.jobCompleted = true;
            FireJobFinishedEvent(currentJob);
            DoNextJob();
        }
        /// <summary>
        /// As with a transcode error, the job stays in error status and no next job is started.
        /// </summary>
        private void transfer_Error(object sender, TransferEventArgs transArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.error);
            FireJobStatusUpdateEvent(currentJob);
            FireTransferErrorEvent(transArgs);
        }
        private void transfer_Cancelled(object sender, TransferEventArgs transArgs)
        {
            UpdateCurrentJobStatus(Job.JobStatus.cancelled);
            FireTransferCancelledEvent(transArgs);
        }

        /// <summary>
        /// Every status change goes through here, so the job's field and the JobStatusUpdate event
        /// stay in step.
        /// </summary>
        private void UpdateCurrentJobStatus(Job.JobStatus status)
        {
            currentJob.jobStatus = status;
            FireJobStatusUpdateEvent(currentJob);
        }

        /// <summary>
        /// BatchStarted fires before the first JobStarted; if no job qualifies, BatchFinished
        /// follows straight away.
        /// </summary>
        public void Start()
        {
            FireBatchStartedEvent();
            DoNextJob();
            
        }

        /// <summary>
        /// Resumes from the first job GetNextJob accepts; processing continues this way after an
        /// error or a cancellation.
        /// </summary>
        public void Continue()
        {

            DoNextJob();
        }

        /// <summary>
        /// Resets a changer job to its first disc, so a job that is picked again starts from the
        /// beginning; other job types need no preparation.
        /// </summary>
        private void PrepareJobForStart(Job job)
        {
            if (job.jobType == Job.JobType.DVDChanger)
            {

                //start with the first in the list
                job.currentDVDIndex = 0;
            }

        }

        /// <summary>
        /// Picks the next job and starts its ingest, or fires BatchFinished when none is left. Each
        /// finished transfer calls back here, so the batch runs as a chain of event callbacks
        /// rather than a loop.
        /// </summary>
        private void DoNextJob()
        {
            currentJob = GetNextJob(data.jobList);
            if (currentJob != null)
            {
                PrepareJobForStart(currentJob);

                FireJobStartedEvent(currentJob);
                ingest.Start(currentJob);
                return;
            } 
           
             FireBatchFinishedEvent();
           
        }

        /// <summary>
        /// Returns the first job in list order that is not completed and has errorCount below 2.
        /// Example: for jobs [completed, errorCount 2, fresh] it returns the third; for an empty
        /// list or no match it returns null. errorCount is only read here.
        /// </summary>
        private Job GetNextJob(BindingList<Job> jobList)
        {
            for (int i = 0; i < jobList.Count; i++)
            {
                if (!jobList[i].jobCompleted   && jobList[i].errorCount< 2)
                    return   jobList[i];
            }
                return null;
        }

        /// <summary>
        /// JobCancelled fires first. Then only the stage that matches the program state is
        /// cancelled: the started, in-progress and finished states each map to their own stage. Any
        /// other state cancels all three stages.
        /// </summary>
        public void Cancel(Data.ProgramState progState)
        {
            FireJobCancelledEvent();
            switch (progState)
            {
                case Data.ProgramState.ingeststarted:
                    ingest.Cancel();
                    break;
                case Data.ProgramState.ingesting:
                    ingest.Cancel();
                    break;
                case Data.ProgramState.ingestfinished:
                    ingest.Cancel();
                    break;
                case Data.ProgramState.transcodestarted:
                    transcode.Cancel();
                    break;
                case Data.ProgramState.transcoding:
                    transcode.Cancel();
                    break;
                case Data.ProgramState.transcodefinished:
                    transcode.Cancel();
                    break;
                case Data.ProgramState.transferstarted:
                    transfer.Cancel();
                    break;
                case Data.ProgramState.transfering :
                    transfer.Cancel();
                    break;
                case Data.ProgramState.transferfinished:
                    transfer.Cancel();
                    break;
                default:
                    ingest.Cancel();
                    transcode.Cancel();
                    transfer.Cancel();
                    break;
            }
        }

        private void FireLogableDataEvent(string dataForLog)
        {
            DispatchEventArgs args = new DispatchEventArgs();
            args.logMessage = dataForLog;
            if (LogableData != null)
            {
                LogableData(this, args);
            }

        }
        private void FireBatchStartedEvent()
        {
            // Batch events carry an empty DispatchEventArgs with no job attached.
            DispatchEventArgs args = new DispatchEventArgs();

            // Each Fire method checks for null because an event with no subscribers is null, and
            // invoking it would throw NullReferenceException.
            if (BatchStarted != null)
            {
                BatchStarted(this, args);
            }

        }

        private void FireBatchFinishedEvent()
        {
            DispatchEventArgs args = new DispatchEventArgs();

            if (BatchFinished != null)
            {
                BatchFinished(this, args);
            }

        }

        /// <summary>
        /// Sets source from the job type: a DVD job reports its disc path, a file job its file
        /// name, and a changer job a fixed label because it spans several discs. Any other type
        /// leaves source unset.
        /// </summary>
        private void FireJobStartedEvent(Job job)
        {
            DispatchEventArgs args = new DispatchEventArgs();
            args.currentJob = job;
            switch (job.jobType)
            {
                case Job.JobType.DVD:
                    args.source = job.sourceDVDsingle.sourcePath;
                    break;
                case Job.JobType.File:
                    args.source = job.sourceSingleFileName;
                    break;
                case Job.JobType.DVDChanger:
                    args.source = "DVD Changer";
                    break;
            }

            if (JobStarted != null)
            {
                JobStarted(this, args);
            }
        }

        private void FireJobStatusUpdateEvent(Job job)
        {
            DispatchEventArgs args = new DispatchEventArgs();
            args.currentJob = job;

            if (JobStatusUpdate != null)
            {
                JobStatusUpdate(this, args);
            }
        }

        private void FireJobFinishedEvent(Job job)
        {
            DispatchEventArgs args = new DispatchEventArgs();
            args.currentJob = job;
            if (JobFinished != null)
            {
                JobFinished(this, args);
            }
        }
        /// <summary>
        /// This event carries no job; the job's cancelled status is set later, in the Cancelled
        /// handler, if the stopped stage raises it.
        /// </summary>
        private void FireJobCancelledEvent()
        {
            DispatchEventArgs args = new DispatchEventArgs();

            if (JobCancelled != null)
            {
                JobCancelled(this, args);
            }

        }

        /// <summary>
        /// The stage Fire methods pass the stage's own argument object on unchanged; only the
        /// sender becomes this dispatcher.
        /// </summary>
        private void FireIngestStartedEvent(IngestEventArgs ingestArgs)
        {
            if (IngestStarted != null)
            {
                IngestStarted(this, ingestArgs);
            }

        }

        private void FireIngestProgressEvent(IngestEventArgs ingestArgs)
        {
            if (IngestProgress != null)
            {
                IngestProgress(this, ingestArgs);
            }

        }

        private void FireIngestFinishedEvent(IngestEventArgs ingestArgs)
        {
            if (IngestFinished != null)
            {
                IngestFinished(this, ingestArgs);
            }

        }

        private void FireIngestErrorEvent(IngestEventArgs ingestArgs)
        {
            if (IngestError != null)
            {
                IngestError(this, ingestArgs);
            }

        }

        private void FireIngestCancelledEvent(IngestEventArgs ingestArgs)
        {
            if (IngestCancelled != null)
            {
                IngestCancelled(this, ingestArgs);
            }

        }

        private void FireTranscodeStartedEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeStarted != null)
            {
                TranscodeStarted(this, transcodeArgs);
            }

        }

        private void FireTranscodeProgressEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeProgress != null)
            {
                TranscodeProgress(this, transcodeArgs);
            }

        }
        private void FireTranscodeStatusEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeStatus  != null)
            {
                TranscodeStatus(this, transcodeArgs);
            }

        }

        private void FireTranscodeFinishedEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeFinished != null)
            {
                TranscodeFinished(this, transcodeArgs);
            }

        }

        private void FireTranscodeErrorEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeError != null)
            {
                TranscodeError(this, transcodeArgs);
            }

        }

        private void FireTranscodeCancelledEvent(TranscodeEventArgs transcodeArgs)
        {
            if (TranscodeCancelled != null)
            {
                TranscodeCancelled(this, transcodeArgs);
            }

        }

        private void FireTransferStartedEvent(TransferEventArgs transferArgs)
        {
            if (TransferStarted != null)
            {
                TransferStarted(this, transferArgs);
            }

        }

        private void FireTransferProgressEvent(TransferEventArgs transferArgs)
        {
            if (TransferProgress != null)
            {
                TransferProgress(this, transferArgs);
            }

        }
        private void FireTransferStatusEvent(TransferEventArgs transferArgs)
        {
            if (TransferStatus != null)
            {
                TransferStatus(this, transferArgs);
            }

        }

        /// <summary>
        /// Raised before transfer_Finished decides whether to ingest another disc, so subscribers
        /// see one transfer finish for each changer disc, not just one per job.
        /// </summary>
        private void FireTransferFinishedEvent(TransferEventArgs transferArgs)
        {
            if (TransferFinished != null)
            {
                TransferFinished(this, transferArgs);
            }

        }

        private void FireTransferErrorEvent(TransferEventArgs transferArgs)
        {
            if (TransferError != null)
            {
                TransferError(this, transferArgs);
            }

        }

        private void FireTransferCancelledEvent(TransferEventArgs transferArgs)
        {
            if (TransferCancelled != null)
            {
                TransferCancelled(this, transferArgs);
            }

        }

    }
}
