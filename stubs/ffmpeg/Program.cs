// Stand-in for the ffmpeg.exe that TotalImport drives (an old Windows build): it hands the job to
// Debian's ffmpeg and speaks to TotalImport the way that build did. The backslashes of its
// arguments become '/', -ildct and -ilme become "-flags +ildct+ilme", and the frame= lines of
// ffmpeg's output are rewritten to the old form: no fps= field and the time in seconds. It exits
// with ffmpeg's code; ffmpeg is started through setpriv so that it dies with this process when
// TotalImport kills it.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FFMpegStub
{
    class Program
    {
        static int Main(string[] args)
        {
            StringBuilder arguments = new StringBuilder("--pdeathsig KILL -- ffmpeg");
            bool interlaceFlags = false;
            foreach (string arg in args)
            {
                if (arg == "-ildct" || arg == "-ilme")
                {
                    if (!interlaceFlags)
                        arguments.Append(" -flags +ildct+ilme");
                    interlaceFlags = true;
                }
                else
                    arguments.Append(" \"" + arg.Replace('\\', '/') + "\"");
            }

            Process ffmpeg = new Process();
            ffmpeg.StartInfo.FileName = "setpriv";
            ffmpeg.StartInfo.Arguments = arguments.ToString();
            ffmpeg.StartInfo.UseShellExecute = false;
            ffmpeg.StartInfo.RedirectStandardOutput = true;
            ffmpeg.StartInfo.RedirectStandardError = true;
            ffmpeg.Start();

            Thread stdoutThread = new Thread(delegate () { Relay(ffmpeg.StandardOutput, Console.Out); });
            stdoutThread.Start();
            Relay(ffmpeg.StandardError, Console.Error);
            stdoutThread.Join();
            ffmpeg.WaitForExit();
            return ffmpeg.ExitCode;
        }

        /// <summary>
        /// Passes on each line, ended by \r or \n, once rewritten.
        /// </summary>
        static void Relay(StreamReader from, TextWriter to)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = from.Read()) != -1)
            {
                if (c != '\r' && c != '\n')
                {
                    line.Append((char)c);
                    continue;
                }
                if (line.Length > 0)
                {
                    to.WriteLine(Rewrite(line.ToString()));
                    to.Flush();
                }
                line.Length = 0;
            }
            if (line.Length > 0)
                to.WriteLine(Rewrite(line.ToString()));
            to.Flush();
        }

        static string Rewrite(string line)
        {
            if (!line.StartsWith("frame="))
                return line;
            line = Regex.Replace(line, @" fps=\s*\S+", "");
            return Regex.Replace(line, @"time=(\d+):(\d+):(\d+\.?\d*)", delegate (Match m)
            {
                double seconds = 3600 * int.Parse(m.Groups[1].Value) + 60 * int.Parse(m.Groups[2].Value)
                    + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                return "time=" + seconds.ToString("0.0", CultureInfo.InvariantCulture);
            });
        }
    }
}
