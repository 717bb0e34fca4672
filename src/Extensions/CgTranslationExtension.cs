using System.Globalization;

namespace WebInstaller.Extensions
{
    /// <summary>
    /// Looks up the installer's texts in Translations/Installer.resx and its translations.
    /// </summary>
    public static class CgTranslationExtension
    {
        /// <summary>
        /// The text of the key in the current UI culture, or in the neutral language when
        /// useUiCulture is false; the default value where there is none.
        /// </summary>
        public static string _T(string key, string defaultValue, bool useUiCulture)
        {
            return Translations.Installer.ResourceManager.GetString(key, useUiCulture ? CultureInfo.CurrentUICulture : CultureInfo.InvariantCulture)
                   ?? defaultValue;
        }
    }
}
