// Stand-in for the Windows Phone 8 platform, WriteableBitmapEx and Microsoft.Bcl.Async: only what the app calls.
// The local folder is IsolatedStore/ in the current directory, the lock screen LockScreen.txt beside it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Windows.Storage;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new();
        public Threading.Dispatcher Dispatcher { get; } = new();
    }

    public class Application
    {
        public static Application Current { get; } = new();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        internal void Raise(Exception e) => UnhandledException?.Invoke(this, new ApplicationUnhandledExceptionEventArgs(e));
    }

    public class ApplicationUnhandledExceptionEventArgs(Exception exceptionObject) : EventArgs
    {
        public Exception ExceptionObject => exceptionObject;
    }

    public record struct Rect(double X, double Y, double Width, double Height);
}

namespace System.Windows.Threading
{
    /// The UI thread, and its SynchronizationContext.
    public class Dispatcher : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new();

        public Dispatcher()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception e) { Application.Current.Raise(e); }
                }
            }) { IsBackground = true }.Start();
        }

        public void BeginInvoke(Action work) => queue.Add(work);

        public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));

        // Microsoft.Bcl.Async
        public Task<T> InvokeAsync<T>(Func<T> work)
        {
            var task = new Task<T>(work);
            BeginInvoke(task.RunSynchronously);
            return task;
        }
    }
}

namespace System.Windows.Media
{
    public record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace System.Windows.Media.Imaging
{
    /// ARGB ints: SkiaSharp's Bgra8888. Like the phone's, only for the UI thread.
    public class WriteableBitmap(int width, int height)
    {
        /// <summary>
        /// Unlike the phone's WriteableBitmap, this one can be created on any thread, and only
        /// Pixels checks the thread.
        /// </summary>
        readonly int[] pixels = new int[width * height];
        public int PixelWidth => width;
        public int PixelHeight => height;
        public int[] Pixels => SynchronizationContext.Current == Deployment.Current.Dispatcher ? pixels : throw new UnauthorizedAccessException("Invalid cross-thread access.");
        /// <summary>
        /// The pixels are read as unpremultiplied here, whereas the phone's Pixels hold
        /// premultiplied ARGB.
        /// </summary>
        internal SKImageInfo Info => new(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
    }

    public static class WriteableBitmapExtensions
    {
        /// Writes the bitmap as a JPEG at its own size.
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream stream, int width, int height, int orientation, int quality)
        {
            using var image = SKImage.FromPixelCopy(bitmap.Info, MemoryMarshal.AsBytes(bitmap.Pixels.AsSpan()));
            image.Encode(SKEncodedImageFormat.Jpeg, quality).SaveTo(stream);
        }

        // WriteableBitmapEx
        public static void Clear(this WriteableBitmap bitmap, Color color) =>
            Array.Fill(bitmap.Pixels, color.A << 24 | color.R << 16 | color.G << 8 | color.B);

        public static Color GetPixel(this WriteableBitmap bitmap, int x, int y)
        {
            var pixel = bitmap.Pixels[y * bitmap.PixelWidth + x];
            return Color.FromArgb((byte)(pixel >> 24), (byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel);
        }

        /// A copy, of the same size.
        public static void Blit(this WriteableBitmap bitmap, Rect destRect, WriteableBitmap source, Rect sourceRect)
        {
            // Rows are copied over as they are, with no alpha blending and no clipping, both of
            // which WriteableBitmapEx's Blit does.
            for (var y = 0; y < (int)sourceRect.Height; y++)
                Array.Copy(source.Pixels, ((int)sourceRect.Y + y) * source.PixelWidth + (int)sourceRect.X,
                    bitmap.Pixels, ((int)destRect.Y + y) * bitmap.PixelWidth + (int)destRect.X, (int)sourceRect.Width);
        }
    }
}

namespace Microsoft.Phone
{
    public static class PictureDecoder
    {
        /// Scaled down, never up, to fit the box.
        public static WriteableBitmap DecodeJpeg(Stream source, int maxWidth, int maxHeight)
        {
            using var decoded = SKBitmap.Decode(source) ?? throw new ArgumentException("not a picture");
            var scale = Math.Min(1, Math.Min((double)maxWidth / decoded.Width, (double)maxHeight / decoded.Height));
            var bitmap = new WriteableBitmap((int)(decoded.Width * scale), (int)(decoded.Height * scale));
            using var scaled = decoded.Resize(bitmap.Info, new SKSamplingOptions(SKFilterMode.Linear));
            MemoryMarshal.Cast<byte, int>(scaled.GetPixelSpan()).CopyTo(bitmap.Pixels);
            return bitmap;
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// Save keeps strings and dates for the next start.
    public class IsolatedStorageSettings : Dictionary<string, object>
    {
        static readonly string file = Path.Combine(ApplicationData.Current.LocalFolder.Path, "Settings.json");

        public static IsolatedStorageSettings ApplicationSettings { get; } = Load();

        static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            if (File.Exists(file))
                foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                    settings[key] = value[0] == 'd' ? DateTime.FromBinary(long.Parse(value[1..])) : value[1..];
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(ApplicationData.Current.LocalFolder.Path);
            File.WriteAllText(file, JsonSerializer.Serialize(this.ToDictionary(p => p.Key, p => p.Value is DateTime d ? "d" + d.ToBinary() : "s" + p.Value)));
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new();
        public StorageFolder LocalFolder { get; } = new(Path.GetFullPath("IsolatedStore"));
    }

    public class StorageFolder(string path)
    {
        public string Path => path;

        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option) => Task.Run(() =>
        {
            Directory.CreateDirectory(path);
            var file = System.IO.Path.Combine(path, name);
            File.Create(file).Dispose();
            return new StorageFile(file);
        });
    }

    public class StorageFile(string path)
    {
        public string Name => Path.GetFileName(path);
        public Task<Stream> OpenStreamForWriteAsync() => Task.FromResult<Stream>(File.OpenWrite(path));
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
    }
}

namespace Windows.Graphics.Display
{
    public enum ResolutionScale { Scale100Percent = 100, Scale150Percent = 150, Scale160Percent = 160 }

    public static class DisplayProperties
    {
        /// <summary>
        /// This is settable here, while on the phone it is read-only and reports the device's own
        /// scale.
        /// </summary>
        public static ResolutionScale ResolutionScale { get; set; } = ResolutionScale.Scale100Percent;
    }
}

namespace Windows.Phone.System.UserProfile
{
    public static class LockScreenManager
    {
        public static bool IsProvidedByCurrentApplication { get; set; }
    }

    public static class LockScreen
    {
        const string file = "LockScreen.txt";

        /// <summary>
        /// This writes whether or not the app is the provider, whereas the phone's SetImageUri
        /// throws when it is not.
        /// </summary>
        public static void SetImageUri(Uri uri) => File.WriteAllText(file, uri.ToString());

        public static Uri GetImageUri() => new(File.Exists(file) ? File.ReadAllText(file) : "ms-appx:///");
    }
}

namespace Microsoft.Phone.Scheduler
{
    public class ScheduledTask { }

    public abstract class ScheduledTaskAgent
    {
        readonly ManualResetEventSlim completed = new();

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete() => completed.Set();

        /// The phone's call: whether NotifyComplete came in the 25 seconds allowed.
        public bool Run(ScheduledTask task)
        {
            // The phone ends an agent that overruns, but here OnInvoke runs on the caller's
            // thread, and work it queued on the dispatcher keeps going after the wait gives up.
            OnInvoke(task);
            return completed.Wait(TimeSpan.FromSeconds(25));
        }
    }
}
