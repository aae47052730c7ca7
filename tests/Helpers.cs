using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using TotalImport;

namespace Tests
{
    /// <summary>
    /// Makes clips and disc folders with Debian's ffmpeg, and runs a queue through the program's
    /// own Dispatcher until its batch ends.
    /// </summary>
    static class Helpers
    {
        /// <summary>
        /// The stand-ins ffmpeg.exe and mtx.exe lie beside TotalImport.exe and are started by their
        /// bare names, so the tests run from that folder, as the program does.
        /// </summary>
        public static string BinPath()
        {
            string bin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.SetCurrentDirectory(bin);
            return bin;
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "ti-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void MakeClip(string file, int seconds)
        {
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(file), "video_ts"));
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                "-loglevel error -y -f lavfi -i testsrc=size=720x480:rate=30 -f lavfi -i sine=frequency=440 -t " + seconds +
                " -c:v mpeg2video -c:a mp2 -f vob \"" + file + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
        }

        /// <summary>
        /// A disc folder whose video_ts holds, for each title t + 1, a clip of parts[t] seconds cut
        /// into parts[t] VOB parts at 2048-byte pack boundaries, as a disc splits a long title.
        /// </summary>
        public static string MakeDisc(string folder, params int[] parts)
        {
            for (int title = 1; title <= parts.Length; title++)
            {
                string clip = Path.Combine(folder, "clip.vob");
                MakeClip(clip, parts[title - 1]);
                byte[] bytes = File.ReadAllBytes(clip);
                File.Delete(clip);
                int partSize = bytes.Length / 2048 / parts[title - 1] * 2048;
                for (int part = 1; part <= parts[title - 1]; part++)
                {
                    int start = (part - 1) * partSize;
                    int length = part < parts[title - 1] ? partSize : bytes.Length - start;
                    using (FileStream vob = File.Create(Path.Combine(folder, "video_ts", "vts_" + title.ToString("00") + "_" + part + ".vob")))
                        vob.Write(bytes, start, length);
                }
            }
            return folder;
        }

        public static Job DVDJob(string disc, string temp, string output)
        {
            Job job = new Job();
            job.jobType = Job.JobType.DVD;
            job.sourceDVDsingle.sourcePath = disc;
            job.sourceDVDsingle.AnalyzeDVD();
            job.tempStoragePath = temp;
            job.destSingle.path = output;
            job.destVideoBitrate = 6000;
            job.destAudioBitrate = 192;
            return job;
        }

        /// <summary>
        /// Starts the batch and waits for its end; false when it did not end in time.
        /// </summary>
        public static bool RunBatch(Dispatcher dispatcher, int seconds)
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            dispatcher.BatchFinished += delegate { finished.Set(); };
            dispatcher.Start();
            return finished.WaitOne(seconds * 1000);
        }
    }
}
