// Stand-in for the WPFLocalizeExtension package (not served here): the {lex:Loc Key} markup extension. It
// binds the target property to the key's text, which follows LocalizeDictionary's culture.
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using WPFLocalizeExtension.Engine;

[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Providers")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Engine")]

namespace WPFLocalizeExtension.Extensions
{
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; } = string.Empty;

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (target?.TargetObject is Setter)
            {
                // A style's setter takes a binding, not a markup extension: the text comes from the
                // fallback dictionary.
                return new Binding(nameof(LocalizedText.Value)) { Source = new LocalizedText(Key, null), Mode = BindingMode.OneWay };
            }

            if (target?.TargetObject is not DependencyObject element)
            {
                // Inside a template: WPF asks again for each element the template makes.
                return this;
            }

            var source = new LocalizedText(Key, element);
            return new Binding(nameof(LocalizedText.Value)) { Source = source, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
        }

        private sealed class LocalizedText : INotifyPropertyChanged
        {
            private readonly string _key;
            private readonly WeakReference<DependencyObject>? _target;

            public LocalizedText(string key, DependencyObject? target)
            {
                _key = key;
                _target = target is null ? null : new WeakReference<DependencyObject>(target);
                PropertyChangedEventManager.AddHandler(LocalizeDictionary.Instance, (_, _) =>
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))), string.Empty);
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public object? Value
            {
                get
                {
                    // A setter's text has no element; an element already collected shows the key.
                    DependencyObject? target = null;
                    if (_target is not null && !_target.TryGetTarget(out target))
                    {
                        return _key;
                    }

                    return LocalizeDictionary.Instance.GetLocalizedObject(_key, target, LocalizeDictionary.Instance.Culture) ?? _key;
                }
            }
        }
    }
}
