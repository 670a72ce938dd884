/*
 * Holds what is known about one XIO subscription, a stream offered by an NVX transmitter. Every
 * property setter stores its value and raises PropertyChanged, so bound views update on any
 * change. The device constructor fills the stream details from a transmitter and refuses any other
 * mode. Most properties are left out of JSON output while they hold their default value.
 * SwapPositions exchanges the Position values of two subscriptions.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using Newtonsoft.Json;
using NVXTool;

namespace NVXTool
{
  /// <summary>
  /// Container for information known about an XIO subscription
  /// </summary>
  public class XioSubscription : System.ComponentModel.INotifyPropertyChanged
  {
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so the setters pass no
    /// argument.
    /// </summary>
    protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
    }
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// UniqueId starts non-null, and the device constructor leaves it that way when the device has
    /// no Uuid.
    /// </summary>
    string _UniqueId = "";


    /// <summary>
    /// Json.NET uses a public parameterless constructor when one exists, so deserialized objects
    /// skip the transmitter check.
    /// </summary>
    public XioSubscription()
    {
    }


    /// <summary>
    /// Any mode other than Transmitter throws ArgumentException before any property is set.
    /// </summary>
    public XioSubscription(NvxDevice Device, int Position, string Name = "")
    {
      if (Device.NvxMode == eNvxMode.Transmitter)
      {
        // The address is the device IP placed in an HTTPS ONVIF services path.
        this.Address = $"https://{Device.IpAddress}/onvif/services";
        this.RtspUri = Device.StreamLocation;
        // A device with no primary multicast IP leaves MulticastAddress null rather than throwing.
        this.MulticastAddress = Device.PrimaryMulticastIp?.ToString();
        // SessionName is set before the Name check: its setter copies FriendlyName into the still
        // blank InputName, and a non-blank Name then overwrites it.
        this.SessionName = Device.FriendlyName;
        this.Position = Position;
        // An empty Guid leaves UniqueId at its initial value.
        if (Device.Uuid != System.Guid.Empty)
          this.UniqueId = Device.Uuid.ToString();
        if (!String.IsNullOrWhiteSpace(Name))
        {
          this.InputName = Name;
          return;
        }
      }
      else
        throw new ArgumentException("Device is not a transmitter", nameof(Device));
    }


    string _Address;
    /// <summary>
    /// Address, Position and UniqueId carry no JsonProperty attribute, so they are written even
    /// when they hold their default value.
    /// </summary>
    public string Address
    {
      get => _Address; set
      {
        _Address = value;
        RaisePropertyChanged();
      }
    }


    int _AudioChannels;
    /// <summary>
    /// Ignore drops the property from JSON when it equals its type default, such as 0, false or
    /// null, and leaves it at its default when it is missing on read.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int AudioChannels
    {
      get => _AudioChannels; set
      {
        _AudioChannels = value;
        RaisePropertyChanged();
      }
    }


    string _AudioFormat;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string AudioFormat
    {
      get => _AudioFormat; set
      {
        _AudioFormat = value;
        RaisePropertyChanged();
      }
    }


    int _Bitrate;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int Bitrate
    {
      get => _Bitrate; set
      {
        _Bitrate = value;
        RaisePropertyChanged();
      }
    }


    bool _Encryption;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Encryption
    {
      get => _Encryption; set
      {
        _Encryption = value;
        RaisePropertyChanged();
      }
    }


    int _Fps;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int Fps
    {
      get => _Fps; set
      {
        _Fps = value;
        RaisePropertyChanged();
      }
    }


    string _InputName;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string InputName
    {
      get => _InputName; set
      {
        _InputName = value;
        RaisePropertyChanged();
      }
    }


    bool _IsSyncDetected;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool IsSyncDetected
    {
      get => _IsSyncDetected; set
      {
        _IsSyncDetected = value;
        RaisePropertyChanged();
      }
    }


    string _MulticastAddress;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string MulticastAddress
    {
      get => _MulticastAddress; set
      {
        _MulticastAddress = value;
        RaisePropertyChanged();
      }
    }


    int _Position;
    public int Position
    {
      get => _Position; set
      {
        _Position = value;
        RaisePropertyChanged();
      }
    }


    string _Resolution;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Resolution
    {
      get => _Resolution; set
      {
        _Resolution = value;
        RaisePropertyChanged();
      }
    }


    string _RtspUri;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string RtspUri
    {
      get => _RtspUri; set
      {
        _RtspUri = value;
        RaisePropertyChanged();
      }
    }


    string _SessionName;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string SessionName
    {
      get => _SessionName; set
      {
        _SessionName = value;
        RaisePropertyChanged();

        // This runs on every SessionName set while InputName is blank, so InputName follows
        // SessionName until it gets its own value. The copy goes through the InputName setter,
        // which raises a second PropertyChanged.
        if (String.IsNullOrWhiteSpace(this.InputName))
          this.InputName = this.SessionName;
      }
    }


    string _SnapshotUrl;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string SnapshotUrl
    {
      get => _SnapshotUrl; set
      {
        _SnapshotUrl = value;
        RaisePropertyChanged();
      }
    }


    string _Status;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Status
    {
      get => _Status; set
      {
        _Status = value;
        RaisePropertyChanged();
      }
    }


    string _Transport;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Transport
    {
      get => _Transport; set
      {
        _Transport = value;
        RaisePropertyChanged();
      }
    }


    public string UniqueId
    {
      get => _UniqueId; set
      {
        _UniqueId = value;
        RaisePropertyChanged();
      }
    }


    string _VideoFormat;
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string VideoFormat
    {
      get => _VideoFormat; set
      {
        _VideoFormat = value;
        RaisePropertyChanged();
      }
    }


    /// <summary>
    /// Swaps the positions of the two subscriptions
    /// </summary>
    public static void SwapPositions(XioSubscription A, XioSubscription B)
    {
      // Each assignment goes through the Position setter and raises PropertyChanged. For example,
      // A at 1 and B at 2 end with A at 2 and B at 1. Passing the same object twice leaves its
      // Position unchanged.
      var PositionSwap = A.Position;
      A.Position = B.Position;
      B.Position = PositionSwap;
    }
  }
}
