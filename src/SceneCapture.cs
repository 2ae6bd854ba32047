/*
 * Captures the host's active view for the page. It reads the view's pixel size and scales it to a
 * capture size. The host then exports the scene to temporary files, PNG first and then JPEG at
 * falling quality, until the bytes fit the size limit. The first export that fits is returned as a
 * data URL with its width and height. Each failure along the way becomes a specific bridge error
 * code, and if no export fits the capture is rejected as too large.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using KD.SDK2;

namespace PelriZo.InSitu
{
    /// <summary>
    /// Renders the current view through the host's own renderer and returns it to the
    /// page as a data URL with its width and height.
    /// </summary>
    internal static class SceneCapture
    {
        /// <summary>
        /// The limit is 10,485,760 bytes, compared against the raw image bytes rather than the
        /// longer base64 text sent to the page.
        /// </summary>
        internal const int MaxBytes = 10 * 1024 * 1024;

        /// <summary>
        /// Describes one export format: the media type for the data URL, the extension of the
        /// temporary file name, and the JPEG quality handed to the exporter.
        /// </summary>
        internal sealed class Attempt
        {
            public Attempt(string mediaType, string extension, int jpegQuality)
            {
                MediaType = mediaType;
                Extension = extension;
                JpegQuality = jpegQuality;
            }

            public string MediaType { get; private set; }
            public string Extension { get; private set; }
            public int JpegQuality { get; private set; }
        }
        private const int TargetWidth = 2048;
        private const int MaxDimension = 8000;

        // Ignored for the PNG attempt.
        private const int IgnoredJpegQuality = 100;

        private const int Antialiasing = 1;

        private const string BackgroundColor = "#FFFFFF";

        /// <summary>PNG first, then JPEG at decreasing quality until the output fits.</summary>
        internal static readonly Attempt[] Attempts = new[]
        {
            new Attempt("image/png", ".png", IgnoredJpegQuality),
            new Attempt("image/jpeg", ".jpg", 95),
            new Attempt("image/jpeg", ".jpg", 85)
        };

        public static Dictionary<string, object> CaptureCurrentView()
        {
            Scene scene = GetActiveScene();

            int viewWidth, viewHeight;
            ReadViewSize(scene, out viewWidth, out viewHeight);

            int width, height;
            ComputeCaptureSize(viewWidth, viewHeight, out width, out height);

            // The lambda captures the scene and the computed size, so BuildPayload itself only
            // needs some function from an attempt to bytes.
            return BuildPayload(
                width,
                height,
                attempt => Export(scene, attempt, width, height));
        }

        internal static Dictionary<string, object> BuildPayload(
            int width,
            int height,
            Func<Attempt, byte[]> export)
        {
            // Each attempt is a full re-export, tried in array order. The first one that fits ends
            // the loop, so a PNG under the limit never triggers a JPEG export.
            for (int attemptIndex = 0; attemptIndex < Attempts.Length; attemptIndex++)
            {
                Attempt attempt = Attempts[attemptIndex];
                byte[] bytes = export(attempt);
                if (bytes.Length <= MaxBytes)
                {
                    // Only fallbacks are logged, because the first attempt fitting is the normal
                    // case.
                    if (attemptIndex > 0)
                    {
                        ReportFallback(attempt, bytes.Length);
                    }

                    return new Dictionary<string, object>
                    {
                        { "dataUrl", DataUrl.FromBytes(attempt.MediaType, bytes) },
                        { "width",   width },
                        { "height",  height }
                    };
                }
            }

            throw new BridgeException(BridgeErrorCode.CaptureTooLarge);
        }

        private static void ReportFallback(Attempt attempt, int byteCount)
        {
            NativeLog.Notice(
                "capture repliée en "
                + attempt.MediaType + " qualité " + attempt.JpegQuality
                + " (" + byteCount + " octets) — le format précédent dépassait "
                + MaxBytes + " octets.");
        }

        private static Scene GetActiveScene()
        {
            Scene scene;
            try
            {
                Appli appli = new Appli();
                // An exception from creating Appli or reading the scene is also reported as no
                // active model.
                scene = appli.IsSceneAvailable ? appli.Scene : null;
            }
            catch (Exception exception)
            {
                throw new BridgeException(BridgeErrorCode.NoActiveModel, exception);
            }

            if (scene == null)
            {
                throw new BridgeException(BridgeErrorCode.NoActiveModel);
            }
            return scene;
        }

        private static void ReadViewSize(Scene scene, out int viewWidth, out int viewHeight)
        {
            try
            {
                Scene.View_ view = scene.View;
                if (view == null)
                {
                    throw new BridgeException(BridgeErrorCode.NoActiveView);
                }
                viewWidth = view.WidthInPixels;
                viewHeight = view.HeightInPixels;
            }
            catch (BridgeException)
            {
                // The no-view error thrown above passes through unchanged instead of being wrapped
                // by the general catch below.
                throw;
            }
            catch (Exception exception)
            {
                throw new BridgeException(BridgeErrorCode.NoActiveView, exception);
            }

            // Rejecting zero or negative sizes here keeps ComputeCaptureSize from receiving them
            // on this path.
            if (viewWidth <= 0 || viewHeight <= 0)
            {
                throw new BridgeException(BridgeErrorCode.NoActiveView);
            }
        }

        private static byte[] Export(Scene scene, Attempt attempt, int width, int height)
        {
            // A new GUID name for each attempt keeps exports from colliding with one another or
            // with existing temp files.
            string filename = Path.Combine(
                Path.GetTempPath(),
                "pelrizo-" + Guid.NewGuid().ToString("N") + attempt.Extension);
            try
            {
                scene.ExportImage(filename, width, height, false, BackgroundColor, attempt.JpegQuality, Antialiasing);
                byte[] bytes = File.ReadAllBytes(filename);
                if (bytes.Length == 0)
                {
                    // An empty file counts as a failed export, because otherwise it would pass the
                    // size check and be returned.
                    throw new BridgeException(BridgeErrorCode.CaptureFailed);
                }
                return bytes;
            }
            catch (BridgeException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new BridgeException(BridgeErrorCode.CaptureFailed, exception);
            }
            finally
            {
                // This runs on success and on failure, so each attempt's temp file is removed once
                // its bytes are in memory.
                TryDelete(filename);
            }
        }

        /// <summary>
        /// Sets the width to 2048px and the height by the view's aspect ratio; a height
        /// above 8000 is capped and the width scaled to match. Each edge stays within 1..8000.
        /// </summary>
        internal static void ComputeCaptureSize(int viewWidth, int viewHeight, out int width, out int height)
        {
            if (viewWidth <= 0 || viewHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "viewWidth",
                    "View dimensions must be positive.");
            }

            // A 1600×900 view gives a ratio of 1.777… and a size of 2048×1152. A 300×2000 view
            // gives a height of round(2048/0.15) = 13653, which is capped to 8000, and the width
            // becomes round(8000×0.15) = 1200.
            double ratio = viewWidth / (double)viewHeight;

            width = TargetWidth;
            height = (int)Math.Round(TargetWidth / ratio);

            if (height > MaxDimension)
            {
                height = MaxDimension;
                width = (int)Math.Round(MaxDimension * ratio);
            }

            // These clamps handle extreme ratios. A 100000×1 view rounds its height to 0, which
            // becomes 1.
            width = Math.Max(1, Math.Min(width, MaxDimension));
            height = Math.Max(1, Math.Min(height, MaxDimension));
        }

        private static void TryDelete(string filename)
        {
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (IOException)
            {
                // Debris in %TEMP%; never mask the result.
            }
            catch (UnauthorizedAccessException)
            {
                // Likewise.
            }
        }
    }
}
