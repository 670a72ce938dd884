/*
 * Applies a parsed JSON status report from the device to this NvxDevice's properties, collections
 * and events. ProcessJObject works through the "Device" object in a fixed order of sections. Each
 * section is guarded by a type or presence check, and most absent values leave the stored state
 * unchanged. Later sections depend on values set earlier in the same call: the EDID lists feed the
 * current-EDID lookups, the device mode chooses between the receiver and transmitter sections, and
 * the firmware version picks the NAX stream key and the IP table layout. Once the device state is
 * applied, the results of the first action become reboot or action-result events.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NVXTool;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Resources;
using System.Text;
using static NVXTool.NvxDevice;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        /// <summary>
        /// Applies one status report to this device's model. The "Device" object updates state
        /// section by section, and then the "Actions" array raises events. Every exception is
        /// caught below and recorded in ErrorLog, so a failing section ends processing of the rest
        /// of the report, including Actions. Changes made before the failure are kept.
        /// </summary>
        public void ProcessJObject(JObject Json)
        {
            // Process the data
            try
            {
                // All device state lives under "Device". When a report has no "Device" property,
                // or holds a non-object there, processing goes straight to the Actions block
                // below.
                if (Json["Device"] is JObject Json1)
                {
                    #region EdidMgmnt

                    // EDID list updates run first so that the CurrentEdid lookups in the AvioV2
                    // inputs further down can already find EDIDs added by the same report.
                    if (Json1["EdidMgmnt"] is JObject EdidMgmnt)
                    {
                        foreach (JProperty P in EdidMgmnt.Properties())
                        {
                            // The type starts as Unknown. Any property name other than the three
                            // list names below stays Unknown and is skipped by the check that
                            // follows, so it is not added under a wrong type.
                            eNvxEdidType EdidListType = eNvxEdidType.Unknown;

                            switch (P.Name)
                            {
                                case "CopyEdidList":
                                    EdidListType = eNvxEdidType.Auto;
                                    break;
                                case "CustomEdidList":
                                    EdidListType = eNvxEdidType.Custom;
                                    break;
                                case "SystemEdidList":
                                    EdidListType = eNvxEdidType.System;
                                    break;
                            }

                            // Only the three recognised lists reach the per-entry loop. Other
                            // EdidMgmnt properties have no effect.
                            if (EdidListType != eNvxEdidType.Unknown)
                            {
                                // Each child of the list is read as a JProperty keyed by the EDID
                                // name, so the list value has to be a JSON object. Each key's
                                // value is itself an object describing one EDID.
                                foreach (JProperty EdidListEntry in P.Value)
                                {
                                    if (EdidListEntry.Value is JObject EdidListEntryJObject)
                                    {
                                        // An entry whose object has no properties marks a removed
                                        // EDID. Its key, not a Name field, is matched, and every
                                        // match is removed from every HDMI input's list. An empty
                                        // object has no Name property, so the add step below does
                                        // nothing for it.
                                        if (EdidListEntryJObject.Count == 0)
                                        {
                                            // Deleted

                                            foreach (HdmiInput Input in HdmiInputs)
                                            {
                                                // ToList takes a snapshot of the matches first.
                                                // Removing items from EdidList while enumerating the
                                                // same list through Where would invalidate that
                                                // enumeration.
                                                foreach (Edid Edid in Input.EdidList.Where(e => e.Name == EdidListEntry.Name).ToList())
                                                {
                                                    Input.EdidList.Remove(Edid);
                                                }
                                            }
                                        }

                                        // Name is null when the entry has no Name property, and
                                        // then nothing is added.
                                        string Name = EdidListEntryJObject.Property("Name")?.Value.ToString();

                                        if(!string.IsNullOrWhiteSpace(Name))
                                        {
                                            // One Edid instance is created here and shared by
                                            // every input that lacks it.
                                            Edid Edid = Edid.CreateEdid(Name, EdidListType);

                                            foreach (HdmiInput Input in HdmiInputs)
                                            {
                                                // Contains decides duplicates with Edid's own
                                                // equality. A repeated report therefore does not add
                                                // a second entry to an input whose list already
                                                // holds an equal EDID.
                                                if (!Input.EdidList.Contains(Edid))
                                                {
                                                    Input.EdidList.Add(Edid);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion EdidMgmnt

                    #region AvioV2

                    // Any AvioV2 object marks the device as using that layout. This method sets
                    // the flag but never clears it. The flag later stops the AudioVideoInputOutput
                    // scaler parsing for receivers.
                    if (Json1["AvioV2"] is JObject AvioV2)
                    {
                        UsesAvioV2 = true;

                        // Outputs are read first and then Inputs. Both subsections are optional
                        // and independent.
                        if (AvioV2["Outputs"] is JObject Outputs)
                        {
                            // Output 1

                            for (int i = 0; i < 1; i++)
                            {
                                // The loop runs only for i = 0, so the key is always "Output1" and
                                // only the first output is read. The null-conditional chain yields
                                // null when any level is missing, and the port is then skipped
                                // without error.
                                if (Outputs[string.Format("Output{0}", i + 1)]?["OutputInfo"]?["Ports"]?["Port1"] is JObject Port)
                                {
                                    // Expects HdmiOutputs to have an element at index 0. Indexing
                                    // an empty list throws, and the catch at the end records it.
                                    HdmiOutput Output = HdmiOutputs[i];

                                    // Only the property names listed in the switch are applied.
                                    // Each value goes through TryParse, so an unparsable value
                                    // leaves the previous value of that output property in place.
                                    foreach (JProperty P in Port.Properties())
                                    {
                                        switch (P.Name)
                                        {
                                            case "IsSinkConnected":
                                                if (bool.TryParse(P.Value.ToString(), out bool hpdi))
                                                {
                                                    Output.HotPlugDetected = hpdi;
                                                }
                                                break;
                                            case "IsInterlacedDetected":
                                                if (bool.TryParse(P.Value.ToString(), out bool i1))
                                                {
                                                    Output.Interlaced = i1;
                                                }
                                                break;
                                            case "HorizontalResolution":
                                                if (int.TryParse(P.Value.ToString(), out int hr))
                                                {
                                                    Output.HorizontalPixels = hr;
                                                }
                                                break;
                                            case "VerticalResolution":
                                                if (int.TryParse(P.Value.ToString(), out int vr))
                                                {
                                                    Output.VerticalPixels = vr;
                                                }
                                                break;
                                            case "FramesPerSecond":
                                                if (int.TryParse(P.Value.ToString(), out int fr))
                                                {
                                                    Output.FrameRate = fr;
                                                }
                                                break;
                                            case "VideoTimeout":
                                                if (int.TryParse(P.Value.ToString(), out int t))
                                                {
                                                    Output.VideoTimeout = t;
                                                }
                                                break;
                                            case "VideoOutputTimeoutDisabled":
                                                if (bool.TryParse(P.Value.ToString(), out bool t2))
                                                {
                                                    Output.VideoOutputTimeoutDisabled = t2;
                                                }
                                                break;
                                            // The Digital case reads its nested values through
                                            // Port["Digital"] instead of P.Value. Both refer to
                                            // the same token, so the HDCP state and downstream
                                            // EDID are read once, when the loop reaches the
                                            // Digital property.
                                            case "Digital":

                                                // HDCP-in Status
                                                if (Enum.TryParse(Port["Digital"]?["HdcpState"]?.ToString(), out eNvxHdcpStatus s))
                                                {
                                                    // This Enum.TryParse is case-sensitive. HdcpState
                                                    // must exactly match an eNvxHdcpStatus member name,
                                                    // or be a numeric string, to replace the current
                                                    // status.
                                                    Output.HdcpStatus = s;
                                                }

                                                // EDID

                                                if (Port["Digital"]?["DownstreamEdid"] is JObject DownstreamEdid)
                                                {
                                                    // Only Manufacturer and PrefTiming are copied, as
                                                    // raw strings. Other downstream EDID fields are
                                                    // ignored.
                                                    foreach (JProperty EdidProp in DownstreamEdid.Properties())
                                                    {
                                                        switch (EdidProp.Name)
                                                        {
                                                            case "Manufacturer":
                                                                Output.EdidManufacturer = EdidProp.Value.ToString();
                                                                break;
                                                            case "PrefTiming":
                                                                Output.EdidPreferredTiming = EdidProp.Value.ToString();
                                                                break;
                                                        }
                                                    }
                                                }

                                                break;
                                        }
                                    }
                                }

                                // The scaler index is parsed with int.Parse and cast straight to
                                // eNvxScalerResolution. A non-numeric value throws, and a number
                                // with no matching member is still stored as that numeric enum
                                // value. The Device Mode section runs afterwards and overrides
                                // this with NotApplicable for a transmitter.
                                if (Outputs[string.Format("Output{0}", i + 1)]?["OutputInfo"]?["Scaler"] is JObject OutputScaler)
                                {
                                    if(OutputScaler.Property("UserResolutionIndex") is JProperty UserResolutionIndex)
                                    {
                                        ScalerResolution = (eNvxScalerResolution)int.Parse(UserResolutionIndex.Value.ToString());
                                    }
                                }
                            }
                        }

                        if (AvioV2["Inputs"] is JObject Inputs)
                        {
                            foreach (JProperty P in Inputs.Properties())
                            {
                                // The input number is the key with "Input" removed: "Input2" gives
                                // 2, which maps to HdmiInputs index 1. If the remainder is not an
                                // integer, int.Parse throws.
                                int inputNum = int.Parse(P.Name.Replace("Input", ""));
                                // ElementAtOrDefault returns null for a number beyond the known
                                // inputs or below 1, so reports for inputs that this device object
                                // does not hold are ignored.
                                HdmiInput Input = HdmiInputs.ElementAtOrDefault(inputNum - 1);

                                if (Input != null)
                                {
                                    if (P.Value is JObject P2)
                                    {
                                        if (P2["InputInfo"]?["Ports"]?["Port1"] is JObject Port)
                                        {
                                            // Only the listed port properties are applied. As with
                                            // the output, an unparsable value keeps the stored
                                            // one.
                                            foreach (JProperty P3 in Port.Properties())
                                            {
                                                switch (P3.Name)
                                                {
                                                    case "IsSyncDetected":
                                                        if (bool.TryParse(P3.Value.ToString(), out bool sync))
                                                        {
                                                            Input.SyncDetected = sync;
                                                        }
                                                        break;
                                                    case "IsInterlacedDetected":
                                                        if (bool.TryParse(P3.Value.ToString(), out bool i1))
                                                        {
                                                            Input.Interlaced = i1;
                                                        }
                                                        break;
                                                    case "HorizontalResolution":
                                                        if (int.TryParse(P3.Value.ToString(), out int hr))
                                                        {
                                                            Input.HorizontalPixels = hr;
                                                        }
                                                        break;
                                                    case "VerticalResolution":
                                                        if (int.TryParse(P3.Value.ToString(), out int vr))
                                                        {
                                                            Input.VerticalPixels = vr;
                                                        }
                                                        break;
                                                    case "FramesPerSecond":
                                                        if (int.TryParse(P3.Value.ToString(), out int fr))
                                                        {
                                                            Input.FrameRate = fr;
                                                        }
                                                        break;
                                                    // The EDID is chosen by name from this input's own
                                                    // list, under the same lock that guards the list. An
                                                    // unknown name leaves CurrentEdid as it was. The
                                                    // list may already include entries added by the
                                                    // EdidMgmnt section earlier in this call.
                                                    case "CurrentEdid":
                                                        lock (Input.EdidList)
                                                        {
                                                            Edid NewEdid = Input.EdidList.Where(e => e.Name == P3.Value.ToString()).FirstOrDefault();

                                                            if (NewEdid != null)
                                                            {
                                                                Input.CurrentEdid = NewEdid;
                                                            }
                                                        }
                                                        break;
                                                    case "Digital":

                                                        // Digital has to be an object. Each known property
                                                        // inside it is applied, and any other property is
                                                        // skipped.
                                                        if (P3.Value is JObject Digital)
                                                        {
                                                            foreach (JProperty P4 in Digital.Properties())
                                                            {
                                                                switch (P4.Name)
                                                                {
                                                                    case "IsSourceHdcpActive":
                                                                        if (bool.TryParse(P4.Value.ToString(), out bool hdcp))
                                                                        {
                                                                            Input.HdcpActive = hdcp;
                                                                        }
                                                                        break;

                                                                    case "HdcpReceiverCapability":

                                                                        // The capability text is compared with each enum
                                                                        // member's AvioV2Description, in enum order. The
                                                                        // first equal member wins, and text with no match
                                                                        // leaves HdcpCapability unchanged.
                                                                        foreach (eNvxHdcpCapability HdcpCapability in typeof(eNvxHdcpCapability).GetEnumValues())
                                                                        {
                                                                            if (HdcpCapability.AvioV2Description() == P4.Value.ToString())
                                                                            {
                                                                                Input.HdcpCapability = HdcpCapability;
                                                                                // This break only ends the loop over enum values.
                                                                                // The break after the loop ends the switch case.
                                                                                break;
                                                                            }
                                                                        }

                                                                        break;
                                                                }
                                                            }
                                                        }

                                                        break;

                                                    case "Audio":
                                                        if (P3.Value is JObject Audio)
                                                        {
                                                            // Channel count and format are read only from
                                                            // Audio.Digital. Other audio subsections are not
                                                            // read.
                                                            if (Audio["Digital"] is JObject AudioDigital)
                                                            {
                                                                foreach (JProperty P4 in AudioDigital.Properties())
                                                                {
                                                                    switch (P4.Name)
                                                                    {
                                                                        case "Channels":
                                                                            if (int.TryParse(P4.Value.ToString(), out int channels))
                                                                            {
                                                                                Input.AudioChannels = channels;
                                                                            }
                                                                            break;
                                                                        case "Format":
                                                                            // This parse is case-sensitive, so the Format text
                                                                            // must match an eNvxAudioFormat member name or be
                                                                            // numeric.
                                                                            if (Enum.TryParse(P4.Value.ToString(), out eNvxAudioFormat format))
                                                                            {
                                                                                Input.AudioFormat = format;
                                                                            }
                                                                            break;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion AvioV2

                    // When the Device object holds exactly one property and it is one of these
                    // four names, the method returns here. Every later section is skipped, and so
                    // is the Actions block. A single-property report with any other name carries
                    // on normally.
                    if (Json1.Properties().Count() == 1)
                    {
                        switch (Json1.Properties().First().Name)
                        {
                            case "DiscoveredStreams":
                            case "CloudSettings":
                            case "SystemClock":
                            case "Sip":
                                return;
                        }
                    }

                    #region Device Mode

                    if (Json1["DeviceSpecific"] is JObject DeviceSpecific)
                    {
                        // The mode parse ignores case. A missing or unknown DeviceMode leaves
                        // NvxMode unchanged. Further down, NvxMode decides whether the receiver or
                        // the transmitter sections run.
                        if (Enum.TryParse(DeviceSpecific["DeviceMode"]?.ToString(), true, out eNvxMode Mode))
                        {
                            NvxMode = Mode;

                            // A transmitter gets NotApplicable here, which replaces any
                            // ScalerResolution read from the AvioV2 section earlier in the same
                            // report.
                            if (NvxMode == eNvxMode.Transmitter)
                            {
                                ScalerResolution = eNvxScalerResolution.NotApplicable;
                            }
                        }

                        // Each DeviceSpecific setting is optional and is applied only when it
                        // parses, so a report may update any subset of them.
                        if (bool.TryParse(DeviceSpecific["AutoInitiationMode"]?.ToString(), out bool autoInit))
                        {
                            AutoInitiation = autoInit;
                        }

                        if (bool.TryParse(DeviceSpecific["AutoInputRoutingEnabled"]?.ToString(), out bool auto))
                        {
                            AutomaticRouting = auto;
                        }

                        // Hyphens in the reported text become underscores before the
                        // case-insensitive parse, because enum member names cannot contain
                        // hyphens. When the property is absent, the null-conditional stops before
                        // Replace, and TryParse of null returns false.
                        if (Enum.TryParse(DeviceSpecific["ActiveVideoSource"]?.ToString().Replace("-", "_"), true, out eNvxVideoSource videoSource))
                        {
                            VideoSource = videoSource;
                        }

                        // The audio source mode and the active audio source use the same
                        // hyphen-to-underscore conversion, each parsed into its own enum.
                        if (Enum.TryParse(DeviceSpecific["AudioSource"]?.ToString().Replace("-", "_"), true, out eNvxAudioSourceMode audioMode))
                        {
                            AudioSourceMode = audioMode;
                        }

                        if (Enum.TryParse(DeviceSpecific["ActiveAudioSource"]?.ToString().Replace("-", "_"), true, out eNvxAudioSource audioSource))
                        {
                            AudioSource = audioSource;
                        }

                        if (Enum.TryParse(DeviceSpecific["AudioMode"]?.ToString(), true, out eNvxAudioMode dualMode))
                        {
                            AudioMode = dualMode;
                        }
                    }

                    #endregion Device Mode

                    #region Device Info

                    // The follow-up work below runs only when the firmware string changes, so
                    // repeated reports with the same version do not redo it.
                    if (Json1["DeviceInfo"]?["DeviceVersion"] is JValue Firmware)
                    {
                        if (Firmware.ToString() != this.Firmware)
                        {
                            this.Firmware = Firmware.ToString();

                            NaxStreamId = this.FirmwareVersion > new Version(6, 0, 0, 0) ? "Stream01" : "Stream1";

                            // FirmwareVersion must be set before calling SetReadOnly
                            this.SetReadOnly();
                        }
                    }

                    // FriendlyName is replaced only when Localization.Name is a plain JSON value.
                    if (Json1["Localization"]?["Name"] is JValue NameValue)
                    {
                        FriendlyName = NameValue.ToString();
                    }

                    
                    // The ?? keeps the stored BuildDate when the report has no DeviceInfo or
                    // BuildDate. The same pattern recurs below for strings that should survive a
                    // partial report.
                    BuildDate = Json1["DeviceInfo"]?["BuildDate"]?.ToString() ?? BuildDate;

                    #endregion Device Info

                    #region Certificates

                    // Certificate Store

                    if (Json1["CertificateStore"] is JObject CertificateStores)
                    {
                        // When the CertificateStore object has exactly six properties, all four
                        // stores are cleared first so the listed certificates replace them. With
                        // any other count, a store is only emptied individually below or added to.
                        if (CertificateStores.Properties().Count() == 6)
                        {
                            // Each store object is both the collection being changed and the lock
                            // taken for it, here and in the clear and add steps further down.
                            lock (CertificateStore.Root)
                            {
                                CertificateStore.Root.Clear();
                            }
                            lock (CertificateStore.Intermediate)
                            {
                                CertificateStore.Intermediate.Clear();
                            }
                            lock (CertificateStore.Machine)
                            {
                                CertificateStore.Machine.Clear();
                            }
                            lock (CertificateStore.WebServer)
                            {
                                CertificateStore.WebServer.Clear();
                            }
                        }

                        foreach (JProperty P in CertificateStores.Properties())
                        {
                            // The destination store is chosen by property name. Any name other
                            // than the four store names skips to the next property.
                            ObservableCollection<NvxCertificate> DestinationStore;

                            switch (P.Name)
                            {
                                case "Root":
                                    DestinationStore = CertificateStore.Root;
                                    break;

                                case "Intermediate":
                                    DestinationStore = CertificateStore.Intermediate;
                                    break;

                                case "Machine":
                                    DestinationStore  = CertificateStore.Machine;
                                    break;

                                case "WebServer":
                                    DestinationStore = CertificateStore.WebServer;
                                    break;

                                default:
                                    continue;
                            }

                            if (P.Value is JObject StoreObject)
                            {
                                if (StoreObject.Property("Certificates")?.Value is JObject Certificates)
                                {
                                    // An empty Certificates object empties only that one store.
                                    if (Certificates.Properties().Count() == 0)
                                    {
                                        lock (DestinationStore)
                                        {
                                            DestinationStore.Clear();
                                        }
                                    }

                                    // Each property is one certificate, keyed by serial, and is
                                    // added to the store's current contents. Because of the as
                                    // cast, a value that is not an object reaches
                                    // NvxCertificate.Create as null.
                                    foreach (JProperty Serial in Certificates.Properties())
                                    {
                                        lock (DestinationStore)
                                        {
                                            DestinationStore.Add(NvxCertificate.Create(Serial.Value as JObject));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion Certificates

                    #region ParentDevice

                    if (Json1["ParentDevice"] is JObject ParentDevice)
                    {
                        // SlotInParent changes only when the value parses as an integer.
                        if (int.TryParse(ParentDevice["SlotInParent"]?.ToString(), out int SlotInParent))
                        {
                            this.SlotInParent = SlotInParent;
                        }

                        // ParentTsid keeps its stored value when SerialNumber is absent, so the
                        // serial below is recomputed from whichever TSID is current. A blank TSID
                        // leaves ParentSerialNumber untouched.
                        ParentTsid = ParentDevice["SerialNumber"]?.ToString() ?? ParentTsid;

                        if (!string.IsNullOrWhiteSpace(ParentTsid))
                        {
                            ParentSerialNumber = DiscoveredDevice.GetSerialFromTSID(ParentTsid);
                        }
                    }

                    #endregion ParentDevice

                    #region Ethernet

                    // Hostname and the IGMP version come straight from Ethernet. Addressing is
                    // read only from the IPv4 object of the first adapter.
                    if (Json1["Ethernet"] is JObject Ethernet)
                    {
                        // Hostname

                        Hostname = Ethernet["HostName"]?.ToString() ?? Hostname;

                        // IGMP

                        if (Enum.TryParse(Ethernet["IgmpVersion"]?.ToString(), true, out eNvxIgmpVersion igmpVer))
                        {
                            // The IGMP version parse ignores case. Unknown or missing text keeps
                            // the stored IgmpVersion.
                            IgmpVersion = igmpVer;
                        }

                        // DHCP and IP

                        if (Ethernet["Adapters"]?[0]?["IPv4"] is JObject Ipv4)
                        {
                            if (bool.TryParse(Ipv4["IsDhcpEnabled"]?.ToString(), out bool IsDhcpEnabled))
                            {
                                this.IsDhcpEnabled = IsDhcpEnabled;
                            }

                            // Only the first entry of Addresses is read. If the array or a field
                            // is missing, the stored address or mask stays.
                            Addresses.Address = Ipv4["Addresses"]?[0]?["Address"]?.ToString() ?? Addresses.Address;
                            Addresses.SubnetMask = Ipv4["Addresses"]?[0]?["SubnetMask"]?.ToString() ?? Addresses.SubnetMask;
                            DefaultGateway = Ipv4["DefaultGateway"]?.ToString() ?? DefaultGateway;

                            if (Ipv4["DnsServers"] is JArray DnsServers)
                            {
                                // A DnsServers array replaces the whole list, so an empty array
                                // empties it. When the array is absent, the list is kept as it is.
                                this.DnsServers.Clear();

                                foreach (JToken DnsServer in DnsServers)
                                {
                                    this.DnsServers.Add(DnsServer.ToString());
                                }
                            }

                            // Static

                            StaticAddresses.Address = Ipv4["StaticAddresses"]?[0]?["Address"]?.ToString() ?? StaticAddresses.Address;
                            // The static address fields follow the same rules as the live ones:
                            // only the first entry is read, and absent values keep what is stored.
                            StaticAddresses.SubnetMask = Ipv4["StaticAddresses"]?[0]?["SubnetMask"]?.ToString() ?? StaticAddresses.SubnetMask;
                            StaticDefaultGateway = Ipv4["StaticDefaultGateway"]?.ToString() ?? StaticDefaultGateway;

                            if (Ipv4["StaticDns"] is JArray StaticDns)
                            {
                                // StaticDns is rebuilt in full in the same way as DnsServers, and
                                // only when the report carries the array.
                                this.StaticDns.Clear();

                                foreach (JToken DnsServer in StaticDns)
                                {
                                    this.StaticDns.Add(DnsServer.ToString());
                                }
                            }
                        }
                    }

                    #endregion Ethernet

                    #region Preview

                    if (Json1["Preview"] is JObject Prev)
                    {
                        // ToObject builds a new NvxPreview from the Preview object and assigns it,
                        // replacing the old instance instead of updating it.
                        // NullValueHandling.Ignore makes JSON nulls leave the new object's
                        // defaults in place.
                        Preview = Prev.ToObject<NvxPreview>(new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore });
                    }

                    #endregion Preview

                    #region Usb Ports

                    // ToString on the first UsbPorts token gives its JSON text. PopulateObject
                    // then writes that text onto the existing UsbSettings object, so fields the
                    // report omits keep their current values.
                    if (Json1["Usb"]?["UsbPorts"]?[0]?.ToString() is string UsbPort)
                    {
                        if (!string.IsNullOrWhiteSpace(UsbPort))
                        {
                            JsonConvert.PopulateObject(UsbPort, UsbSettings);
                        }
                    }

                    #endregion Usb Ports

                    #region TCP IP Table

                    // MaxEntries is taken whenever it parses, independently of the firmware branch
                    // below.
                    if (int.TryParse(Json1["IpTable"]?["MaxEntries"]?.ToString(), out int IpTableMax))
                    {
                        this.IpTableMax = IpTableMax;
                    }

                    // Any IpTable section, even one without entries, sets IpTableState to
                    // NoEntries.
                    if (Json1["IpTable"] != null)
                    {
                        // The TCP-IP table is Accesible so device isn't in lockdown mode
                        IpTableState = eNvxIpTableState.NoEntries;
                    }

                    if (FirmwareVersion >= new Version(2, 0, 0, 0) && FirmwareVersion < new Version(2, 0, 3900, 53))
                    {
                        if (Json1["IpTable"] is JObject IpTable)
                        {
                            // In this branch the table is cleared as soon as an IpTable object is
                            // present, even without Entries, and OnIpTableUpdate is raised either
                            // way.
                            this.IpTable.Clear();

                            if (Json1["IpTable"]?["Entries"] is JObject Entries)
                            {
                                // Children().ToList() takes a snapshot of the properties. Each
                                // property's value, not the property itself, is passed to
                                // IpTableEntry.
                                foreach (JProperty IpTableEntryProperty in Entries.Children().ToList())
                                {
                                    this.IpTable.Add(new IpTableEntry(IpTableEntryProperty.Value));
                                }
                            }

                            OnIpTableUpdate?.Invoke(this, new EventArgs());
                        }
                    }
                    else
                    {
                        // Here the table is cleared and rebuilt only when Entries is an array. An
                        // IpTable section without entries keeps the current table and raises no
                        // event.
                        if (Json1["IpTable"]?["Entries"] is JArray Entries)
                        {
                            IpTable.Clear();

                            foreach (JToken IpTableEntry in Entries)
                            {
                                IpTable.Add(new IpTableEntry(IpTableEntry));
                            }

                            OnIpTableUpdate?.Invoke(this, new EventArgs());
                        }
                    }

                    #endregion TCP IP Table

                    if (Json1["NaxAudio"] is JObject NaxAudio)
                    {
                        // The secondary audio modes parse without regard to case. An unknown or
                        // missing mode leaves the stored one.
                        if (Enum.TryParse(NaxAudio["SecondaryAudioTx"]?["AudioMode"]?.ToString(), true, out eNvxSecondaryStreamMode NaxTxMode))
                        {
                            this.NaxTxMode = NaxTxMode;
                        }

                        if (Enum.TryParse(NaxAudio["SecondaryAudioRx"]?["AudioMode"]?.ToString(), true, out eNvxSecondaryStreamMode NaxRxMode))
                        {
                            this.NaxRxMode = NaxRxMode;
                        }


                        // The lookup depends on NaxStreamId, which the constructor sets from the
                        // discovered firmware and a report's firmware string may change.
                        if (NaxAudio["NaxRx"]?["NaxRxStreams"]?[NaxStreamId] is JObject NaxRxStream)
                        {
                            // The status text goes through LastWord before a case-insensitive
                            // parse into eNvxSteamStatus. No match leaves the stored status.
                            if (Enum.TryParse(NaxRxStream["StreamStatus"]?.ToString()?.LastWord(), true, out eNvxSteamStatus NaxRxStreamStatus))
                            {
                                this.NaxRxStreamStatus = NaxRxStreamStatus;
                            }

                            if (bool.TryParse(NaxRxStream["IsAutomaticInitiationEnabled"]?.ToString(), out bool NaxRxAutoInitiation))
                            {
                                this.NaxRxAutoInitiation = NaxRxAutoInitiation;
                            }

                            // There are three outcomes. An absent field keeps NaxRxIp, a parsable
                            // address replaces it, and any other present text sets it to null.
                            if (NaxRxStream["NetworkAddressStatus"]?.ToString() != null)
                            {
                                if (IPAddress.TryParse(NaxRxStream["NetworkAddressStatus"]?.ToString(), out IPAddress TIP))
                                {
                                    NaxRxIp = new ComparableIPAddress(TIP);
                                }
                                else
                                {
                                    NaxRxIp = null;
                                }
                            }
                        }

                        // The transmit stream is handled like the receive stream above. It also
                        // reads the requested session name, which keeps its stored value when
                        // absent.
                        if (NaxAudio["NaxTx"]?["NaxTxStreams"]?[NaxStreamId] is JObject NaxTxStream)
                        {
                            if (Enum.TryParse(NaxTxStream["StreamStatus"]?.ToString()?.LastWord(), true, out eNvxSteamStatus NaxTxStreamStatus))
                            {
                                this.NaxTxStreamStatus = NaxTxStreamStatus;
                            }

                            if (bool.TryParse(NaxTxStream["IsAutomaticInitiationEnabled"]?.ToString(), out bool NaxTxAutoInitiation))
                            {
                                this.NaxTxAutoInitiation = NaxTxAutoInitiation;
                            }

                            NaxTxSessionNameRequested = NaxTxStream["SessionNameRequested"]?.ToString() ?? NaxTxSessionNameRequested;

                            if (NaxTxStream["NetworkAddressStatus"]?.ToString() != null)
                            {
                                if (IPAddress.TryParse(NaxTxStream["NetworkAddressStatus"]?.ToString(), out IPAddress TIP))
                                {
                                    NaxTxIp = new ComparableIPAddress(TIP);
                                }
                                else
                                {
                                    NaxTxIp = null;
                                }
                            }
                        }
                    }

                    // The receiver-only and transmitter-only sections follow. NvxMode may already
                    // have been set by DeviceSpecific in this same report. Any other mode skips
                    // both branches.
                    if (NvxMode == eNvxMode.Receiver)
                    {
                        #region Stream Receive

                        if (Json1["StreamReceive"]?["Streams"]?[0] is JObject StreamReceive)
                        {
                            // Only the first stream in StreamReceive is read, property by
                            // property. Any property name not in the switch is ignored.
                            foreach (JProperty P in StreamReceive.Properties())
                            {
                                switch (P.Name)
                                {
                                    case "Status":
                                        if (Enum.TryParse(P.Value.ToString().LastWord(), true, out eNvxSteamStatus status))
                                        {
                                            StreamStatus = status;
                                        }
                                        break;

                                    case "StreamLocation":
                                        StreamLocation = P.Value.ToString();
                                        break;

                                    // A present but unparsable multicast address clears
                                    // PrimaryMulticastIp. A missing property leaves it unchanged,
                                    // because the switch never sees it.
                                    case "MulticastAddress":
                                        if (IPAddress.TryParse(P.Value.ToString(), out IPAddress IP))
                                        {
                                            PrimaryMulticastIp = new ComparableIPAddress(IP);
                                        }
                                        else
                                        {
                                            PrimaryMulticastIp = null;
                                        }
                                        break;
                                }
                            }
                        }

                        // scaling values for a FW1 receiver
                        if (HasScaler && !UsesAvioV2)
                        {
                            // A receiver with a scaler that does not use AvioV2 reports its scaler
                            // setting as the output port's Resolution text. That text is compared
                            // with each eNvxScalerResolution description from StaticUtils. The
                            // first exact match sets ScalerResolution, and no match leaves it
                            // unchanged.
                            if (Json1["AudioVideoInputOutput"]?["Outputs"]?[0]?["Ports"]?[0]?["Resolution"]?.ToString() is string OutputResolution)
                            {
                                if (!string.IsNullOrWhiteSpace(OutputResolution))
                                {
                                    foreach (KeyValuePair<Enum, string> kvp in StaticUtils.GetAllValuesAndDescriptions(typeof(eNvxScalerResolution)))
                                    {
                                        if (OutputResolution == kvp.Value)
                                        {
                                            ScalerResolution = (eNvxScalerResolution)kvp.Key;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        #endregion Stream Receive

                        #region Image Mgmnt

                        if (Json1["ImageMgmnt"] is JObject ImageMgmnt)
                        {
                            // The explicit casts from JValue convert the JSON value and throw when
                            // it cannot be converted, for example a string that is not a number.
                            if (ImageMgmnt["MaxImages"] is JValue MaxImages)
                            {
                                ImageManagement.MaxImages = (int)MaxImages;
                            }

                            if (ImageMgmnt["MaxImagesMemory"] is JValue MaxImagesMemory)
                            {
                                ImageManagement.MaxImagesMemory = (float)MaxImagesMemory;
                            }

                            if (ImageMgmnt["UploadedImages"] is JValue UploadedImages)
                            {
                                ImageManagement.UploadedImages = (int)UploadedImages;
                            }

                            if (ImageMgmnt["UploadedImagesMemory"] is JValue UploadedImagesMemory)
                            {
                                ImageManagement.UploadedImagesMemory = (float)UploadedImagesMemory;
                            }

                            if (ImageMgmnt["LocalImages"] is JToken LocalImages)
                            {
                                foreach (JProperty LocalImage in LocalImages)
                                {
                                    // The slot index is taken from the two characters starting at
                                    // position 5 of the key. They must be digits or int.Parse
                                    // throws, and the index must fall within
                                    // ImageManagement.LocalImages.
                                    int Index = int.Parse(LocalImage.Name.Substring(5, 2));

                                    // An image entry with properties is merged onto the existing
                                    // slot object by PopulateObject. An empty object resets that
                                    // slot by index.
                                    if (LocalImage.Value.HasValues)
                                    {
                                        JsonConvert.PopulateObject(LocalImage.Value.ToString(), ImageManagement.LocalImages[Index]);
                                    }
                                    else
                                    {
                                        ImageManagement.Reset(Index);
                                    }
                                }
                            }
                        }

                        #endregion Image Mgmnt

                        #region Background Image

                        if (Json1["BackgroundImage"]?["Outputs"]?["Output1"] is JObject BGJ)
                        {
                            // Only Output1's background settings are read. They are merged into
                            // the existing BackgroundSettings object, so omitted fields keep their
                            // values.
                            JsonConvert.PopulateObject(BGJ.ToString(), BackgroundSettings);
                        }

                        #endregion

                    }
                    else if (NvxMode == eNvxMode.Transmitter)
                    {
                        #region Stream Transmit

                        if (Json1["StreamTransmit"]?["Streams"]?[0] is JObject StreamTransmit)
                        {
                            // The status text goes through LastWord and a case-insensitive parse,
                            // as for the receive stream. An absent Status short-circuits to null
                            // and fails the parse.
                            if (Enum.TryParse(StreamTransmit["Status"]?.ToString().LastWord(), true, out eNvxSteamStatus status))
                            {
                                StreamStatus = status;
                            }

                            // Location

                            StreamLocation = StreamTransmit["StreamLocation"]?.ToString() ?? StreamLocation;

                            // Bitrate

                            if (int.TryParse(StreamTransmit["Bitrate"]?.ToString(), out int TargetBitrate))
                            {
                                this.TargetBitrate = TargetBitrate;
                            }

                            if (int.TryParse(StreamTransmit["ActiveBitrate"]?.ToString(), out int ActiveBitrate))
                            {
                                this.ActiveBitrate = ActiveBitrate;
                            }

                            // TargetBitrate, ActiveBitrate and MulticastTTL are each updated only
                            // when their value parses as an integer.
                            if (int.TryParse(StreamTransmit["MultiCastTtl"]?.ToString(), out int MulticastTtl))
                            {
                                MulticastTTL = MulticastTtl;
                            }

                            // IsAdaptiveBitrateMode true forces Adaptive mode. False forces Fixed
                            // only for a device without VBR support. With VBR support, the current
                            // BitrateMode is kept.
                            if (bool.TryParse(StreamTransmit["IsAdaptiveBitrateMode"]?.ToString(), out bool AdaptiveBitrate))
                            {
                                this.AdaptiveBitrate = AdaptiveBitrate;

                                if (this.AdaptiveBitrate)
                                {
                                    this.BitrateMode = eNvxBitrateMode.Adaptive;
                                }
                                else
                                {
                                    if (!SupportsVBR)
                                    {
                                        this.BitrateMode = eNvxBitrateMode.Fixed;
                                    }
                                }
                            }

                            // An explicit BitrateMode is read after the flag, so it wins when both
                            // are present, and AdaptiveBitrate is recomputed from it. For example,
                            // IsAdaptiveBitrateMode true with BitrateMode "Fixed" ends with
                            // BitrateMode Fixed and AdaptiveBitrate false.
                            if (Enum.TryParse(StreamTransmit["BitrateMode"]?.ToString(), true, out eNvxBitrateMode BitrateModeE))
                            {
                                this.BitrateMode = BitrateModeE;
                                this.AdaptiveBitrate = this.BitrateMode == eNvxBitrateMode.Adaptive;
                            }

                            // Stream Encoding

                            if (StreamTransmit["StreamEncodingType"]?.ToString() is string StreamEncoding)
                            {
                                // Two spellings map to each known encoding, PixelPerfect and LC,
                                // and any other non-blank text becomes Unknown.
                                // SetStreamCapabilities runs after every non-blank value. A blank
                                // or absent value changes neither the encoding nor the
                                // capabilities.
                                if (!string.IsNullOrWhiteSpace(StreamEncoding))
                                {
                                    if (StreamEncoding == "Pixel Perfect Processing")
                                    {
                                        this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
                                    }
                                    else if (StreamEncoding == "PixelPerfect")
                                    {
                                        this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
                                    }
                                    else if (StreamEncoding == "DM-NVX-D10/D20 Series")
                                    {
                                        this.StreamEncoding = eNvxStreamEncodingType.LC;
                                    }
                                    else if (StreamEncoding == "LowCostDMNVX")
                                    {
                                        this.StreamEncoding = eNvxStreamEncodingType.LC;
                                    }
                                    else
                                    {
                                        this.StreamEncoding = eNvxStreamEncodingType.Unknown;
                                    }

                                    SetStreamCapabilities();
                                }
                            }

                            // Multicast IP

                            if (StreamTransmit["MulticastAddress"]?.ToString() != null)
                            {
                                // The same three outcomes as the NAX addresses apply: absent
                                // keeps, parsable replaces, and other text clears
                                // PrimaryMulticastIp.
                                if (IPAddress.TryParse(StreamTransmit["MulticastAddress"]?.ToString(), out IPAddress MIP))
                                {
                                    PrimaryMulticastIp = new ComparableIPAddress(MIP);
                                }
                                else
                                {
                                    PrimaryMulticastIp = null;
                                }
                            }

                            if (StreamTransmit["UUID"]?.ToString() != null)
                            {
                                // A malformed UUID keeps the current one, so the rest of the
                                // report is still applied.
                                if (Guid.TryParse(StreamTransmit["UUID"]?.ToString(), out Guid NewUuid))
                                    Uuid = NewUuid;
                            }
                        }

                        #endregion Stream Transmit

                        #region Test Gen

                        if (SupportsTestGen)
                        {
                            // Test generator settings are read only when SupportsTestGen is true,
                            // and only from Output1. Each description is matched exactly against
                            // the enum descriptions from StaticUtils, and the first match wins. A
                            // blank or unknown description leaves the current value.
                            if (Json1["TestPatternConfig"]?["Outputs"]?["Output1"] is JObject TestGen)
                            {
                                // Test Pattern
                                string TestPattenDescription = TestGen["CurrentTestPattern"]?.ToString();

                                if (!string.IsNullOrWhiteSpace(TestPattenDescription))
                                {
                                    foreach (KeyValuePair<Enum, string> kvp in StaticUtils.GetAllValuesAndDescriptions(typeof(eNvxTestPattern)))
                                    {
                                        if (TestPattenDescription == kvp.Value)
                                        {
                                            TestPattern = (eNvxTestPattern)kvp.Key;
                                            break;
                                        }
                                    }
                                }

                                // Test Resolution

                                string ResolutionDescription = TestGen["Resolution"]?.ToString();

                                if (!string.IsNullOrWhiteSpace(ResolutionDescription))
                                {
                                    foreach (KeyValuePair<Enum, string> kvp in StaticUtils.GetAllValuesAndDescriptions(typeof(eNvxTestResolution)))
                                    {
                                        if (ResolutionDescription == kvp.Value)
                                        {
                                            TestResolution = (eNvxTestResolution)kvp.Key;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        #endregion

                    }

                    #region Device Capabilities
                    // Each port count is copied whenever it parses as an integer. The counts are
                    // independent, so a report may update some and not others.
                    if (Json1["DeviceCapabilities"]?["PortConfig"] is JObject DC)
                    {
                        if (int.TryParse(DC["NumberOfDmInputs"]?.ToString(), out int DmInputs))
                        {
                            this.NumberOfDmInputs = DmInputs;
                        }

                        if (int.TryParse(DC["NumberOfHdmiInputs"]?.ToString(), out int HdmiInputs))
                        {
                            this.NumberOfHdmiInputs = HdmiInputs;
                        }

                        if (int.TryParse(DC["NumberOfUsbCInputs"]?.ToString(), out int UsbCInputs))
                        {
                            NumberOfUsbCInputs = UsbCInputs;
                        }

                        if (int.TryParse(DC["NumberOfHdmiOutputs"]?.ToString(), out int HdmiOutputs))
                        {
                            NumberOfHdmiOutputs = HdmiOutputs;
                        }
                    }
                    #endregion Device Capabilities

                    #region AV Routing
                    // Array elements are matched to HdmiInputs by position: the first element to
                    // index 0, and so on. i advances for every element not skipped by the continue
                    // below, including non-objects and objects without a first port.
                    if (Json1["AudioVideoInputOutput"]?["Inputs"] is JArray Inputs_)
                    {
                        // Target FW 4.5.0+ version of JSON
                        // Retrieve HDMI input port data from Port Fragment

                        int i = 0;

                        foreach (JToken Token in Inputs_)
                        {
                            if (Token is JObject InO)
                            {
                                if (InO["Ports"]?[0] is JObject Port)
                                {
                                    HdmiInput CurrentInput = HdmiInputs.ElementAtOrDefault(i);

                                    if(null == CurrentInput)
                                    {
                                        // continue also skips the i++ below. i therefore stays
                                        // past the last input, and every remaining element is
                                        // skipped the same way.
                                        continue;
                                    }

                                    // Sync Detected
                                    if (bool.TryParse(Port["IsSyncDetected"]?.ToString(), out bool sync))
                                    {
                                        CurrentInput.SyncDetected = sync;
                                    }

                                    // Interlaced Detected
                                    if (bool.TryParse(Port["IsInterlacedDetected"]?.ToString(), out bool i1))
                                    {
                                        CurrentInput.Interlaced = i1;
                                    }

                                    // HDCP
                                    if (bool.TryParse(Port["Hdmi"]?["IsSourceHdcpActive"]?.ToString(), out bool IsSourceHdcpActive))
                                    {
                                        CurrentInput.HdcpActive = IsSourceHdcpActive;
                                    }
                                    // The Dm value is read after the Hdmi one, so when both are
                                    // present the Dm flag is the one kept. The same order applies
                                    // to the HDCP capability below.
                                    if (bool.TryParse(Port["Dm"]?["IsSourceHdcpActive"]?.ToString(), out bool IsSourceHdcpActive2))
                                    {
                                        CurrentInput.HdcpActive = IsSourceHdcpActive2;
                                    }

                                    // Resolution
                                    if (int.TryParse(Port["HorizontalResolution"]?.ToString(), out int h))
                                    {
                                        CurrentInput.HorizontalPixels = h;
                                    }
                                    if (int.TryParse(Port["VerticalResolution"]?.ToString(), out int v))
                                    {
                                        CurrentInput.VerticalPixels = v;
                                    }

                                    // Frame Rate
                                    if (int.TryParse(Port["FramesPerSecond"]?.ToString(), out int f))
                                    {
                                        CurrentInput.FrameRate = f;
                                    }

                                    // Chanel Count
                                    if (int.TryParse(Port["Audio"]?["Digital"]?["Channels"]?.ToString(), out int c))
                                    {
                                        CurrentInput.AudioChannels = c;
                                    }

                                    // Audio Format
                                    if (Enum.TryParse(Port["Audio"]?["Digital"]?["Format"]?.ToString(), out eNvxAudioFormat F))
                                    {
                                        CurrentInput.AudioFormat = F;
                                    }

                                    // HDCP Capability
                                    if (Enum.TryParse(Port["Hdmi"]?["HdcpReceiverCapability"]?.ToString(), out eNvxHdcpCapability h1))
                                    {
                                        // Unlike the AvioV2 path, which matches AvioV2Description
                                        // text, this path parses enum member names directly and
                                        // case-sensitively.
                                        CurrentInput.HdcpCapability = h1;
                                    }
                                    if (Enum.TryParse(Port["Dm"]?["HdcpReceiverCapability"]?.ToString(), out eNvxHdcpCapability h2))
                                    {
                                        CurrentInput.HdcpCapability = h2;
                                    }

                                    // EDID List
                                    if (Port["Edid"]?["EdidList"] is JArray DiscoveredEdid)
                                    {
                                        // A present EdidList array replaces this input's whole
                                        // list under its lock, and CreateEdid turns each element
                                        // into an Edid.
                                        lock (CurrentInput.EdidList)
                                        {
                                            CurrentInput.EdidList.Clear();

                                            foreach (JToken N in DiscoveredEdid)
                                            {
                                                CurrentInput.EdidList.Add(Edid.CreateEdid(N));
                                            }
                                        }
                                    }

                                    // Current Edid
                                    string CurrentEdid = Port["Edid"]?["CurrentEdid"]?.ToString();

                                    // The current EDID is looked up after the list is rebuilt, so
                                    // it can name an entry from this same report. An unknown name
                                    // keeps CurrentEdid.
                                    if (!string.IsNullOrWhiteSpace(CurrentEdid))
                                    {
                                        lock (CurrentInput.EdidList)
                                        {
                                            Edid NewEdid = CurrentInput.EdidList.Where(e => e.Name == CurrentEdid).FirstOrDefault();

                                            if (NewEdid != null)
                                            {
                                                CurrentInput.CurrentEdid = NewEdid;
                                            }
                                        }
                                    }
                                }
                            }

                            // i counts positions in the Inputs array, not processed inputs. A
                            // non-object element still moves later elements on to the next
                            // HdmiInput.
                            i++;
                        }
                    }

                    // As in the AvioV2 section, only the first output is handled, and HdmiOutputs
                    // must have an element at index 0. When a report carries both layouts, these
                    // values are applied later and so are the ones that remain.
                    for (int i = 0; i < 1; i++)
                    {
                        HdmiOutput Output = HdmiOutputs[i];

                        if (Json1["AudioVideoInputOutput"]?["Outputs"]?[i]?["Ports"]?[0] is JObject Port)
                        {
                            foreach (JProperty P in Port.Properties())
                            {
                                switch (P.Name)
                                {
                                    case "IsSinkConnected":
                                        if (bool.TryParse(P.Value.ToString(), out bool hpdi))
                                        {
                                            Output.HotPlugDetected = hpdi;
                                        }
                                        break;
                                    case "IsInterlacedDetected":
                                        if (bool.TryParse(P.Value.ToString(), out bool i1))
                                        {
                                            Output.Interlaced = i1;
                                        }
                                        break;
                                    case "HorizontalResolution":
                                        if (int.TryParse(P.Value.ToString(), out int hr))
                                        {
                                            Output.HorizontalPixels = hr;
                                        }
                                        break;
                                    case "VerticalResolution":
                                        if (int.TryParse(P.Value.ToString(), out int vr))
                                        {
                                            Output.VerticalPixels = vr;
                                        }
                                        break;
                                    case "FramesPerSecond":
                                        if (int.TryParse(P.Value.ToString(), out int fr))
                                        {
                                            Output.FrameRate = fr;
                                        }
                                        break;
                                    case "VideoTimeout":
                                        if (int.TryParse(P.Value.ToString(), out int t))
                                        {
                                            Output.VideoTimeout = t;
                                        }
                                        break;

                                    // In this layout the Hdmi property holds both the HDCP state
                                    // and the timeout-disabled flag. The AvioV2 layout reads them
                                    // from separate places.
                                    case "Hdmi":

                                        // HDCP-in Status
                                        if (Enum.TryParse(Port["Hdmi"]?["HdcpState"]?.ToString(), out eNvxHdcpStatus s))
                                        {
                                            Output.HdcpStatus = s;
                                        }

                                        if (bool.TryParse(Port["Hdmi"]?["VideoOutputTimeoutDisabled"]?.ToString(), out bool e))
                                        {
                                            Output.VideoOutputTimeoutDisabled = e;
                                        }

                                        break;

                                    case "DownstreamEdid":

                                        // In this layout the downstream EDID fields are named
                                        // ManufacturerString and PrefTimingString. Iterating
                                        // P.Value as JProperty expects it to be an object.
                                        foreach (JProperty EdidProp in P.Value)
                                        {
                                            switch (EdidProp.Name)
                                            {
                                                case "ManufacturerString":
                                                    Output.EdidManufacturer = EdidProp.Value.ToString();
                                                    break;
                                                case "PrefTimingString":
                                                    Output.EdidPreferredTiming = EdidProp.Value.ToString();
                                                    break;
                                            }
                                        }

                                        break;
                                }
                            }
                        }
                    }
                    #endregion AV Routing

                    #region Xio Subscription
                    // Xio subscriptions are kept only for receivers. For any other mode, the else
                    // branch empties the collection and clears the selection on every report.
                    if (NvxMode == eNvxMode.Receiver)
                    {
                        if (Json1["XioSubscription"] is JObject XioSProp)
                        {
                            // Changes are made to a copy, and the copy is assigned back at the
                            // end. The visible collection is therefore replaced as a whole instead
                            // of being edited item by item.
                            ObservableCollection<XioSubscription> DiscoveredXioSubscriptions =
                                new ObservableCollection<XioSubscription>(XioSubscriptions);

                            // A Version property resets the copy to a single placeholder
                            // subscription at Position 0 before any subscriptions are applied.
                            if(XioSProp["Version"] != null)
                            {
                                DiscoveredXioSubscriptions.Clear();
                                DiscoveredXioSubscriptions.Add(new XioSubscription() { Position = 0 });
                            }

                            if (XioSProp["Subscriptions"] is JObject Subscriptions)
                            {
                                JEnumerable<JToken> subs = Subscriptions.Children();

                                // An empty Subscriptions object also reduces the copy to that
                                // single placeholder.
                                if(subs.Count() == 0)
                                {
                                    DiscoveredXioSubscriptions.Clear();
                                    DiscoveredXioSubscriptions.Add(new XioSubscription() { Position = 0 });
                                }

                                foreach (JProperty Sub in subs)
                                {
                                    // Subscriptions are keyed by UniqueId. One with data is
                                    // updated in place if found, or created otherwise. An empty
                                    // object removes the matching subscription, and an unknown key
                                    // with no data is ignored.
                                    if (Sub.Value.HasValues)
                                    {
                                        XioSubscription Subscription = DiscoveredXioSubscriptions.Where(x => x.UniqueId == Sub.Name).FirstOrDefault();

                                        // If it exists just fill it with the latest data
                                        if (Subscription != null)
                                        {
                                            JsonConvert.PopulateObject(Sub.Value.ToString(), Subscription);
                                        }

                                        // If it doesn't create a new one
                                        else
                                        {
                                            XioSubscription NewSubscription = new XioSubscription();
                                            JsonConvert.PopulateObject(Sub.Value.ToString(), NewSubscription);

                                            // A new subscription goes to its Position, or to the
                                            // end when Position is beyond the current count. With
                                            // three items, Position 2 inserts at index 2, Position
                                            // 3 inserts at the end, and Position 5 is appended at
                                            // index 3. A negative Position makes Insert throw.
                                            if(NewSubscription.Position > DiscoveredXioSubscriptions.Count)
                                            {
                                                DiscoveredXioSubscriptions.Add(NewSubscription);
                                            }
                                            else
                                            { 
                                                DiscoveredXioSubscriptions.Insert(NewSubscription.Position, NewSubscription);
                                            }
                                        }
                                    }
                                    else // The sub is now empty
                                    {
                                        XioSubscription Subscription = DiscoveredXioSubscriptions.Where(x => x.UniqueId == Sub.Name).FirstOrDefault();

                                        if (Subscription != null)
                                        {
                                            DiscoveredXioSubscriptions.Remove(Subscription);
                                        }
                                    }
                                }
                            }

                            // This assignment happens even when nothing changed, so every receiver
                            // report with an XioSubscription section gives XioSubscriptions a new
                            // collection instance.
                            XioSubscriptions = DiscoveredXioSubscriptions;
                        }

                        if (Json1["AvRouting"]?["Routes"] is JArray Routes)
                        {
                            // The selection follows the first route's VideoSource, matched by
                            // UniqueId in the updated collection, and no match sets it to null. An
                            // empty Routes array makes Routes[0] throw.
                            if (Routes[0] is JObject Route)
                            {
                                if (Route["VideoSource"] is JValue VideoSource)
                                {
                                    string V = VideoSource.ToString();

                                    SelectedXioSubscription = XioSubscriptions.Where(s => s.UniqueId == V).FirstOrDefault();
                                }
                            }
                        }
                    }
                    else
                    {
                        this.XioSubscriptions.Clear();
                        this.SelectedXioSubscription = null;
                    }
                    #endregion Xio Subscription
                }

                // Process actions
                if (Json["Actions"] is JArray Actions)
                {
                    // Only the Results of the first action are read. An empty Actions array makes
                    // the indexer throw, which ends processing and is logged by the catch.
                    if ((Actions[0]["Results"] as JArray) is JArray Results)
                    {
                        // Every element of Results must be a JSON object, because foreach casts
                        // each one to JObject.
                        foreach (JObject ActionResult in Results)
                        {
                            // A Reboot result with StatusId "0" raises OnReboot. Every other
                            // result, including a Reboot with another status, goes to
                            // OnActionResult. A result without Property throws, and so does a
                            // Reboot result without StatusId.
                            if (ActionResult["Property"].ToString() == "Reboot" && ActionResult["StatusId"].ToString() == "0")
                            {
                                OnReboot?.Invoke(this, new RebootEventArgs(this));
                            }
                            else
                            {
                                OnActionResult?.Invoke(this, new ActionResultEventArgs(ActionResult));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is the only record of the failure. No event is raised for it, and
                // the method returns normally to its caller.
                ErrorLog.Add(ex, "Error Processing Device Report");
            }
        }
    }
}
