/*
 * Serves requests the embedded page posts as JSON. The id and method are read, the method is
 * dispatched to capture, save, open-external or close handling, and the outcome is answered by
 * running window.RTBridge.resolve or reject in the page with the same id. A BridgeException
 * supplies its own rejection code, and any other exception becomes the generic internal-error
 * code. Closing happens only after the resolve script has been awaited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelriZo.InSitu
{
    /// <summary>
    /// The page's window.chrome.webview contract, implemented natively.
    ///
    /// Every incoming message carries an id and gets exactly one resolve or reject.
    /// A message without an id is not a request and is dropped silently.
    /// </summary>
    internal sealed class NativeBridge
    {
        private const string CaptureMethod = "capture";
        private const string SaveAsMethod = "saveAs";
        private const string OpenExternalMethod = "openExternal";
        private const string CloseWindowMethod = "closeWindow";
        private const string DefaultFileName = "pelrizo";

        private readonly EmbedWindow _window;

        public NativeBridge(EmbedWindow window)
        {
            _window = window;
        }

        public async Task HandleMessageAsync(string messageJson)
        {
            // This is declared outside the try so the catch can still address the reply. A failure
            // before an id is found leaves it null, and RejectAsync then sends nothing.
            object id = null;
            try
            {
                Dictionary<string, object> request = Json.ParseObject(messageJson);
                if (request == null || !request.TryGetValue("id", out id) || id == null)
                {
                    return;
                }

                object rawMethod;
                request.TryGetValue("method", out rawMethod);
                string method = rawMethod as string;
                if (string.IsNullOrEmpty(method))
                {
                    // When an id is present but the method is missing, not a string, or empty, the
                    // page gets an invalid-arguments rejection.
                    throw new BridgeException(BridgeErrorCode.InvalidArguments);
                }

                object rawArguments;
                request.TryGetValue("args", out rawArguments);

                // An args value that is not a JSON object becomes null, so StringArgument returns
                // null for every name and the save and open methods reject with invalid arguments.
                object payload = Invoke(method, rawArguments as Dictionary<string, object>);
                await ResolveAsync(id, payload);

                if (method == CloseWindowMethod)
                {
                    _window.CloseFromBridge();
                }
            }
            catch (Exception exception)
            {
                await RejectAsync(id, CodeFor(exception));
            }
        }

        private object Invoke(string method, Dictionary<string, object> arguments)
        {
            switch (method)
            {
                case CaptureMethod:
                    return SceneCapture.CaptureCurrentView();
                case SaveAsMethod:
                    return SaveAs(StringArgument(arguments, "dataUrl"), StringArgument(arguments, "suggestedName"));
                case OpenExternalMethod:
                    OpenExternal(StringArgument(arguments, "url"));
                    return null;
                case CloseWindowMethod:
                    return null;
                default:
                    throw new BridgeException(BridgeErrorCode.UnknownMethod);
            }
        }

        /// <summary>
        /// A missing name and a non-string value both return null, so a numeric "url" reads the
        /// same as no url.
        /// </summary>
        internal static string StringArgument(Dictionary<string, object> arguments, string name)
        {
            object value;
            if (arguments == null || !arguments.TryGetValue(name, out value))
            {
                return null;
            }
            return value as string;
        }

        /// <summary>
        /// True means the file was written and false means the dialog was cancelled, and both are
        /// resolved. Only bad input and write errors reject.
        /// </summary>
        private bool SaveAs(string dataUrl, string suggestedName)
        {
            if (dataUrl == null)
            {
                throw new BridgeException(BridgeErrorCode.InvalidArguments);
            }

            string mediaType;
            byte[] content;
            try
            {
                content = DataUrl.DecodeImage(dataUrl, out mediaType);
            }
            catch (Exception exception)
            {
                throw new BridgeException(BridgeErrorCode.InvalidDataUrl, exception);
            }
            // Any media type other than PNG or WebP, including an empty one, gets the ".jpg"
            // extension and the JPEG filter.
            string extension = ExtensionFor(mediaType);

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.FileName = BuildFileName(suggestedName, extension);
                dialog.DefaultExt = extension.TrimStart('.');
                dialog.Filter = FilterFor(extension);
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;

                // The dialog is modal to the window, so this request is not answered until the
                // user closes the dialog.
                if (dialog.ShowDialog(_window) != DialogResult.OK)
                {
                    return false;
                }

                try
                {
                    File.WriteAllBytes(dialog.FileName, content);
                }
                catch (Exception exception)
                {
                    throw new BridgeException(BridgeErrorCode.SaveFailed, exception);
                }
                return true;
            }
        }

        private static void OpenExternal(string url)
        {
            if (url == null)
            {
                throw new BridgeException(BridgeErrorCode.InvalidArguments);
            }

            Uri target;
            // Only an address that SystemBrowser's check accepts is opened. Anything else rejects
            // with the invalid-URL code.
            if (!SystemBrowser.TryParseAllowedAddress(url, out target))
            {
                throw new BridgeException(BridgeErrorCode.InvalidUrl);
            }

            SystemBrowser.Open(target);
        }

        private Task ResolveAsync(object id, object payload)
        {
            // Json.Serialize turns id and payload into JavaScript literals before they are spliced
            // in, so an id of 7 and a payload of true give "window.RTBridge.resolve(7, true)".
            return _window.ExecuteScriptAsync(
                "window.RTBridge.resolve(" + Json.Serialize(id) + ", " + Json.Serialize(payload) + ")");
        }

        private async Task RejectAsync(object id, string code)
        {
            if (id == null)
            {
                return;
            }

            try
            {
                await _window.ExecuteScriptAsync(
                    "window.RTBridge.reject(" + Json.Serialize(id) + ", " + Json.Serialize(code) + ")");
            }
            catch (Exception)
            {
                // The window closed while the request was pending; there is no one left to tell.
            }
        }

        private static string CodeFor(Exception exception)
        {
            BridgeException bridgeException = exception as BridgeException;
            return bridgeException == null ? BridgeErrorCode.InternalError : bridgeException.Code;
        }

        internal static string BuildFileName(string suggestedName, string extension)
        {
            // Only the last path segment is kept, so "a/b\render.png" becomes "render.png" before
            // invalid characters are replaced.
            string name = TrimToFileName(suggestedName);
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                // Each character Windows forbids in a file name becomes a hyphen, so "view:1"
                // becomes "view-1".
                name = name.Replace(invalid, '-');
            }
            name = name.Trim();
            if (name.Length == 0)
            {
                name = DefaultFileName;
            }
            // The extension is added only if it is not already there, ignoring case. "Render.PNG"
            // with ".png" stays as it is, "render" becomes "render.png", and an empty name becomes
            // the default name plus the extension.
            return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                ? name
                : name + extension;
        }

        private static string TrimToFileName(string suggestedName)
        {
            if (string.IsNullOrEmpty(suggestedName))
            {
                return string.Empty;
            }
            int separator = suggestedName.LastIndexOfAny(PathSeparators);
            // A name ending in a slash yields an empty string here, which later becomes the
            // default name.
            return separator < 0 ? suggestedName : suggestedName.Substring(separator + 1);
        }

        private static string ExtensionFor(string mediaType)
        {
            switch ((mediaType ?? string.Empty).ToLowerInvariant())
            {
                case "image/png":
                    return ".png";
                case "image/webp":
                    return ".webp";
                default:
                    return ".jpg";
            }
        }

        private static string FilterFor(string extension)
        {
            // The switch is keyed by ExtensionFor's result, so the filter always matches the
            // extension the dialog adds.
            switch (extension)
            {
                case ".png":
                    return "PNG (*.png)|*.png";
                case ".webp":
                    return "WebP (*.webp)|*.webp";
                default:
                    return "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg";
            }
        }

        private static readonly char[] PathSeparators = { '\\', '/' };
    }
}
