/*
 * Copies a job's selected DVD titles to temporary storage on a BackgroundWorker by joining each
 * title's VOB parts into one file, and reports the outcome through its own events. For changer
 * jobs, Start asks the changer to load the disc and the load-success event starts the worker;
 * other jobs start the worker at once. When the worker ends, cancellation and failure delete the
 * ingested files, while success on a changer job first unloads the disc and only then raises
 * Finished. currentState records which changer reply is awaited, and error and errorMsg carry
 * failures from the worker to the completion handler.
 */
using System;
using System.Windows.Forms;
using Vellenor;
using Vellenor.Util;
using System.IO;
using System.ComponentModel;

namespace TotalImport
{
    class Ingest
    {
        public delegate void StartedEvent(object sender, IngestEventArgs ingestArgs);
        public delegate void ProgressEvent(object sender, IngestEventArgs ingestArgs);
        public delegate void FinishedEvent(object sender, IngestEventArgs ingestArgs);
        public delegate void ContinueEvent(object sender, IngestEventArgs ingestArgs);
        public delegate void ErrorEvent(object sender, IngestEventArgs ingestArgs);
        public delegate void CancelledEvent(object sender, IngestEventArgs ingestArgs);

        public event StartedEvent Started;
        public event ProgressEvent Progress;
        public event FinishedEvent Finished;
        public event ContinueEvent Continue;
        public event ErrorEvent Error;
        public event CancelledEvent Cancelled;

        public enum State
        {
            none,
            loadingdisc,
            injesting,
            unloadingdisc
        }


        /// <summary>
        /// Bytes copied per read; progress is recomputed after each chunk.
        /// </summary>
        private static int FILE_READ_BUFFER_SIZE = 64000;

        private SonyChangerController changerCtl;
        private Job job;
        private BackgroundWorker worker;
        /// <summary>
        /// error and errorMsg are written on the worker and read in worker_RunWorkerCompleted.
        /// Start resets both for each job.
        /// </summary>
        private string errorMsg;
        /// <summary>
        /// Label for the part being copied. It is set on the worker in ConcatVobs and read by
        /// worker_ProgressChanged, so a progress event carries whichever part is current when it is
        /// raised.
        /// </summary>
        private string source;

        private bool error;
        /// <summary>
        /// The changer handlers act only when the state matches, so load or unload events this
        /// object did not request are ignored.
        /// </summary>
        private State currentState;


