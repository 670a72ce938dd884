using System;

namespace NVXTool
{
    /// <summary>
    /// An error a device reports to its window: the exception, or a message, and a note on what
    /// was being done.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }
        public string Note { get; }

        public ErrorEventArgs(Exception Exception) : this(Exception, Exception?.Message)
        {
        }

        public ErrorEventArgs(Exception Exception, string Note)
        {
            this.Exception = Exception;
            this.Note = Note;
        }

        public ErrorEventArgs(string Message, string Note) : this(new Exception(Message), Note)
        {
        }
    }
}
