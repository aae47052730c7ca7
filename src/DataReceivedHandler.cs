/*
 * Declares a handler delegate type that receives process output data events from
 * System.Diagnostics.
 */
using System.Diagnostics;

namespace TotalImport
{
    public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs e);
}