        /// <summary>
        /// Subscribes to the changer events once, here.
        /// </summary>
        public Ingest(SonyChangerController changerCtl)
        {   
            this.changerCtl = changerCtl;

            RegisterChangerEvents();
            
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        /// <summary>
        /// Each call adds another subscription, so calling it again after the constructor makes
        /// every handler run once more per event.
        /// </summary>
        public void RegisterChangerEvents()
        {
            changerCtl.LoadedDiscSuccess += new SonyChangerController.LoadedDiscSuccessEvent(changerCtl_LoadedDiscSuccess);
            changerCtl.LoadedDiscError += new SonyChangerController.LoadedDiscErrorEvent(changerCtl_LoadedDiscError);

            changerCtl.UnloadedDiscSuccess += new SonyChangerController.UnloadedDiscSuccessEvent(changerCtl_UnloadedDiscSuccess);
            changerCtl.UnloadedDiscError += new SonyChangerController.UnloadedDiscErrorEvent(changerCtl_UnloadedDiscError);
        }
        private void changerCtl_UnloadedDiscSuccess(object sender, ChangerEventArgs changerArgs)
        {
            if (currentState == State.unloadingdisc)
            {
                // For a changer job, Finished comes only from here, after the unload succeeds.
                currentState = State.none;
                FireFinishedEvent();
            }
        }

        private void changerCtl_UnloadedDiscError(object sender, ChangerEventArgs changerArgs)
        {
            if (currentState == State.unloadingdisc)
            {
                currentState = State.none;
                FireErrorEvent("Could not unload disc");
            }
        }

        private void changerCtl_LoadedDiscSuccess(object sender, ChangerEventArgs changerArgs)
        {
            if (currentState == State.loadingdisc)
            {
                // The state is cleared before the worker starts, so a repeated load-success event
                // cannot call RunWorkerAsync on a worker that is already busy.
                currentState = State.none;
                worker.RunWorkerAsync();
            }
        }

        private void changerCtl_LoadedDiscError(object sender, ChangerEventArgs changerArgs)
        {
            if (currentState == State.loadingdisc)
            {
                currentState = State.none;
                FireErrorEvent("Failed to load disc, could not injest");
            }
        }

        private void FireStartedEvent()
        {
            if (Started != null)
            {
                Started(this, new IngestEventArgs());
            }
        }
        private void FireProgressEvent(int percOfFile, string source)
        {
            IngestEventArgs args = new IngestEventArgs();
            args.percentComplete = percOfFile;
            args.source = source;
            if (Progress != null)
            {
                Progress(this, args);
            }
        }
        private void FireFinishedEvent()
        {
            if (Finished != null)
            {
                Finished(this, new IngestEventArgs());
            }
        }
        private void FireCancelledEvent()
        {
            if (Cancelled != null)
            {
                Cancelled(this, new IngestEventArgs());
            }
        }
        private void FireErrorEvent(string errorMsg)
        {
            IngestEventArgs args = new IngestEventArgs();
            args.error = errorMsg;
            if (Error != null)
                Error(this, args);
        }
        private void FireContinueEvent()
        {
            IngestEventArgs args = new IngestEventArgs();
            if (Continue != null)
                Continue(this, args);
        }

        public void Start(Job job)
        {
            Debugging.Level2("Ingest starting");
            error = false;
            errorMsg = "";

            this.job = job;

            // Changer jobs must wait for the disc, so their worker is started from
            // changerCtl_LoadedDiscSuccess. Any other job type starts the worker here, and DoWork
            // decides what it does.
            if (job.jobType == Job.JobType.DVDChanger)
            {
                currentState = State.loadingdisc;
                changerCtl.LoadDisc(job.currentDVD.slotNum);
            }
            else
            {
                currentState = State.none;
                worker.RunWorkerAsync();
            }

            // Started is raised after the load request or worker start has been issued, not
            // before.
            FireStartedEvent();
        }

        public void Cancel()
        {
            worker.CancelAsync();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Debugging.Level3("Ingest worker running");

            switch (job.jobType)
            {
                case Job.JobType.DVD:
                    // Index 0 is skipped. Each selected title goes to tempStoragePath +
                    // tempStorageFileName + its number; for example, the name "ingest" and title 3
                    // give "ingest3" under that path.
                    for (int i = 1; i < job.currentDVD.titles.Length; i++)
                    {
                        if (!job.currentDVD.titles[i].selected) continue;

                        job.currentDVD.titles[i].ingestedLocation = job.tempStoragePath + job.tempStorageFileName + i;
                        if (!ConcatVobs(job.currentDVD.titles[i]))
                        {
                            // A false return stops the remaining titles. A requested cancel is
                            // marked here so the completion handler sees e.Cancelled; otherwise
                            // ConcatVobs has already set the error flag.
                            if (worker.CancellationPending)
                                e.Cancel = true;
                            break;
                        }
                    }
                    break;
                case Job.JobType.DVDChanger:
                    for (int i = 1; i < job.currentDVD.titles.Length; i++)
                    {
                        if (!job.currentDVD.titles[i].selected) continue;

                        job.currentDVD.titles[i].ingestedLocation = job.tempStoragePath + job.tempStorageFileName + i;
                        if (!ConcatVobs(job.currentDVD.titles[i]))
                        {
                            if (worker.CancellationPending)
                                e.Cancel = true;
                            break;
                        }
                    }
                    break;
                // File jobs copy nothing here and complete as a success.
                case Job.JobType.File:
                    break;
                default:
                    // The failure is set through the fields rather than thrown, so the completion
                    // handler reports it with errorMsg and then raises Continue.
                    errorMsg = "Unknown job type";
                    error = true;
                    return;
            }

            e.Result = 1;
        }
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            FireProgressEvent(e.ProgressPercentage, source);
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Debugging.Level3("Ingest worker completed");

            // Cancellation is checked first, so a cancelled run is never counted as an error.
            if (e.Cancelled)
            {
                currentState = State.none;
                job.DeleteAllIngestedFiles();
                FireCancelledEvent();
                return;
            }

            // e.Error covers exceptions thrown out of DoWork, and error covers failures caught
            // inside it. Both raise the job's error count, and Continue follows Error.
            if (e.Error != null || error)
            {
                currentState = State.none;
                job.errorCount++;
                job.DeleteAllIngestedFiles();
                FireErrorEvent(errorMsg);
                FireContinueEvent();
                return;
            }

            // A successful changer job is not finished until the disc is unloaded. Finished then
            // comes from changerCtl_UnloadedDiscSuccess, or Error from the unload-error handler.
            if (job.jobType == Job.JobType.DVDChanger)
            {
                currentState = State.unloadingdisc;
                changerCtl.UnloadDisc();
            }
            else
            {
                currentState = State.none;
                FireFinishedEvent();
            }
        }

