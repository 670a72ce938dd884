/*
 * Builds nested JSON payloads and sends them with HttpSetObject to reboot the device or change its
 * IGMP version, and runs a long-poll loop once HTTP login succeeds. The loop shares state with the
 * rest of the class: HttpLoggedIn, EnableLongpolling, LongpollTimeouts and LongpollCancelSource.
 * SetIgmpVersion sends the setting first and then asks for a reboot.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        //*************************************************************
        //*********************  INFO METHODS  ************************
        //*************************************************************
        #region INFO METHODS

        public async void Reboot(string Username, string Password)
        {
            // The dynamic JObject lets child objects be added by property name, so the body
            // becomes {"Device":{"DeviceOperations":{"Reboot":true}}}.
            dynamic DeviceObject = new JObject();

            DeviceObject.Device = new JObject();
            DeviceObject.Device.DeviceOperations = new JObject(new JProperty("Reboot", true));

            // Because the method is async void, callers cannot await this request or catch its
            // exceptions.
            await HttpSetObject(Username, Password, DeviceObject);
        }
        #endregion

        //*************************************************************
        //**********************  LONGPOLL  ***************************
        //*************************************************************
        #region LONGPOLL
        public async void StartLongpollAfterLogin(string Username, string Password)
        {
            // Want to wait until HttpLoggedIn is True before we start the loop
            await Task.Run(() => SpinWait.SpinUntil(() => this.HttpLoggedIn, 5000));
            // Do a final check to see if we're logged in
            if (!this.HttpLoggedIn)
                this.StopLongpoll();

            // A cancellation source is created only when none exists, so an existing one is
            // reused.
            if (LongpollCancelSource == null)
                LongpollCancelSource = new CancellationTokenSource();

            // Each pass awaits one Longpoll before checking login again, so polls never overlap.
            while (this.EnableLongpolling)
            {
                // After 20 consecutive timeouts do a refresh of all the data.
                if (this.LongpollTimeouts >= 20)
                    this.QueryAll(Username, Password);

                await this.Longpoll(Username, Password);

                // Do a final check to see if we're logged in
                if (!this.HttpLoggedIn)
                    this.StopLongpoll();
            }
        }
        #endregion	// LONGPOLL




        //*************************************************************
        //************************  IP SETTINGS  **********************
        //*************************************************************
        #region IP SETTINGS
        public async void SetIgmpVersion(eNvxIgmpVersion IgmpVersion, string Username, string Password)
        {
            dynamic DeviceObject = new JObject();

            DeviceObject.Device = new JObject();
            DeviceObject.Device.Ethernet = new JObject();
            // The enum member's name, not its numeric value, is sent as the IGMP version.
            DeviceObject.Device.Ethernet.IgmpVersion = IgmpVersion.ToString();

            await HttpSetObject(Username, Password, DeviceObject);
            // This runs only after the awaited setting request finishes, but the reboot itself is
            // not awaited.
            this.Reboot(Username, Password);
        }
        #endregion	// IP SETTINGS
    }
}
