using System.Collections.ObjectModel;
using System.ComponentModel;
using System;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    /// <summary>
    /// A class that logs the errors there often are when interacting with routers and encoders.
    /// How this is intended to be used it to display How many errors there have been and maybe:
    ///  - a message about what the error is and what to do.
    ///  - A Button to open a window/dialog with the full list of error messages.
    /// </summary>
    public class ErrorLogger : INotifyPropertyChanged
    {
        private int _NumberOfErrors;
        private bool _HasErrors;

        /// <summary>
        /// Each assignment raises PropertyChanged even when the value is unchanged, so Clear on an
        /// empty log still notifies views.
        /// </summary>
        public int NumberOfErrors { get { return _NumberOfErrors; } private set { _NumberOfErrors = value; RaisePropertyChanged(); } }
        public bool HasErrors { get { return _HasErrors; } private set { _HasErrors = value; RaisePropertyChanged(); } }

        /// <summary>
        /// The collection is never replaced, so views bound to it stay attached after Clear.
        /// </summary>
        public ObservableCollection<Error> ErrorList { get; private set; } = new ObservableCollection<Error>();

        /// <summary>
        /// Add an error to the error log
        /// </summary>
        /// <param name="Exception">Normally a .NET Exception class object.</param>
        public void Add(Exception Exception, string Note)
        {
            ErrorList.Add(new Error(Exception, Note));
            // The count is copied from the list after the change so bound views never see it out
            // of step with the list. It must be set before HasErrors, which is derived from it.
            NumberOfErrors = ErrorList.Count;
            HasErrors = NumberOfErrors > 0;
        }

        /// <summary>
        /// Clear the error message list.
        /// </summary>
        public void Clear()
        {
            ErrorList.Clear();
            NumberOfErrors = ErrorList.Count;
            HasErrors = NumberOfErrors > 0;
        }

        // For these classes to work with the GUI that updates dynamically
        // from object changes, I need to implement the PropertyChangedEvent.
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName)); }

    }

    /// <summary>
    /// Error object for use with the Error Logger class.
    /// </summary>
    public class Error : INotifyPropertyChanged
    {
        private DateTime _TimeStamp;
        public DateTime Timestamp { get { return _TimeStamp; } private set { _TimeStamp = value; RaisePropertyChanged(); } }

        private Exception _Exception;
        public Exception Exception { get { return _Exception; } private set { _Exception = value; RaisePropertyChanged(); } }

        private string _ExceptionType;
        public string ExceptionType { get { return _ExceptionType; } private set { _ExceptionType = value; RaisePropertyChanged(); } }

        private string _Note;
        public string Note { get { return _Note; } private set { _Note = value; RaisePropertyChanged(); } }

        /// <summary>
        /// Create an error object.
        /// </summary>
        public Error(Exception Exception) : this(Exception, string.Empty) { }

        /// <summary>
        /// Create an error object
        /// </summary>
        public Error(Exception Exception, string Note)
        {
            // Local time when the entry is made, not when the exception was thrown.
            Timestamp = DateTime.Now;
            this.Exception = Exception;
            // A null exception gives an empty type string instead of throwing, so callers may log
            // a note alone. Otherwise this is the full type name, for example
            // "System.TimeoutException".
            this.ExceptionType = Exception?.GetType().ToString() ?? string.Empty;
            this.Note = Note;
        }

        // For these classes to work with the GUI that updates dynamically
        // from object changes, I need to implement the PropertyChangedEvent.
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName)); }
    }
}