        /// <summary>
        /// Joins the title's parts 1 to numParts, in order, into the file at ingestedLocation,
        /// replacing any file already there. Returns false on cancellation or on an exception, and
        /// only an exception sets error and errorMsg. It reports progress and checks cancellation
        /// through the worker, so it expects to run inside DoWork.
        /// </summary>
        public bool ConcatVobs(Title title)
        {
            Debugging.Level3("Ingest concatenating VOBs");

            DVD dvd = job.currentDVD;
            FileStream vobStream = null;
            FileStream readStream = null;
            BufferedStream readBuffStream = null;

            try
            {
                vobStream = new FileStream(title.ingestedLocation, FileMode.Create, FileAccess.ReadWrite);
                for (int i = 1; i <= title.numParts; i++)
                {   
                    Debugging.Level2("Concatinating part " + i);
                    // For example, "DVD 4 Title 2 (vob 1/3)" while the first of three parts is
                    // copied.
                    source = "DVD " + dvd.DVDIDNumber + " Title " + title.number + " (vob " + i + "/" + title.numParts + ")";
                    
                    // Each part is appended after the bytes already written for earlier parts.
                    vobStream.Position = vobStream.Length;
                    readStream = new FileStream(dvd.sourcePath + "video_ts\\" + title.FileName(i), FileMode.Open, FileAccess.Read);
                    readBuffStream = new BufferedStream(readStream);
                    
                    long readLength = readBuffStream.Length;
                    long read = 0;
                    int readBuff = 0;
                    int percent = 0;
                    int lastpercent = 0;


                    do
                    {
                        // Checked before every chunk. The output is closed and deleted so no
                        // partial title remains, and the shown progress is reset to 0.
                        if (worker.CancellationPending)
                        {
                            vobStream.Close();
                            readBuffStream.Close();
                            try { File.Delete(title.ingestedLocation); }
                            catch (Exception ex) { Debugging.Level1("Could not delete ingested file. Error message: " + ex.Message); }
                            worker.ReportProgress(0);
                            return false;
                        }
                        byte[] buffer = new byte[FILE_READ_BUFFER_SIZE];
                        // The loop ends when a read returns 0, and that last pass writes nothing.
                        readBuff = readBuffStream.Read(buffer, 0, FILE_READ_BUFFER_SIZE);
                        read += readBuff;
                        vobStream.Write(buffer, 0, readBuff);

                        // Percent is of the current part, not the whole title: 32000 of 64000
                        // bytes gives 50. An empty part counts as whole.
                        percent = readLength == 0 ? 100 : (int)(read * 100 / readLength);
                        // Reporting only on a change gives at most one event per whole percent of
                        // each part.
                        if (percent != lastpercent)
                        {
                            lastpercent = percent;
                            worker.ReportProgress(percent);
                        }
                    }
                    while (readBuff > 0);

                    readBuffStream.Flush();
                    readBuffStream.Close();
                }
                vobStream.Close();
            }
            catch (Exception ex)
            {
                // The finally block still closes the streams, and the completion handler then
                // calls job.DeleteAllIngestedFiles for this failure.
                error = true;
                errorMsg = "Error while concatenating vobs.  Error message: " + ex.Message;
                Debugging.Level1(errorMsg);
                return false;
            }
            finally
            {
                // Closing again does no harm to streams already closed in the loop or on the
                // cancel path.
                if (readBuffStream != null)
                    readBuffStream.Close();
                if (vobStream != null)
                    vobStream.Close();
            }
            return true;
        }
    }
}
