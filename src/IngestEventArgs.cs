namespace TotalImport
{
    /// <summary>
    /// Carries one ingest notification; source and error start as empty strings.
    /// </summary>
    public class IngestEventArgs
    {
        private int _percentComplete;
        private string _source;
        private string _error;

        public IngestEventArgs()
        {
            _source = "";
            _error = "";
        }

        public int percentComplete
        {
            get { return _percentComplete; }
            set { _percentComplete = value; }
        }
        public string source
        {
            get { return _source; }
            set { _source = value; }
        }
        public string error
        {
            get { return _error; }
            set { _error = value; }
        }
    }
}
