namespace TotalImport
{
    /// <summary>
    /// Carries one transfer notification; message starts as an empty string, but status stays
    /// null until set.
    /// </summary>
    public class TransferEventArgs
    {
        private string _status;
        private int _percentComplete;
        private string _message;

        public TransferEventArgs()
        {
            _message = "";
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
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }
    }
}
