using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace NVXTool
{
    /// <summary>
    /// Device.Preview as the device reports it: whether preview output is on and where its three
    /// preview images are served.
    /// </summary>
    public class NvxPreview
    {
        public bool IsPreviewOutputEnabled { get; set; }

        public NvxPreviewImageList ImageList { get; set; } = new NvxPreviewImageList();

        public class NvxPreviewImageList
        {
            public NvxPreviewImage Image1 { get; set; } = new NvxPreviewImage();
            public NvxPreviewImage Image2 { get; set; } = new NvxPreviewImage();
            public NvxPreviewImage Image3 { get; set; } = new NvxPreviewImage();
        }

        public class NvxPreviewImage
        {
            /// <summary>
            /// Path on the device; the device's HttpClient resolves it against the device address.
            /// </summary>
            public string Url { get; set; }

            /// <summary>
            /// Null when the image has no address or the device does not serve it.
            /// </summary>
            public async Task<MemoryStream> GetImageData(HttpClient Client)
            {
                if (string.IsNullOrWhiteSpace(Url)) return null;
                using (HttpResponseMessage Response = await Client.GetAsync(Url))
                {
                    if (!Response.IsSuccessStatusCode) return null;
                    return new MemoryStream(await Response.Content.ReadAsByteArrayAsync());
                }
            }
        }
    }
}
