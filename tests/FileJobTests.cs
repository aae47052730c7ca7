/*
 * Tests File jobs, each of which encodes a single file named by its folder and file name, together
 * with an encoder failure that ends both DVD and File jobs. FileJob builds such a job with fixed
 * bitrates. The jobs run through a Dispatcher, and the tests then check job status, event counts
 * and the output folder.
 */
using System.Collections.Generic;
using System.IO;
using TotalImport;
using Xunit;

namespace Tests
{
    public class FileJobTests
    {
        /// <summary>
        /// Splits the full path into the folder and file name that a File job keeps apart.
        /// </summary>
        private static Job FileJob(string file, string output, string prefix)
        {
            Job job = new Job();
            job.jobType = Job.JobType.File;
            job.sourceSingleFilePath = Path.GetDirectoryName(file);
            job.sourceSingleFileName = Path.GetFileName(file);
            job.destSingle.path = output;
            job.destFilenamePrefix = prefix;
            job.destVideoBitrate = 6000;
            job.destAudioBitrate = 192;
            return job;
        }

        /// <summary>
        /// The prefix, a dash and the file's name without its extension; without a prefix the
        /// file's name alone.
        /// </summary>
        [Fact]
        public void FileJobIsEncodedAndTheQueueMovesOn()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            Helpers.MakeClip(Path.Combine(root, "clip.vob"), 2);
            Data data = new Data();
            // The same clip is queued twice: with prefix Show it gives Show-clip.mpg, and with an
            // empty prefix it gives clip.mpg with no leading dash.
            data.jobList.Add(FileJob(Path.Combine(root, "clip.vob"), output, "Show"));
            data.jobList.Add(FileJob(Path.Combine(root, "clip.vob"), output, ""));
            Dispatcher dispatcher = new Dispatcher(data, new SonyChangerController());
            List<Job> started = new List<Job>();
            dispatcher.JobStarted += delegate (object sender, DispatchEventArgs args) { started.Add(args.currentJob); };

            Assert.True(Helpers.RunBatch(dispatcher, 60));

            // JobStarted fires once per job, in the order the jobs were queued.
            Assert.Equal(data.jobList, started);
            Assert.Equal(Job.JobStatus.finished, data.jobList[0].jobStatus);
            Assert.Equal(Job.JobStatus.finished, data.jobList[1].jobStatus);
            Assert.True(new FileInfo(Path.Combine(output, "Show-clip.mpg")).Length > 0);
            Assert.True(new FileInfo(Path.Combine(output, "clip.mpg")).Length > 0);
        }

        /// <summary>
        /// An encoder that refuses its arguments (an unknown output format) ends a DVD title and a
        /// file in an error; each job is tried once more, then the queue goes on.
        /// </summary>
        [Fact]
        public void FailingEncoderEndsDVDAndFileJobsInAnError()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            Helpers.MakeClip(Path.Combine(root, "clip.vob"), 1);
            Data data = new Data();
            data.jobList.Add(Helpers.DVDJob(Helpers.MakeDisc(Path.Combine(root, "disc"), 1), root, output));
            data.jobList[0].sourceDVDsingle.titles[1].selected = true;
            data.jobList.Add(FileJob(Path.Combine(root, "clip.vob"), output, "Show"));
            foreach (Job job in data.jobList)
                job.destVideoCodec = "nosuchformat";
            Dispatcher dispatcher = new Dispatcher(data, new SonyChangerController());
            int errors = 0;
            // Counts each error and calls Continue every time, so the dispatcher keeps going.
            dispatcher.TranscodeError += delegate { errors++; dispatcher.Continue(); };

            Assert.True(Helpers.RunBatch(dispatcher, 60));

            // Four errors: two jobs, each with its first attempt and one retry.
            Assert.Equal(4, errors);
            Assert.All(data.jobList, job => Assert.Equal(Job.JobStatus.error, job.jobStatus));
            // The failed title is not marked finished, and no partial output remains in the
            // folder.
            Assert.False(data.jobList[0].sourceDVDsingle.titles[1].finished);
            Assert.Empty(Directory.GetFiles(output));
        }
    }
}
