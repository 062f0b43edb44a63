// Stand-in for the NAPS2 scanning library: WIA devices are the subfolders of
// WIA_DEVICES_FOLDER, and scanning takes the page files out of a device's folder.
using NAPS2.Images;
using OpenCvSharp;

namespace NAPS2.Scan
{
    public enum Driver
    {
        Wia
    }

    public enum PaperSource
    {
        Flatbed,
        Feeder,
        Duplex
    }

    public enum BitDepth
    {
        Color,
        Grayscale,
        BlackAndWhite
    }

    public enum WiaApiVersion
    {
        Default
    }

    public class PageSize
    {
        /// <summary>
        /// Letter has no dimensions in this stub, unlike NAPS2, where Letter is 8.5 by 11 inches.
        /// </summary>
        public static readonly PageSize Letter = new PageSize();
    }

    public class WiaOptions
    {
        public WiaApiVersion WiaApiVersion { get; set; } = WiaApiVersion.Default;
    }

    public class ScanDevice
    {
        public ScanDevice(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; }
        public string Name { get; }
    }

    public class ScanOptions
    {
        public Driver Driver { get; set; } = Driver.Wia;
        public ScanDevice? Device { get; set; }
        public PaperSource PaperSource { get; set; } = PaperSource.Flatbed;
        public PageSize PageSize { get; set; } = PageSize.Letter;
        public int Dpi { get; set; } = 100;
        public BitDepth BitDepth { get; set; } = BitDepth.Color;
        public bool CropToPageSize { get; set; }
        public bool UseNativeUI { get; set; }
        public bool ExcludeBlankPages { get; set; }
        public IntPtr DialogParent { get; set; }
        public WiaOptions WiaOptions { get; set; } = new WiaOptions();
    }

    public class ScanningContext : IDisposable
    {
        public ScanningContext(ImageContext imageContext)
        {
            ImageContext = imageContext;
        }

        public ImageContext ImageContext { get; }

        internal bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class ScanController
    {
        private readonly ScanningContext _context;

        public ScanController(ScanningContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The driver argument is ignored in this stub, while NAPS2 asks the chosen driver for its
        /// devices.
        /// </summary>
        public Task<List<ScanDevice>> GetDeviceList(Driver driver)
        {
            CheckNotDisposed();
            var devices = new List<ScanDevice>();
            var folder = DevicesFolder();
            if (Directory.Exists(folder))
            {
                foreach (var path in Directory.GetDirectories(folder).Order(StringComparer.Ordinal))
                {
                    var full = Path.GetFullPath(path);
                    devices.Add(new ScanDevice(full, Path.GetFileName(full)));
                }
            }
            return Task.FromResult(devices);
        }

        /// <summary>
        /// Only Device and ExcludeBlankPages are read in this stub; the paper source, page size,
        /// resolution, bit depth and native UI settings are ignored, unlike NAPS2, which applies
        /// them to the scan.
        /// </summary>
        public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options)
        {
            CheckNotDisposed();
            if (options.Device == null)
            {
                throw new ArgumentException("No scan device was given.", nameof(options));
            }
            var folder = options.Device.ID;
            if (!Directory.Exists(folder))
            {
                throw new IOException($"Scan device '{options.Device.Name}' is not available.");
            }

            foreach (var file in Directory.GetFiles(folder).Order(StringComparer.Ordinal))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                // The page leaves the device as soon as it is read, like paper leaving a feeder.
                File.Delete(file);
                var page = Cv2.ImDecode(bytes, ImreadModes.Color);
                if (page.Empty())
                {
                    page.Dispose();
                    throw new IOException($"Page '{Path.GetFileName(file)}' could not be read.");
                }
                // A page counts as blank only when every channel is one flat value, while NAPS2
                // judges blank pages by white and coverage thresholds.
                if (options.ExcludeBlankPages && IsFlat(page))
                {
                    page.Dispose();
                    continue;
                }
                yield return new ProcessedImage(page);
            }
        }

        private void CheckNotDisposed()
        {
            ObjectDisposedException.ThrowIf(_context.IsDisposed, _context);
        }

        private static string DevicesFolder()
        {
            var folder = Environment.GetEnvironmentVariable("WIA_DEVICES_FOLDER");
            return string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WiaDevices")
                : folder;
        }

        /// <summary>A page is blank when every pixel has the same value.</summary>
        private static bool IsFlat(Mat page)
        {
            var channels = Cv2.Split(page);
            try
            {
                foreach (var channel in channels)
                {
                    Cv2.MinMaxLoc(channel, out double min, out double max);
                    if (min != max)
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                foreach (var channel in channels)
                {
                    channel.Dispose();
                }
            }
        }
    }
}
