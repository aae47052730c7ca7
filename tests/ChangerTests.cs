/*
 * Drives SonyChangerController and a DVDChanger job against changer folders in the program's
 * folder. In these folders each numbered subfolder is a slot holding a disc, "drive" holds the
 * disc in the drive, and "out" receives ejected discs. Each test first wipes every changer* folder
 * and creates the one it needs. It then starts an asynchronous controller call and blocks on an
 * event set from the matching success or error handler. Only after that does it check the folders,
 * the controller's flags and its free-slot count.
 */
using System.IO;
using System.Linq;
using System.Threading;
using TotalImport;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs over the mtx.exe stand-in, whose changer folders lie in the program's folder; the
    /// tests share them, so they run one at a time in this class.
    /// </summary>
    public class ChangerTests
    {
        /// <summary>
        /// Deletes every changer* folder so that a changer left by an earlier test cannot be
        /// detected first, then creates an empty one under the given name and returns its full
        /// path.
        /// </summary>
        private static string NewChanger(string name)
        {
            string bin = Helpers.BinPath();
            foreach (string changer in Directory.GetDirectories(bin, "changer*"))
                Directory.Delete(changer, true);
            return Directory.CreateDirectory(Path.Combine(bin, name)).FullName;
        }

        [Fact]
        public void ChangerJobEncodesTheTitlesOfEveryDisc()
        {
            string changer = NewChanger("changer0");
            string root = Helpers.NewFolder();
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            Job job = new Job();
            job.jobType = Job.JobType.DVDChanger;
            // Each disc is built and analysed in its own slot folder, then pointed at the
            // not-yet-existing drive folder, so the job has to load it by slot number before it
            // can be read.
            for (int slot = 1; slot <= 2; slot++)
            {
                DVD dvd = new DVD();
                dvd.sourcePath = Helpers.MakeDisc(Path.Combine(changer, slot.ToString()), 1, 1);
                dvd.AnalyzeDVD();
                dvd.sourcePath = Path.Combine(changer, "drive");
                dvd.slotNum = slot;
                dvd.DVDIDNumber = slot;
                // Disc 1 selects title 1 and disc 2 selects title 2, so the names checked below
                // pair DVD number with title: Show-DVD001-01.mpg and Show-DVD002-02.mpg.
                dvd.titles[slot].selected = true;
                job.sourceDVDmulti.Add(dvd);
            }
            job.tempStoragePath = root;
            job.destSingle.path = output;
            job.destFilenamePrefix = "Show";
            job.destVideoBitrate = 6000;
            job.destAudioBitrate = 192;
            Data data = new Data();
            data.jobList.Add(job);

            Assert.True(Helpers.RunBatch(new Dispatcher(data, new SonyChangerController()), 120));

            Assert.Equal(Job.JobStatus.finished, job.jobStatus);
            Assert.True(new FileInfo(Path.Combine(output, "Show-DVD001-01.mpg")).Length > 0);
            Assert.True(new FileInfo(Path.Combine(output, "Show-DVD002-02.mpg")).Length > 0);
            Assert.Equal(2, Directory.GetFiles(output).Length);
            // After the batch both discs are back in their slot folders and the drive folder is
            // gone, so nothing is left loaded.
            Assert.True(Directory.Exists(Path.Combine(changer, "1")));
            Assert.True(Directory.Exists(Path.Combine(changer, "2")));
            Assert.False(Directory.Exists(Path.Combine(changer, "drive")));
        }

        /// <summary>
        /// With the disc of slot 3 in the drive, an inserted disc goes to slot 2, the first free
        /// slot; loading slot 1 puts the disc of slot 3 back first; eject all then hands out the
        /// discs of slots 2 and 3 and leaves the drive's disc.
        /// </summary>
        [Fact]
        public void InsertGoesToTheFirstFreeSlotAndEjectAllEmptiesTheSlots()
        {
            string changer = NewChanger("changer0");
            // Folder 201 holds the disc that InsertDisc places; it is gone after eject all, and
            // slot 2 has appeared.
            foreach (string disc in new[] { "1", "3", "201" })
                Directory.CreateDirectory(Path.Combine(changer, disc, "video_ts"));
            SonyChangerController controller = new SonyChangerController();
            // One auto-reset event serves every success handler, so each WaitOne consumes exactly
            // one completion and the calls must run strictly one after another.
            AutoResetEvent done = new AutoResetEvent(false);
            controller.DetectSuccess += delegate { done.Set(); };
            controller.LoadDiscSetupSuccess += delegate { done.Set(); };
            controller.InsertDiscSuccess += delegate { done.Set(); };
            controller.EjectAllSlotsSuccess += delegate { done.Set(); };

            controller.DetectChanger();
            Assert.True(done.WaitOne(30000));
            controller.LoadDiscForSettings(3);
            Assert.True(done.WaitOne(30000));
            controller.InsertDisc();
            Assert.True(done.WaitOne(30000));

            Assert.True(Directory.Exists(Path.Combine(changer, "2")));
            // 198 free slots out of 200: slots 1 and 2 are filled, and slot 3 counts as free while
            // its disc sits in the drive.
            Assert.Equal(198, controller.NumAvailableSlots());
            controller.LoadDiscForSettings(1);
            Assert.True(done.WaitOne(30000));
            // Still 198, because slot 3 is refilled as slot 1 is emptied into the drive.
            Assert.Equal(198, controller.NumAvailableSlots());

            controller.EjectAllSlots();
            Assert.True(done.WaitOne(30000));

            // The drive keeps disc 1, and out holds the two ejected discs from slots 2 and 3,
            // leaving all 200 slots free.
            Assert.Equal(new[] { "drive", "out" }, Directory.GetDirectories(changer).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(changer, "out")).Length);
            Assert.Equal(200, controller.NumAvailableSlots());
        }

        [Fact]
        public void DetectFindsTheNextChangerWhenTheFirstIsMissing()
        {
            // Only changer1 exists, so detection has to pass over changer0 and report changer1 as
            // its source.
            NewChanger("changer1");
            SonyChangerController controller = new SonyChangerController();
            ChangerEventArgs found = null;
            ManualResetEvent done = new ManualResetEvent(false);
            controller.DetectSuccess += delegate (object sender, ChangerEventArgs args) { found = args; done.Set(); };

            controller.DetectChanger();

            Assert.True(done.WaitOne(30000));
            Assert.Equal("changer1", found.source);
            Assert.True(controller.detected);
        }

        [Fact]
        public void LoadingAnEmptySlotReportsTheChangersError()
        {
            NewChanger("changer0");
            SonyChangerController controller = new SonyChangerController();
            ChangerEventArgs error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            controller.LoadDiscSetupError += delegate (object sender, ChangerEventArgs args) { error = args; done.Set(); };

            // Slot 5 has no folder in the empty changer, so the load fails with the changer's own
            // message, and busy must be cleared again afterwards.
            controller.LoadDiscForSettings(5);

            Assert.True(done.WaitOne(30000));
            Assert.Equal("source Element Address 5 is Empty", error.error);
            Assert.False(controller.busy);
        }
    }
}
