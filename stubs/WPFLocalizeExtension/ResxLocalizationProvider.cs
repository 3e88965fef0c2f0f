// Stand-in for the WPFLocalizeExtension package (not served here): the members this project calls. The
// provider finds a key in the compiled resx ("<Dictionary>.resources") of an assembly; the assembly and
// dictionary come from the key, from the attached defaults inherited down the element tree, or from the
// fallbacks.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace WPFLocalizeExtension.Providers
{
    public sealed class ResxLocalizationProvider
    {
        private readonly ConcurrentDictionary<(string Assembly, string Dictionary), ResourceManager?> _managers = new();

        public static ResxLocalizationProvider Instance { get; } = new();

        // Plain metadata, so a program can override the defaults per element type; a value set on an element
        // still reaches the elements below it through the lookup's walk up the tree.
        public static readonly DependencyProperty DefaultAssemblyProperty = DependencyProperty.RegisterAttached(
            "DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider), new PropertyMetadata(null));

        public static readonly DependencyProperty DefaultDictionaryProperty = DependencyProperty.RegisterAttached(
            "DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider), new PropertyMetadata(null));

        public string? FallbackAssembly { get; set; }

        public string? FallbackDictionary { get; set; }

        public static void SetDefaultAssembly(DependencyObject target, string? value) => target.SetValue(DefaultAssemblyProperty, value);

        public static string? GetDefaultAssembly(DependencyObject target) => (string?)target.GetValue(DefaultAssemblyProperty);

        public static void SetDefaultDictionary(DependencyObject target, string? value) => target.SetValue(DefaultDictionaryProperty, value);

        public static string? GetDefaultDictionary(DependencyObject target) => (string?)target.GetValue(DefaultDictionaryProperty);

        public object? GetLocalizedObject(string key, DependencyObject? target, CultureInfo culture)
        {
            var parts = key.Split(':');
            var name = parts[^1];
            var dictionary = parts.Length >= 2 ? parts[^2] : (target is null ? null : Nearest(target, DefaultDictionaryProperty)) ?? FallbackDictionary ?? "Resources";
            var assembly = parts.Length >= 3 ? parts[^3] : (target is null ? null : Nearest(target, DefaultAssemblyProperty)) ?? FallbackAssembly
                ?? Assembly.GetEntryAssembly()?.GetName().Name;
            if (assembly is null)
            {
                return null;
            }

            var manager = _managers.GetOrAdd((assembly, dictionary), static k => FindManager(k.Assembly, k.Dictionary));
            return manager?.GetObject(name, culture);
        }

        /// <summary>
        /// The value set on the element or its nearest ancestor, else the element's default.
        /// </summary>
        private static string? Nearest(DependencyObject target, DependencyProperty property)
        {
            for (var element = target; element is not null; element = LogicalTreeHelper.GetParent(element)
                     ?? (element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : null))
            {
                if (element.ReadLocalValue(property) is string value)
                {
                    return value;
                }
            }

            return (string?)target.GetValue(property);
        }

        private static ResourceManager? FindManager(string assemblyName, string dictionary)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                ?? Assembly.Load(assemblyName);
            var suffix = "." + dictionary + ".resources";
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal));
            return resource is null ? null : new ResourceManager(resource[..^".resources".Length], assembly);
        }
    }
}
