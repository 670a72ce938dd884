/*
 * Builds a JSON object that applies a named EDID to one input of the device, sends it with
 * HttpSetObject, and returns that call's result. The object's layout depends on UsesAvioV2: a
 * nested AvioV2 path keyed by input name, or an AudioVideoInputOutput array indexed by position.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace NVXTool
{
	public partial class NvxDevice : DiscoveredDevice, 	IErrorLog
	{
		/// <summary>
		/// Port is zero-based: Port 0 targets "Input1" in the AvioV2 layout and Inputs[0] in the
		/// other layout.
		/// </summary>
		private async Task<bool> SendEdidToInput(string Username, string Password, int Port, Edid NewEdid)
		{
			// Declaring obj as dynamic lets the second branch create JSON properties by assigning
			// to member names on a JObject.
			dynamic obj;
			if (UsesAvioV2)
			{
				// Only the EDID name is sent in this layout, and the input key is Port + 1, so
				// Port 1 gives "Input2".
				obj = new JObject
				{
					{
						"Device",
						new JObject
						{
							{
								"AvioV2",
								new JObject
								{
									{
										"Inputs",
										new JObject
										{
											{
												string.Format("Input{0}", Port + 1),
												new JObject
												{
													{
														"InputInfo",
														new JObject
														{
															{
																"Ports",
																new JObject
																{
																	{
																		"Port1",
																		new JObject
																		{
																			{
																				"CurrentEdid",
																				NewEdid.Name
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				};
			}
			else
			{
				obj = new JObject();
				obj.Device = new JObject();
				obj.Device.AudioVideoInputOutput = new JObject();
				obj.Device.AudioVideoInputOutput.Inputs = new JArray();
				// Two input entries are added so that Inputs[Port] exists for Port 0 or 1. The
				// other entry stays an empty object, and any other Port fails when indexed.
				obj.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
				obj.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports = new JArray();
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports.Add(new JObject());
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Edid = new JObject();
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Edid.ApplyEdid = new JObject();
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Edid.ApplyEdid.Name = NewEdid.Name;
				// This layout also sends the EDID type, as the string form of NewEdid.Type.
				obj.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Edid.ApplyEdid.Type = NewEdid.Type.ToString();
			}
			return await HttpSetObject(Username, Password, obj);
		}

	}
}
