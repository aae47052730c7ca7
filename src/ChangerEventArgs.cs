/*
 * Carries the details of a changer event as plain read-write properties: message, source, status,
 * error text, a completion flag, a percent value and a slot number. Ingest's handlers for changer
 * load and unload events receive an instance but act on their own state, not on its fields.
 */
using Vellenor;
using Vellenor.Util;

namespace TotalImport
{
    public class ChangerEventArgs
    {
        private string _message;
        private string _source;
        private string _status;
        private string _error;
        private bool _complete;
        private int _percentComplete;
        private int _slot;

        /// <summary>
        /// Only three string fields start empty. status stays null until set, so readers should
        /// check it for null, and the flag and the ints start false and 0.
        /// </summary>
        public ChangerEventArgs()
        {
            _message = "";
            _source = "";
            _error = "";
        }

        public string message
        {
            get { return _message; }
            set { _message = value; }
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
        public string error
        {
            get { return _error; }
            set { _error = value; }
        }
        public bool complete
        {
            get { return _complete; }
            set { _complete = value; }
        }
        public int percentComplete
        {
            get { return _percentComplete; }
            set { _percentComplete = value; }
        }
        public int slot
        {
            get { return _slot; }
            set { _slot = value; }
        }
    }
}
