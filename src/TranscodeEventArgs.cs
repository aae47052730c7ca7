namespace TotalImport
{
    /// <summary>
    /// Carries one transcode notification; source and message start as empty strings, but status
    /// stays null until a line of encoder output is set.
    /// </summary>
    public class TranscodeEventArgs
    {
        private string _source;
        private string _status;
        private int _percentComplete;
        private bool _badDuration;
        private string _message;

        public TranscodeEventArgs()
        {
            _source = "";
            _message = "";
        }

        public string source
        {
            get { return _source; }
            set { _source = value; }
        }
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }
        public int percentComplete
        {
            get { return _percentComplete; }
            set { _percentComplete = value; }
        }
        public bool badDuration
        {
            get { return _badDuration; }
            set { _badDuration = value; }
        }
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }
    }
}
