namespace TotalImport
{
    /// <summary>
    /// Carries one dispatcher notification: a line for the log, or the job it concerns and its
    /// source.
    /// </summary>
    public class DispatchEventArgs
    {
        private string _logMessage;
        private Job _currentJob;
        private string _source;

        public DispatchEventArgs()
        {
            _logMessage = "";
            _source = "";
        }

        public string logMessage
        {
            get { return _logMessage; }
            set { _logMessage = value; }
        }
        public Job currentJob
        {
            get { return _currentJob; }
            set { _currentJob = value; }
        }
        public string source
        {
            get { return _source; }
            set { _source = value; }
        }
    }
}
