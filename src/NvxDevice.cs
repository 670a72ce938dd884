using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NVXTool;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace NVXTool
{
	public partial class NvxDevice : DiscoveredDevice, IErrorLog
	{
		#region Private Methods

		private void SetDeviceCapabilites()
		{
			if ((String.IsNullOrWhiteSpace(this.ModelName) == true) ||
				(this.FirmwareVersion == null))
			{
				return;
			}

			this.IsSoftwareBased = this.ModelName.StartsWith("DM-NVX-SW");

			this.IsCard = this.ModelName.EndsWith("C");

			this.IsModeLocked = this.ModelName.StartsWith("DM-NVX-D") || this.ModelName.StartsWith("DM-NVX-E");

			this.HasScaler = this.ModelName.StartsWith("DM-NVX-3") || this.ModelName.StartsWith("DM-NVX-D200");

			this.SupportsUsb = !this.ModelName.StartsWith("DM-NVX-D") && !this.ModelName.StartsWith("DM-NVX-E") && !this.IsSoftwareBased;

			this.SupportsAnalogMode = !this.ModelName.StartsWith("DM-NVX-D") && !this.ModelName.StartsWith("DM-NVX-E") && !this.IsSoftwareBased;

			this.SupportsDante = (this.ModelName.Contains("NVX-352") || this.ModelName.Contains("NVX-363"));

			this.FirmwareVersionNotSupported = (((this.FirmwareVersion < new Version(4, 1, 0, 0)) && (this.FirmwareVersion > new Version(1, 0, 0, 0))) && (this.IsSoftwareBased == false));

			if (this.ModelName.StartsWith("DM-NVX-D"))
			{
				this.NvxMode = eNvxMode.Receiver;
			}
			else if (this.ModelName.StartsWith("DM-NVX-E"))
			{
				this.NvxMode = eNvxMode.Transmitter;
			}

			if (this.IsSoftwareBased == true)
			{
				this.SupportsSecondaryAudio = false;
			}
			else if ((this.ModelName.StartsWith("DM-NVX-D") == true) || (this.ModelName.StartsWith("DM-NVX-E") == true))
			{
				this.SupportsSecondaryAudio = (this.FirmwareVersion >= new Version(4, 1, 0, 0));
			}
			else
			{
				this.SupportsSecondaryAudio = true;
			}

			if (this.IsSoftwareBased == true)
			{
				this.SupportsTestGen = (this.NvxMode == eNvxMode.Transmitter);
				this.SupportsBackgroundImage = (this.NvxMode == eNvxMode.Transmitter);
			}
			else if ((this.ModelName.EndsWith("20") == true) ||
					(this.ModelName.EndsWith("10") == true) ||
					(this.ModelName.EndsWith("20-2G") == true))
			{
				this.SupportsTestGen = false;
				this.SupportsBackgroundImage = false;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.SupportsTestGen = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
				this.SupportsBackgroundImage = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
			}
			else
			{
				this.SupportsTestGen = (this.FirmwareVersion >= new Version(6, 0, 0, 0));
				this.SupportsBackgroundImage = (this.FirmwareVersion >= new Version(6, 0, 0, 0));
			}

			if (this.IsSoftwareBased == true)
			{
				this.SupportsPreview = false;
			}
			else if (this.ModelName.EndsWith("20") || this.ModelName.EndsWith("10") ||
					this.ModelName.EndsWith("200") || this.ModelName.EndsWith("20-2G"))
			{
				this.SupportsPreview = false;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
			}
			else if ((this.ModelName.StartsWith("DM-NVX-E") == true) || (this.ModelName.StartsWith("DM-NVX-D") == true))
			{
				this.SupportsPreview = this.FirmwareVersion >= new Version(5, 1, 4651, 31);
			}
			else if (this.ModelName.StartsWith("DM-NVX-36") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(4, 1, 4472, 21));
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(7, 3, 0, 0));
			}

			if (this.ModelName.EndsWith("200") == true)
			{
				this.MaxScalerRefresh = 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(6, 6, 0, 0)) ? 120 : 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-36") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(6, 6, 0, 0)) ? 240 : 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(7, 3, 0, 0)) ? 240 : 60;
			}

			if (this.ModelName.EndsWith("200") == true)
			{
				this.ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution), @"^(?<resolution>1280x720|1920x1080|3840x2160)@(?<refresh>24|25|30|50|60)$");
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				var W = Stopwatch.StartNew();
				ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution),
					new int[]
					{
						(int)eNvxScalerResolution.AutoScaleNative,
						(int)eNvxScalerResolution.AutoScale720x480P,
						(int)eNvxScalerResolution.AutoScale720x480I,
						(int)eNvxScalerResolution.AutoScale720x576P,
						(int)eNvxScalerResolution.AutoScale720x576I,
						(int)eNvxScalerResolution.AutoScale1280x720_24,
						(int)eNvxScalerResolution.AutoScale1280x720_25,
						(int)eNvxScalerResolution.AutoScale1280x720_30,
						(int)eNvxScalerResolution.AutoScale1280x720_50,
						(int)eNvxScalerResolution.AutoScale1280x720_60,
						(int)eNvxScalerResolution.AutoScale1344x756,
						(int)eNvxScalerResolution.AutoScale1360x768_25,
						(int)eNvxScalerResolution.AutoScale1360x768_30,
						(int)eNvxScalerResolution.AutoScale1360x768_50,
						(int)eNvxScalerResolution.AutoScale1360x768_60,
						(int)eNvxScalerResolution.AutoScale1366x768_25,
						(int)eNvxScalerResolution.AutoScale1366x768_30,
						(int)eNvxScalerResolution.AutoScale1366x768_50,
						(int)eNvxScalerResolution.AutoScale1366x768_60,
						(int)eNvxScalerResolution.AutoScale1024x768_25,
						(int)eNvxScalerResolution.AutoScale1024x768_30,
						(int)eNvxScalerResolution.AutoScale1024x768_50,
						(int)eNvxScalerResolution.AutoScale1024x768_60,
						(int)eNvxScalerResolution.AutoScale1280x800_24,
						(int)eNvxScalerResolution.AutoScale1280x800_25,
						(int)eNvxScalerResolution.AutoScale1280x800_30,
						(int)eNvxScalerResolution.AutoScale1280x800_50,
						(int)eNvxScalerResolution.AutoScale1280x800_60,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5023,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5024,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5030,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5050,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5060,
						(int)eNvxScalerResolution.AutoScale1400x1050_25,
						(int)eNvxScalerResolution.AutoScale1400x1050_30,
						(int)eNvxScalerResolution.AutoScale1400x1050_50,
						(int)eNvxScalerResolution.AutoScale1400x1050_60,
						(int)eNvxScalerResolution.AutoScale1440x900_RB5024,
						(int)eNvxScalerResolution.AutoScale1440x900_25,
						(int)eNvxScalerResolution.AutoScale1440x900_30
				}
				);
				W.Stop();
			}
			else
			{
				this.ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution), this.MaxScalerRefresh);
			}

			if (this.IsSoftwareBased == true)
			{
				this.NumberOfDmInputs = 0;
				this.NumberOfHdmiInputs = 0;
				this.NumberOfHdmiOutputs = 0;
			}

			this.SetStreamCapabilities();
			this.SetReadOnly();
		}

		private void SetStreamCapabilities()
		{
			if (this.ModelName != null)
			{
				if (this.IsSoftwareBased == true)
				{
					this.SupportedCodecs = eNvxSupportedCodecs.PixelPerfect;
					this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
				}
				else if ((this.ModelName.EndsWith("10") == true) || (this.ModelName.EndsWith("20") == true) ||
					(this.ModelName.EndsWith("200") == true) || (this.ModelName.EndsWith("20-2G") == true))
				{
					this.SupportedCodecs = eNvxSupportedCodecs.LC;
					this.StreamEncoding = eNvxStreamEncodingType.LC;
				}
				else
				{
					this.SupportedCodecs = eNvxSupportedCodecs.PixelPerfect;

					if (this.ModelName.StartsWith("DM-NVX-35") == true)
					{
						if (this.FirmwareVersion >= new Version(6, 6, 0, 0))
						{
							this.SupportedCodecs |= eNvxSupportedCodecs.LC;
						}
						else
						{
							this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
						}
					}
					else if ((this.ModelName.StartsWith("DM-NVX-36") == true) ||
						(this.ModelName.StartsWith("DM-NVX-E") == true) ||
						(this.ModelName.StartsWith("DM-NVX-D") == true))
					{
						if (this.FirmwareVersion >= new Version(6, 0, 0, 0))
						{
							this.SupportedCodecs |= eNvxSupportedCodecs.LC;
						}
						else
						{
							this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
						}
					}
					else if (this.ModelName.StartsWith("DM-NVX-38") == true)
					{
						this.SupportedCodecs |= eNvxSupportedCodecs.LC;
					}
				}

				var streamEncodingTypeValues = new List<KeyValuePair<Enum, String>>();

				if ((this.SupportedCodecs & eNvxSupportedCodecs.PixelPerfect) > 0)
				{
					streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.PixelPerfect, StaticUtils.Description(eNvxStreamEncodingType.PixelPerfect)));
				}

				if ((this.SupportedCodecs & eNvxSupportedCodecs.LC) > 0)
				{
					streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.LC, StaticUtils.Description(eNvxStreamEncodingType.LC)));
				}

				streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.Unknown, StaticUtils.Description(eNvxStreamEncodingType.Unknown)));
				this.StreamEncodingValues = streamEncodingTypeValues;
			}

			var bitrateModeValues = new List<KeyValuePair<Enum, String>>();

			bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Fixed, "Fixed"));

			if (this.IsSoftwareBased == false)
			{
				bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Adaptive, "Adaptive"));
			}

			if (this.StreamEncoding == eNvxStreamEncodingType.PixelPerfect && this.FirmwareVersion >= new Version(6, 6, 0, 0))
			{
				bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Variable, "Variable"));
				SupportsVBR = true;
			} else
			{
				SupportsVBR = false;
			}

			bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Unknown, "Unknown"));
			this.BitrateModeValues = bitrateModeValues;
		}

		private void SetReadOnly()
		{
			if (GlobalVars.Instance.License.Features.ReadOnly ||
				this.ModelName.StartsWith("DMF-") || this.ModelName.StartsWith("DMCF-"))
			{
				this.IsReadOnly = true;
			}
			else
			{
				if (this.IsSoftwareBased == true)
				{
					this.IsReadOnly = false;
				}
				else if ((this.FirmwareVersion > new Version(4, 1, 0, 0)) || (this.FirmwareVersion < new Version(1, 0, 0, 0)))
				{
					this.IsReadOnly = false;
				}
				else
				{
					this.IsReadOnly = true;
				}
			}
		}

		#endregion // Private Methods
		#region Public Methods

		public static string GetStreamEncodingTypeString(eNvxStreamEncodingType type, Version firmwareVersion)
		{
			if (type == eNvxStreamEncodingType.PixelPerfect)
			{
				if (firmwareVersion < new Version(6, 0, 4835, 46))
				{
					return "PixelPerfect";
				}
				else
				{
					return "Pixel Perfect Processing";
				}
			}
			else if (type == eNvxStreamEncodingType.LC)
			{
				if (firmwareVersion < new Version(6, 0, 4835, 46))
				{
					return "LowCostDMNVX";
				}
				else
				{
					return "DM-NVX-D10/D20 Series";
				}
			}

			return String.Empty;
		}

		public async void Reboot(String Username, String Password)
		{
			await Task.Run(() =>
			{
				this.SendSshCommands(Username, Password, new List<string>() { "reboot" }, false);
			});
		}

		public async void Restore(String Username, String Password)
		{
			await Task.Run(() =>
			{
				String Commands;

				if ((this.ModelName.StartsWith("DM-NVX-35")) ||
					(this.ModelName.StartsWith("DM-NVX-36")) ||
					(this.ModelName.StartsWith("DM-NVX-38")) ||
					(this.ModelName.StartsWith("DM-NVX-D3")) ||
					(this.ModelName.StartsWith("DM-NVX-E3")))
				{
					Commands = "TFTPRESTORE all sdcard\r\n";
				}
				else if (this.ModelName.StartsWith("DM-NVX-D20"))
				{
					Commands = "TFTPRESTORE all sd0";
				}
				else
				{
					Commands = "TFTPRESTORE all\r\n";
				}

				this.SendSshCommands(Username, Password, new List<string>() { Commands }, false);
			});
		}

		public void SendSshCommands(string Username, string Password, List<String> CommandsToSend, Boolean SuppressErrors, [CallerMemberName] string CallerName = null)
		{
			Thread Thread = new Thread(new ThreadStart(() =>
			{
				var gotLock = SshClientMutex.WaitOne(30000);

				if (!gotLock)
				{
					// We didn't get the mutex.  Let's bail
					return;
				}
				List<String> CommandsToSend2 = new List<string>(CommandsToSend);

				try
				{
					using (SshClient SshClient = new SshClient(this.IpAddress.ToString(), 22, Username, Password))
					{
						SshClient.HostKeyReceived += (s, e) =>
						{
							e.CanTrust = true;
						};

						SshClient.Connect();

						if (SshClient.IsConnected)
						{
							String RxData = String.Empty;
							AutoResetEvent RxDelimiter = new AutoResetEvent(false);
							Timer RxTimeoutTimer = RxTimeout.Start(null, RxDelimiter, -1);

							using (var ShellStream = SshClient.CreateShellStream("dumb", 160, 24, 800, 600, 1024))
							{
								ShellStream.DataReceived += (s, e) =>
								{
									String str = new string(e.Data.Take(e.Data.Length).Select(b => (char)b).ToArray());

									RxData += str;

									if (RxData.EndsWith(">"))
									{
										RxTimeout.Cancel(new RxTimeout.TimerEventPair(RxTimeoutTimer, RxDelimiter));
									}
								};

								bool setdigitaljoins = false;

								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

								ShellStream.WriteLine("echo on");
								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

								if (this.WasOffline)
								{
									ShellStream.WriteLine("ver");
									RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
									RxDelimiter.WaitOne();

									ShellStream.WriteLine("hostname");
									RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
									RxDelimiter.WaitOne();
								}

								foreach (String Command in CommandsToSend2)
								{
									Match m = CmdDelayRegex.Match(Command);

									if (m.Success == true)
									{
										System.Threading.Thread.Sleep(int.Parse(m.Groups[1].Value));
									}
									else
									{
										ShellStream.WriteLine(Command);

										if (!Command.ToUpper().Equals("SETDIGITALJOIN 0 12 1") && !Command.ToUpper().Equals("REBOOT"))
										{
											RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
											RxDelimiter.WaitOne();
										}
										else
										{
											setdigitaljoins = true;
										}
									}
								}

								if (!setdigitaljoins)
								{
									ShellStream.WriteLine("getdigitaljoin 0 12");
								}

								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

							}

							this.WasOffline = false;

							SshClient.Disconnect();

							if (CallerName != "QueryAll")
							{
								this.QueryAll(Username, Password);
							}
						}
					}
				}
				catch (Exception Ex)
				{
					this.WasOffline = true;

					if (SuppressErrors == false)
					{
						OnError?.Invoke(this, new ErrorEventArgs(Ex));

						ErrorLog.Add(Ex, "Error sending SSH Commands");
					}
				}
				finally
				{
					if (gotLock)
					{
						SshClientMutex.ReleaseMutex();
					}
				}
			}));
			Thread.Start();
		}

		public void SendSecondaryAudioCommands(string Username, string Password, List<String> CommandsToSend, bool SuppressErrors)
		{
			List<String> CommandsToSend2 = CommandsToSend.Concat(DelayCommand).Concat(SecondaryAudioCommandList).ToList();

			SendSshCommands(Username, Password, CommandsToSend2, SuppressErrors, nameof(SendSecondaryAudioCommands));
		}

		public async Task<bool> AuthenticateHttps(String Username, String Password)
		{
			var FormData = new Dictionary<String, String>()
			{
				{ "login", Username },
				{ "passwd", Password }
			};

			try
			{
				FormUrlEncodedContent Form = new FormUrlEncodedContent(FormData);
				string Url = String.Format("https://{0}/userlogin.html", this.IpAddress);
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url);
				request.Content = Form;
				request.Headers.Add("Origin", this.IpAddress.ToString());
				request.Headers.Add("Referer", Url);

				using (HttpResponseMessage Response = await this.HttpClient.SendAsync(request))
				{
					if (Response.IsSuccessStatusCode)
					{
						if (Response.Headers.TryGetValues("CREST-XSRF-TOKEN", out var csrf))
						{
							this.CrestXsrfToken = csrf.FirstOrDefault();
						}

						if (Response.RequestMessage.RequestUri.LocalPath.EndsWith("createUser.html", StringComparison.InvariantCultureIgnoreCase))
						{
							HttpLoggedIn = false;
							RequiresUserSetup = true;

							if (Response.Headers.TryGetValues("Set-Cookie", out var track))
							{
								TrackId = track.FirstOrDefault();
								TrackId = TrackId.Substring(0, TrackId.IndexOf(";"));
							}

							OnError?.Invoke(this, new ErrorEventArgs(new ArgumentException("HTTP Authentication Error"), "Initial user setup not complete"));
							ErrorLog.Add(new ArgumentException("HTTP Authentication Error"), "Initial user setup not complete");
						}
						else
						{
							HttpLoggedIn = true;
							RequiresUserSetup = false;

							IdleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
							IdleTimer?.Dispose();
							IdleTimer = null;
							IdleTimer = new Timer(HttpKeepAlive, new Tuple<string, string>(Username, Password), IdleRandom.Next(IdleTimerMin, IdleTimerMax) * 1000, 0);

							await Response.Content.ReadAsStringAsync();

							if (this.FirmwareVersion >= new Version(4, 1, 0, 0) && Namespace == "NVXTool")
							{
								WebSocketConnect();
							}
						}
					}
					else
					{
						HttpLoggedIn = false;
						RequiresUserSetup = false;

						OnError?.Invoke(this, new ErrorEventArgs(new ArgumentException("HTTP Authentication Error"),
							((int)Response.StatusCode).ToString() + " " + Response.ReasonPhrase));
						ErrorLog.Add(new ArgumentException("HTTP Authentication Error"),
							((int)Response.StatusCode).ToString() + " " + Response.ReasonPhrase);
					}
				}
			}
			catch (Exception Ex)
			{
				HttpLoggedIn = false;
				RequiresUserSetup = false;

				OnError?.Invoke(this, new ErrorEventArgs(Ex, "HTTP Authentication Error"));
				ErrorLog.Add(Ex, "HTTP Authentication Error");
			}
			return HttpLoggedIn;
		}

		public void Deauthenticate()
		{
			try
			{
				try
				{
					IdleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
				}
				catch
				{
				}
				IdleTimer?.Dispose();
				IdleTimer = null;
				WebSocketDisconnect();
				InvalidateCookies();
				HttpLoggedIn = false;
			} catch (Exception)
			{

			}
		}

		private void InvalidateCookies()
		{
			foreach (Cookie item in this.Handler.CookieContainer.GetCookies(new Uri(String.Format("https://{0}", this.IpAddress))))
			{
				item.Expired = true;
			}
		}

		public void WebSocketDisconnect()
		{
			WebSocket.Disconnect();
		}

		public void WebSocketConnect()
		{
			WebSocket.Connect(null);
		}

		public void DequeueJson()
		{
			while (true)
			{
				try
				{
					var item = RxQueue.Take();

					if (item == null)
					{
						RxQueue?.Dispose();
						break;
					}

					this.ProcessJObject(item);
				}
				catch
				{

				}
			}
		}

		#endregion // Public Methods
	}
}
