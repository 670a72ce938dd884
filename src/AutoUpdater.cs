/*
 * Checks a remote XML manifest for a newer release of the running program and reports what it
 * finds through change-notifying properties. CheckForUpdates gets the manifest text from
 * GetManifest and picks the Product entry whose Id matches the id given to the constructor. It
 * then fills in the version, download path and date before setting UpdatesAvailable. Any failure
 * along the way ends with UpdatesAvailable false instead of an exception.
 */
using System;
using System.Linq;

using System.Xml.Linq;

using System.Threading.Tasks;

using System.ComponentModel;


using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Reflection;

namespace NVXTool
{
  public class AutoUpdater:INotifyPropertyChanged
  {
    private static string ManifestUrl = "https://www.crestron.com/liveupdate/MasterInstaller.xml";

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void RaisePropertyChanged([CallerMemberName]string PropertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
    }

    private readonly string ProductId;

    private System.Version ThisVersion
    {
      get
      {
        return Assembly.GetExecutingAssembly().GetName().Version;
      }
    }

    private Version _ManifestVersion;
    public Version ManifestVersion
    {
      get
      {
        return _ManifestVersion;
      }
      set
      {
        _ManifestVersion = value;
        RaisePropertyChanged();
      }
    }

    private string _ManifestDownloadPath;
    public string ManifestDownloadPath
    {
      get
      {
        return _ManifestDownloadPath;
      }
      set
      {
        _ManifestDownloadPath = value;
        RaisePropertyChanged();
      }
    }

    private DateTime _ManifestDate;
    public DateTime ManifestDate
    {
      get
      {
        return _ManifestDate;
      }
      set
      {
        _ManifestDate = value;
        RaisePropertyChanged();
      }
    }

    private bool _UpdatesAvailable;
    public bool UpdatesAvailable
    {
      get
      {
        return _UpdatesAvailable;
      }
      set
      {
        _UpdatesAvailable = value;
        RaisePropertyChanged();
      }
    }

    public AutoUpdater(string ProductId)
    {
      this.ProductId = ProductId;
    }

    /// <summary>
    /// Returns an empty string on a non-success status, and network errors propagate. Either way
    /// CheckForUpdates ends in its catch path, because the parse fails or the error is thrown.
    /// </summary>
    private async Task<string> GetManifest()
    {
      using (var Handler = new HttpClientHandler())
      {
        Handler.CookieContainer = new System.Net.CookieContainer();
        using (var Client = new HttpClient(Handler))
        {
          using (var Response = await Client.GetAsync(ManifestUrl))
          {
            if (Response.IsSuccessStatusCode)
            {
              return await Response.Content.ReadAsStringAsync();
            }
          }
        }
      }
      return string.Empty;
    }

    public async Task<bool> CheckForUpdates()
    {
      try
      {
        var Document = XDocument.Parse(await GetManifest());
        // Takes the first Product whose Id matches exactly. A Product with no Id attribute throws
        // here and lands in the catch.
        XElement Product = Document.Element("UpdateInformation")
          .Elements("Product")
          .Where(x => { return x.Attribute("Id").Value == this.ProductId; })
          .FirstOrDefault();

        if (Product != null)
        {
          Version ManifestVersion;
          // A version string that doesn't parse skips the assignments, so the earlier manifest
          // properties stay as they were.
          if (System.Version.TryParse(Product.Attribute("Version").Value, out ManifestVersion))
          {
            this.ManifestVersion = ManifestVersion;
            this.ManifestDownloadPath = Product.Element("Download").Value;
            // Expects the month first, with single-digit parts allowed. If this throws, the
            // version and path are already updated while UpdatesAvailable ends false.
            this.ManifestDate = DateTime.ParseExact(Product.Element("Date").Value, "M/d/yyyy", CultureInfo.InvariantCulture);
            UpdatesAvailable = (this.ManifestVersion > ThisVersion);
            return UpdatesAvailable;
          }
        }
      }
      catch
      {
        //Fail silently
      }
      UpdatesAvailable = false;
      return UpdatesAvailable;
    }
  }
}
