/*
 * Checks how Dispatcher runs the job list held in Data: the events it raises for an empty batch,
 * and how a job whose ingest fails is retried and then left behind while the rest of the queue
 * still runs.
 */
using System.Collections.Generic;
using System.IO;
using TotalImport;
using Xunit;

namespace Tests
{
    public class DispatcherTests
    {
        [Fact]
        public void StartOnEmptyQueueStartsAndFinishesTheBatch()
        {
            Dispatcher dispatcher = new Dispatcher(new Data(), new SonyChangerController());
            List<string> events = new List<string>();
            dispatcher.BatchStarted += delegate { events.Add("started"); };
            dispatcher.BatchFinished += delegate { events.Add("finished"); };

            // With no jobs, Start raises both events before it returns, since they are checked at
            // once without waiting.
            dispatcher.Start();

            Assert.Equal(new[] { "started", "finished" }, events);
        }

        /// <summary>
        /// A job whose ingest fails is tried again once; after its second error the queue goes on
        /// to the next job.
        /// </summary>
        [Fact]
        public void FailingIngestIsRetriedOnceThenTheQueueMovesOn()
        {
            Helpers.BinPath();
            string root = Helpers.NewFolder();
            string disc = Helpers.MakeDisc(Path.Combine(root, "disc"), 2);
            Data data = new Data();
            Job broken = Helpers.DVDJob(disc, root, root);
            broken.sourceDVDsingle.titles[1].selected = true;
            // Removing the second part of title 1 makes the ingest of the broken job fail.
            File.Delete(Path.Combine(disc, "video_ts", "vts_01_2.vob"));
            data.jobList.Add(broken);
            Job good = Helpers.DVDJob(Helpers.MakeDisc(Path.Combine(root, "good"), 1), root, root);
            good.sourceDVDsingle.titles[1].selected = true;
            data.jobList.Add(good);
            Dispatcher dispatcher = new Dispatcher(data, new SonyChangerController());
            List<string> errors = new List<string>();
            dispatcher.IngestError += delegate (object sender, IngestEventArgs args) { errors.Add(args.error); };

            Assert.True(Helpers.RunBatch(dispatcher, 60));

            Assert.Equal(2, errors.Count);
            Assert.Contains("vts_01_2.vob", errors[0]);
            Assert.Equal(Job.JobStatus.error, broken.jobStatus);
            // Two errors: the first attempt plus the single retry, after which the job stays in
            // error.
            Assert.Equal(2, broken.errorCount);
            Assert.Equal(Job.JobStatus.finished, good.jobStatus);
            // The broken job leaves no .mpg behind; the only file is title 1 of the good job.
            Assert.Equal(new[] { Path.Combine(root, "Output-DVD000-01.mpg") }, Directory.GetFiles(root, "*.mpg"));
        }
    }
}
