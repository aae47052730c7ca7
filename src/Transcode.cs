/*
 * Runs ffmpeg as a child process on a BackgroundWorker, one encode at a time, and turns its output
 * lines into events for a caller. Start stores the job and a fresh status object, then
 * TranscodeNextFile builds the command line and launches the worker. The worker's DoWork starts
 * the process and two reader threads that report each output line. ProgressChanged parses those
 * lines into a percentage, and RunWorkerCompleted reports the outcome. For DVD and changer jobs a
 * successful title calls TranscodeNextFile again, so titles are encoded one after another until
 * the job has none left; a single-file job ends after one encode.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace TotalImport
{
	/// <summary>
	/// Started, Finished and Cancelled carry empty args and Error carries a message. Progress
	/// carries each raw output line; Status carries that line with the parsed percentage and source
	/// label, or an empty source once an encode ends.
	/// </summary>
	class Transcode
	{
		public delegate void StartedEvent(object sender , TranscodeEventArgs transArgs );
		public delegate void ProgressEvent(object sender , TranscodeEventArgs transArgs );
		public delegate void StatusEvent(object sender , TranscodeEventArgs transArgs );
		public delegate void FinishedEvent(object sender , TranscodeEventArgs transArgs );
		public delegate void ErrorEvent(object sender , TranscodeEventArgs transArgs );
		public delegate void CancelledEvent(object sender , TranscodeEventArgs transArgs );

		public event StartedEvent Started;
		public event ProgressEvent Progress;
		public event StatusEvent Status;
		public event FinishedEvent Finished;
		public event ErrorEvent Error;
		public event CancelledEvent Cancelled;

		/// <summary>
		/// Milliseconds DoWork sleeps between checks for process exit and for a cancel request, so
		/// either is noticed up to 2 seconds late.
		/// </summary>
		private int SleepTime = 2000;
		private Job job;
		private System.ComponentModel.BackgroundWorker worker;
		private FFMpegStatus status;
		/// <summary>
		/// Replaced for each encode; the reader threads reach the running process only through this
		/// field.
		/// </summary>
		private Process process;
		/// <summary>
		/// Label copied into Status events, such as "DVD 7 Title 3" or "File clip.avi".
		/// </summary>
		private string source;
		/// <summary>
		/// Inserted verbatim into every command line built for the current job.
		/// </summary>
		private string extraFFMpegParams;
		private string _ffmpegExePath;
		private string _ffmpegExeName;

		public Transcode(string ffmpegExePath , string ffmpegExeName)
		{
			_ffmpegExePath = ffmpegExePath;
			_ffmpegExeName = ffmpegExeName;
			// One worker runs every encode of every job. RunWorkerAsync throws while the worker is
			// busy, so a new job has to wait for the previous one's completion event.
			worker = new System.ComponentModel.BackgroundWorker();
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += new System.ComponentModel.DoWorkEventHandler( worker_DoWork );
			worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler( worker_ProgressChanged );
			worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler( worker_RunWorkerCompleted );
		}

		/// <summary>
		/// Clears the source label with an empty Status event, then picks the outcome: a cancel is
		/// checked before an error, and an error before success.
		/// </summary>
		private void worker_RunWorkerCompleted( object sender , System.ComponentModel.RunWorkerCompletedEventArgs e )
		{
			TranscodeEventArgs senderArgs = new TranscodeEventArgs();
			senderArgs.source = "";
			FireStatusEvent( senderArgs );
			switch ( job.jobType )
			{
				case Job.JobType.DVD:
					if ( e.Cancelled )
					{
						job.CleanupJunkFiles();
						FireCancelledEvent();
					}
					else
					{
						// After an error no further title is started, so the rest of the job is
						// left undone.
						if ( e.Error != null )
						{
							job.errorCount++;
							job.CleanupJunkFiles();
							FireErrorEvent( e.Error.ToString() );
						}
						else
						{
							// The ingested copy is deleted only after a clean encode;
							// TranscodeNextFile then starts the next title or raises Finished when
							// none is left.
							job.currentTitle.finished = true;
							job.DeleteCurrentIngestedSourceFile();
                            TranscodeNextFile();
						}
					}
					break;
				// A single-file job has no junk files or ingested copy to remove, and success
				// raises Finished directly.
				case Job.JobType.File:
					if ( e.Cancelled )
						FireCancelledEvent();
					else if ( e.Error != null )
					{
						job.errorCount++;
						FireErrorEvent( e.Error.ToString() );
					}
					else
						FireFinishedEvent();
					break;
				case Job.JobType.DVDChanger:
					if ( e.Cancelled )
					{
						job.CleanupJunkFiles();
						FireCancelledEvent();
					}
					else
					{
						if ( e.Error != null )
						{
							job.errorCount++;
							job.CleanupJunkFiles();
							FireErrorEvent( e.Error.ToString() );
						}
						else
						{
							job.currentTitle.finished = true;
							job.DeleteCurrentIngestedSourceFile();
							TranscodeNextFile();
						}
					}
					break;
			}
		}

		/// <summary>
		/// Each line first updates the shared status object, so percentage and badDuration reflect
		/// every line seen so far for the job.
		/// </summary>
		private void worker_ProgressChanged( object sender , System.ComponentModel.ProgressChangedEventArgs e )
		{
			TranscodeEventArgs args = (TranscodeEventArgs)e.UserState;
			if ( args.status != null )
			{
				ParseFFMpegStatusString( args.status );
				args.percentComplete = status.percentage;
				args.badDuration = status.badDuration;
				args.source = source;
				FireStatusEvent( args );
			}
			FireProgressEvent( args );
		}
		private void worker_DoWork( object sender , System.ComponentModel.DoWorkEventArgs e )
		{
			// Frees the previous encode's process before the field is reused.
			if ( process != null )
				process.Dispose();
			process = new Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.FileName = _ffmpegExeName;
			process.StartInfo.Arguments = (string)e.Argument;
			process.StartInfo.WorkingDirectory = _ffmpegExePath;
			process.Start();
			// Each stream is drained on its own thread, so neither pipe can fill and stall the
			// encoder while the other is being read. They run as background threads so they do not
			// keep the application alive.
			Thread stdoutThread = new Thread( new ThreadStart( ReadStdOut ) );
			Thread stderrThread = new Thread( new ThreadStart( ReadStdErr ) );
			stdoutThread.Name = "StdOut";
			stdoutThread.IsBackground = true;
			stdoutThread.Start();
			stderrThread.Name = "StdErr";
			stderrThread.IsBackground = true;
			stderrThread.Start();

			while ( !process.HasExited )
			{
				Thread.Sleep( SleepTime );
				// Cancel only sets this flag. The readers are aborted and given up to a second
				// each before the process is killed, and setting e.Cancel makes the completion
				// handler see a cancelled run.
				if ( worker.CancellationPending )
				{
					stderrThread.Abort();
					stderrThread.Join( 1000 );
					stdoutThread.Abort();
					stdoutThread.Join( 1000 );
					process.Kill();
					e.Cancel = true;
					break;
				}
			}
			// The readers are waited for, so that the title's last lines are reported before it
			// completes and none of them reads the next title's process. An encoder that failed,
			// on bad arguments or a full disk, ends the title as an error.
			if ( !e.Cancel )
			{
				stdoutThread.Join();
				stderrThread.Join();
				if ( process.ExitCode != 0 )
					throw new Exception( "The encoder exited with code " + process.ExitCode );
			}
			e.Result = 1;
		}
		/// <summary>
		/// Reads until the stream ends after the process closes it. Each line is reported with 0
		/// percent because the real percentage is computed later in ProgressChanged. An exception
		/// from ReportProgress is printed, and reading continues.
		/// </summary>
		protected void ReadStdOut()
		{
			string status;
			while ( ( status = process.StandardOutput.ReadLine() ) != null )
			{
				TranscodeEventArgs args = new TranscodeEventArgs();
				args.status = status;
				try
				{
					worker.ReportProgress( 0 , args );
				}
				catch ( Exception )
				{
					System.Console.WriteLine( "Exception during ReadStdOut.  During abort/cancel perhaps." );
				}
			}
		}
		/// <summary>
		/// Same as ReadStdOut, for the error stream.
		/// </summary>
		protected void ReadStdErr()
		{
			string status;
			while ( ( status = process.StandardError.ReadLine() ) != null )
			{
				TranscodeEventArgs args = new TranscodeEventArgs();
				args.status = status;
				try
				{
					worker.ReportProgress( 0 , args );
				}
				catch ( Exception )
				{
					System.Console.WriteLine( "Exception during ReadStdErr.  During abort/cancel perhaps." );
				}
			}
		}

		/// <summary>
		/// Returns at once; the Cancelled event follows after the next poll in DoWork.
		/// </summary>
		public void Cancel()
		{
			this.worker.CancelAsync();
		}

		/// <summary>
		/// Each Fire helper raises its event only when a handler is attached.
		/// </summary>
		private void FireStartedEvent()
		{
			TranscodeEventArgs args = new TranscodeEventArgs();
			if ( this.Started != null )
			{
				this.Started( this , args );
			}
		}
		private void FireProgressEvent( TranscodeEventArgs args )
		{
			if ( this.Progress != null )
			{
				this.Progress( this , args );
			}
		}
		private void FireStatusEvent( TranscodeEventArgs args )
		{
			if ( this.Status != null )
			{
				this.Status( this , args );
			}
		}
		private void FireFinishedEvent()
		{
			if ( this.Finished != null )
			{
				this.Finished( this , new TranscodeEventArgs() );
			}
		}
		private void FireCancelledEvent()
		{
			if ( this.Cancelled != null )
			{
				this.Cancelled( this , new TranscodeEventArgs() );
			}
		}
		private void FireErrorEvent( string msg )
		{
			TranscodeEventArgs args = new TranscodeEventArgs();
			args.message = msg;
			if ( this.Error != null )
			{
				this.Error( this , args );
			}
		}
		/// <summary>
		/// The status object is created fresh per job, not per title, so the duration parsed for
		/// one title stays until the next Duration line replaces it; its bad-duration flag is
		/// cleared for each title.
		/// </summary>
		public void Start( Job job , string extraFFMpegParams )
		{
			Vellenor.Util.Debugging.Level2( "Starting transcode" );
			this.job = job;
			this.extraFFMpegParams = extraFFMpegParams;
			status = new FFMpegStatus();
			FireStartedEvent();

            // Starts the first title or file; later titles are started from
            // worker_RunWorkerCompleted.
            TranscodeNextFile();
		}

		public void TranscodeNextFile()
		{
			Vellenor.Util.Debugging.Level2("Transcode next file");
			switch(job.jobType)
			{
				case Job.JobType.DVD:
					// ProcessNextTitle advances the job to its next title and returns false when
					// none is left.
					if(job.ProcessNextTitle())
					{
						SpawnFFMPEGProcessForDVD(job);
					}
					else
					{
						FireFinishedEvent();
					}
					break;
				case Job.JobType.DVDChanger:
					if (job.ProcessNextTitle())
					{
						SpawnFFMPEGProcessForDVD(job);
					}
					else
					{
						FireFinishedEvent();
					}
					break;
				case Job.JobType.File:
					SpawnFFMPEGProcessForSingleFile(job);
					break;
			}

		}

		private void SpawnFFMPEGProcessForDVD( Job job )
		{
			string argsString = GenerateArgsDVD( job );
			status.badDuration = false;
			worker.RunWorkerAsync( argsString );
			// Set after the worker starts and read by the progress handler to label Status events.
			source = "DVD " + job.currentDVD.DVDIDNumber + " Title " + job.currentTitleIndex;
		}

		private void SpawnFFMPEGProcessForSingleFile( Job job )
		{
			worker.RunWorkerAsync( GenerateArgsSingleFile( job ) );
			source = "File " + job.sourceSingleFileName;
		}


		/// <summary>
		/// Names the output as GenerateArgsDVD does, with the source file's name in place of the
		/// disc and title: prefix "Show" and "clip.avi" give "Show-clip.mpg".
		/// </summary>
		private string GenerateArgsSingleFile( Job job )
		{
			string encodedFilename;
			// With useAsFileName the prefix alone names the file, even when it is empty.
			if ( job.useAsFileName )
				encodedFilename = job.destFilenamePrefix + ".mpg";
			else if ( job.destFilenamePrefix != "" )
				encodedFilename = job.destFilenamePrefix + "-" + System.IO.Path.GetFileNameWithoutExtension( job.sourceSingleFileName ) + ".mpg";
			else
				encodedFilename = System.IO.Path.GetFileNameWithoutExtension( job.sourceSingleFileName ) + ".mpg";
			return GenerateArgs( job , job.sourceSingleFilePath + job.sourceSingleFileName , job.destSingle.path + encodedFilename );
		}

		/// <summary>
		/// A disc's own outputPrefix comes before the job prefix, and the disc number is padded to
		/// 3 digits and the title number to 2: prefix "Show", disc 7, title 3 gives
		/// "Show-DVD007-03.mpg", and with neither prefix the name is "DVD007-03.mpg". With
		/// useAsFileName every branch uses the job prefix alone.
		/// </summary>
		private string GenerateArgsDVD( Job job )
		{
			string encodedFilename;
			if ( job.currentDVD.outputPrefix != "" )
			{
				if ( job.useAsFileName )
				{
					encodedFilename = job.destFilenamePrefix + ".mpg";
				}
				else
				{
					encodedFilename = job.currentDVD.outputPrefix + "-DVD" + String.Format( "{0:000}" , job.currentDVD.DVDIDNumber ) + "-" + String.Format( "{0:00}" , job.currentTitle.number ) + ".mpg";
				}
			}
			else
			{
				if ( job.destFilenamePrefix != "" )
				{
					if ( job.useAsFileName )
					{
						encodedFilename = job.destFilenamePrefix + ".mpg";
					}
					else
					{
						encodedFilename = job.destFilenamePrefix + "-DVD" + String.Format( "{0:000}" , job.currentDVD.DVDIDNumber ) + "-" + String.Format( "{0:00}" , job.currentTitle.number ) + ".mpg";
					}
				}
				else
				{
					if ( job.useAsFileName )
					{
						encodedFilename = job.destFilenamePrefix + ".mpg";
					}
					else
					{
						encodedFilename = "DVD" + String.Format( "{0:000}" , job.currentDVD.DVDIDNumber ) + "-" + String.Format( "{0:00}" , job.currentTitle.number ) + ".mpg";
					}
				}
			}
			// Stored on the title before the arguments are built.
			job.currentTitle.encodedLocation = job.destSingle.path + encodedFilename;
			return GenerateArgs( job , job.currentTitle.ingestedLocation , job.currentTitle.encodedLocation );
		}

		/// <summary>
		/// Backs up an existing output file unless overwriting is on, then builds the encoder
		/// arguments from the source file into the output file.
		/// </summary>
		private string GenerateArgs( Job job , string sourceLocation , string encodedLocation )
		{
			bool streamCopy = job.streamCopyVideo;
			if ( !job.overwriteOutputFiles )
			{
				try
				{
					// The counter is incremented after each name is built, so the throw fires when
					// .backup9 would be tried: only .backup1 to .backup8 are used. The existing
					// output is copied, not moved, and the -y flag later lets ffmpeg replace it.
					int backupCount = 1;
					if ( System.IO.File.Exists( encodedLocation ) )
					{
						string tempPath = encodedLocation;
						do
						{
							tempPath = encodedLocation + ".backup" + backupCount++;
							if ( backupCount == 10 )
							{
								throw new System.Exception( "Too many backup files" );
							}
						} while ( System.IO.File.Exists( tempPath ) );

						System.IO.File.Copy( encodedLocation , tempPath );
					}
				}
				catch ( System.Exception )
				{
					// Any failure here is only logged, and the encode goes ahead.
					Vellenor.Util.Debugging.Level2( "Failed while dealing with possible file overwrite" );
				}
			}

			String strArgs = "";
			// minrate, maxrate and b all get the same bitrate string, which gives a constant
			// bitrate. -g 15 sets a 15-frame group of pictures, -bf 2 allows two B-frames, and
			// -ildct and -ilme turn on interlaced DCT and motion estimation.
			if ( !streamCopy )
				strArgs = "-i \"" + sourceLocation + "\" "
				+ "-y "
				+ " -f " + job.destVideoCodec
				+ " -minrate " + job.destVideoBitrateString
				+ " -maxrate " + job.destVideoBitrateString
				+ " -b " + job.destVideoBitrateString
				+ " -bufsize 2000000 "
				+ extraFFMpegParams
				+ "  -acodec " + job.destAudioCodec
				+ " -ab " + job.destAudioBitrateString
				+ " -g 15 -bf 2 -ildct -ilme " + "\"" + encodedLocation + "\"";
			else if ( streamCopy == true )
				strArgs = "-i \"" + sourceLocation + "\" "
				+ "-y "
				+ " -vcodec copy  "
				+ extraFFMpegParams
				+ "  -acodec " + job.destAudioCodec
				+ " -ab " + job.destAudioBitrateString
				+ " \"" + encodedLocation + "\"";
			return strArgs;
		}
		private void ParseFFMpegStatusString( string str )
		{
			status.rawStatusString = str;
			status.statusString = "";
			// Group 2 is the frame text, group 5 the size digits before a two-character unit, and
			// group 6 the whole seconds of time with the fraction dropped.
			string progressMatchText = "^frame=(\\s+)?(.+)\\sq=(\\d+).+size=(\\s+)?(\\d+)\\S\\S\\stime=(\\d+).+bitrate=(\\d+).+";
			// Captures hours, minutes and seconds; the fractional seconds are dropped.
			string durationMatchText = "Duration:\\s(\\d+):(\\d+):(\\d+)\\.\\d+,.+";
			MatchCollection matches = Regex.Matches( str , progressMatchText );


			if ( matches.Count == 1 )
			{
				//SIZE     =    5131kB time=33.16 bitrate=1267.9kbits/s
				status.currentFrame = Convert.ToInt32( matches[0].Groups[2].ToString() );
				// For the line above this gives currentSize 5131 and currentTimeSecs 33.
				status.currentSize = Convert.ToInt32( matches[0].Groups[5].ToString() );
				status.currentTimeSecs = Convert.ToInt32( matches[0].Groups[6].ToString() );
				// A time past the known duration flags the duration as bad, and the percentage is
				// 0 for the rest of the title.
				if ( status.currentTimeSecs > status.durationSecs )
				{
					status.badDuration = true;
				}
			}
			else
			{
				// A line matching neither pattern only replaces the raw string.
				matches = Regex.Matches( str , durationMatchText );
				if ( matches.Count == 1 )
				{
					//Duration: 01:53:40.83, start: 1419.731177, bitrate: 4339 kb/s

					try
					{
						// "01:53:40.83" gives 3600*1 + 60*53 + 40 = 6820 seconds.
						status.durationSecs =
							3600 * Convert.ToInt32( matches[0].Groups[1].ToString() ) +
							60 * Convert.ToInt32( matches[0].Groups[2].ToString() ) +
							Convert.ToInt32( matches[0].Groups[3].ToString() );
						if ( status.durationSecs <= 0 )
						{
							status.badDuration = true; //fallout from a few people missing a timestamp someplace!
						}
					}
					catch ( FormatException )
					{
						Console.WriteLine( "Format Exception" );
					}
				}
			}
		}

	}
	/// <summary>
	/// Holds the values parsed from the latest ffmpeg lines of a job; percentage is derived from
	/// them on each read.
	/// </summary>
	class FFMpegStatus
	{
		private bool _badDuration;
		private string _rawStatusString;
		private string _statusString;
		private Int64 _currentFrame;
		private Int64 _currentSize;
		private Int64 _currentTimeSecs;
		private Int64 _durationSecs;

		public bool badDuration
		{
			get { return _badDuration; }
			set { _badDuration = value; }
		}
		public string rawStatusString
		{
			get { return _rawStatusString; }
			set { _rawStatusString = value; }
		}
		public string statusString
		{
			get { return _statusString; }
			set { _statusString = value; }
		}
		public Int64 currentFrame
		{
			get { return _currentFrame; }
			set { _currentFrame = value; }
		}
		public Int64 currentSize
		{
			get { return _currentSize; }
			set { _currentSize = value; }
		}
		public Int64 currentTimeSecs
		{
			get { return _currentTimeSecs; }
			set { _currentTimeSecs = value; }
		}
		public Int64 durationSecs
		{
			get { return _durationSecs; }
			set { _durationSecs = value; }
		}
		/// <summary>
		/// Returns 0 when the duration is flagged bad, unknown (0) or already exceeded; otherwise
		/// it is the truncated whole percent. 3410 of 6820 seconds gives 341000 / 6820 = 50, and 33
		/// of 6820 gives 0.
		/// </summary>
		public int percentage
		{
			get
			{
				if ( _badDuration )
				{
					return 0;
				}

				if ( _durationSecs == 0 )
				{
					return 0;
				}
				if ( _currentTimeSecs > _durationSecs )
				{
					return 0;
				}
				return (int)( ( ( _currentTimeSecs ) * 100 ) / ( _durationSecs ) );
			}
		}
	}
}
