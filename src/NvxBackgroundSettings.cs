/*
 * Holds a device's background-image settings for data binding: the fit mode, the image source, a
 * wait time, an enabled flag, a status message, and nested Local and Remote option groups. Setting
 * either enum property also rebuilds a companion list of enum/description pairs for a selector to
 * bind to. That list depends on the current value: it holds only Unknown while the value is
 * Unknown, and it gains a Multiple entry only while the value is Multiple. The constructor sets
 * both enums to Unknown so both lists exist from the start. Clone produces an independent copy,
 * and PreviewNameOrPath and PreviewReady are read-only values derived from the other properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    public class NvxBackgroundSettings : INotifyPropertyChanged, ICloneable
    {
        #region Prism Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Null-conditional invoke so raising with no subscribers is a no-op.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName]string PropertyName =null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// The initializer runs after the constructor. Within it, assigning ImageDisplayMode and
        /// HostBackgroundImage rebuilds their lists, and the explicit list copies assigned next
        /// replace those rebuilt lists, so this order matters. Each list is copied into a new List,
        /// and Local and RemoteServer are cloned through their own Clone, so editing the clone does
        /// not change the original's nested objects.
        /// </summary>
        public object Clone()
        {
            return new NvxBackgroundSettings
            {
                ImageDisplayMode = ImageDisplayMode,
                ImageDisplayModeValues = ImageDisplayModeValues != null
                    ? new List<KeyValuePair<Enum, string>>(ImageDisplayModeValues)
                    : null,
                DisplayWaitTimeInSeconds = DisplayWaitTimeInSeconds,
                HostBackgroundImage = HostBackgroundImage,
                HostBackgroundImageValues = HostBackgroundImageValues != null
                    ? new List<KeyValuePair<Enum, string>>(HostBackgroundImageValues)
                    : null,
                IsEnabled = IsEnabled,
                DetailedMessage = DetailedMessage,
                Local = this.Local?.Clone() as LocalSettings,
                RemoteServer = this.RemoteServer?.Clone() as RemoteSettings
            };
        }

        #endregion

        #region General Properties

        private eNvxBackgroundAspect _ImageDisplayMode;
        /// <summary>
        /// The setter stores the value, rebuilds the choice list, and then notifies. Unknown gives
        /// [Unknown]; Stretch gives [Maintain, Stretch, OneToOne]; Multiple gives [Maintain,
        /// Stretch, OneToOne, Multiple]. No equality guard is applied, so setting the same value
        /// still rebuilds and notifies.
        /// </summary>
        public eNvxBackgroundAspect ImageDisplayMode
        {
            get { return _ImageDisplayMode; }
            set
            {
                _ImageDisplayMode = value;

                var availableModes = new List<KeyValuePair<Enum, string>>();
                if (value == eNvxBackgroundAspect.Unknown)
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundAspect.Unknown,
                        StaticUtils.Description(eNvxBackgroundAspect.Unknown)));
                }
                else
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundAspect.Maintain,
                        StaticUtils.Description(eNvxBackgroundAspect.Maintain)));
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundAspect.Stretch,
                        StaticUtils.Description(eNvxBackgroundAspect.Stretch)));
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundAspect.OneToOne,
                        StaticUtils.Description(eNvxBackgroundAspect.OneToOne)));
                }
                if (value == eNvxBackgroundAspect.Multiple)
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundAspect.Multiple,
                        StaticUtils.Description(eNvxBackgroundAspect.Multiple)));
                }
                // Assigned through the property so the list change is announced before the mode
                // change, leaving a bound selector with the new entry available when the selected
                // value arrives.
                ImageDisplayModeValues = availableModes;

                RaisePropertyChanged(nameof(ImageDisplayMode));
            }
        }

        private IEnumerable<KeyValuePair<Enum, string>> _ImageDisplayModeValues;
        /// <summary>
        /// Exposes the current choices as pairs of the enum value and its description text; it is
        /// normally replaced by the two enum setters rather than set directly.
        /// </summary>
        public IEnumerable<KeyValuePair<Enum, string>> ImageDisplayModeValues
        {
            get { return _ImageDisplayModeValues; }
            set
            {
                _ImageDisplayModeValues = value;
                RaisePropertyChanged(nameof(ImageDisplayModeValues));
            }
        }

        private int _DisplayWaitTimeInSeconds;
        public int DisplayWaitTimeInSeconds
        {
            get { return _DisplayWaitTimeInSeconds; }
            set
            {
                // Equality guard: assigning the current value raises no notification.
                if (DisplayWaitTimeInSeconds == value)
                    return;
                _DisplayWaitTimeInSeconds = value;
                RaisePropertyChanged(nameof(DisplayWaitTimeInSeconds));
            }
        }

        private eNvxBackgroundSource _HostBackgroundImage;
        /// <summary>
        /// Mirrors ImageDisplayMode for the source. Unknown gives [Unknown]; Local or Remote gives
        /// [Local, Remote]; Multiple gives [Local, Remote, Multiple].
        /// </summary>
        public eNvxBackgroundSource HostBackgroundImage
        {
            get { return _HostBackgroundImage; }
            set
            {
                _HostBackgroundImage = value;

                var availableModes = new List<KeyValuePair<Enum, string>>();
                if (value == eNvxBackgroundSource.Unknown)
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundSource.Unknown,
                        StaticUtils.Description(eNvxBackgroundSource.Unknown)));
                }
                else
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundSource.Local,
                        StaticUtils.Description(eNvxBackgroundSource.Local)));
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundSource.Remote,
                        StaticUtils.Description(eNvxBackgroundSource.Remote)));
                }
                if (value == eNvxBackgroundSource.Multiple)
                {
                    availableModes.Add(new KeyValuePair<Enum, string>(eNvxBackgroundSource.Multiple,
                        StaticUtils.Description(eNvxBackgroundSource.Multiple)));
                }
                // Set before the HostBackgroundImage notification, for the same reason as the
                // display-mode list.
                HostBackgroundImageValues = availableModes;

                RaisePropertyChanged(nameof(HostBackgroundImage));
            }
        }

        private IEnumerable<KeyValuePair<Enum, string>> _HostBackgroundImageValues;
        public IEnumerable<KeyValuePair<Enum, string>> HostBackgroundImageValues
        {
            get { return _HostBackgroundImageValues; }
            set
            {
                _HostBackgroundImageValues = value;
                RaisePropertyChanged(nameof(HostBackgroundImageValues));
            }
        }

        private bool? _IsEnabled;
        /// <summary>
        /// Nullable, so a binding can see a third state besides true and false; the setter stores
        /// whatever it is given.
        /// </summary>
        public bool? IsEnabled
        {
            get { return _IsEnabled; }
            set
            {
                _IsEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Options used when the source is Local. Clone copies both string references.
        /// </summary>
        public class LocalSettings : INotifyPropertyChanged, ICloneable
        {
            #region Prism Members

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void RaisePropertyChanged([CallerMemberName]string PropertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }

            /// <summary>
            /// A member-wise copy is enough because both fields are strings.
            /// </summary>
            public object Clone()
            {
                return new LocalSettings
                {
                    ImageName = ImageName,
                    PreviewImage = PreviewImage
                };
            }

            #endregion

            #region General properties

            private string _ImageName;
            public string ImageName
            {
                get { return _ImageName; }
                set
                {
                    _ImageName = value;
                    RaisePropertyChanged(nameof(ImageName));
                }
            }

            private string _PreviewImage;
            public string PreviewImage
            {
                get { return _PreviewImage; }
                set
                {
                    _PreviewImage = value;
                    RaisePropertyChanged(nameof(PreviewImage));
                }
            }

            #endregion
        }

        /// <summary>
        /// Options used when the source is not Local. Clone copies all five values member-wise.
        /// </summary>
        public class RemoteSettings : INotifyPropertyChanged, ICloneable
        {
            #region Prism Members

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void RaisePropertyChanged([CallerMemberName]string PropertyName =null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }

            public object Clone()
            {
                return new RemoteSettings
                {
                    IsRefreshImageEnabled = IsRefreshImageEnabled,
                    PreviewImage = PreviewImage,
                    RefreshRateInMinutes = RefreshRateInMinutes,
                    ServerPath = ServerPath,
                    DownloadStatus = DownloadStatus
                };
            }

            #endregion

            #region General properties
            
            private bool? _IsRefreshImageEnabled;
            public bool? IsRefreshImageEnabled
            {
                get { return _IsRefreshImageEnabled; }
                set
                {
                    _IsRefreshImageEnabled = value;
                    RaisePropertyChanged(nameof(IsRefreshImageEnabled));
                }
            }

            private string _PreviewImage;
            public string PreviewImage
            {
                get { return _PreviewImage; }
                set
                {
                    _PreviewImage = value;
                    RaisePropertyChanged(nameof(PreviewImage));
                }
            }

            private int _RefreshRateInMinutes;
            public int RefreshRateInMinutes
            {
                get { return _RefreshRateInMinutes; }
                set
                {
                    // Equality guard: setting the same rate raises no notification.
                    if (RefreshRateInMinutes == value)
                        return;
                    _RefreshRateInMinutes = value;
                    RaisePropertyChanged(nameof(RefreshRateInMinutes));
                }
            }

            private string _ServerPath;
            public string ServerPath
            {
                get { return _ServerPath; }
                set
                {
                    _ServerPath = value;
                    RaisePropertyChanged(nameof(ServerPath));
                }
            }

            private string _DownloadStatus;
            public string DownloadStatus
            {
                get { return _DownloadStatus; }
                set
                {
                    _DownloadStatus = value;
                    RaisePropertyChanged(nameof(DownloadStatus));
                }
            }

            #endregion
        }

        /// <summary>
        /// Starts as a fresh instance, so PreviewNameOrPath can dereference it unless a caller
        /// assigns null.
        /// </summary>
        private LocalSettings _Local = new LocalSettings();
        public LocalSettings Local
        {
            get { return _Local; }
            set
            {
                _Local = value;
                RaisePropertyChanged(nameof(Local));
            }
        }

        /// <summary>
        /// Starts as a fresh instance for the same reason; PreviewNameOrPath reads its PreviewImage
        /// for any non-Local source.
        /// </summary>
        private RemoteSettings _RemoteServer = new RemoteSettings();
        public RemoteSettings RemoteServer
        {
            get { return _RemoteServer; }
            set
            {
                _RemoteServer = value;
                RaisePropertyChanged(nameof(RemoteServer));
            }
        }

        /// <summary>
        /// Setting both enums here fills their choice lists immediately, so a bound selector never
        /// starts with a null list.
        /// </summary>
        public NvxBackgroundSettings()
        {
            HostBackgroundImage = eNvxBackgroundSource.Unknown;
            ImageDisplayMode = eNvxBackgroundAspect.Unknown;
        }

        private string _DetailedMessage;
        public string DetailedMessage
        {
            get { return _DetailedMessage; }
            set
            {
                _DetailedMessage = value;
                RaisePropertyChanged(nameof(DetailedMessage));
                // PreviewReady is computed from DetailedMessage, so its change is announced here
                // as well.
                RaisePropertyChanged(nameof(PreviewReady));
            }
        }
        /// <summary>
        /// Any source other than Local, including Unknown and Multiple, yields
        /// RemoteServer.PreviewImage. Local yields Local.ImageName rather than Local.PreviewImage.
        /// </summary>
        public string PreviewNameOrPath
        {
            get
            {
                if (this.HostBackgroundImage != eNvxBackgroundSource.Local)
                    return this.RemoteServer.PreviewImage;
                return this.Local.ImageName;
            }
        }
        /// <summary>
        /// True only when the message contains "Image ready" as an exact, case-sensitive substring;
        /// a null message gives false.
        /// </summary>
        public bool PreviewReady => DetailedMessage?.Contains("Image ready") ?? false;

        #endregion
    }
}
