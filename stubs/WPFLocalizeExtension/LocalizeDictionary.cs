// Stand-in for the WPFLocalizeExtension package (not served here): the members this project calls. The
// dictionary holds the UI culture and tells listeners when it changes; lookups go to the resx provider.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Engine
{
    public sealed class LocalizeDictionary : INotifyPropertyChanged
    {
        private CultureInfo _culture = CultureInfo.CurrentUICulture;

        public static LocalizeDictionary Instance { get; } = new();

        public static CultureInfo CurrentCulture => Instance.Culture;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When set, a new culture also becomes the current thread's culture and UI culture.
        /// </summary>
        public bool SetCurrentThreadCulture { get; set; }

        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                _culture = value;
                if (SetCurrentThreadCulture)
                {
                    CultureInfo.CurrentCulture = value;
                    CultureInfo.CurrentUICulture = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            }
        }

        /// <summary>
        /// The resource for a key ("Key", "Dictionary:Key" or "Assembly:Dictionary:Key") in the given
        /// culture, with the target's default assembly and dictionary filling in the missing parts.
        /// </summary>
        public object? GetLocalizedObject(string key, DependencyObject? target, CultureInfo culture)
            => ResxLocalizationProvider.Instance.GetLocalizedObject(key, target, culture);
    }
}
