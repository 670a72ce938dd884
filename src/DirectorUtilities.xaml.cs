/*
 * Shows the directors in the shared GlobalVars.DiscoveredDirectors list in a grid and, for each
 * row, lets the user sign in, save the director's log files and write its domains to XML files.
 * Each row's password box registers itself in PasswordBoxDictionary when it loads, and the button
 * handlers take the director from the button's DataContext and its password from that dictionary,
 * so a row's password box must have loaded before its buttons can work. Logs need a manifest
 * fetched through Authenticate first, and Domains needs the director's domain list to be
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for DirectorUtilities.xaml
    /// </summary>
    public partial class DirectorUtilities
    {
        private GlobalVars GV = GlobalVars.Instance;

        /// <summary>
        /// Keyed by the row's director; the password is read from the box at the moment a button is
        /// clicked and is not stored here.
        /// </summary>
        private Dictionary<NvxDirector, PasswordBox> PasswordBoxDictionary = new Dictionary<NvxDirector, PasswordBox>();

        public DirectorUtilities()
        {
            this.InitializeComponent();

            this.DirectorsGrid.ItemsSource = this.GV.DiscoveredDirectors;
        }

        private void ErrorViewbox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var ErrorV = new ErrorViewer((sender as Viewbox).DataContext as NvxDirector);
            ErrorV.ShowDialog();
        }

        private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            // A box that loads again for the same director replaces the earlier entry, so the
            // handlers read the box that loaded last.
            if (sender is PasswordBox DevicePasswordBox)
            {
                if (DevicePasswordBox.DataContext is NvxDirector PasswordBoxDevice)
                {
                    lock (PasswordBoxDictionary)
                    {
                        if (PasswordBoxDictionary.ContainsKey(PasswordBoxDevice))
                        {
                            PasswordBoxDictionary[PasswordBoxDevice] = DevicePasswordBox;
                        }
                        else
                        {
                            PasswordBoxDictionary.Add(PasswordBoxDevice, DevicePasswordBox);
                        }
                    }
                }
            }
        }

        private async void Authenticate_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button AuthButton)
            {
                if (AuthButton.DataContext is NvxDirector Director)
                {
                    // A director that is already signed in refreshes its log manifest and then
                    // asks for its domains; otherwise it signs in over HTTPS and fetches the
                    // manifest only if that succeeds, so domains are requested on a click made
                    // after sign-in.
                    if (Director.HttpLoggedIn)
                    {
                        await Director.GetLogManifest(Director.Username, PasswordBoxDictionary[Director].Password);
                        Director.GetDomains(Director.Username, PasswordBoxDictionary[Director].Password);
                    }
                    else if(await Director.AuthenticateHttps(Director.Username, PasswordBoxDictionary[Director].Password))
                    {
                        await Director.GetLogManifest(Director.Username, PasswordBoxDictionary[Director].Password);
                    }
                }
            }
        }

        private async void Logs_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button LogsButton)
            {
                if (LogsButton.DataContext is NvxDirector Director)
                {
                    // Does nothing until a log manifest has been fetched for this director.
                    if (Director.LogManifest?["Files"] is JArray Logs)
                    {
                        System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog()
                        {
                            ShowNewFolderButton = true
                        };
                        if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Logs are downloaded one at a time, each awaited before the next
                            // starts.
                            foreach (JToken LogPath in Logs)
                            {
                                // Each log is saved under the last part of its path on the director.
                                string fileName = ToFileName(Path.GetFileName(LogPath.ToString()));
                                await Director.DownloadLog(Director.Username, PasswordBoxDictionary[Director].Password, LogPath.ToString(), Path.Combine(folderBrowser.SelectedPath, fileName));
                            }
                        }
                    }
                }
            }
        }

        private static string ToFileName(string name)
        {
            // Replaces each character the file system rejects with an underscore, so on Windows
            // a:b becomes a_b; path separators are replaced too, so the result cannot point into a
            // subfolder.
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private void Domains_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button DomainsButton)
            {
                if (DomainsButton.DataContext is NvxDirector Director)
                {
                    if (Director.Domains.Count > 0)
                    {
                        System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog()
                        {
                            ShowNewFolderButton = true
                        };
                        System.Windows.Forms.DialogResult result = folderBrowser.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            string directoryPath = folderBrowser.SelectedPath;
                            foreach (var domain in Director.Domains)
                            {
                                // Domain IDs are parsed as integers and shown one higher, padded
                                // to three digits: hostname DIR1, ID 0 and name Lobby give
                                // DIR1_Domain001_Lobby.xml. A non-numeric ID makes int.Parse
                                // throw.
                                string fileName = ToFileName($"{Director.Hostname}_Domain{int.Parse(domain.ID) + 1:D3}_{domain.Name}.xml");
                                domain.WriteXml(Path.Combine(directoryPath, fileName), Director.IpAddress.ToString());
                            }
                        }
                    }
                }
            }
        }
    }
}
