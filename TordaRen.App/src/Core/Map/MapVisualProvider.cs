/*
 * Keeps the current map visual in step with the application theme. A theme message is posted to
 * the UI thread, where the theme colours are read and any earlier build is cancelled. The SVG
 * template is then turned into a visual on a worker thread. The result is stored in Current and
 * announced with a MapChangedMessage only if its theme is still the one requested.
 */
using TordaRen.App.Core.Map.Parsing;
using TordaRen.App.Messages.Map;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Enums;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Media;

namespace TordaRen.App.Core.Map;

/// <summary>
///     Builds the map visual from the theme's continent and water colours on a background
///     thread, rebuilding it whenever the theme changes.
/// </summary>
internal sealed class MapVisualProvider : IMapVisualProvider, IRecipient<ThemeChangedMessage>
{
    private const string ContinentColorKey = "ContinentFillColor";
    private const string WaterColorKey = "WaterFillColor";

    private CancellationTokenSource? _buildCts;
    private ApplicationTheme? _requestedTheme;

    public MapVisualProvider(IMessenger messenger)
    {
        this.messenger = messenger;
    }

    public MapVisual? Current { get; private set; }

    public void Receive(ThemeChangedMessage message)
    {
        UiThreadDispatcher.Post(() => PrepareForTheme(message.Theme));
    }

    private void PrepareForTheme(ApplicationTheme theme)
    {
        // Repeated messages for the theme already requested are ignored, so no second build
        // starts.
        if (_requestedTheme == theme)
        {
            return;
        }

        _requestedTheme = theme;

        // Cancelling the previous token makes a superseded build return without publishing its
        // result.
        _buildCts?.Cancel();
        _buildCts?.Dispose();
        _buildCts = new CancellationTokenSource();

        // The colours come from application resources, so they are read here before the work moves
        // to a worker thread.
        var continent = ReadThemeColor(ContinentColorKey);
        var water = ReadThemeColor(WaterColorKey);

        _ = BuildAndPublishAsync(theme, continent, water, _buildCts.Token);
    }

    private async Task BuildAndPublishAsync(ApplicationTheme theme, Color continent, Color water, CancellationToken token)
    {
        var visual = await Task.Run(() => Build(continent, water, token), token);

        if (token.IsCancellationRequested)
        {
            return;
        }

        Publish(theme, visual);
    }

    private void Publish(ApplicationTheme theme, MapVisual? visual)
    {
        if (_requestedTheme != theme)
        {
            return;
        }

        if (visual is null)
        {
            // Clearing the requested theme after a failed template load lets a later message for
            // the same theme try again.
            _requestedTheme = null;
            return;
        }

        Current = visual;
        messenger.Send(new MapChangedMessage());
    }

    private static MapVisual? Build(Color continent, Color water, CancellationToken token)
    {
        var template = SvgMapResource.LoadTemplate();

        if (template is null)
        {
            return null;
        }

        if (token.IsCancellationRequested)
        {
            return null;
        }

        return template.CreateVisual(continent, water);
    }

    private static Color ReadThemeColor(string key)
    {
        if (Application.Current?.Resources[key] is Color color)
        {
            return color;
        }

        // A missing key, or a resource that is not a Color, throws here.
        throw new ResourceReferenceKeyNotFoundException();
    }

    private readonly IMessenger messenger;
}
