using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    /// <summary>
    /// The program's running status line: the step in progress, and whether one is.
    /// </summary>
    public class ProgramLog : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        public string Message { get; private set; } = string.Empty;
        public bool Busy { get; private set; }

        public void LogMessageBusy(string Message)
        {
            Trace.WriteLine(Message);
            this.Message = Message;
            Busy = true;
            RaisePropertyChanged(nameof(Message));
            RaisePropertyChanged(nameof(Busy));
        }

        public void LogMessageNotBusy()
        {
            Busy = false;
            RaisePropertyChanged(nameof(Busy));
        }
    }
}
