using System.Diagnostics;

namespace NVXTool
{
    /// <summary>
    /// The program's running log: each step in progress goes to the trace output.
    /// </summary>
    public class ProgramLog
    {
        public void LogMessageBusy(string Message)
        {
            Trace.WriteLine(Message);
        }

        /// <summary>
        /// Ends the step in progress; the trace needs no line for it.
        /// </summary>
        public void LogMessageNotBusy()
        {
        }
    }
}
