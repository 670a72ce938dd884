/*
 * Keeps one device's numbered background image slots plus image caches shared by every store. Each
 * NvxLocalImage holds a back-reference to its store and raises the store's BackgroundChanged event
 * with its own index when its Path changes. Image bytes live in ByteCache, keyed by hash.
 * GetFromCache decodes a hash's bytes into an Image the first time it is asked for and reuses that
 * Image afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace NVXTool
{
    /// <summary>
    /// Event data: the newly set path and the index of the slot that changed.
    /// </summary>
    public class BackgroundChangedEventArgs : EventArgs
    {
        public string Path { get; }
        public int Index { get; }

        public BackgroundChangedEventArgs(string Path, int Index)
        {
            this.Path = Path;
            this.Index = Index;
        }
    }

    /// <summary>
    /// Device.ImageMgmnt: the local background image slots of one device, and the process-wide
    /// caches of image bytes keyed by their SHA-256 hash.
    /// </summary>
    public class NvxImageStore
    {
        public const int NumberOfSlots = 20;

        /// <summary>
        /// These are static and shared by all stores. A hash must be in ByteCache before
        /// GetFromCache or ByteData looks it up, or the lookup throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, byte[]> ByteCache = new Dictionary<string, byte[]>();
        public static Dictionary<string, Image> ImageCache = new Dictionary<string, Image>();

        public event EventHandler<BackgroundChangedEventArgs> BackgroundChanged;

        public int MaxImages { get; set; }
        public float MaxImagesMemory { get; set; }
        public int UploadedImages { get; set; }
        public float UploadedImagesMemory { get; set; }

        public IDictionary<int, NvxLocalImage> LocalImages { get; } = new Dictionary<int, NvxLocalImage>();

        public List<string> ImageNames
        {
            get { return LocalImages.Values.Where(i => !string.IsNullOrWhiteSpace(i.Name)).Select(i => i.Name).ToList(); }
        }

        public NvxImageStore()
        {
            // The bound is inclusive, so indices 0 through 20 exist: 21 entries for NumberOfSlots
            // 20.
            for (int Index = 0; Index <= NumberOfSlots; Index++)
            {
                LocalImages[Index] = new NvxLocalImage(this, Index);
            }
        }

        public void Reset(int Index)
        {
            // A fresh slot starts with a null Path, so a reset raises no BackgroundChanged.
            LocalImages[Index] = new NvxLocalImage(this, Index);
        }

        public static Image GetFromCache(string Hash)
        {
            // The lock makes concurrent requests for one hash decode it once and share the same
            // Image.
            lock (ImageCache)
            {
                if (!ImageCache.ContainsKey(Hash))
                {
                    ImageCache[Hash] = Image.FromStream(new MemoryStream(ByteCache[Hash]));
                }
                return ImageCache[Hash];
            }
        }

        public class NvxLocalImage
        {
            private readonly NvxImageStore Store;
            private readonly int Index;
            private string _Path;

            public NvxLocalImage(NvxImageStore Store, int Index)
            {
                this.Store = Store;
                this.Index = Index;
            }

            public string Name { get; set; }

            /// <summary>
            /// Where the device serves the image; a new path makes the device fetch it again.
            /// </summary>
            public string Path
            {
                get { return _Path; }
                set
                {
                    bool Changed = value != _Path;
                    _Path = value;
                    // Fires only when the path actually changes to a non-blank value, so clearing
                    // the path is silent.
                    if (Changed && !string.IsNullOrWhiteSpace(value))
                    {
                        Store.BackgroundChanged?.Invoke(Store, new BackgroundChangedEventArgs(value, Index));
                    }
                }
            }

            /// <summary>
            /// The hash and bytes are left out of JSON, and ByteData reads the shared ByteCache by
            /// ImageHash.
            /// </summary>
            [JsonIgnore]
            public string ImageHash { get; set; }

            [JsonIgnore]
            public byte[] ByteData
            {
                get { return ByteCache[ImageHash]; }
            }
        }
    }
}
