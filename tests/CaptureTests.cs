/*
 * Tests the view capture against the scene held in Appli's static state. The shared Host
 * collection keeps these tests from running in parallel with the plug-in tests, which use the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using KD.SDK2;
using Xunit;

namespace PelriZo.InSitu.Tests
{
    /// <summary>Job 6: the current view rendered to a data URL, and the rules it rests on.</summary>
    [Collection("Host")]
    public class CaptureTests
    {
        [Fact]
        public void TheCurrentViewComesBackAsAPngDataUrlWithItsSize()
        {
            // A 1600 by 900 view scales by 1.28 to 2048 by 1152, which keeps the 16:9 ratio.
            new Appli().Scene = new Scene(1600, 900);

            Dictionary<string, object> payload = SceneCapture.CaptureCurrentView();

            string mediaType;
            // Decoding the returned data URL checks the real image as well as the reported size.
            byte[] bytes = DataUrl.DecodeImage((string)payload["dataUrl"], out mediaType);
            Assert.Equal("image/png", mediaType);
            using (Image image = Image.FromStream(new MemoryStream(bytes)))
            {
                Assert.Equal(new Size(2048, 1152), image.Size);
            }
            Assert.Equal(2048, payload["width"]);
            Assert.Equal(1152, payload["height"]);
        }

        [Fact]
        public void AMissingSceneOrAnEmptyViewIsReportedByItsCode()
        {
            Appli appli = new Appli();
            // A missing scene and a zero-width view map to separate codes.
            appli.Scene = null;
            Assert.Equal("no_active_model", Assert.Throws<BridgeException>(() => SceneCapture.CaptureCurrentView()).Code);

            appli.Scene = new Scene(0, 900);
            Assert.Equal("no_active_view", Assert.Throws<BridgeException>(() => SceneCapture.CaptureCurrentView()).Code);
        }

        [Fact]
        public void AnOversizedPngFallsBackToJpeg95AndAnOversizedJpeg85IsTooLarge()
        {
            List<int> qualities = new List<int>();
            // The delegate replaces the encoder: PNG comes back one byte over MaxBytes and JPEG as
            // one byte, so the first JPEG attempt is kept.
            Dictionary<string, object> payload = SceneCapture.BuildPayload(10, 10, attempt =>
            {
                qualities.Add(attempt.JpegQuality);
                return new byte[attempt.MediaType == "image/png" ? SceneCapture.MaxBytes + 1 : 1];
            });
            Assert.StartsWith("data:image/jpeg;base64,", (string)payload["dataUrl"]);
            // The PNG attempt carries quality 100, and the first JPEG attempt carries 95.
            Assert.Equal(new[] { 100, 95 }, qualities);

            // When every attempt exceeds MaxBytes, no payload is returned and the code is
            // capture_too_large.
            Assert.Equal("capture_too_large", Assert.Throws<BridgeException>(
                () => SceneCapture.BuildPayload(10, 10, attempt => new byte[SceneCapture.MaxBytes + 1])).Code);
        }

        [Fact]
        public void ATallViewIsCappedAt8000High()
        {
            int width, height;
            // A 100 by 1000 view gives 800 by 8000: the 1:10 ratio is kept and the height stops at
            // 8000.
            SceneCapture.ComputeCaptureSize(100, 1000, out width, out height);
            Assert.Equal(800, width);
            Assert.Equal(8000, height);
        }
    }
}
