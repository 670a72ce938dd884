/*
 * Defines the shared contracts and value sets for talking to devices and showing their state.
 * IDeviceConnection is a connection that callers open, close, send strings over and watch through
 * two events. IErrorLog exposes an ErrorLogger. The enums model device settings and status. Many
 * members carry a System.ComponentModel Description attribute with display text, which reflection
 * reads per member; members without one have no display text of their own. Unknown is -1 in most
 * enums, but it is 0 in eNvxStreamEncodingType, eNvxTestResolution and eNvxBitrateMode, and
 * CertType and eNvxCertificateType have no Unknown at all.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.ComponentModel;

namespace NVXTool
{
    /// <summary>
    /// Callers Connect, check IsConnected, SendData and then Disconnect, and subscribe to
    /// OnConnection and OnDataReceived for connection changes and incoming data. The interface
    /// exposes no other way to receive data.
    /// </summary>
    public interface IDeviceConnection
    {
        void Connect();
        void Disconnect();
        /// <summary>
        /// Outgoing data is a string, so an implementation chooses how the text becomes bytes on
        /// the wire.
        /// </summary>
        void SendData(string Data);
        bool IsConnected { get; }
        event EventHandler<ConnectEventArgs> OnConnection;
        event EventHandler<DataEventArgs> OnDataReceived;
    }
    
    /// <summary>
    /// The values are implicit (OnlyCA = 0, SelfSigned = 1, AnyCert = 2) and run from strictest to
    /// most permissive. Reordering or inserting members changes the number any stored setting maps
    /// to.
    /// </summary>
    public enum CertType
    {
        [Description("Valid CA Certs Only")]
        OnlyCA,
        [Description("Valid CA + Self Signed")]
        SelfSigned,
        [Description("Any Certificate")]
        AnyCert
    };

    /// <summary>
    /// Lets a component hand out its ErrorLogger through the interface without exposing its
    /// concrete type.
    /// </summary>
    public interface IErrorLog
    {
        ErrorLogger ErrorLog { get; }
    }

    /// <summary>
    /// The numbers are not contiguous: 0, 1, 16 and 17, with -1 for Unknown. Casting a raw value
    /// such as 2 gives an unnamed enum value, not Unknown, so Enum.IsDefined is the way to detect
    /// values outside this list.
    /// </summary>
    public enum eNvxAudioFormat
    {
        [Description("None")]
        NoAudio = 0,
        [Description("L-PCM")]
        Lpcm = 1,
        [Description("LBR Compressed")]
        LbrCompressed = 16,
        [Description("HBR Compressed")]
        HbrCompressed = 17,
        [Description("Unknown")]
        Unknown = -1,
    }

    /// <summary>
    /// Values 1 to 4 match eNvxAudioSource and eNvxAudioSourceMode, so casting USB_C1 (3) to either
    /// gives USB_C1. From 5 on they differ: Stream (5) casts to AnalogAudio. None and Stream have
    /// no Description attribute.
    /// </summary>
    public enum eNvxVideoSource
    {
        None = 0,
        [Description("Input 1")]
        Input1 = 1,
        [Description("Input 2")]
        Input2 = 2,
        [Description("USB C1")]
        USB_C1 = 3,
        [Description("USB C2")]
        USB_C2 = 4,
        Stream = 5,
        Unknown = -1,
    }

    /// <summary>
    /// The numbering skips 1, so Off = 0 is followed directly by SmpteColorBars = 2, and casting 1
    /// gives an unnamed value.
    /// </summary>
    public enum eNvxTestPattern
    {
        Unknown = -1,
        Off = 0,
        [Description("SMPTE ColorBars")]
        SmpteColorBars = 2,
        Black = 3,
        White = 4,
        [Description("Vertical Lines")]
        VerticalLines = 5,
        Grid = 6,
        [Description("Color Bars")]
        ColorBars = 7,
        [Description("Gray Gradient")]
        GrayGradient = 8,
        [Description("RGB Gradient")]
        RgbGradient = 9,
        [Description("Frequency Adjust")]
        FrequencyAdjust = 10,
    }

    /// <summary>
    /// Multiple (-2) is kept apart from Unknown (-1). Neither member has a Description.
    /// </summary>
    public enum eNvxBackgroundSource
    {
        Multiple = -2,
        Unknown = -1,
        Local = 0,
        Remote = 1,
    }

    /// <summary>
    /// Every member has a Description, so display text exists even for the Multiple and Unknown
    /// sentinels. OneToOne shows as "1:1".
    /// </summary>
    public enum eNvxBackgroundAspect
    {
        [Description("Multiple")]
        Multiple = -2,
        [Description("Unknown")]
        Unknown = -1,
        [Description("Maintain")]
        Maintain = 0,
        [Description("Stretch")]
        Stretch = 1,
        [Description("1:1")]
        OneToOne = 2,
    }

    /// <summary>
    /// Declaration order does not set the values: Receiver is 0 even though Transmitter is listed
    /// first. Enum.GetValues sorts by the unsigned value, so it returns Receiver, Transmitter, then
    /// Unknown, since -1 sorts as the largest.
    /// </summary>
    public enum eNvxMode
    {
        Transmitter = 1,
        Receiver = 0,
        Unknown = -1,
    }

    /// <summary>
    /// Because Unknown is 0, default(eNvxStreamEncodingType), for example in an unassigned field,
    /// reads as Unknown. PixelPerfect = 1 and LC = 2 match the eNvxSupportedCodecs bits, so a cast
    /// turns an encoding into its single flag.
    /// </summary>
    public enum eNvxStreamEncodingType
    {
        Unknown = 0,
        [Description("Pixel Perfect")]
        PixelPerfect = 1,
        /// <summary>
        /// The display text for LC is "D10/D20", not the member name.
        /// </summary>
        [Description("D10/D20")]
        LC = 2,
    }

    /// <summary>
    /// Insert and Extract take implicit values 0 and 1.
    /// </summary>
    public enum eNvxAudioMode
    {
        Insert,
        Extract,
        Unknown = -1,
    }

    /// <summary>
    /// 0 means no audio is selected. SecondaryStreamAudio shows as the AES67 text, and Unknown has
    /// no Description.
    /// </summary>
    public enum eNvxAudioSource
    {
        [Description("No Audio Selected")]
        NoAudioSelected = 0,
        [Description("Input 1")]
        Input1 = 1,
        [Description("Input 2")]
        Input2 = 2,
        [Description("USB C1")]
        USB_C1 = 3,
        [Description("USB C2")]
        USB_C2 = 4,
        [Description("Analog")]
        AnalogAudio = 5,
        [Description("Primary Stream Audio")]
        PrimaryStreamAudio = 6,
        [Description("DM NAX(AES67) Audio")]
        SecondaryStreamAudio = 7,
        Unknown = -1,
    }

    /// <summary>
    /// This enum uses the same numbers as eNvxAudioSource except 0, which here is
    /// AudioFollowsVideo. A cast between the two enums turns NoAudioSelected into
    /// AudioFollowsVideo.
    /// </summary>
    public enum eNvxAudioSourceMode
    {
        [Description("Audio Follows Video")]
        AudioFollowsVideo = 0,
        [Description("Input 1")]
        Input1 = 1,
        [Description("Input 2")]
        Input2 = 2,
        [Description("USB C1")]
        USB_C1 = 3,
        [Description("USB C2")]
        USB_C2 = 4,
        [Description("Analog")]
        AnalogAudio = 5,
        [Description("Primary Stream Audio")]
        PrimaryStreamAudio = 6,
        [Description("DM NAX(AES67) Audio")]
        SecondaryStreamAudio = 7,
        [Description("Unknown")]
        Unknown = -1,
    }

    /// <summary>
    /// NoEntries is 0, so an empty table is a distinct state from AllOnline, and SomeOffline covers
    /// a partly reachable table.
    /// </summary>
    public enum eNvxIpTableState
    {
               NoEntries = 0,
        AllOnline = 1,
        SomeOffline = 2,
        Unknown = -1,
    }

    /// <summary>
    /// Values run from -1 (NotApplicable) and 0 (Auto) upward with gaps, for example from 1 to 3
    /// and from 75 to 87. Iterating by incrementing an int therefore hits unnamed values;
    /// Enum.GetValues lists only the named ones.
    /// </summary>
    public enum eNvxScalerResolution
    {
        [Description("Not Applicable")]
        NotApplicable = -1,
        [Description("Auto")]
        Auto = 0,
        [Description("640x480@60")]
        PC_640x480 = 1,
        [Description("720x480@60")]
        Video_480p60 = 3,
        [Description("720x576@50")]
        Video_576p50 = 5,
        [Description("800x600@60")]
        PC_800x600 = 6,
        [Description("848x480@60")]
        PC_848x480 = 7,
        [Description("1024x768@60")]
        PC_1024x768 = 8,
        [Description("1280x720@50")]
        Video_720p50 = 9,
        [Description("1280x720@60")]
        Video_720p60 = 10,
        [Description("1280x768@60")]
        PC_1280x768 = 11,
        [Description("1280x768@60RB")]
        PC_1280x768_RB = 12,
        [Description("1280x800@60")]
        PC_1280x800 = 13,
        [Description("1280x800@60RB")]
        PC_1280x800_RB = 14,
        [Description("1280x960@60")]
        PC_1280x960 = 15,
        [Description("1280x1024@60")]
        PC_1280x1024 = 16,
        [Description("1360x768@60")]
        PC_1360x768 = 17,
        [Description("1400x1050@60")]
        PC_1400x1050 = 20,
        [Description("1400x1050@60RB")]
        PC_1400x1050_RB = 21,
        [Description("1440x900@60")]
        PC_1440x900 = 22,
        [Description("1440x900@60RB")]
        PC_1440x900_RB = 23,
        [Description("1600x900@60RB")]
        PC_1600x900_RB = 24,
        [Description("1600x1200@60")]
        PC_1600x1200 = 25,
        [Description("1680x1050@60")]
        PC_1680x1050 = 26,
        [Description("1680x1050@60RB")]
        PC_1680x1050_RB = 27,
        [Description("1920x1080@24")]
        Video_1080p24 = 30,
        [Description("1920x1080@50")]
        Video_1080p50 = 31,
        [Description("1920x1080@60")]
        Video_1080p60 = 32,
        [Description("1920x1200@60RB")]
        PC_1920x1200_RB = 33,
        [Description("2048x1080@24")]
        DCI_1080p24 = 34,
        [Description("2048x1152@60")]
        PC_2048x1152 = 35,
        [Description("2048x1080@60")]
        DCI_1080p60 = 36,
        [Description("1792x1344@60")]
        PC_1792x1344 = 37,
        [Description("1856x1392@60")]
        PC_1856x1392 = 38,
        [Description("1920x1440@60")]
        PC_1920x1440 = 39,
        [Description("2048x1536@60")]
        PC_2048x1536 = 40,
        [Description("2560x1080@60PC")]
        PC_2560x1080 = 41,
        [Description("2560x1440@60")]
        PC_2560x1440 = 42,
        [Description("2560x1600@60RB")]
        PC_2560x1600_RB = 43,
        [Description("3840x2160@24")]
        Video_2160p24 = 44,
        [Description("3840x2160@25")]
        Video_2160p25 = 45,
        [Description("3840x2160@30")]
        Video_2160p30 = 46,
        [Description("4096x2160@24")]
        DCI_2160p24 = 47,
        [Description("4096x2160@25")]
        DCI_2160p25 = 48,
        [Description("4096x2160@30")]
        DCI_2160p30 = 49,
        [Description("3840x2160@50")]
        Video_2160p50 = 50,
        [Description("3840x2160@60")]
        Video_2160p60 = 51,
        [Description("4096x2160@50")]
        DCI_2160p50 = 52,
        [Description("4096x2160@60")]
        DCI_2160p60 = 53,
        [Description("1680x720@24")]
        Anamorphic_720p24 = 55,
        [Description("1680x720@25")]
        Anamorphic_720p25 = 56,
        [Description("1680x720@30")]
        Anamorphic_720p30 = 57,
        [Description("1680x720@50")]
        Anamorphic_720p50 = 58,
        [Description("1680x720@60")]
        Anamorphic_720p60 = 59,
        [Description("2560x1080@24")]
        Anamorphic_1080p24 = 60,
        [Description("2560x1080@25")]
        Anamorphic_1080p25 = 61,
        [Description("2560x1080@30")]
        Anamorphic_1080p30 = 62,
        [Description("2560x1080@50")]
        Anamorphic_1080p50 = 63,
        [Description("2560x1080@60")]
        Anamorphic_1080p60 = 64,
        [Description("1920x1080@30")]
        Video_1080p30 = 65,
        [Description("1920x1080@25")]
        Video_1080p25 = 66,
        /// <summary>
        /// From here to PC_2560x1440p120 the text puts "p" before "@", so splitting
        /// "1920x1080p@100" at 'x' and '@' gives "1080p" as the height. Other entries append RB or
        /// PC after the rate.
        /// </summary>
        [Description("1920x1080p@100")]
        Video_1080p100 = 67,
        [Description("1920x1080p@100PC")]
        PC_1920x1080p100 = 68,
        [Description("1920x1080p@120")]
        Video_1080p120 = 69,
        [Description("1920x1080p@120PC")]
        PC_1920x1080p120 = 70,
        [Description("1920x1080p@144")]
        PC_1920x1080p144 = 71,
        [Description("1920x1080p@165")]
        PC_1920x1080p165 = 72,
        [Description("1920x1080p@240")]
        PC_1920x1080p240 = 73,
        [Description("2560x1440p@100")]
        PC_2560x1440p100 = 74,
        [Description("2560x1440p@120")]
        PC_2560x1440p120 = 75,
        [Description("5120x2160@25")]
        PC_5120x2160p25 = 87,
        [Description("5120x2160@30")]
        PC_5120x2160p30 = 88,
        [Description("3440x1440@50")]
        PC_3440x1440p50 = 110,
        [Description("3440x1440@60")]
        PC_3440x1440p60 = 111,
        [Description("3840x1600@50")]
        PC_3840x1600p50 = 114,
        [Description("3840x1600@60")]
        PC_3840x1600p60 = 115,
        [Description("3840x1620@50")]
        PC_3840x1620p50 = 116,
        [Description("3840x1620@60")]
        PC_3840x1620p60 = 117,
        [Description("5120x1440@50")]
        PC_5120x1440p50 = 118,
        [Description("5120x1440@60")]
        PC_5120x1440p60 = 119,
        [Description("5120x2880@25")]
        PC_5120x2880p25 = 120,
        [Description("5120x2880@30")]
        PC_5120x2880p30 = 121,
        // Assumed, because the code gives neither: the AutoScale values are numbered from 200 on,
        // clear of every value above, and their descriptions are ours. They do not read
        // "WxH@rate", so the refresh-rate filters leave them out.
        [Description("AutoScale Native")]
        AutoScaleNative = 200,
        [Description("AutoScale 720x480p")]
        AutoScale720x480P = 201,
        [Description("AutoScale 720x480i")]
        AutoScale720x480I = 202,
        [Description("AutoScale 720x576p")]
        AutoScale720x576P = 203,
        [Description("AutoScale 720x576i")]
        AutoScale720x576I = 204,
        [Description("AutoScale 1280x720 24Hz")]
        AutoScale1280x720_24 = 205,
        [Description("AutoScale 1280x720 25Hz")]
        AutoScale1280x720_25 = 206,
        [Description("AutoScale 1280x720 30Hz")]
        AutoScale1280x720_30 = 207,
        [Description("AutoScale 1280x720 50Hz")]
        AutoScale1280x720_50 = 208,
        [Description("AutoScale 1280x720 60Hz")]
        AutoScale1280x720_60 = 209,
        [Description("AutoScale 1344x756")]
        AutoScale1344x756 = 210,
        [Description("AutoScale 1360x768 25Hz")]
        AutoScale1360x768_25 = 211,
        [Description("AutoScale 1360x768 30Hz")]
        AutoScale1360x768_30 = 212,
        [Description("AutoScale 1360x768 50Hz")]
        AutoScale1360x768_50 = 213,
        [Description("AutoScale 1360x768 60Hz")]
        AutoScale1360x768_60 = 214,
        [Description("AutoScale 1366x768 25Hz")]
        AutoScale1366x768_25 = 215,
        [Description("AutoScale 1366x768 30Hz")]
        AutoScale1366x768_30 = 216,
        [Description("AutoScale 1366x768 50Hz")]
        AutoScale1366x768_50 = 217,
        [Description("AutoScale 1366x768 60Hz")]
        AutoScale1366x768_60 = 218,
        [Description("AutoScale 1024x768 25Hz")]
        AutoScale1024x768_25 = 219,
        [Description("AutoScale 1024x768 30Hz")]
        AutoScale1024x768_30 = 220,
        [Description("AutoScale 1024x768 50Hz")]
        AutoScale1024x768_50 = 221,
        [Description("AutoScale 1024x768 60Hz")]
        AutoScale1024x768_60 = 222,
        [Description("AutoScale 1280x800 24Hz")]
        AutoScale1280x800_24 = 223,
        [Description("AutoScale 1280x800 25Hz")]
        AutoScale1280x800_25 = 224,
        [Description("AutoScale 1280x800 30Hz")]
        AutoScale1280x800_30 = 225,
        [Description("AutoScale 1280x800 50Hz")]
        AutoScale1280x800_50 = 226,
        [Description("AutoScale 1280x800 60Hz")]
        AutoScale1280x800_60 = 227,
        /// <summary>
        /// In this run and at AutoScale1440x900_RB5024, the member names end in RB50 plus a rate,
        /// while the descriptions give only the rate in Hz and "RB".
        /// </summary>
        [Description("AutoScale 1280x800 23Hz RB")]
        AutoScale1280x800_RB5023 = 228,
        [Description("AutoScale 1280x800 24Hz RB")]
        AutoScale1280x800_RB5024 = 229,
        [Description("AutoScale 1280x800 30Hz RB")]
        AutoScale1280x800_RB5030 = 230,
        [Description("AutoScale 1280x800 50Hz RB")]
        AutoScale1280x800_RB5050 = 231,
        [Description("AutoScale 1280x800 60Hz RB")]
        AutoScale1280x800_RB5060 = 232,
        [Description("AutoScale 1400x1050 25Hz")]
        AutoScale1400x1050_25 = 233,
        [Description("AutoScale 1400x1050 30Hz")]
        AutoScale1400x1050_30 = 234,
        [Description("AutoScale 1400x1050 50Hz")]
        AutoScale1400x1050_50 = 235,
        [Description("AutoScale 1400x1050 60Hz")]
        AutoScale1400x1050_60 = 236,
        [Description("AutoScale 1440x900 24Hz RB")]
        AutoScale1440x900_RB5024 = 237,
        [Description("AutoScale 1440x900 25Hz")]
        AutoScale1440x900_25 = 238,
        [Description("AutoScale 1440x900 30Hz")]
        AutoScale1440x900_30 = 239,
    }

    /// <summary>
    /// Auto is 0, the default for this enum, and Unknown is -1.
    /// </summary>
    public enum eNvxEdidType
    {
        Unknown = -1,
        Auto = 0,
        System = 1,
        Custom = 2,
    }

    /// <summary>
    /// Unknown is 0 here, so an unset value reads as Unknown. Each Description gives the
    /// resolution, rate, colour format and bit depth of its pattern.
    /// </summary>
    public enum eNvxTestResolution
    {
        Unknown = 0,
        [Description("3840x2160p60 RGB 8-bit")]
        Video_4K60_RGB_8b = 1,
        [Description("3840x2160p60 Y420 8-bit")]
        Video_4K60_Y420_8b = 2,
        [Description("3840x2160p30 RGB 8-bit")]
        Video_4K30_RGB_8b = 3,
        [Description("1920x1080p60 RGB 8-bit")]
        Video_1080p60_RGB_8b = 4,
        [Description("720p60 RGB 8-bit")]
        Video_720p60_RGB_8b = 5,
    }


    /// <summary>
    /// Automatic is 0, so a default value of this type reads as Automatic, not Unknown.
    /// </summary>
    public enum eNvxSecondaryStreamMode
    {
        Automatic = 0,
        Manual = 1,
        Disabled = 2,
        Unknown = -1,
    }

    /// <summary>
    /// Each value equals its version number, so (int)v3 is 3 and (int)v2 is 2.
    /// </summary>
    public enum eNvxIgmpVersion
    {
        v3 = 3,
        v2 = 2,
        Unknown = -1,
    }

    /// <summary>
    /// The values are implicit, 0 for Root to 3 for WebServer. Inserting a member shifts every
    /// member after it.
    /// </summary>
    public enum eNvxCertificateType
    {
        Root,
        Intermediate,
        Machine,
        WebServer
    }

    /// <summary>
    /// The bits combine, so PixelPerfect | LC is 3, which has no member name. Test membership with
    /// HasFlag or a bitwise AND. No member is 0, so an empty set has no name either.
    /// </summary>
    [Flags]
    public enum eNvxSupportedCodecs
    {
        PixelPerfect = 1,
        LC = 1 << 1,
    }

    /// <summary>
    /// Connecting is 3, after Paused, so comparisons by number do not follow the order in which a
    /// stream moves through these states.
    /// </summary>
    public enum eNvxSteamStatus
    {
        Stopped = 0,
        Started = 1,
        Paused = 2,
        Connecting = 3,
        Unknown = -1,
    }

    /// <summary>
    /// Unknown is 0, so an unassigned value reads as Unknown, not as one of the three modes.
    /// </summary>
    public enum eNvxBitrateMode
    {
        Unknown = 0,
        Fixed = 1,
        Adaptive = 2,
        Variable = 3,
    }

    /// <summary>
    /// Layer2 is 0 and Layer3 is 1, so the number is not the layer.
    /// </summary>
    public enum eNvxUsbLayer
    {
        Layer2 = 0,
        Layer3 = 1,
        Unknown = -1,
    }
    /// <summary>
    /// Local and Remote take implicit values 0 and 1.
    /// </summary>
    public enum eNvxUsbMode
    {
        Local,
        Remote,
        Unknown = -1,
    }

    /// <summary>
    /// InvalidLength, InvalidCharacter and PairFailed take 1, 2 and 3 from their position, so
    /// inserting a member before them renumbers them.
    /// </summary>
    public enum eNvxUsbStatus
    {
        NoError = 0, // no error
        InvalidLength,
        InvalidCharacter,
        PairFailed,
        Unknown = -1,
    }

    /// <summary>
    /// Values -3 to -1 are sentinels, and 0 to 3 are settings. Only the four settings also carry an
    /// AvioV2Description, so each of them has two display texts, such as "HDCP 2.2" and "HDCP 2.x
    /// Support" for HDCP22.
    /// </summary>
    public enum eNvxHdcpCapability
    {
        [Description("N/A")]
        NA = -3,
        [Description("(Multiple)")]
        Multiple = -2,
        [Description("Unknown")]
        Unknown = -1,
        [Description("Disabled")]
        [AvioV2Description("HDCP Support Off")]
        Disabled = 0,
        [Description("Auto")]
        [AvioV2Description("Auto")]
        Auto = 1,
        [Description("HDCP 1.4")]
        [AvioV2Description("HDCP 1.4 Support")]
        HDCP14 = 2,
        [Description("HDCP 2.2")]
        [AvioV2Description("HDCP 2.x Support")]
        HDCP22 = 3,
    }

    /// <summary>
    /// The statuses fall into two numbered groups: 0 to 3 for downstream readiness and 50 to 55 for
    /// authentication results. Values 4 to 49 have no name.
    /// </summary>
    public enum eNvxHdcpStatus
    {
        [Description("Not Required")]
        HDCPnotRequired = 0,
        [Description("Downstream Not Ready")]
        DownstreamNotReady = 1,
        [Description("Downstream Ready")]
        DownstreamReady = 2,
        [Description("Downstream Ready Timeout")]
        DownstreamReadyTimeout = 3,
        [Description("Unauthenticated")]
        Unauthenticated = 50,
        [Description("Device Count Exceeded")]
        DeviceCountExceeded = 51,
        [Description("Cascade Depth Exceeded")]
        CascadeDepthExceeed = 52,
        [Description("Authenticated")]
        Authenticated = 53,
        [Description("No Receiver Downstream")]
        NoReceiverDownstream = 54,
        [Description("Non HDCP Receiver")]
        NonHdcpReceiver = 55,

    }
}
