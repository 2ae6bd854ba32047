using System.Globalization;
using System.Windows.Forms;
using KD.SDK2;

namespace PelriZo.InSitu
{
    /// <summary>
    /// Native strings do not travel over the bridge, so the host's language has to be read
    /// here. A language code starting with "fr" gets French; when the host reports none,
    /// the UI culture decides. Any other language gets English.
    /// </summary>
    internal static class NativeStrings
    {
        public static string MenuItemText(Appli appli)
        {
            return UseFrench(appli) ? "Rendu IA PelriZo..." : "PelriZo AI render...";
        }

        public static string WebViewUnavailable(Appli appli)
        {
            return UseFrench(appli)
                ? "PelriZo n'a pas pu ouvrir sa fenêtre. Installez le runtime Microsoft Edge WebView2, puis relancez le logiciel."
                : "PelriZo could not open its window. Install the Microsoft Edge WebView2 runtime, then restart the software.";
        }

        public static string ApplicationUnreachable(Appli appli)
        {
            return UseFrench(appli)
                ? "PelriZo est injoignable. Vérifiez votre connexion Internet, puis rouvrez la fenêtre."
                : "PelriZo is unreachable. Check your internet connection, then reopen the window.";
        }

        public static void ShowError(string message)
        {
            MessageBox.Show(message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static Appli TryCreateAppli()
        {
            try
            {
                // Creating Appli can fail in an error path; null makes the language fall back to
                // the UI culture.
                return new Appli();
            }
            catch (System.Exception)
            {
                // Already inside an error path; language detection must never be the failure.
                return null;
            }
        }

        private static bool UseFrench(Appli appli)
        {
            string languageCode = ReadLanguageCode(appli);
            if (!string.IsNullOrEmpty(languageCode))
            {
                // Matches "fr", "fr-FR", "FRA" and so on; any other non-empty code gives English
                // without consulting the UI culture.
                return languageCode.StartsWith("fr", System.StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                "fr",
                System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLanguageCode(Appli appli)
        {
            try
            {
                // The property read can throw inside the host; that counts as no language.
                return appli == null ? null : appli.LanguageCode;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public const string ProductName = "PelriZo";
    }
}
