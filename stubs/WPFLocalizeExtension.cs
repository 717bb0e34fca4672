/*
 * Stand-in for WPFLocalizeExtension's LocalizeDictionary (the package is not served here): the
 * culture the program's texts are shown in.
 */
using System.Globalization;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        private CultureInfo _culture = CultureInfo.CurrentUICulture;

        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        /// <summary>
        /// Whether setting Culture also sets the current thread's UI culture.
        /// </summary>
        public bool SetCurrentThreadCulture { get; set; }

        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                _culture = value;
                if (SetCurrentThreadCulture)
                    Thread.CurrentThread.CurrentUICulture = value;
            }
        }
    }
}
