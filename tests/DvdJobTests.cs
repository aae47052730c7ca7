/*
 * Exercises DVD jobs from disc analysis through encoding, cancelling and output naming, plus the
 * parsing of encoder status lines. Jobs are queued in Data and run by a Dispatcher. The tests
 * observe TranscodeStatus and TranscodeCancelled, or they check the temp and output folders
 * afterwards. The parsing test reaches Transcode's private status field and parser by reflection,
 * feeding it lines one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using TotalImport;
using Xunit;

namespace Tests
{
    public class DvdJobTests
    {
        [Fact]
        public void DVDJobEncodesEverySelectedTitle()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string disc = Helpers.MakeDisc(Path.Combine(root, "disc"), 2, 1);
            Directory.CreateDirectory(Path.Combine(root, "temp"));
            Directory.CreateDirectory(Path.Combine(root, "out"));
            Job job = Helpers.DVDJob(disc, Path.Combine(root, "temp"), Path.Combine(root, "out"));
            // DVD number 7 shows up zero-padded to three digits in the names, as DVD007.
            job.sourceDVDsingle.DVDIDNumber = 7;
            job.destFilenamePrefix = "Show";
            job.sourceDVDsingle.titles[1].selected = true;
            job.sourceDVDsingle.titles[2].selected = true;
            Data data = new Data();
            data.jobList.Add(job);
            Dispatcher dispatcher = new Dispatcher(data, new SonyChangerController());
            int percent = 0;
            // Keeps the highest percentage seen, because a later status may report less; once the
            // time passes the duration the percentage drops back to 0.
            dispatcher.TranscodeStatus += delegate (object sender, TranscodeEventArgs args) { if (args.percentComplete > percent) percent = args.percentComplete; };

            Assert.True(Helpers.RunBatch(dispatcher, 120));

            Assert.Equal(Job.JobStatus.finished, job.jobStatus);
            Assert.True(new FileInfo(Path.Combine(root, "out", "Show-DVD007-01.mpg")).Length > 0);
            Assert.True(new FileInfo(Path.Combine(root, "out", "Show-DVD007-02.mpg")).Length > 0);
            // Nothing of the encode may be left in the temp folder once the job has finished.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "temp")));
            Assert.Equal(100, percent);
        }

        [Fact]
        public void CancelDuringTranscodeStopsTheEncoderAndRemovesPartialFiles()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string disc = Helpers.MakeDisc(Path.Combine(root, "disc"), 1);
            // A 120-long clip keeps the encoder running long enough for the first status line to
            // arrive before it ends.
            Helpers.MakeClip(Path.Combine(disc, "video_ts", "vts_01_1.vob"), 120);
            string temp = Path.Combine(root, "temp");
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(temp);
            Directory.CreateDirectory(output);
            Job job = Helpers.DVDJob(disc, temp, output);
            job.sourceDVDsingle.titles[1].selected = true;
            Data data = new Data();
            data.jobList.Add(job);
            Dispatcher dispatcher = new Dispatcher(data, new SonyChangerController());
            ManualResetEvent cancelled = new ManualResetEvent(false);
            dispatcher.TranscodeStatus += delegate (object sender, TranscodeEventArgs args)
            {
                // Cancels on the first frame= line, so encoding has already begun; the null check
                // skips events that carry no status text.
                if (args.status != null && args.status.StartsWith("frame="))
                    dispatcher.Cancel(Data.ProgramState.transcoding);
            };
            dispatcher.TranscodeCancelled += delegate { cancelled.Set(); };

            dispatcher.Start();

            Assert.True(cancelled.WaitOne(60000));
            Assert.Equal(Job.JobStatus.cancelled, job.jobStatus);
            Assert.Empty(Directory.GetFiles(temp));
            // The output folder is checked only after a one-second pause, so its partial file may
            // still be removed after TranscodeCancelled is raised.
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFiles(output));
        }

        [Fact]
        public void AnalyzeFindsTitlesAndPartsButNotTheMenu()
        {
            string root = Helpers.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "video_ts"));
            // Title 1 has a menu part 0 and parts 1 and 2; title 3 has only its menu part; title 4
            // has a single part 1.
            foreach (string name in new[] { "video_ts.ifo", "vts_01_0.vob", "vts_01_1.vob", "vts_01_2.vob", "vts_03_0.vob", "vts_04_1.vob" })
                File.WriteAllText(Path.Combine(root, "video_ts", name), "");
            DVD dvd = new DVD();
            dvd.sourcePath = root;

            dvd.AnalyzeDVD();

            // Only titles with at least one part from 1 upwards are listed, so title 3, which has
            // only its part 0, is left out.
            Assert.Equal(new List<string> { "Title1", "Title4" }, dvd.ListOfTitlesByDesc());
            Assert.Equal(2, dvd.titles[1].numParts);
            // Part 0 is not counted even though its file exists.
            Assert.False(dvd.titles[1].vobExists[0]);
            Assert.False(dvd.titles[3].exists);
            Assert.Equal(1, dvd.titles[4].numParts);
        }

        /// <summary>
        /// The disc's prefix comes before the job's; with useAsFileName the job's prefix alone is
        /// the name; an existing file is copied to .backup1 when overwriting is off.
        /// </summary>
        [Fact]
        public void OutputNamesFollowThePrefixRulesAndBackUpAnExistingFile()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string disc = Helpers.MakeDisc(Path.Combine(root, "disc"), 1);
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            // A three-byte file already holds the name the first job will produce.
            File.WriteAllText(Path.Combine(output, "Disc-DVD003-01.mpg"), "old");
            Data data = new Data();
            Job discPrefix = Helpers.DVDJob(disc, root, output);
            discPrefix.sourceDVDsingle.DVDIDNumber = 3;
            discPrefix.sourceDVDsingle.outputPrefix = "Disc";
            discPrefix.sourceDVDsingle.titles[1].selected = true;
            data.jobList.Add(discPrefix);
            Job fileName = Helpers.DVDJob(disc, root, output);
            fileName.destFilenamePrefix = "Show";
            // With useAsFileName the output is just the job's prefix, Show.mpg, with no DVD number
            // or title.
            fileName.useAsFileName = true;
            fileName.sourceDVDsingle.titles[1].selected = true;
            data.jobList.Add(fileName);

            Assert.True(Helpers.RunBatch(new Dispatcher(data, new SonyChangerController()), 120));

            Assert.Equal("old", File.ReadAllText(Path.Combine(output, "Disc-DVD003-01.mpg.backup1")));
            // More than the three bytes of "old" shows that the new encode took the name, while
            // the old content moved to .backup1.
            Assert.True(new FileInfo(Path.Combine(output, "Disc-DVD003-01.mpg")).Length > 3);
            Assert.True(File.Exists(Path.Combine(output, "Show.mpg")));
        }

        /// <summary>
        /// The lines as the ffmpeg stand-in writes them: whole seconds of the time over the whole
        /// seconds of the duration, and 0 once the time has passed the duration.
        /// </summary>
        [Fact]
        public void StatusLinesGiveThePercentage()
        {
            // The empty arguments do not matter, since only the parser is used.
            Transcode transcode = new Transcode("", "");
            FieldInfo statusField = typeof(Transcode).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo parse = typeof(Transcode).GetMethod("ParseFFMpegStatusString", BindingFlags.NonPublic | BindingFlags.Instance);
            FFMpegStatus status = new FFMpegStatus();
            // The parser writes into this private field, so the test plants its own FFMpegStatus
            // there to read the results.
            statusField.SetValue(transcode, status);

            parse.Invoke(transcode, new object[] { "  Duration: 00:01:40.83, start: 0.000000, bitrate: 4339 kb/s" });
            parse.Invoke(transcode, new object[] { "frame=  750 q=2.5 size=     404kB time=25.0 bitrate=1102.4kbits/s speed=24.7x" });
            // Duration 00:01:40.83 keeps whole seconds only, giving 100.
            Assert.Equal(100, status.durationSecs);
            Assert.Equal(750, status.currentFrame);
            // time=25.0 against a 100-second duration gives 25 percent.
            Assert.Equal(25, status.percentage);

            parse.Invoke(transcode, new object[] { "frame= 3030 q=2.5 Lsize=    2256kB time=101.0 bitrate=6174.4kbits/s speed=29.1x" });
            // time=101.0 is past the 100-second duration, which marks the duration bad and resets
            // the percentage to 0.
            Assert.True(status.badDuration);
            Assert.Equal(0, status.percentage);
        }
    }
}
