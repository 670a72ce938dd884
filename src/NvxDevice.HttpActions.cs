using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.ApplicationInsights;


using Renci.SshNet;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        #region User Interaction
        /// <summary>
        /// Perform HTTPS query to upload a certificate
        /// </summary>
        /// <param name="Username">Username to login with</param>
        /// <param name="Password">Password to login with</param>
        /// <param name="Filename">Filename to upload (can be *.pfx, *.crt)</param>
        /// <param name="CertType">Certificate store target</param>
        /// <param name="CertificatePassword">Certificate password (pfx only)</param>
        /// <returns></returns>
        public async Task<bool> UploadCertificate(string Username, string Password, string Filename, eNvxCertificateType CertType, string CertificatePassword)
        {
            // Login is tried only when no session is open. AuthenticateHttps is expected to set
            // HttpLoggedIn, and the flag is checked again inside the try, so a failed login
            // returns false before anything is sent.
            if(!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string Url = string.Format("https://{0}/Device/CertificateStore/{1}/AddCertificate", IpAddress, CertType.ToString());
            try
            {
                // This return gives false. Nothing is opened or sent.
                if (!HttpLoggedIn)
                    return HttpLoggedIn;

                // The file is opened before the request is built. A missing or locked file throws
                // into the catch below, is logged, and the method returns false.
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    // The same boundary string appears again in the Content-Type header written
                    // below. Both must match or the server cannot split the parts.
                    using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                    {
                        UploadProgress progress = new UploadProgress();                                               
                        
                        // Only the Machine and WebServer stores receive a Password part. For any
                        // other type, CertificatePassword is ignored and only the file is sent.
                        if(CertType == eNvxCertificateType.Machine || CertType == eNvxCertificateType.WebServer)
                        {
                            // The name is passed with its quotes included, so the part header
                            // reads name="Password".
                            Content.Add(new StringContent(CertificatePassword), "\"Password\"");
                        }
                        
                        string filename = Path.GetFileName(Filename);                        
                        var content =  new StreamContent(fs);
                        // The file part is added under the name "filename". Its disposition name
                        // and filename are overwritten a few lines down.
                        Content.Add(content, "filename", Path.GetFileName(Filename));
                        
                        // Replaces the Content-Type header that MultipartFormDataContent generated
                        // with one whose boundary parameter is written exactly as given.
                        // TryAddWithoutValidation skips the header format check.
                        Content.Headers.Remove("Content-Type");
                        Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                        // Renames the part to "Name" and sets a quoted plain file name. Setting
                        // FileNameStar to null stops a second filename*= parameter from being
                        // emitted next to it.
                        content.Headers.ContentDisposition.Name = "\"Name\"";
                        content.Headers.ContentDisposition.FileName = "\"" + filename + "\"";
                        content.Headers.ContentDisposition.FileNameStar = null;

                        // The extension test ignores case because of ToLower, so .PFX and .p12 are
                        // sent as PKCS#12. Anything else, such as .crt or .cer, is labelled as an
                        // X.509 certificate.
                        if(Path.GetExtension(Filename).ToLower() == ".pfx" || Path.GetExtension(Filename).ToLower() == ".p12")
                        {
                            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-pkcs12");
                        }
                        else
                        {
                            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-x509-ca-cert");
                        }
                        
                        // The request is posted to the certificate-store URL, not to /Device as
                        // the other uploads are.
                        using (HttpResponseMessage Response = await this.HttpClient.PostAsync(Url, Content))
                        {
                            if (Response.IsSuccessStatusCode)
                            {
                                // A success status code is taken to mean the session is still
                                // valid.
                                HttpLoggedIn = true;

                                using (Stream data = await Response.Content.ReadAsStreamAsync())
                                {
                                    using (StreamReader sr = new StreamReader(data))
                                    {
                                        using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                        {
                                            // A reply body that is not JSON throws here and goes
                                            // to the catch. The method then returns false even
                                            // though the HTTP status was a success.
                                            JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                            if (json != null)
                                            {
                                                // Device state from the reply is applied before the
                                                // result is checked, so it is applied even when
                                                // adding the certificate fails.
                                                this.ParseHttpResponse(json);
                                                //Check if it succeeded
                                                if(json["Actions"] is JArray)
                                                {
                                                    // Only the first element of Actions is examined. If
                                                    // Actions is an empty array, the index throws, the
                                                    // error is logged, and the method returns false.
                                                    JArray Results = json["Actions"][0]?["Results"] as JArray;
                                                    if(Results != null)
                                                    {
                                                        // Each element is cast to JObject. An element of
                                                        // another JSON kind throws InvalidCastException into
                                                        // the catch.
                                                        foreach(JObject o in Results)
                                                        {
                                                            // Success needs a result whose Path is exactly
                                                            // Device.CertificateStore.AddCertificate and whose
                                                            // StatusId parses to zero or more. For example,
                                                            // StatusId 0 returns true, while -1 keeps searching
                                                            // and ends in false.
                                                            if(o["Path"].ToString() == "Device.CertificateStore.AddCertificate")
                                                            {
                                                                if(int.Parse(o["StatusId"].ToString()) >= 0)
                                                                {
                                                                    return true;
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
                            else
                            {
                                // A status such as 401 marks the session as lost, so the next call
                                // logs in again. The method still returns false.
                                HttpLoggedIn = false;
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                // File, network and JSON parse errors are all logged here and then fall through to
                // return false.
                this.ErrorLog.Add(ex, "Error Sending Web Certificate");
            }


            // Reached when no matching result reported success, including a successful HTTP reply
            // that has no Actions array.
            return false;
        }
        /// <summary>
        /// Clear Background Image on Device
        /// </summary>
        /// <param name="Username">Username to login with</param>
        /// <param name="Password">Password to login with</param>
        /// <param name="Index">local image index (1-Based, not 0-Based)</param>
        /// <returns>true for success; false otherwise.</returns>

        public async Task<bool> ClearBackgroundImage(string Username, string Password, int Index)
        {
            // This uses the same login pattern as the other actions. The flag is checked again
            // inside the try.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            // Unlike the certificate upload, this posts to the general /Device endpoint and
            // describes the change in a JSON RequestPayload part.
            string Url = string.Format("https://{0}/Device", IpAddress);
            

            // WaitOne has no timeout, so this call blocks until any running clear or file-based
            // upload releases BackgroundImageMutex. HaveMutex records that the wait succeeded, so
            // the finally block releases only what was taken.
            bool HaveMutex = BackgroundImageMutex.WaitOne();

            try
            {

                // This early return still runs the finally block, so the lock is released even
                // when login failed.
                if (!HttpLoggedIn)
                    return HttpLoggedIn;
                
                using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                {
                    UploadProgress progress = new UploadProgress();

                    {
                        // {0:D2} pads the index to two digits. For example, Index 3 gives
                        // {"Device":{"ImageMgmnt":{"LocalImages":{"Image03":{"DeleteFile":""}}}}}.
                        // Doubled braces are literal braces in string.Format, and an index of 100
                        // or more gives three digits.
                        string payload = string.Format("{{\"Device\":{{\"ImageMgmnt\":{{\"LocalImages\":{{\"Image{0:D2}\":{{\"DeleteFile\":\"\"}}}}}}}}}}", Index, "");
                        // The payload goes in a part named RequestPayload, again with the quotes
                        // written into the name.
                        Content.Add(new StringContent(payload), "\"RequestPayload\"");

                        // This replaces the generated header so the boundary parameter matches the
                        // string given to the constructor.
                        Content.Headers.Remove("Content-Type");
                        Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                        using (HttpResponseMessage Response = await this.HttpClient.PostAsync(Url, Content))
                        {
                            if (Response.IsSuccessStatusCode)
                            {
                                // A success status code is taken to mean the session is still
                                // valid.
                                HttpLoggedIn = true;
                                

                                using (Stream data = await Response.Content.ReadAsStreamAsync())
                                {
                                    using (StreamReader sr = new StreamReader(data))
                                    {
                                        using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                        {
                                            // A reply that is not JSON throws here, and the catch
                                            // returns false.
                                            JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                            if (json != null)
                                            {
                                                ParseHttpResponse(json);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A failed status marks the session as lost. Because the method
                                // returns HttpLoggedIn, it then returns false.
                                HttpLoggedIn = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception returns false. The finally block below still releases the mutex.
                ErrorLog.Add(ex, "Error Clearing Local Background Image");
                return false;
            }
            finally
            {
                if (HaveMutex == true)
                {
                    BackgroundImageMutex.Release();
                }
            }
            // The result is the session state after the request. It is true whenever the status
            // code was a success, whatever the JSON reply says.
            return HttpLoggedIn;
        }
        /// <summary>
        /// Updload new background image
        /// </summary>
        /// <param name="Username">Username to login with</param>
        /// <param name="Password">Password to login with</param>
        /// <param name="Index">local image index (1-Based, not 0-Based)</param>
        /// <param name="Filename">Filename of jpg/png image</param>
        /// <returns>true for success; false otherwise.</returns>
        public async Task<bool> UploadBackgroundImage(string Username, string Password, int Index, string Filename)
        {
            // This uses the same login pattern as the other actions. The flag is checked again
            // inside the try.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string Url = string.Format("https://{0}/Device", IpAddress);


            // This is the same mutex ClearBackgroundImage takes, so a clear and a file upload
            // never run at the same time.
            bool HaveMutex = BackgroundImageMutex.WaitOne();

            try
            {
                // This early return still runs the finally block and releases the mutex.
                if (!HttpLoggedIn)
                    return HttpLoggedIn;

                // A missing file throws into the catch, which returns false and releases the
                // mutex.
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                    {
                        UploadProgress progress = new UploadProgress();

                        // The device-side upload folder is sent twice: as its own UploadFilePath
                        // part and inside the RequestPayload JSON.
                        Content.Add(new StringContent("/data/web/tmp/Images/Local"), "\"UploadFilePath\"");

                        string filename = Path.GetFileName(Filename);
                        // Only the bare file name is placed in the payload. For example, Index 1
                        // with C:\img\logo.png gives "Image01":{"UploadFile":"logo.png",...}.
                        string payload = string.Format("{{\"Device\":{{\"ImageMgmnt\":{{\"LocalImages\":{{\"Image{0:D2}\":{{\"UploadFile\":\"{1}\",\"UploadFilePath\":\"/data/web/tmp/Images/Local\"}}}}}}}}}}", Index, filename);
                        Content.Add(new StringContent(payload), "\"RequestPayload\"");
                        var content = new StreamContent(fs);
                        // The part name given here is overwritten by the disposition edits below.
                        Content.Add(content, "filename", Path.GetFileName(Filename));

                        Content.Headers.Remove("Content-Type");
                        // This replaces the generated header so the boundary parameter matches the
                        // string given to the constructor.
                        Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                        // The image part is renamed to UploadImage and given a quoted plain file
                        // name. No filename*= parameter is sent.
                        content.Headers.ContentDisposition.Name = "\"UploadImage\"";
                        content.Headers.ContentDisposition.FileName = "\"" + filename + "\"";
                        content.Headers.ContentDisposition.FileNameStar = null;
                        // The MIME subtype is taken from the extension exactly as written, with no
                        // case change. For example, photo.jpg gives image/jpg and logo.PNG gives
                        // image/PNG.
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/" + Path.GetExtension(Filename).TrimStart('.'));
                        using (HttpResponseMessage Response = await this.HttpClient.PostAsync(Url, Content))
                        {
                            if (Response.IsSuccessStatusCode)
                            {
                                // A success status code is taken to mean the session is still
                                // valid.
                                HttpLoggedIn = true;

                                using (Stream data = await Response.Content.ReadAsStreamAsync())
                                {
                                    using (StreamReader sr = new StreamReader(data))
                                    {
                                        using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                        {
                                            JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                            if (json != null)
                                            {
                                                ParseHttpResponse(json);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A failed status marks the session as lost. Because the method
                                // returns HttpLoggedIn, it then returns false.
                                HttpLoggedIn = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // File, network and parse errors return false. The finally block still releases
                // the mutex.
                ErrorLog.Add(ex, "Error Sending Local Background Image");
                return false;
            }
            finally
            {
                if (HaveMutex == true)
                {
                    BackgroundImageMutex.Release();
                }
            }
            // This returns true when the status code was a success. The contents of the JSON reply
            // do not affect the result.
            return HttpLoggedIn;
        }
        /// <summary>
        /// Updload new background image
        /// </summary>
        /// <param name="Username">Username to login with</param>
        /// <param name="Password">Password to login with</param>
        /// <param name="Index">local image index (1-Based, not 0-Based)</param>
        /// <param name="Filename">Filename of jpg/png image</param>
        /// <param name="ImageBytes">byte array of jpg image</param>
        /// <returns>true for success; false otherwise.</returns>
        public async Task<bool> UploadBackgroundImage(string Username, string Password, int Index, string Filename, byte[] ImageBytes)
        {
            // This overload never takes BackgroundImageMutex. It is therefore not serialized
            // against ClearBackgroundImage or the file-based upload.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            // This posts to the same /Device endpoint as the file-based overload.
            string Url = string.Format("https://{0}/Device", IpAddress);
            try
            {
                if (!HttpLoggedIn)
                    return HttpLoggedIn;

                // The caller's byte array is read through a MemoryStream. A null ImageBytes throws
                // into the catch and returns false.
                using (MemoryStream fs = new MemoryStream(ImageBytes))
                {
                    using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                    {
                        UploadProgress progress = new UploadProgress();
                        // The upload folder is sent as its own part and inside the payload, the
                        // same as in the file-based overload.
                        Content.Add(new StringContent("/data/web/tmp/Images/Local"), "\"UploadFilePath\"");

                        // Filename is used exactly as given, not cut down with Path.GetFileName.
                        // It should be a bare name such as logo.jpg, because it appears both in
                        // the payload and in the part's file name.
                        string payload = string.Format("{{\"Device\":{{\"ImageMgmnt\":{{\"LocalImages\":{{\"Image{0:D2}\":{{\"UploadFile\":\"{1}\",\"UploadFilePath\":\"/data/web/tmp/Images/Local\"}}}}}}}}}}", Index, Filename);
                        Content.Add(new StringContent(payload), "\"RequestPayload\"");
                        var content = new StreamContent(fs);
                        Content.Add(content, "filename", Filename);

                        Content.Headers.Remove("Content-Type");
                        Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                        // The image part is renamed to UploadImage and given a quoted file name.
                        // FileNameStar is cleared so only filename= is sent.
                        content.Headers.ContentDisposition.Name = "\"UploadImage\"";
                        content.Headers.ContentDisposition.FileName = "\"" + Filename + "\"";
                        content.Headers.ContentDisposition.FileNameStar = null;

                        // The MIME subtype comes from Filename's extension as written. For
                        // example, a.jpeg gives image/jpeg.
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/" + Path.GetExtension(Filename).TrimStart('.'));

                        using (HttpResponseMessage Response = await this.HttpClient.PostAsync(Url, Content))
                        {
                            if (Response.IsSuccessStatusCode)
                            {
                                // A success status code is taken to mean the session is still
                                // valid.
                                HttpLoggedIn = true;

                                using (Stream data = await Response.Content.ReadAsStreamAsync())
                                {
                                    using (StreamReader sr = new StreamReader(data))
                                    {
                                        using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                        {
                                            JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                            if (json != null)
                                            {
                                                ParseHttpResponse(json);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A failed status marks the session as lost. The method then
                                // returns false.
                                HttpLoggedIn = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and returns false.
                ErrorLog.Add(ex, "Error Sending Local Background Image");
                return false;
            }
            // This returns true when the status code was a success.
            return HttpLoggedIn;
        }
        /// <summary>
        /// Reboots Device, with HTTP Login first
        /// </summary>
        /// <param name="Username">username to login as</param>
        /// <param name="Password">password to login as</param>
        public async void RebootViaHttp(string Username, string Password)
        {
            // Because this method is async void, callers cannot await it. Its outcome shows only
            // through OnError, ErrorLog and HttpLoggedIn.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string jsonstring = "{\"Device\":{\"DeviceReset\":{\"RebootAppliance\":true}}}";


            // The HTTPS check comes after the login attempt. Both failure cases are reported
            // through OnError before any request is built.
            if (!IsHttpsEnabled)
            {
                OnError?.Invoke(this, new ErrorEventArgs("HTTPS not enable", "ERR"));
                return;
            }
            // This covers a login that failed or was never possible. No reboot request is sent.
            if (!HttpLoggedIn)
            {
                OnError?.Invoke(this, new ErrorEventArgs("not logged in", "ERR"));
                return;
            }
            string Url = string.Format("https://{0}/Device", IpAddress);

            try
            {
                // The body is a multipart form with a single part that holds the JSON text.
                using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                {
                    // Encoding.ASCII turns any non-ASCII character into '?'. The fixed reboot JSON
                    // contains only ASCII.
                    byte[] JsonBytes = System.Text.Encoding.ASCII.GetBytes(jsonstring);
                    MemoryStream ms = new MemoryStream(JsonBytes);


                    // The part is added without a name, so the device receives only the raw JSON
                    // stream.
                    Content.Add(new StreamContent(ms));
                    Content.Headers.Remove("Content-Type");
                    Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                    using (HttpResponseMessage Response = await this.HttpClient.PostAsync(Url, Content))
                    {
                        // The status code decides only the session flag. The body is read in both
                        // cases.
                        if (Response.IsSuccessStatusCode)
                        {
                            HttpLoggedIn = true;
                        }
                        else
                        {
                            HttpLoggedIn = false;
                        }
                        // The reply is parsed whatever the status, so the JSON of an error reply
                        // still reaches ParseHttpResponse. A body that is not JSON throws into the
                        // catch.
                        if (Response.Content != null)
                        {
                            using (Stream data = await Response.Content.ReadAsStreamAsync())
                            {
                                using (StreamReader sr = new StreamReader(data))
                                {
                                    using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                    {
                                        JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                        if (json != null)
                                        {
                                            this.ParseHttpResponse(json);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only. They are not raised through OnError, unlike the two
                // pre-checks above.
                ErrorLog.Add(ex, "HTTP Reboot Error");
            }
        }
        /// <summary>
        /// Get device Preview Image Data
        /// </summary>
        /// <param name="ImageNumber">Which preview image to get (range is 1-3)</param>
        /// <returns></returns>
        public async Task<MemoryStream> GetImageData(int ImageNumber)
        {
            // This returns null when preview output is off, when no session is open, or when
            // ImageNumber is outside 1 to 3. It never logs in, so callers must check for null.
            if (Preview.IsPreviewOutputEnabled)
            {
                // Each number maps to one fixed ImageList entry. That entry fetches its data
                // through the shared, already authenticated HttpClient.
                switch (ImageNumber)
                {
                    case 1:
                        if (this.HttpLoggedIn)
                            return await this.Preview.ImageList.Image1.GetImageData(this.HttpClient);
                        break;
                    case 2:
                        if (this.HttpLoggedIn)
                            return await this.Preview.ImageList.Image2.GetImageData(this.HttpClient);
                        break;
                    case 3:
                        if (this.HttpLoggedIn)
                            return await this.Preview.ImageList.Image3.GetImageData(this.HttpClient);
                        break;
                }
            }
            return null;
        }

        #endregion

        #region Background Tasks        
        /// <summary>
        /// Threadpool operation to save preview image
        /// </summary>
        /// <param name="O">Dummy</param>
        private async void SavePreviewImage(object O)
        {
            // If the target folder is missing, saving is switched off, so later runs also stop
            // until SavePreviewEnabled is set again.
            if (!Directory.Exists(SavePreviewPath))
            {
                SavePreviewEnabled = false;
                return;
            }
            // The name has the form Hostname_Preview_yyyyMMdd-HHmmss.jpg in local time. Two saves
            // within the same second share a name, and FileMode.Create overwrites the first.
            string Filename = Path.Combine(SavePreviewPath, this.Hostname + "_Preview_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg");

            try
            {
                // The image is always preview 3. A null result makes the Seek below throw, the
                // empty catch swallows it, and no file is written.
                MemoryStream ms = await this.GetImageData(3);
                // The stream is moved back to the start so CopyTo copies from the first byte,
                // wherever the position was left.
                ms.Seek(0, SeekOrigin.Begin);
                using (FileStream fs = new FileStream(Filename, FileMode.Create))
                {
                    ms.CopyTo(fs);
                }
            }
            catch (Exception) { }//Ignored Error
        }      
        /* Required for Longpolling for Server Push */        
        /// <summary>
        /// Blocking Longpoll Routine (Keep Alive) for HTTP Server push (may take some time to respond)
        /// </summary>
        /// <param name="Username">username to login as</param>
        /// <param name="Password">password to login as</param>
        private async Task<bool> Longpoll(string Username, string Password)
        {
            // This function backs the long-poll loop, and its return value tells StartLongpoll
            // whether to poll again at once or wait and log in again.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                // With no session, this returns false, and the calling loop waits five seconds
                // before it retries the login.
                if (!HttpLoggedIn)
                    return HttpLoggedIn;

                string Url = string.Format("https://{0}/Device/Longpoll", IpAddress);

                // The request can stay open a long time. LongpollCancelSource's token lets
                // StopLongpoll end a request that is still waiting.
                using (HttpResponseMessage Response = await this.HttpClient.GetAsync(Url, LongpollCancelSource.Token))
                {
                    // Only 200 counts as success here. Other 2xx codes mark the session as lost,
                    // unlike the IsSuccessStatusCode checks elsewhere.
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        // ResetIdleTimer is called on every successful poll, before the pushed
                        // data is parsed.
                        ResetIdleTimer();
                        using (Stream data = await Response.Content.ReadAsStreamAsync())
                        {
                            using (StreamReader sr = new StreamReader(data))
                            {
                                using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                {
                                    JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                    if (json != null)
                                    {
                                        this.ParseHttpResponse(json);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This makes the method return false, so the loop in StartLongpoll waits
                        // and then logs in again.
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (OperationCanceledException)//Intentionally the Longpoll thread gets canceled
            {

            }
            catch (HttpRequestException)
            {
                // A transport failure ends the whole loop, not just this request. StopLongpoll
                // clears EnableLongpolling, the thread does one more wait and login, then exits.
                // Polling resumes only when StartLongpoll is called again.
                StopLongpoll();
                HttpLoggedIn = false;               
            }
            catch (Exception ex)
            {
                // Other errors are reported and logged but leave HttpLoggedIn unchanged. While it
                // is still true, the loop starts the next poll straight away.
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Long Poll Error"));
                ErrorLog.Add(ex, "HTTP Long Poll Error");
            }

            // This is the value the polling thread uses to choose between polling again at once
            // and waiting to log in again.
            return HttpLoggedIn;
        }
        /* User Space Operations */
        /// <summary>
        /// Start Longpolling
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        public void StartLongpoll(string Username, string Password)
        {
            // This guard stops a second polling thread from starting. The flag is set before the
            // thread exists.
            if (EnableLongpolling)
                return;
            EnableLongpolling = true;

            // QueryAll runs once, before the thread starts, using the same credentials.
            QueryAll(Username, Password);

            // A dedicated thread is used because the loop blocks on .Result and .Wait(). Blocking
            // there does not stall the caller.
            this.PollingThread = new Thread(() =>
            {                
                while (EnableLongpolling)
                {
                    // A fresh token source is made for each poll, because one that has been
                    // cancelled stays cancelled. StopLongpoll also disposes it and sets it to
                    // null.
                    LongpollCancelSource = new CancellationTokenSource();
                    // .Result blocks this thread until the poll completes, is cancelled or fails.
                    bool Status = this.Longpoll(Username, Password).Result;
                    if (Status)
                    {

                    }
                    else
                    {
                        // After a failure, the loop waits 5000 ms and then logs in again,
                        // blocking. With the device unreachable, a retry happens about every five
                        // seconds plus the login time.
                        Thread.Sleep(1000 * 5);
                        AuthenticateHttps(Username, Password).Wait(); //Block here

                    }
                }
                // Runs once the loop ends. It disposes the last token source and clears
                // PollingThread.
                LongpollCancelSource?.Dispose();
                LongpollCancelSource = null;
                this.PollingThread = null;
            });
            // A background thread does not keep the process alive when the application exits.
            PollingThread.IsBackground = true;
            PollingThread.Start();
        }
        /// <summary>
        /// Stop longpolling
        /// </summary>
        public void StopLongpoll()
        {
            // The flag is cleared before cancelling, so the loop exits once the cancelled request
            // returns instead of starting another poll.
            EnableLongpolling = false;
            // Cancel ends a GetAsync that is still waiting. Longpoll catches the
            // OperationCanceledException without reporting it.
            LongpollCancelSource?.Cancel();
            LongpollCancelSource?.Dispose();
            LongpollCancelSource = null;
        }
        #endregion
        #region Config HTTP
        /// <summary>
        /// Perform application layer setup of IGMP querier
        /// </summary>
        /// <param name="Username">username to use for HTTPS</param>
        /// <param name="Password">password to use for HTTPS</param>
        /// <param name="IgmpVersion">Version of IGMP to set</param>
        public async void HttpSetIgmp(string Username, string Password, eNvxIgmpVersion IgmpVersion)
        {
            // Because this method is async void, callers cannot await it. Results show only
            // through OnError, ErrorLog and HttpLoggedIn.
            if (!HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            //{
            //  "Device":{
            //     "XioDiscovery":{
            //        "EnableIgmpQuery":"Auto"
            //     }
            //  }
            //}
            string jsonstring = "{\"Device\":{\"XioDiscovery\":{\"EnableIgmpQuery\":\"" + IgmpVersion.ToString() + "\"}}}";

            // The enum member name is inserted as is as the JSON string value. The HTTPS and
            // session checks below run after the login attempt.
            if (!IsHttpsEnabled)
            {
                OnError?.Invoke(this, new ErrorEventArgs("HTTPS not enable", "ERR"));
                return;
            }
            // If no session could be opened, the setting is not sent.
            if (!HttpLoggedIn)
            {
                OnError?.Invoke(this, new ErrorEventArgs("not logged in", "ERR"));
                return;
            }
            string Url = string.Format("https://{0}/Device", IpAddress);

            try
            {
                // The body is a single unnamed part that holds the JSON, the same as in the reboot
                // request.
                using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx"))
                {
                    byte[] JsonBytes = System.Text.Encoding.ASCII.GetBytes(jsonstring);
                    MemoryStream ms = new MemoryStream(JsonBytes);


                    Content.Add(new StreamContent(ms));
                    Content.Headers.Remove("Content-Type");
                    Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                    // This sends PATCH to /Device, not the POST used by the reboot and upload
                    // methods.
                    using (HttpResponseMessage Response = await this.HttpClient.PatchAsync(Url, Content))
                    {
                        if (Response.IsSuccessStatusCode)
                        {
                            HttpLoggedIn = true;
                        }
                        else
                        {
                            HttpLoggedIn = false;
                        }
                        // The reply is parsed whatever the status. A body that is not JSON throws
                        // into the catch.
                        if (Response.Content != null)
                        {
                            using (Stream data = await Response.Content.ReadAsStreamAsync())
                            {
                                using (StreamReader sr = new StreamReader(data))
                                {
                                    using (JsonTextReader jsonReader = new JsonTextReader(sr))
                                    {
                                        JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                        if (json != null)
                                        {
                                            this.ParseHttpResponse(json);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, not raised through OnError.
                ErrorLog.Add(ex, "HTTP Set IGMP Error");
            }
        }

        /// <summary>
        /// Set password of given user via HTTPS. Must be already logged in with given credentials.
        /// </summary>
        /// <param name="Username">username to use for HTTPS</param>
        /// <param name="Password">password to use for HTTPS</param>
        /// <param name="NewPassword">New Password to Change To</param>
        public async Task HttpSetPassword(string Username, string Password, string NewPassword) {
            // An open session is reused without logging in again, whatever user it belongs to.
            if (!HttpLoggedIn) {
                await AuthenticateHttps(Username, Password);
            }

            // JsonConvert.ToString quotes and escapes each value, so a quote or backslash cannot
            // break the JSON. For example, user admin with new password x1 gives
            // {"Device":{"Users":{"User":{"admin":{"Password":"x1"}}}}}.
            string jsonstring = "{\"Device\":{\"Users\":{\"User\":{" + JsonConvert.ToString(Username) + ":{\"Password\":" + JsonConvert.ToString(NewPassword) + "}}}}}";

            // Both pre-checks report through OnError and return without sending anything.
            if (!IsHttpsEnabled) {
                OnError?.Invoke(this, new ErrorEventArgs("HTTPS not enable", "ERR"));
                return;
            }
            if (!HttpLoggedIn) {
                OnError?.Invoke(this, new ErrorEventArgs("not logged in", "ERR"));
                return;
            }
            string Url = string.Format("https://{0}/Device", IpAddress);

            try {
                using (MultipartFormDataContent Content = new MultipartFormDataContent("----WebKitFormBoundaryYEUWjkmDdyUSRFqx")) {
                    // Encoding.ASCII replaces any non-ASCII character in the user name or new
                    // password with '?' before sending.
                    byte[] JsonBytes = System.Text.Encoding.ASCII.GetBytes(jsonstring);
                    MemoryStream ms = new MemoryStream(JsonBytes);


                    Content.Add(new StreamContent(ms));
                    Content.Headers.Remove("Content-Type");
                    Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                    // The change is sent as PATCH to /Device.
                    using (HttpResponseMessage Response = await this.HttpClient.PatchAsync(Url, Content)) {
                        // Nothing is returned. A success status sets only the session flag, so
                        // callers learn the outcome through HttpLoggedIn, the state that
                        // ParseHttpResponse applies, or ErrorLog.
                        if (Response.IsSuccessStatusCode) {
                            HttpLoggedIn = true;
                        }
                        else {
                            HttpLoggedIn = false;
                        }
                        // The reply is parsed whatever the status. A body that is not JSON throws
                        // into the catch.
                        if (Response.Content != null) {
                            using (Stream data = await Response.Content.ReadAsStreamAsync()) {
                                using (StreamReader sr = new StreamReader(data)) {
                                    using (JsonTextReader jsonReader = new JsonTextReader(sr)) {
                                        JObject json = JObject.Load(jsonReader, JsonLoadSettings);
                                        if (json != null) {
                                            this.ParseHttpResponse(json);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex) {
                // Errors are logged only. The awaited task still completes without an exception.
                ErrorLog.Add(ex, "HTTP Set Password Error");
            }
        }
        #endregion

    }
}
