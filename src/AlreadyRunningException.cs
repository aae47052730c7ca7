/*
 * Exception reporting that an asynchronous operation is already running when another is requested.
 */
using System;

namespace TotalImport
{
    public class AlreadyRunningException : ApplicationException
    {
        public AlreadyRunningException()
            : base("Asynchronous operation already running")
        { }
    }
}
