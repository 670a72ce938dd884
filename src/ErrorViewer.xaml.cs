/*
 * A window that shows an error log one entry at a time, with next and previous paging and a JSON
 * export of the whole log. Each constructor builds the log from a device, a logger or a single
 * error, then selects the first entry. The window binds to itself, so each property setter raises
 * a change notification that refreshes the view. CurrentErrorNumber counts from 1 and indexes
 * ErrorList at the number minus one; the paging handlers keep it between 1 and the list count.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ErrorViewer.xaml
    /// </summary>
    public partial class ErrorViewer:Window, INotifyPropertyChanged
    {
        private IErrorLog _Device;
        private ErrorLogger _ErrorLog;
        private Error _CurrentError;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(PropertyName));
        }

        public IErrorLog Device
        {
            get => _Device;
            private set
            {
                _Device = value;
                RaisePropertyChanged();
            }
        }
        public ErrorLogger ErrorLog
        {
            get => _ErrorLog;
            private set
            {
                _ErrorLog = value;
                RaisePropertyChanged();
            }
        }
        public  Error CurrentError
        {
            get => _CurrentError;
            private set
            {
                _CurrentError = value;
                RaisePropertyChanged();
            }
        }

        public int CurrentErrorNumber
        {
            get => _CurrentErrorNumber;
            private set
            {
                _CurrentErrorNumber = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Starts at 1, so every constructor first selects ErrorList[0].
        /// </summary>
        private int _CurrentErrorNumber = 1;

        public ErrorViewer(IErrorLog D)
        {
            InitializeComponent();
            // Makes the XAML bindings resolve against this window's own notifying properties.
            DataContext = this;
            Device = D;
            ErrorLog = D.ErrorLog;
            // An empty log leaves CurrentError null and closes the window as soon as it is shown,
            // instead of selecting an error.
            if (ErrorLog.NumberOfErrors>=CurrentErrorNumber)
            {
                CurrentError = ErrorLog.ErrorList[CurrentErrorNumber - 1];
            }
            else
            {
                // Closed once shown: a window closed here could not be shown by its caller.
                Loaded += (s, e) => Close();
            }

        }

        public ErrorViewer(ErrorLogger E)
        {
            InitializeComponent();
            DataContext = this;
            // Device stays null when only a logger is given.
            Device = null;
            ErrorLog = E;
            if (ErrorLog.NumberOfErrors >= CurrentErrorNumber)
            {
                CurrentError = ErrorLog.ErrorList[CurrentErrorNumber - 1];
            }
            else
            {
                // Same deferred close as the device constructor when the log is empty.
                Loaded += (s, e) => Close();
            }

        }

        /// <summary>
        /// Device is never assigned here, so it stays null.
        /// </summary>
        public ErrorViewer(Error E)
        {
            InitializeComponent();
            DataContext = this;
            // Wraps the single error in a new logger so paging and export work as in the other
            // constructors.
            ErrorLog = new ErrorLogger();
            ErrorLog.Add(E.Exception, E.Note);
            if (ErrorLog.NumberOfErrors >= CurrentErrorNumber)
            {
                CurrentError = ErrorLog.ErrorList[CurrentErrorNumber - 1];
            }
            else
            {
                Close();
            }

        }

        private void ErrorLogExport_OnClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog SaveDialog = new SaveFileDialog()
            {
                Filter = "Text Files (*.txt)|*.txt",
                Title = "Save Error Log As"
            };
            // ShowDialog returns a nullable bool; only true means a file name was chosen.
            if (SaveDialog.ShowDialog() == true)
            {
                // Serializes the whole logger as indented JSON, replacing any existing file at
                // that path.
                File.WriteAllText(SaveDialog.FileName,
                    JsonConvert.SerializeObject(ErrorLog, Newtonsoft.Json.Formatting.Indented));
            }
        }

        private void NextError_OnClick(object sender, RoutedEventArgs e)
        {
            // Example: with 3 errors at number 2, it moves to 3 and shows ErrorList[2]; at number
            // 3 nothing changes.
            if (CurrentErrorNumber<ErrorLog.ErrorList.Count)
            {
                // The number is updated first so the index below uses the new position.
                CurrentErrorNumber++;
                CurrentError = ErrorLog.ErrorList[CurrentErrorNumber - 1];
            }
        }

        private void PrevError_OnClick(object sender, RoutedEventArgs e)
        {
            // Stops at the first error so the index never drops below 0.
            if (CurrentErrorNumber>1)
            {
                CurrentErrorNumber--;
                CurrentError = ErrorLog.ErrorList[CurrentErrorNumber-1];
            }
        }
    }
}
