/*
 * Carousel slide whose title and description are localised from resource keys and refreshed when
 * the localisation dictionary changes, raising change notifications for bindings.
 */
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using WPFLocalizeExtension.Engine;

namespace TordaRen.App.Entities;

public sealed class CarouselItem : ObservableObject
{
    private readonly string _titleKey;
    private readonly string _descriptionKey;

    private string _title;
    private string _description;

    public string ImagePath { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Description
    {
        get => _description;
        private set => SetProperty(ref _description, value);
    }

    public CarouselItem(string imagePath, string titleKey, string descriptionKey)
    {
        ImagePath = imagePath;
        _titleKey = titleKey;
        _descriptionKey = descriptionKey;

        // The texts are resolved once up front so they are set before any dictionary change
        // occurs.
        _title = titleKey.LocalizedKey();
        _description = descriptionKey.LocalizedKey();

        // Any property change on the shared dictionary, such as a culture switch, re-resolves both
        // texts; SetProperty notifies only when a value actually differs.
        LocalizeDictionary.Instance.PropertyChanged += OnLocalizeDictionaryChanged;
    }

    private void OnLocalizeDictionaryChanged(object? sender, PropertyChangedEventArgs e)
    {
        Title = _titleKey.LocalizedKey();
        Description = _descriptionKey.LocalizedKey();
    }
}
