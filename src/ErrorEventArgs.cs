using System;

namespace TotalImport
{
    /// <summary>
    /// Carries the message of an error, such as one met while analyzing a DVD.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        private string _message;

        public ErrorEventArgs(string message)
        {
            _message = message;
        }

        public string message
        {
            get { return _message; }
        }
    }
}
