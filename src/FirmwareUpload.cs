/*
 * Lets the user pick a DM-NVX firmware file, either one .zip or a .puf bundle that holds a zip per
 * model, and works out which listed devices can take it and which need it. It then uploads the
 * file to each chosen device and starts the install there. Each row is an SftpTask with its own
 * thread. That thread waits for one of ten shared transfer slots, clears old firmware zips from
 * /firmware over SFTP and uploads the new zip with progress. It then opens an SSH shell and sends
 * imgupd until the device accepts it. A half-second timer counts down a fixed twelve-minute
 * install window for each row, and the window cannot close while any row is queued, uploading or
 * installing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Compression;
using System.ComponentModel;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Runtime;
using System.Windows.Controls.Primitives;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Microsoft.ApplicationInsights.Extensibility;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for FirmwareUpload.xaml
    /// </summary>
    public partial class FirmwareUpload : Window
    {
        public bool IsClosed { get; private set; }
        /// <summary>
        /// True while any row is WaitingToUpload, Uploading, Installing or InstallStarted; rows
        /// that are Idle, InstallComplete, Error or Canceled do not block closing, and the closing
        /// handler reads this.
        /// </summary>
        public bool CannotClose
        {
            get
            {
                return SftpTasks.Where(d => (d.State == SftpTask.TaskState.WaitingToUpload ||
                    d.State == SftpTask.TaskState.Uploading ||
                    d.State == SftpTask.TaskState.Installing ||
                    d.State == SftpTask.TaskState.InstallStarted)).Count() > 0;
            }
        }
        /// <summary>
        /// One task per device given to the constructor, in the same order, bound as the grid's
        /// rows; nothing adds or removes rows after the constructor.
        /// </summary>
        private ObservableCollection<SftpTask> SftpTasks;
        private string FirmwareFilename;
        public enum FirmwareType
        {
            Puf,
            Zip,
            Undefined
        };
        /// <summary>
        /// Parsed .puf bundle, set only when FirmwareFileType is Puf; it is disposed and cleared on
        /// every new selection and when the window closes.
        /// </summary>
        private PufManager Puf;
        private FirmwareType FirmwareFileType = FirmwareType.Undefined;
        /// <summary>
        /// Static, so the limit of ten concurrent transfers covers every FirmwareUpload window; a
        /// task takes a slot before the SFTP connect and holds it through the SSH install step
        /// until its finally block.
        /// </summary>
        private static SemaphoreSlim TransferSemaphore = new SemaphoreSlim(10);
        private System.Threading.Timer InstallTimer;
        private GlobalVars GV = GlobalVars.Instance;
        /// <summary>
        /// Count of installs that reached InstallStarted, incremented with Interlocked from upload
        /// threads and reported in OnClosed; it is static, so every window shares it and each
        /// constructor sets it back to zero.
        /// </summary>
        private static int FirmwareInstalls;

        /// <summary>
        /// Ctrl+E and Ctrl+D are bound on the data grid, so they act only when the key press routes
        /// through the grid.
        /// </summary>
        RoutedCommand EnableShortcut = new RoutedCommand();
        RoutedCommand DisableShortcut = new RoutedCommand();


        public FirmwareUpload(ObservableCollection<NvxDevice> NvxDevices)
        {
            InitializeComponent();
            FirmwareInstalls = 0;

            EnableShortcut.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            FirmwareDataGrid.CommandBindings.Add(new CommandBinding(EnableShortcut, Firmware_EnableSelected));
            DisableShortcut.InputGestures.Add(new KeyGesture(Key.D, ModifierKeys.Control));
            FirmwareDataGrid.CommandBindings.Add(new CommandBinding(DisableShortcut, Firmware_DisableSelected));

            SftpTasks = new ObservableCollection<SftpTask>();

            foreach (NvxDevice D in NvxDevices)
            {
                SftpTasks.Add(new SftpTask(D));
            }
            
            FirmwareDataGrid.ItemsSource = SftpTasks;
            // Fires every 500 ms on a thread-pool thread, first after 500 ms, and drives the
            // install countdowns; the closing handler stops and disposes it.
            InstallTimer = new System.Threading.Timer(UpdateInstallTimes, null, 500, 500);
        }

        /// <summary>
        /// One device's row: bindable properties that raise PropertyChanged, plus an
        /// upload-and-install run on a dedicated thread whose state normally goes WaitingToUpload,
        /// Uploading, Installing, InstallStarted, then InstallComplete, with Canceled or Error on
        /// other paths.
        /// </summary>
        private class SftpTask : INotifyPropertyChanged
        {
            public enum TaskState
            {
                Idle,
                WaitingToUpload,
                Uploading,
                Installing,
                InstallStarted,
                InstallComplete,
                Error,
                Canceled
            };

            public event PropertyChangedEventHandler PropertyChanged;
            private Thread UploadThread;


            private string Username;
            private string Password;
            private TaskState _State;
            /// <summary>
            /// Set from the upload thread and the timer thread; every set raises PropertyChanged,
            /// even when the value is unchanged.
            /// </summary>
            public TaskState State { get => _State; set { _State = value; RaisePropertyChanged(); } }
            private bool _Enabled = true;
            /// <summary>
            /// Disabling a row also clears WillUpdate, so a device that cannot take the firmware is
            /// not queued; enabling leaves WillUpdate as it was.
            /// </summary>
            public bool Enabled { get => _Enabled; set { _Enabled = value; if (!Enabled) WillUpdate = false; RaisePropertyChanged(); } }
            private bool _WillUpdate = true;
            /// <summary>
            /// StartButton_OnClick starts only the rows where this is true.
            /// </summary>
            public bool WillUpdate { get => _WillUpdate; set { _WillUpdate = value; RaisePropertyChanged(); } }          
            private NvxDevice _Device;
            public NvxDevice Device { get => _Device; set { _Device = value; RaisePropertyChanged(); } }

            private ulong FileSize;
            private ulong FileProgress;
            private int _FileProgressPercent;
            /// <summary>
            /// Raises only on a change, so progress callbacks that fall within the same whole
            /// percent do not notify the UI again.
            /// </summary>
            public int FileProgressPercent { get { return _FileProgressPercent; } set { if (value != _FileProgressPercent) { _FileProgressPercent = value; RaisePropertyChanged(); } } }
            private CancellationTokenSource CancelSource;
            private bool _MayBeCanceled;
            /// <summary>
            /// Set when a new cancellation source is made; cleared when the SFTP phase ends or
            /// CancelUpload runs, after which the SSH install step no longer checks the token.
            /// </summary>
            public bool MayBeCanceled { get { return _MayBeCanceled; } set { _MayBeCanceled = value; RaisePropertyChanged(); } }
            protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }

            private DateTime InstallStartTime;
            private DateTime InstallFinishTime;
            
            private string _InstallTimeRemaining;
            public string InstallTimeRemaining { get { return _InstallTimeRemaining; } set { if (_InstallTimeRemaining != value) { _InstallTimeRemaining = value; RaisePropertyChanged(); } } }
            /// <summary>
            /// Called every 500 ms by the window timer. While InstallStarted it shows the time
            /// left; once past the finish time it shows 0:00, moves to InstallComplete and queries
            /// the device again with the credentials saved by StartUpload. In any other state the
            /// text is blank.
            /// </summary>
            public void UpdateInstallTimeRemaining()
            {
                if (State == TaskState.InstallStarted)
                {
                    if (System.DateTime.Now > InstallFinishTime)
                    {
                        InstallTimeRemaining = "0:00";
                        State = TaskState.InstallComplete;
                        // Runs on the timer's thread-pool thread, once, because the state change
                        // above stops further matches.
                        Device.QueryAll(Username, Password);
                    }
                    else
                    {
                        TimeSpan D = InstallFinishTime - System.DateTime.Now;
                        // The m\:ss format drops hours and fractions, which suits a window of at
                        // most 12 minutes: 3 minutes 5.7 seconds left shows as "3:05".
                        InstallTimeRemaining = D.ToString("m\\:ss");
                    }
                }
                else
                {
                    InstallTimeRemaining = String.Empty;
                }
            }

            public SftpTask(NvxDevice D)
            {
                Device = D;
            }

            public void CancelUpload()
            {
                // The token is checked only while waiting for a transfer slot and after the upload
                // ends; CancelSource is null if no upload was ever started.
                CancelSource?.Cancel();
                MayBeCanceled = false;
            }
            /// <summary>
            /// Saves the credentials for the later re-query, then starts a new thread only if no
            /// thread is Running and the state is Idle, Canceled, Error or InstallComplete. Calls
            /// in any other state, including during an InstallStarted countdown, do nothing.
            /// </summary>
            public void StartUpload(string LocalFile, string RemoteFile, string Username, string Password)
            {
                this.Username = Username;
                this.Password = Password;

                // A thread blocked on the semaphore reports WaitSleepJoin rather than Running, so
                // such a call is stopped by the state test below, where WaitingToUpload is not
                // allowed.
                if ((UploadThread != null) && (UploadThread.ThreadState == ThreadState.Running))
                {
                    return; // It's already running
                }
                else if ((State == TaskState.Idle) ||
                    (State == TaskState.Canceled) ||
                    (State == TaskState.Error) ||
                    (State == TaskState.InstallComplete))
                {
                    UploadThread = new Thread(() =>
                    {
                        bool SemaphoreAcquired = false;
                        FileProgress = 0;
                        try
                        {
                            try
                            {
                                // Disposes the source from an earlier run before it is replaced,
                                // so each run gets a fresh, uncanceled token.
                                if (CancelSource != null)
                                    CancelSource.Dispose();

                                CancelSource = new CancellationTokenSource();
                                MayBeCanceled = true;

                                State = TaskState.WaitingToUpload;
                                // Blocks until one of the ten slots is free; a cancel during this
                                // wait throws OperationCanceledException and ends as Canceled,
                                // with SemaphoreAcquired still false so the finally block does not
                                // release.
                                TransferSemaphore.Wait(CancelSource.Token);
                                SemaphoreAcquired = true;
                            }
                            catch (OperationCanceledException)
                            {
                                State = TaskState.Canceled;
                                return;
                            }
                            catch (Exception)
                            {
                                State = TaskState.Error;
                                return;
                            }

                            // Port 22. The host key is accepted only if NvxDevice.IsHostKeyTrusted
                            // approves it for this device's address.
                            SftpClient sftpClient = new SftpClient(this.Device.IpAddress.ToString(), 22, Username, Password);
                            sftpClient.HostKeyReceived += (s, e) =>
                            {
                                e.CanTrust = NvxDevice.IsHostKeyTrusted(this.Device.IpAddress.ToString(), e);
                            };
                            sftpClient.Connect();

                            // Clean firmware folder of old firmware files - no potential for dupe.
                            foreach (SftpFile file in sftpClient.ListDirectory("/firmware").Where(a => a.IsRegularFile &&
                                a.Name.StartsWith("DM-NVX", StringComparison.InvariantCultureIgnoreCase) &&
                                a.Name.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                sftpClient.DeleteFile(file.FullName);
                            }

                            // Upload firmware
                            using (var s = new FileStream(LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                if (s.CanRead)
                                {
                                    State = TaskState.Uploading;
                                    // FileSize is set before the upload starts because
                                    // SftpUploadProgress divides by it.
                                    FileSize = (ulong)s.Length;
                                    // Overwrites any file of the same name; the callback receives
                                    // the cumulative byte count.
                                    sftpClient.UploadFile(s, RemoteFile, true, SftpUploadProgress);
                                }
                            }

                            State = TaskState.Idle;

                            // UploadFile is not given the token, so a cancel made during the
                            // transfer takes effect here after the upload ends, and the zip just
                            // uploaded is deleted again.
                            if (CancelSource?.IsCancellationRequested ?? false)
                            {
                                State = TaskState.Canceled;
                                // Clean firmware folder of new firmware files.
                                foreach (SftpFile file in sftpClient.ListDirectory("/firmware").Where(a => a.IsRegularFile &&
                                a.Name.StartsWith("DM-NVX", StringComparison.InvariantCultureIgnoreCase) &&
                                a.Name.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    sftpClient.DeleteFile(file.FullName);
                                }
                                sftpClient.Disconnect();
                                return;
                            }
                            sftpClient.Disconnect();

                            // The SFTP phase is over; from here the run cannot be canceled.
                            State = TaskState.Idle;
                            MayBeCanceled = false;

                            try
                            {
                                // A separate SSH connection to the same host and port runs the
                                // install command, with the same host key check.
                                SshClient sshClient = new SshClient(this.Device.IpAddress.ToString(), 22, Username, Password);
                                sshClient.HostKeyReceived += (s, e) =>
                                {
                                    e.CanTrust = NvxDevice.IsHostKeyTrusted(this.Device.IpAddress.ToString(), e);
                                };
                                sshClient.Connect();


                                if (sshClient.IsConnected)
                                {
                                    // Holds the shell output. It is reset before each imgupd so
                                    // the prompt test and the INVALID FIRMWARE test see only that
                                    // command's reply.
                                    string Data = "";
                                    var DelimiterEvent = new AutoResetEvent(false);
                                    // The timer is created before the shell handler is attached,
                                    // so the handler can pass it with the event to
                                    // RxTimeout.Cancel.
                                    System.Threading.Timer TimeoutTimer = RxTimeout.Start(null, DelimiterEvent, -1);

                                    using (var termStream = sshClient.CreateShellStream("dumb", 160, 24, 800, 600, 1024))
                                    {
                                        termStream.DataReceived += (s, e) =>
                                        {
                                            // Each byte is widened to one char, so the output is
                                            // read as single-byte text.
                                            string receivedText = new string(e.Data.Select(b => (char)b).ToArray());
                                            Data += receivedText;
                                            // A trailing ">" is taken as the shell prompt and ends
                                            // the current wait early.
                                            if (Data.EndsWith(">"))
                                                RxTimeout.Cancel(new RxTimeout.TimerEventPair(TimeoutTimer, DelimiterEvent));
                                        };


                                        State = TaskState.Installing;
                                        // The first wait is for the initial prompt, limited to
                                        // 5000 ms.
                                        TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 5000);

                                        // Main firmware should already be running by now. Just in case:
                                        DelimiterEvent.WaitOne();

                                        // Attempt 10 times at ~1/second to successfully start the firmware.
                                        bool FirmwareStarted = false;
                                        // Up to 10 tries: each sends imgupd, waits up to 1000 ms
                                        // for the prompt and, if the reply contains INVALID
                                        // FIRMWARE, sleeps 1 s and tries again. Any other reply,
                                        // including none, counts as started. For example, three
                                        // rejections and then an acceptance end with Tries at 4
                                        // and FirmwareStarted true.
                                        int Tries = 0;
                                        do
                                        {
                                            Data = "";                                          
                                            Tries++;
                                            termStream.WriteLine("imgupd");

                                            TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 1000);

                                            // wait for termination of the imgupd command or timeout
                                            DelimiterEvent.WaitOne();

                                            if (Data.ToUpper().Contains("INVALID FIRMWARE"))
                                            {
                                                FirmwareStarted = false;
                                                Thread.Sleep(1000);
                                            }
                                            else
                                            {
                                                FirmwareStarted = true;
                                            }

                                        } while ((Tries < 10) && (FirmwareStarted == false));

                                        if (FirmwareStarted)
                                        {
                                            InstallStartTime = System.DateTime.Now;
                                            // The install length is a fixed 12 minutes from now
                                            // and is not read from the device.
                                            InstallFinishTime = InstallStartTime.AddMinutes(12);
                                            State = TaskState.InstallStarted;
                                            // Counts installs that started, for the analytics
                                            // event in OnClosed.
                                            Interlocked.Increment(ref FirmwareInstalls);
                                        }
                                        else
                                        {
                                            State = TaskState.Error;
                                        }
                                        // Runs whether or not the install started, so the device's
                                        // HTTP login state is reset after every imgupd attempt.
                                        Device.HttpLoggedIn = false;
                                    }
                                    sshClient.Disconnect();
                                }
                            }
                            catch (Exception Ex)
                            {
                                State = TaskState.Error;
                                MessageBox.Show(String.Format("{0}\r\n\r\n{1}\r\n\r\n{2}", this.Device.IpAddress.ToString(), Ex.Message, Ex.StackTrace), Ex.GetType().ToString());
                            }
                        }
                        catch (Exception Ex)
                        {
                            State = TaskState.Error;
                            MessageBox.Show(String.Format("{0}\r\n\r\n{1}\r\n\r\n{2}", this.Device.IpAddress.ToString(), Ex.Message, Ex.StackTrace), Ex.GetType().ToString());
                        }
                        finally
                        {
                            // Releases only when Wait succeeded; every exit after acquiring a
                            // slot, including the cancel return and any exception, passes through
                            // here.
                            if (SemaphoreAcquired)
                                TransferSemaphore.Release();
                        }

                    });

                    UploadThread.Start();
                }
            }

            private void SftpUploadProgress(ulong Uploaded)
            {
                FileProgress = Uploaded;
                // Truncates rather than rounds: 512 KiB of 2 MiB gives 25, and 99.9% shows as 99.
                FileProgressPercent = (int)Math.Truncate((double)FileProgress / (double)FileSize * 100);
            }

        }



        // Firmware Tab Events
        private void SelectFirmwareButton_OnClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog FileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "DM-NVX Firmware|dm-nvx*.zip;dm-nvx*.puf",
                Multiselect = false,
                Title = "Select Firmware File"
            };

            bool? Result = FileDialog.ShowDialog();

            if (Result == true)
            {
                try
                {
                    FirmwareFilename = FileDialog.FileName;
                    FirmwareFileTextbox.Text = FirmwareFilename;
                    // For a .zip this holds the one file's info; for a .puf it is replaced in the
                    // loop below with the zip for each row's model.
                    ZipInfo ZI = null;
                    // The previous bundle is released before a new file is parsed.
                    Puf?.Dispose();
                    Puf = null;

                    if (FirmwareFilename.EndsWith(".puf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        FirmwareFileType = FirmwareType.Puf;
                        Puf = new PufManager(FirmwareFilename);
                    }
                    else if (FirmwareFilename.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        FirmwareFileType = FirmwareType.Zip;
                        ZI = GetZipInfo(FirmwareFilename);
                    }
                    else
                    {
                        FirmwareFileType = FirmwareType.Undefined;
                    }


                    // For each row, Enabled is set when the firmware's target list names the
                    // device model, ignoring case, and WillUpdate is set only when the current
                    // version is lower. For example, a device on 6.1.0 with a 6.2.0 file is
                    // updated, while an equal version gives WillUpdate false.
                    foreach (SftpTask T in SftpTasks)
                    {
                        // Version throws on a string it cannot parse, which the catch below
                        // reports as a failure to open the whole file.
                        Version CurrentVersion = new Version(T.Device.Firmware);

                        if ((FirmwareFileType == FirmwareType.Puf) && (Puf.ContainsDevice(T.Device.ModelName)))
                        {
                            ZI = GetZipInfo(Puf.GetFirmwareZip(T.Device.ModelName));
                        }

                        if (ZI == null)
                        {
                            T.Enabled = false;
                        }
                        else
                        {
                            T.Enabled = ZI.Targets.Any(x => x.Equals(T.Device.ModelName, StringComparison.InvariantCultureIgnoreCase));
                            
                            if (T.Enabled)
                            {
                                T.WillUpdate = (CurrentVersion >= ZI.Version) ? false : true;
                            }
                        }
                    }   
                }
                catch (Exception Ex)
                {
                    MessageBox.Show(String.Format("Unable to open the selected firmare file: {0}\r\n\r\n", FirmwareFilename) +
                        String.Format("{0} - {1}", Ex.GetType().ToString(), Ex.Message), "Unable to open firmware file.");
                    // Clearing the name makes the File.Exists check in StartButton_OnClick fail
                    // until a valid file is chosen.
                    FirmwareFilename = String.Empty;
                    FirmwareFileTextbox.Text = FirmwareFilename;
                }
            }
        }

        /// <summary>
        /// Opens the zip, finds the entry named ~info.ini (ignoring case), decodes it as ASCII and
        /// hands the text to ZipInfo. It returns null when the path does not end in .zip or the
        /// entry is missing, so paths from a .puf must also end in .zip.
        /// </summary>
        private ZipInfo GetZipInfo(string Filename)
        {
            ZipInfo ZI = null;
            using (ZipArchive archive = ZipFile.Open(Filename, ZipArchiveMode.Read))
            {
                ZipArchiveEntry Config = null;

                switch (Path.GetExtension(Filename).ToUpper())
                {
                    case ".ZIP":
                        // Entry.Name ignores folders, so a ~info.ini in any folder matches, and
                        // the first one found is used.
                        Config = archive.Entries.Where(a => a.Name.ToLowerInvariant() == "~info.ini").FirstOrDefault();
                        break;
                    default:
                        return ZI;
                }

                if (Config != null)
                {
                    using (Stream Stream = Config.Open())
                    using (var Memory = new MemoryStream())
                    {
                        Stream.CopyTo(Memory);
                        ZI = new ZipInfo(Encoding.ASCII.GetString(Memory.ToArray()));
                    }


                }
            }
            return ZI;
        }

        /// <summary>
        /// Starts every row with WillUpdate, using that model's zip from the bundle or the single
        /// selected zip, and skips rows with no path or a missing file. StartUpload returns at
        /// once, since its thread does the work.
        /// </summary>
        private void StartButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(FirmwareFilename))
            {
                MessageBox.Show("Firmware file not found!", "Error");
                return;
            }

            foreach (SftpTask T in SftpTasks.Where(d => d.WillUpdate))
            {
                string FirmwareZipfile = string.Empty;

                switch (FirmwareFileType)
                {
                    case FirmwareType.Puf:
                        FirmwareZipfile = Puf.GetFirmwareZip(T.Device.ModelName);
                        break;
                    case FirmwareType.Zip:
                        FirmwareZipfile = FirmwareFilename;
                        break;
                    default:
                        break;
                }

                if (!string.IsNullOrWhiteSpace(FirmwareZipfile))
                {
                    if (File.Exists(FirmwareZipfile))
                    {
                        // The remote name keeps the local file name inside /firmware, the same
                        // folder the upload thread clears of DM-NVX zips.
                        T.StartUpload(FirmwareZipfile, "/firmware/" + Path.GetFileName(FirmwareZipfile), GV.Username, GV.Password);
                    }
                }
            }
        }

        /// <summary>
        /// Each Cancel button's DataContext is its row's SftpTask.
        /// </summary>
        private void SftpTask_CancelOnClick(object sender, RoutedEventArgs e)
        {
            ((sender as Button).DataContext as SftpTask).CancelUpload();
        }

        /// <summary>
        /// Cancels the close while CannotClose is true. Otherwise the timer is stopped before it is
        /// disposed, so no countdown runs after this, and the bundle is released.
        /// </summary>
        private void FirmwareUploadWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CannotClose)
            {
                e.Cancel = true;
                MessageBox.Show("There are transfers/installs in progress");
            }
            else
            {
                if (InstallTimer != null)
                {
                    InstallTimer?.Change(-1, -1);
                    InstallTimer?.Dispose();
                    InstallTimer = null;
                }

                Puf?.Dispose();
                Puf = null;
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread; SftpTasks is not changed after the constructor, so
        /// enumerating it here does not meet a modified collection.
        /// </summary>
        private void UpdateInstallTimes(Object O)
        {
            foreach (SftpTask T in SftpTasks)
            {
                T.UpdateInstallTimeRemaining();
            }
        }

        /// <summary>
        /// Ctrl+E sets WillUpdate only on selected rows that are Enabled, so incompatible devices
        /// stay off; it does force rows already on the same or a newer version.
        /// </summary>
        private void Firmware_EnableSelected(object sender, RoutedEventArgs e)
        {
            foreach (SftpTask T in FirmwareDataGrid.SelectedItems)
            {
                if (T.Enabled == true)
                    T.WillUpdate = true;

            }
        }

        /// <summary>
        /// Ctrl+D clears WillUpdate on every selected row, enabled or not.
        /// </summary>
        private void Firmware_DisableSelected(object sender, RoutedEventArgs e)
        {
            foreach (SftpTask T in FirmwareDataGrid.SelectedItems)
            {
                T.WillUpdate = false;
            }
        }

        /// <summary>
        /// Sends the Attempted count only if at least one install started; IsClosed is set after
        /// the base handler has run.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (FirmwareInstalls > 0)
            {
                AnalyticsEngine.Instance.WriteEvent("General", "FirmwareInstalls", null,
                  new Dictionary<string, double>
                  {
                        {"Attempted", FirmwareInstalls }
                  });
            }

            base.OnClosed(e);
            IsClosed = true;
        }
    }
}
