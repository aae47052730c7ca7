/*
 * Drives a disc changer by running the external mtx.exe tool one command at a time, turning its
 * output into events and a per-slot fill map. Each public Cmd method packs a command kind and
 * argument string into a CommandInfo for RunCommand. RunCommand either refuses the command with
 * Busy, or stores it in curCmdInfo, arms the timeout timer and runs the background worker. The
 * worker's two reader threads parse the tool's lines into flags on curCmdInfo and, for status
 * output, into _slot. On completion ProcessCompletedCmd raises one public event per command, while
 * insert and eject first chain a status check, and detection retries, through internal events.
 */
using System;
using System.IO;
using Vellenor.Util;
using System.Threading;

namespace TotalImport
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// All commands share curCmdInfo and the single worker, so only one command is in flight; a
    /// caller should wait for the result event of one command before issuing the next, or it gets
    /// Busy.
    /// </summary>
    class SonyChanger
    {
        /// <summary>
        /// Command kinds; none is not assigned by any method here and, if it reaches
        /// ProcessCompletedCmd, falls to the default branch, which raises GenericError.
        /// </summary>
        public enum command
        {
            none,
            info,
            contents,
            insert,
            load,
            unload,
            eject,
            detect
        };

        /// <summary>
        /// Poll interval in milliseconds of the worker's exit loop, so a cancel request is seen
        /// within about half a second.
        /// </summary>
        int SleepTime = 500;
        /// <summary>
        /// The one command in flight: written by RunCommand, filled in by the reader threads, then
        /// read by ProcessCompletedCmd and by the chained handlers, which reuse its slotNum.
        /// </summary>
        CommandInfo curCmdInfo;

        /// <summary>
        /// Ticks once a second while a command runs; commandTimer_tick counts the ticks against
        /// commandTimeout.
        /// </summary>
        Timer commandTimer;
        int timeoutCounter;
        int commandTimeout = 60; // seconds
        BackgroundWorker worker;
        /// <summary>
        /// The tool process of the latest command, kept in a field because the reader threads reach
        /// its streams through it.
        /// </summary>
        Process process;
        string exeName;
        string exePath;
        /// <summary>
        /// Device name passed after -f, in the form changerN; set by Init and replaced by the
        /// probed number when a detect succeeds.
        /// </summary>
        string changerName;

        public SonyChanger()
        {
            // The internal events carry the second step of insert, eject and detect; their
            // handlers run inside the worker's completion handler and may start a follow-up
            // command there.
            this.InternalInsertSuccess += new InternalInsertSuccessEvent(SonyChanger_InternalInsertSuccess);
            this.InternalInsertError += new InternalInsertErrorEvent(SonyChanger_InternalInsertError);
            this.InternalEjectSuccess += new InternalEjectSuccessEvent(SonyChanger_InternalEjectSuccess);
            this.InternalEjectError += new InternalEjectErrorEvent(SonyChanger_InternalEjectError);
            this.InternalDetectSuccess += new InternalDetectSuccessEvent(SonyChanger_InternalDetectSuccess);
            this.InternalDetectError += new InternalDetectErrorEvent(SonyChanger_InternalDetectError);

            // BackgroundWorker raises progress and completion on the synchronization context of
            // the thread that called RunWorkerAsync, when that thread has one.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            // Created with a due time of 0 and then at once set to Infinite, so the timer stays
            // idle until StartCommandTimer arms it.
            commandTimer = new Timer(new TimerCallback(commandTimer_tick), null, 0, 1000);
            commandTimer.Change(Timeout.Infinite, 1000);

            // Indices 1 to 200 are the slots the slot scans read; index 201 is the element at the
            // other end of insert and eject transfers, and index 0 is never scanned.
            _slot = new bool[202]; // dvd robot supports up to 200 disks (offset by 1 to match disc number)
        }
        /// <summary>
        /// Releases the timeout timer when the object is finalized.
        /// </summary>
        ~SonyChanger()
        {
            commandTimer.Dispose();
        }

        /// <summary>
        /// Must run before any command, detect included, because the worker takes the tool name and
        /// working directory from the fields set here. The working directory at the moment of this
        /// call becomes the tool's working directory.
        /// </summary>
        public void Init(int changerNumber)
        {
            try
            {
                exeName = "mtx.exe";
                exePath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
            }
            catch (Exception ex)
            {
                Debugging.Level3("SonyChanger: Failed to find mtx.exe");
                throw new Exception("Failed to find mtx.exe");
            }

            // For example Init(2) gives "changer2", so status runs as "-f changer2 altres status".
            changerName = "changer" + changerNumber;
            Debugging.Level1("SonyChanger: Changer initialized (changer" + changerNumber + ")");
        }

        /// <summary>
        /// Counts empty slots 1 to 200 in the map left by the last status parse; before any status
        /// command every entry is false, so it returns 200.
        /// </summary>
        public int AvailableSlots()
        {
            int avail = 0;
            for (int i = 1; i <= 200; i++)
            {
                if (!_slot[i])
                    avail++;
            }
            return avail;
        }

        /// <summary>
        /// Returns the lowest empty slot other than slotToAvoid, or 0 when there is none, since 0
        /// is never a slot number. Example: with slots 1 and 2 full and 3 and 4 empty, slotToAvoid
        /// 3 gives 4. Passing 0 avoids nothing.
        /// </summary>
        public int FirstAvailableSlot(int slotToAvoid)
        {
            int availSlot = 0;
            for (int i = 1; i <= 200; i++)
            {
                if (!_slot[i] && i != slotToAvoid)
                {
                    availSlot = i;
                    break;
                }
            }
            Debugging.Level3("SonyChanger: First Available Slot: " + availSlot);

            return availSlot;
        }

        /// <summary>
        /// Returns the lowest full slot, or 0 when all 200 read empty.
        /// </summary>
        public int FirstFilledSlot()
        {
            int filledSlot = 0;
            for (int i = 1; i <= 200; i++)
            {
                if (_slot[i])
                {
                    filledSlot = i;
                    break;
                }
            }
            return filledSlot;
        }

        /// <summary>
        /// Raised for each line the tool prints on either stream, relayed through the worker's
        /// progress reports.
        /// </summary>
        public delegate void ProcessOutputEvent(object sender, ChangerEventArgs changerArgs);
        public event ProcessOutputEvent ProcessOutput;

        public delegate void InfoSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event InfoSuccessEvent InfoSuccess;
        public delegate void InfoErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event InfoErrorEvent InfoError;

        public delegate void ContentsSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event ContentsSuccessEvent ContentsSuccess;
        public delegate void ContentsErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event ContentsErrorEvent ContentsError;

        /// <summary>
        /// InsertSuccess fires only after the follow-up status check finds the slot full, and
        /// carries the slot number.
        /// </summary>
        public delegate void InsertSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event InsertSuccessEvent InsertSuccess;
        public delegate void InsertErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event InsertErrorEvent InsertError;

        public delegate void LoadSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event LoadSuccessEvent LoadSuccess;
        public delegate void LoadErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event LoadErrorEvent LoadError;

        public delegate void UnloadSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event UnloadSuccessEvent UnloadSuccess;
        public delegate void UnloadErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event UnloadErrorEvent UnloadError;

        /// <summary>
        /// EjectSuccess fires only after the follow-up status check finds the slot empty.
        /// </summary>
        public delegate void EjectSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event EjectSuccessEvent EjectSuccess;
        public delegate void EjectErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event EjectErrorEvent EjectError;

        /// <summary>
        /// DetectSuccess carries the found changer name in source; DetectError fires only after
        /// changer numbers 0 to 9 have each failed twice.
        /// </summary>
        public delegate void DetectSuccessEvent(object sender, ChangerEventArgs changerArgs);
        public event DetectSuccessEvent DetectSuccess;
        public delegate void DetectErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event DetectErrorEvent DetectError;

        public delegate void GenericErrorEvent(object sender, ChangerEventArgs changerArgs);
        public event GenericErrorEvent GenericError;

        /// <summary>
        /// Raised when a command is issued while another one runs; the new command is dropped, not
        /// queued.
        /// </summary>
        public delegate void BusyEvent(object sender, ChangerEventArgs changerArgs);
        public event BusyEvent Busy;

        /// <summary>
        /// Raised after a cancelled or timed-out run, or at once by Cancel when nothing runs.
        /// </summary>
        public delegate void CancelledEvent(object sender, ChangerEventArgs changerArgs);
        public event CancelledEvent Cancelled;

        /// <summary>
        /// Raised by ProcessCompletedCmd in place of the public events for the first step of
        /// insert, eject and detect; the constructor subscribes the handlers that continue those
        /// sequences.
        /// </summary>
        delegate void InternalInsertSuccessEvent(object sender, ChangerEventArgs changerArgs);
        event InternalInsertSuccessEvent InternalInsertSuccess;
        delegate void InternalInsertErrorEvent(object sender, ChangerEventArgs changerArgs);
        event InternalInsertErrorEvent InternalInsertError;

        delegate void InternalEjectSuccessEvent(object sender, ChangerEventArgs changerArgs);
        event InternalEjectSuccessEvent InternalEjectSuccess;
        delegate void InternalEjectErrorEvent(object sender, ChangerEventArgs changerArgs);
        event InternalEjectErrorEvent InternalEjectError;

        delegate void InternalDetectSuccessEvent(object sender, ChangerEventArgs changerArgs);
        event InternalDetectSuccessEvent InternalDetectSuccess;
        delegate void InternalDetectErrorEvent(object sender, ChangerEventArgs changerArgs);
        event InternalDetectErrorEvent InternalDetectError;


        /// <summary>
        /// True means the status output last reported that element Full; entries change only while
        /// a status command's output is parsed.
        /// </summary>
        bool[] _slot;

        #region Properties
        /// <summary>
        /// Returns the live array, not a copy, so callers see later status updates, and any write
        /// they make changes what the slot scans return.
        /// </summary>
        public bool[] slot
        {
            get { return _slot; }
        }
        #endregion // Properties


        /// <summary>
        /// Second step of an insert: reruns the status command with confirmInsert set, so
        /// ProcessCompletedCmd judges the insert by whether the refreshed map shows the slot full,
        /// not by the transfer's own output.
        /// </summary>
        void ConfirmDiscInserted(int slotNumToCheck)
        {
            Debugging.Level3("SonyChanger: Confirm disc inserted into slot " + slotNumToCheck);

            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.contents;
            cmdInfo.confirmInsert = true;
            cmdInfo.slotNum = slotNumToCheck;
            cmdInfo.commandString = "-f " + changerName + " altres status";

            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Second step of an eject: the same status run with confirmEject set, so success needs the
        /// refreshed map to show the slot empty.
        /// </summary>
        void ConfirmDiscEjected(int slotNumToCheck)
        {
            Debugging.Level3("SonyChanger: Confirm disc ejected from slot " + slotNumToCheck);

            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.contents;
            cmdInfo.confirmEject = true;
            cmdInfo.slotNum = slotNumToCheck;
            cmdInfo.commandString = "-f " + changerName + " altres status";

            RunCommand(cmdInfo);
        }

        /// <summary>
        /// A command issued while the worker runs raises Busy and is lost, and curCmdInfo keeps the
        /// running command. Otherwise the timer is armed before the worker starts, so the whole
        /// run, including any start-up delay in DoWork, counts toward the limit.
        /// </summary>
        void RunCommand(CommandInfo cmdInfo)
        {
            Debugging.Level3("SonyChanger: Run Command: " + cmdInfo.commandString);

            if (worker.IsBusy)
            {
                FireBusyEvent();
                return;
            }
            else
            {
                curCmdInfo = cmdInfo;
                StartCommandTimer();
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on completion only when the run was neither cancelled nor faulted. Info, load,
        /// unload, detect and plain contents need succeeded, which only a matching output line
        /// sets; insert and eject count as done unless an error line, a launch failure or a read
        /// error set failed.
        /// </summary>
        void ProcessCompletedCmd()
        {
            switch (curCmdInfo.command)
            {
                case command.info:
                    Debugging.Level3("SonyChanger: process command: info");
                    if (curCmdInfo.succeeded)
                    {
                        Debugging.Level3("SonyChanger: info succeeded");
                        FireInfoSuccessEvent();
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: info error");
                        FireInfoErrorEvent("info command error: " + curCmdInfo.error);
                    }
                    break;

                case command.contents:
                    Debugging.Level3("SonyChanger: process command: contents");
                    // The confirm runs ignore succeeded and failed and look only at the refreshed
                    // map; if the status output never lists the slot, its earlier value decides.
                    if (curCmdInfo.confirmInsert)
                    {
                        Debugging.Level3("SonyChanger: confirm insert");

                        if (_slot[curCmdInfo.slotNum])
                        {
                            Debugging.Level3("SonyChanger: insert succeeded: slot " + curCmdInfo.slotNum);
                            FireInsertSuccessEvent();
                        }
                        else
                        {
                            Debugging.Level3("SonyChanger: insert failed: slot " + curCmdInfo.slotNum);
                            FireInsertErrorEvent("Disc was not detected in slot " + curCmdInfo.slotNum);
                        }
                    }
                    else if (curCmdInfo.confirmEject)
                    {
                        Debugging.Level3("SonyChanger: confirm eject");

                        if (!_slot[curCmdInfo.slotNum])
                        {
                            Debugging.Level3("SonyChanger: Eject succeeded: slot " + curCmdInfo.slotNum);
                            FireEjectSuccessEvent();
                        }
                        else
                        {
                            Debugging.Level3("SonyChanger: Eject failed: slot " + curCmdInfo.slotNum);
                            FireEjectErrorEvent("Disc was still detected in slot " + curCmdInfo.slotNum);
                        }
                    }
                    else
                    {
                        if (curCmdInfo.succeeded)
                        {
                            Debugging.Level3("SonyChanger: Contents command succeeded");
                            FireContentsSuccessEvent();
                        }
                        else
                        {
                            Debugging.Level3("SonyChanger: Contents command failed");
                            FireContentsErrorEvent(curCmdInfo.error);
                        }
                    }
                    break;

                // A transfer with no error is not yet reported as success; the internal event
                // starts the status check first.
                case command.insert:
                    Debugging.Level3("SonyChanger: process command: insert");
                    if (curCmdInfo.failed)
                    {
                        Debugging.Level3("SonyChanger: Insert command failed");
                        FireInsertErrorEvent(curCmdInfo.error);
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: Insert command succeeded");
                        FireInternalInsertSuccessEvent();
                    }
                    break;

                case command.load:
                    Debugging.Level3("SonyChanger: process command: load");
                    if (curCmdInfo.succeeded)
                    {
                        Debugging.Level3("SonyChanger: Load command succeeded");
                        FireLoadSuccessEvent();
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: Load command failed");
                        FireLoadErrorEvent(curCmdInfo.error);
                    }
                    break;

                case command.unload:
                    Debugging.Level3("SonyChanger: process command: unload");
                    if (curCmdInfo.succeeded)
                    {
                        Debugging.Level3("SonyChanger: Unload command succeeded");
                        FireUnloadSuccessEvent();
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: Unload command failed");
                        FireUnloadErrorEvent(curCmdInfo.error);
                    }
                    break;

                case command.eject:
                    Debugging.Level3("SonyChanger: process command: eject");
                    if (curCmdInfo.failed)
                    {
                        Debugging.Level3("SonyChanger: Eject command failed");
                        FireEjectErrorEvent(curCmdInfo.error);
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: Eject command succeeded");
                        FireInternalEjectSuccessEvent();
                    }
                    break;

                // Detect results go to the internal handlers, which either record the changer or
                // start the next probe.
                case command.detect:
                    Debugging.Level3("SonyChanger: process command: detect");
                    if (curCmdInfo.succeeded)
                    {
                        Debugging.Level3("SonyChanger: Detect command succeeded");
                        FireInternalDetectSuccessEvent();
                    }
                    else
                    {
                        Debugging.Level3("SonyChanger: Detect command failed");
                        FireInternalDetectErrorEvent(curCmdInfo.error);
                    }
                    break;

                // Reached only for command.none, which none of the Cmd methods sets.
                default:
                    Debugging.Level3("SonyChanger: process command: unknown (default case reached)");
                    FireGenericErrorEvent("SonyChanger: unrecognized command");
                    break;
            }
        }

        void Msg(string msg)
        {
            Debugging.Level2("SonyChanger: " + msg);
        }

        /// <summary>
        /// Disarms the timer; the count is left as it is and is reset on the next start.
        /// </summary>
        void StopCommandTimer()
        {
            commandTimer.Change(Timeout.Infinite, 1000);
            Msg("Timer stopped");
        }

        /// <summary>
        /// Resets the count and arms the timer with a due time of 0, so the first tick comes at
        /// once and makes the count 1.
        /// </summary>
        void StartCommandTimer()
        {
            Msg("Timer started");

            timeoutCounter = 0;
            commandTimer.Change(0, 1000);
        }

        /// <summary>
        /// Runs on a thread-pool thread once a second. With commandTimeout 60, the immediate first
        /// tick makes the count 1 and the tick about 60 seconds later makes it 61, which exceeds
        /// the limit and requests cancellation.
        /// </summary>
        void commandTimer_tick(Object stateInfo)
        {
            timeoutCounter++;
            if (timeoutCounter > commandTimeout)
            {
                Cancel();
            }
        }

        /// <summary>
        /// Changer number probed by CmdDetect; starts at 0, climbs to at most 9, and is reset to 0
        /// after every number has failed.
        /// </summary>
        int detectNumber;
        int detectTry;  //Set to non-zero if on second iteration of first detectNumber
        /// <summary>
        /// False until a detect succeeds; while false, each command waits two seconds before the
        /// tool is launched.
        /// </summary>
        bool detectedChanger = false;

        /// <summary>
        /// Builds the device name from detectNumber rather than changerName, so it can probe before
        /// the changer is known; a scan started here ends in DetectSuccess or DetectError, with the
        /// retries driven by the internal error handler.
        /// </summary>
        public void CmdDetect()
        {
            Debugging.Level3("SonyChanger: Detect");
            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.detect;
            cmdInfo.commandString = "-f changer" + detectNumber + " inquiry";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Reported as success once a stdout line contains done, Product ID: or Storage Element
        /// 201.
        /// </summary>
        public void CmdGetInfo()
        {
            Debugging.Level3("SonyChanger: GetInfo");
            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.info;
            cmdInfo.commandString = "-f " + changerName + " inquiry";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Refreshes the slot map from the tool's status listing; success needs the line for
        /// element 201, so a listing that stops earlier ends in ContentsError.
        /// </summary>
        public void CmdContents()
        {
            Debugging.Level3("SonyChanger: Contents");
            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.contents;
            cmdInfo.commandString = "-f " + changerName + " altres status";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Moves a disc from element 201 into slotNum; for example slot 5 on changer1 runs "-f
        /// changer1 altres transfer 201 5". InsertSuccess follows only after the status check.
        /// </summary>
        public void CmdInsert(int slotNum)
        {
            Debugging.Level3("SonyChanger: Insert into slot " + slotNum);

            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.insert;
            cmdInfo.slotNum = slotNum;
            cmdInfo.commandString = "-f " + changerName + " altres transfer 201 " + slotNum;

            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Success needs a stdout line matching the generic pattern; the slot map is not touched.
        /// </summary>
        public void CmdLoad(int slotNum)
        {
            Debugging.Level3("SonyChanger: Load from slot " + slotNum);

            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.load;
            cmdInfo.slotNum = slotNum;
            cmdInfo.commandString = "-f " + changerName + " altres load " + slotNum + " 0";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Like load, with the unload verb; UnloadSuccess carries the slot number.
        /// </summary>
        public void CmdUnload(int slotNum)
        {
            Debugging.Level3("SonyChanger: Unload into slot " + slotNum);

            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.unload;
            cmdInfo.slotNum = slotNum;
            cmdInfo.commandString = "-f " + changerName + " altres unload " + slotNum + " 0";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// Reverse transfer, from slotNum to element 201; EjectSuccess follows only after a status
        /// check finds the slot empty.
        /// </summary>
        public void CmdEject(int slotNum)
        {
            Debugging.Level3("SonyChanger: Eject from slot " + slotNum);
            CommandInfo cmdInfo = new CommandInfo();
            cmdInfo.command = command.eject;
            cmdInfo.slotNum = slotNum;
            cmdInfo.commandString = "-f " + changerName + " altres transfer " + slotNum + " 201";
            RunCommand(cmdInfo);
        }

        /// <summary>
        /// While a command runs this only sets the cancel request; the worker's poll loop kills the
        /// tool and Cancelled follows from the completion handler. With nothing running, Cancelled
        /// fires at once. The timer also calls this, from a thread-pool thread.
        /// </summary>
        public void Cancel()
        {
            if (worker.IsBusy)
            {
                worker.CancelAsync();
            }
            else
            {
                FireCancelledEvent();
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Both readers always pass a ChangerEventArgs whose status holds the line, so every
            // line is forwarded.
            ChangerEventArgs cea = (ChangerEventArgs)e.UserState;

            if (cea.status != null)
            {
                FireProcessOutputEvent(cea);
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Without this the timer would keep counting while idle, and past the limit Cancel
            // would raise Cancelled on every tick.
            StopCommandTimer();
            if (e.Cancelled == true)
            {
                FireCancelledEvent();
            }
            else if (e.Error != null)
            {
                // Any exception that escapes DoWork, other than the caught launch failure, arrives
                // here and is reported with its full text.
                FireGenericErrorEvent(e.Error.ToString());
            }
            else
            {
                ProcessCompletedCmd();
            }
        }

        /// <summary>
        /// Runs on the worker's thread; it fills in curCmdInfo and returns, and the completion
        /// handler turns the result into events.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Before a changer has been detected, every command, the detect probes too, waits two
            // seconds first.
            if (!detectedChanger)
            {
                System.Threading.Thread.Sleep(2000);
            }
            
            // The previous process is disposed only now, after its readers have finished, because
            // they read through this field.
            if (process != null)
                process.Dispose();
            process = new Process();
            // Shell execution must be off for the standard streams to be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = exeName;
            process.StartInfo.Arguments = curCmdInfo.commandString;
            process.StartInfo.WorkingDirectory = exePath;

            try
            {
                process.Start();

                // Each stream is drained on its own thread so that neither pipe fills and stalls
                // the tool while the other is being read.
                Thread StdOutThread = new Thread(new ThreadStart(ReadStdOut));
                StdOutThread.Name = "StdOut";
                StdOutThread.IsBackground = true;

                Thread StdErrThread = new Thread(new ThreadStart(ReadStdErr));
                StdErrThread.Name = "StdErr";
                StdErrThread.IsBackground = true;

                StdErrThread.Start();
                StdOutThread.Start();

                // Polls for exit every SleepTime milliseconds. A cancel request, from Cancel or
                // from the timeout, stops both readers with up to a second's wait each, kills the
                // tool and marks the run cancelled.
                while (!process.HasExited)
                {

                    Thread.Sleep(SleepTime);
                    if (worker.CancellationPending)
                    {
                        StdErrThread.Abort();
                        StdErrThread.Join(1000);
                        StdOutThread.Abort();
                        StdOutThread.Join(1000);

                        process.Kill();
                        e.Cancel = true;
                        break;
                    }
                }
                // The readers are waited for, so that the tool's last lines are parsed before the
                // command completes and none of them reaches the next command.
                if (!e.Cancel)
                {
                    StdErrThread.Join();
                    StdOutThread.Join();
                }
            }
            catch (Win32Exception ex)
            {
                curCmdInfo.failed = true;
                curCmdInfo.error = "Unable to launch MTX control process.";
                Debugging.Level3("SonyChanger: BackgroundWorker: " + curCmdInfo.error);
            }
        }

        /// <summary>
        /// Reads until the tool closes its output, parsing each line before it is reported. Any
        /// exception, for instance an element number above 201 in the status parse, marks the
        /// command failed and stops the reading.
        /// </summary>
        private void ReadStdOut()
        {
            try
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    ChangerEventArgs cea = new ChangerEventArgs();
                    cea.status = line;
                    ProcessStdOut(line);
                    if (worker.WorkerReportsProgress)
                        worker.ReportProgress(0, cea);
                }
            }
            catch (Exception ex)
            {
                curCmdInfo.failed = true;
                curCmdInfo.error = "StdOut report error";
                Debugging.Level3("SonyChanger: " + curCmdInfo.error);
            }
        }

        /// <summary>
        /// Only status output updates the map. For other commands any line matching done, Product
        /// ID: or Storage Element 201 sets succeeded, and nothing here clears it again.
        /// </summary>
        private void ProcessStdOut(string str)
        {
            switch (curCmdInfo.command)
            {
                case command.contents:
                    // examples:  Storage Element 1:Empty
                    //            Storage Element 2:Full :VolumeTag=000155
                    Regex rgxFullSlot = new Regex(@"Element\s(\d+):(Empty|Full)");
                    // Group 1 is the element number, used directly as the index, and group 2 sets
                    // the value: "Storage Element 2:Full :VolumeTag=000155" sets _slot[2] to true.
                    // A line for element 0 sets index 0, which the slot scans skip.
                    Match m = rgxFullSlot.Match(str);
                    if (m.Success)
                    {
                        if (m.Groups[2].ToString() == "Full")
                        {
                            _slot[Convert.ToInt32(m.Groups[1].ToString())] = true;
                        }
                        else
                        {
                            _slot[Convert.ToInt32(m.Groups[1].ToString())] = false;
                        }
                    }

                    // The element 201 line marks the listing as complete; a listing cut short
                    // leaves succeeded unset.
                    Regex rgxEOM = new Regex(@"Storage Element 201");
                    if (rgxEOM.IsMatch(str))
                    {
                        curCmdInfo.succeeded = true;
                    }
                    break;
                default:
                    Regex rgx = new Regex(@"done|Product ID:|Storage Element 201");
                    if (rgx.IsMatch(str))
                    {
                        curCmdInfo.succeeded = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Every stderr line is forwarded, but only lines matching the error pattern set failed and
        /// error, and the last matching line's text is the one kept.
        /// </summary>
        private void ReadStdErr()
        {
            try
            {
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                {
                    ChangerEventArgs cea = new ChangerEventArgs();
                    cea.status = line;

                    // Case-sensitive match on cannot, Failed, or a source element address reported
                    // Empty.
                    Regex rgx = new Regex(@"cannot|Failed|source Element Address (\d)+ is Empty");
                    // Examples:  MTEvent::LoadUnloadAllowCloseEject open iec failed: Drive Not Ready
                    //            <[16][16] 05/04/04>        source Element Address 1025 is Empty
                    if (rgx.IsMatch(line))
                    {
                        cea.error = line;
                        curCmdInfo.error = line;
                        curCmdInfo.failed = true;
                    }

                    if (worker.WorkerReportsProgress)
                        worker.ReportProgress(0, cea);
                }
            }
            catch (Exception ex)
            {
                curCmdInfo.failed = true;
                curCmdInfo.error = "StdErr report error";
                Debugging.Level3("SonyChanger: " + curCmdInfo.error);
            }
        }

        /// <summary>
        /// Like every Fire method here, does nothing when no handler is attached.
        /// </summary>
        void FireProcessOutputEvent(ChangerEventArgs args)
        {
            if (ProcessOutput != null)
            {
                ProcessOutput(this, args);
            }
        }

        void FireInfoSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (InfoSuccess != null)
            {
                InfoSuccess(this, changerArgs);
            }
        }
        void FireInfoErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (InfoError != null)
            {
                InfoError(this, changerArgs);
            }
        }

        void FireContentsSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (ContentsSuccess != null)
            {
                ContentsSuccess(this, changerArgs);
            }
        }

        void FireContentsErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (ContentsError != null)
            {
                ContentsError(this, changerArgs);
            }
        }

        /// <summary>
        /// Takes the slot from curCmdInfo, which at this point is the confirm status command
        /// carrying the insert's slot.
        /// </summary>
        void FireInsertSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.slot = curCmdInfo.slotNum;

            if (InsertSuccess != null)
            {
                InsertSuccess(this, changerArgs);
            }
        }

        void FireInsertErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (InsertError != null)
            {
                InsertError(this, changerArgs);
            }
        }

        void FireLoadSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (LoadSuccess != null)
            {
                LoadSuccess(this, changerArgs);
            }
        }

        void FireLoadErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (LoadError != null)
            {
                LoadError(this, changerArgs);
            }
        }

        void FireUnloadSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.slot = curCmdInfo.slotNum;

            if (UnloadSuccess != null)
            {
                UnloadSuccess(this, changerArgs);
            }
        }

        void FireUnloadErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (UnloadError != null)
            {
                UnloadError(this, changerArgs);
            }
        }

        void FireEjectSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (EjectSuccess != null)
            {
                EjectSuccess(this, changerArgs);
            }
        }

        void FireEjectErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (EjectError != null)
            {
                EjectError(this, changerArgs);
            }
        }

        /// <summary>
        /// Passes the found changer name in source.
        /// </summary>
        void FireDetectSuccessEvent(string changerName)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.source = changerName;

            if (DetectSuccess != null)
            {
                DetectSuccess(this, changerArgs);
            }
        }

        void FireDetectErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (DetectError != null)
            {
                DetectError(this, changerArgs);
            }
        }

        void FireGenericErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (GenericError != null)
            {
                GenericError(this, changerArgs);
            }
        }

        void FireBusyEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            if (Busy != null)
            {
                Busy(this, changerArgs);
            }
        }

        void FireCancelledEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            if (Cancelled != null)
            {
                Cancelled(this, changerArgs);
            }
        }

        void FireInternalInsertSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (InternalInsertSuccess != null)
            {
                InternalInsertSuccess(this, changerArgs);
            }
        }

        /// <summary>
        /// The handler of this event ignores msg and reports a fixed message instead.
        /// </summary>
        void FireInternalInsertErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (InternalInsertError != null)
            {
                InternalInsertError(this, changerArgs);
            }
        }

        void FireInternalEjectSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (InternalEjectSuccess != null)
            {
                InternalEjectSuccess(this, changerArgs);
            }
        }

        void FireInternalEjectErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (InternalEjectError != null)
            {
                InternalEjectError(this, changerArgs);
            }
        }

        void FireInternalDetectSuccessEvent()
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();

            if (InternalDetectSuccess != null)
            {
                InternalDetectSuccess(this, changerArgs);
            }
        }

        void FireInternalDetectErrorEvent(string msg)
        {
            ChangerEventArgs changerArgs = new ChangerEventArgs();
            changerArgs.error = msg;

            if (InternalDetectError != null)
            {
                InternalDetectError(this, changerArgs);
            }
        }

        /// <summary>
        /// Runs inside the completion handler, where BackgroundWorker has already cleared IsBusy,
        /// so RunCommand accepts the status check instead of raising Busy. curCmdInfo still holds
        /// the finished transfer here.
        /// </summary>
        void SonyChanger_InternalInsertSuccess(object sender, ChangerEventArgs changerArgs)
        {
            ConfirmDiscInserted(curCmdInfo.slotNum);
        }

        void SonyChanger_InternalInsertError(object sender, ChangerEventArgs changerArgs)
        {
            FireInsertErrorEvent("Failed to insert disc");
        }

        /// <summary>
        /// Same chaining as for insert, with the slot of the finished eject.
        /// </summary>
        void SonyChanger_InternalEjectSuccess(object sender, ChangerEventArgs changerArgs)
        {
            ConfirmDiscEjected(curCmdInfo.slotNum);
        }

        void SonyChanger_InternalEjectError(object sender, ChangerEventArgs changerArgs)
        {
            FireEjectErrorEvent("Failed to eject disc");
        }

        /// <summary>
        /// Adopts the probed number as the changer name, replacing the one Init set, and ends the
        /// start-up delay for later commands.
        /// </summary>
        void SonyChanger_InternalDetectSuccess(object sender, ChangerEventArgs changerArgs)
        {
            detectedChanger = true;
            changerName = "changer" + detectNumber;
            FireDetectSuccessEvent(changerName);
        }

        /// <summary>
        /// Each number gets two probes: the first failure retries it with detectTry set to 1, and
        /// the second moves on. Example: changer0 fails twice, then changer1 succeeds on its first
        /// probe, giving DetectSuccess with "changer1" after three runs. After changer9 fails
        /// twice, 20 probes in all, DetectError fires.
        /// </summary>
        void SonyChanger_InternalDetectError(object sender, ChangerEventArgs changerArgs)
        {
            if (detectTry == 0)
            {
                detectTry = 1;
                CmdDetect();
            }
            else
            {
                detectTry = 0;
                detectNumber++;
                if (detectNumber > 9)
                {   // Something has gone wrong, the changer is not working/cant be detected
                    detectNumber = 0;   // Stop end of loop error
                    FireDetectErrorEvent("Could not detect DVD changer");
                }
                else
                    CmdDetect();
            }
        }
    }
}
