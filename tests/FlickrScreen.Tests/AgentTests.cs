/*
 * Runs the agent end to end against the loopback feed stub and checks what it leaves: the lock
 * screen URI, the JPEG in IsolatedStore and the "last" setting. The constructor resets the
 * settings, the IsolatedStore folder, LockScreen.txt, the provider flag and the scale, then starts
 * a fresh feed; Dispose stops that feed and deletes the photos. Photos get back-dated write times,
 * since the feed lists them newest first.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using FlickrScreenAgent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Phone.Scheduler;
using SkiaSharp;
using Windows.Graphics.Display;
using Windows.Phone.System.UserProfile;
using Xunit;

namespace FlickrScreen.Tests
{
    /// The phone's state is static, so the tests share one class and run one at a time.
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// This is the process-wide dictionary the agent reads, so it keeps values between tests
        /// unless cleared.
        /// </summary>
        static readonly IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        readonly string photos = Directory.CreateTempSubdirectory().FullName;
        readonly WebApplication feed;

        public AgentTests()
        {
            // Clearing drops "last" and whatever an earlier test left, and "tag" then names the
            // folder created below.
            settings.Clear();
            settings["tag"] = "cats";
            if (Directory.Exists("IsolatedStore"))
                Directory.Delete("IsolatedStore", true);
            File.Delete("LockScreen.txt");
            LockScreenManager.IsProvidedByCurrentApplication = true;
            DisplayProperties.ResolutionScale = ResolutionScale.Scale100Percent;
            Directory.CreateDirectory(Path.Combine(photos, "cats"));
            // Port 0 lets the system pick a free port; once the host has started, Urls holds the
            // bound address, which both the proxy and the feed's image links use.
            feed = FlickrFeed.Start("http://127.0.0.1:0", photos);
            // Web requests that use the default proxy reach the feed, which matches on the path
            // alone.
            WebRequest.DefaultWebProxy = new WebProxy(feed.Urls.First());
        }

        public void Dispose()
        {
            feed.DisposeAsync().AsTask().Wait();
            Directory.Delete(photos, true);
        }

        /// A 200x100 JPEG for "cats".
        void Photo(string name, int minutesOld, SKColor left, SKColor right)
        {
            var path = Path.Combine(photos, "cats", name);
            using (var bitmap = new SKBitmap(200, 100))
            using (var canvas = new SKCanvas(bitmap))
            using (var file = File.Create(path))
            {
                canvas.Clear(left);
                canvas.DrawRect(100, 0, 100, 100, new SKPaint { Color = right });
                bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 100);
            }
            // The write time sets the feed's order, so a photo 1 minute old is listed before one
            // 10 minutes old.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesOld));
        }

        static bool Run() => new ScheduledAgent().Run(new ScheduledTask());

        static SKBitmap Picture(string name) => SKBitmap.Decode(Path.Combine("IsolatedStore", name));

        /// <summary>
        /// Sums the differences of the three colour channels and allows up to 15 to absorb JPEG
        /// loss; alpha is not compared.
        /// </summary>
        static void AssertColor(SKColor expected, SKColor actual) =>
            Assert.InRange(Math.Abs(expected.Red - actual.Red) + Math.Abs(expected.Green - actual.Green) + Math.Abs(expected.Blue - actual.Blue), 0, 15);

        static void AssertNothingSet()
        {
            Assert.Equal(new Uri("ms-appx:///"), LockScreen.GetImageUri());
            Assert.False(settings.ContainsKey("last"));
        }

        [Fact]
        public void RefreshSetsTheNewestPhotoThenWaitsFiveHours()
        {
            Photo("old.jpg", 10, SKColors.Lime, SKColors.Lime);
            // new.jpg is the newer one, so the first refresh uses it, with a red left half and a
            // blue right half.
            Photo("new.jpg", 1, SKColors.Red, SKColors.Blue);

            Assert.True(Run());
            // The first picture is named blockscreen.jpg, while the later refresh in this test
            // expects lockscreen.jpg.
            Assert.Equal(new Uri("ms-appdata:///local/blockscreen.jpg"), LockScreen.GetImageUri());
            using (var picture = Picture("blockscreen.jpg"))
            {
                Assert.Equal((480, 800), (picture.Width, picture.Height));
                // The photo lies from (140, 150) to (340, 250), on its average colour.
                AssertColor(SKColors.Red, picture.GetPixel(145, 200));
                AssertColor(SKColors.Blue, picture.GetPixel(335, 200));
                // At x 135, just left of the photo, the background shows the average of red and
                // blue.
                AssertColor(new SKColor(127, 0, 127), picture.GetPixel(135, 200));
                AssertColor(new SKColor(127, 0, 127), picture.GetPixel(240, 600));
            }
            // The refresh time comes back as a DateTime, which is the one type besides strings
            // that the stub settings keep.
            var last = Assert.IsType<DateTime>(settings["last"]);

            Assert.True(Run());
            Assert.Equal(last, settings["last"]);
            Assert.False(File.Exists("IsolatedStore/lockscreen.jpg"));

            // Six hours back passes the five-hour wait, so this run refreshes again.
            settings["last"] = last.AddHours(-6);
            Assert.True(Run());
            Assert.Equal(new Uri("ms-appdata:///local/lockscreen.jpg"), LockScreen.GetImageUri());
            // A lime centre means this picture comes from old.jpg, because new.jpg holds no lime.
            using (var picture = Picture("lockscreen.jpg"))
                AssertColor(SKColors.Lime, picture.GetPixel(240, 200));
        }

        [Fact]
        public void AnotherProviderKeepsTheLockScreen()
        {
            Photo("new.jpg", 1, SKColors.Red, SKColors.Blue);
            LockScreenManager.IsProvidedByCurrentApplication = false;
            Assert.True(Run());
            AssertNothingSet();
        }

        [Fact]
        public async Task FailuresCompleteWithNothingSet()
        {
            var raised = new TaskCompletionSource<Exception>();
            EventHandler<ApplicationUnhandledExceptionEventArgs> hook = (_, e) => raised.TrySetResult(e.ExceptionObject);
            Application.Current.UnhandledException += hook;
            // The runs face no tag, then a tag with no folder (which gives an empty feed), then no
            // feed at all, and each run still reports completion.
            settings.Remove("tag");
            Assert.True(Run());
            AssertNothingSet();

            settings["tag"] = "dogs";
            Assert.True(Run());
            AssertNothingSet();

            // With the feed stopped the request fails, and its WebException reaches the hook
            // through the dispatcher's Application.UnhandledException rather than through Run.
            await feed.StopAsync();
            Assert.True(Run());
            Assert.IsType<WebException>(await raised.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Application.Current.UnhandledException -= hook;
            AssertNothingSet();
        }

        [Fact]
        public void GenerateSkipsAPhotoThatDoesNotDecode()
        {
            Photo("old.jpg", 10, SKColors.Lime, SKColors.Lime);
            // The newer new.jpg holds text, so it fails to decode and old.jpg is used.
            File.WriteAllText(Path.Combine(photos, "cats", "new.jpg"), "not a picture");
            DisplayProperties.ResolutionScale = ResolutionScale.Scale150Percent;

            Assert.True(Run());
            using var picture = Picture("blockscreen.jpg");
            Assert.Equal((720, 1280), (picture.Width, picture.Height));
            AssertColor(SKColors.Lime, picture.GetPixel(360, 320));
        }
    }
}
