using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace TotalImport
{
    /// <summary>
    /// State shared by the window and the dispatcher: the job queue, where the encoder lies, the
    /// user's extra encoder parameters and the stage that runs.
    /// </summary>
    public class Data
    {
        public enum ProgramState
        {
            idle,
            ingeststarted,
            ingesting,
            ingestfinished,
            transcodestarted,
            transcoding,
            transcodefinished,
            transferstarted,
            transfering,
            transferfinished
        }

        private BindingList<Job> _jobList;
        private string _exePath;
        private string _exeName;
        private string _extraFFMpegParams;
        private ProgramState _programState;

        /// <summary>
        /// The encoder is looked for beside TotalImport.exe, in a folder given without a trailing
        /// separator.
        /// </summary>
        public Data()
        {
            _jobList = new BindingList<Job>();
            _exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _exeName = "ffmpeg.exe";
            _extraFFMpegParams = "";
        }

        public BindingList<Job> jobList
        {
            get { return _jobList; }
        }
        public string exePath
        {
            get { return _exePath; }
            set { _exePath = value; }
        }
        public string exeName
        {
            get { return _exeName; }
            set { _exeName = value; }
        }
        public string extraFFMpegParams
        {
            get { return _extraFFMpegParams; }
            set { _extraFFMpegParams = value; }
        }
        public ProgramState programState
        {
            get { return _programState; }
            set { _programState = value; }
        }
    }
}
