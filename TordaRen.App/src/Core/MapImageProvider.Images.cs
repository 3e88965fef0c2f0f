using TordaRen.Common.Enums;
using System.Windows.Media;

namespace TordaRen.App.Core;

public sealed partial class MapImageProvider
{
	public ImageSource GetMapImage(ApplicationTheme theme)
	{
		// Loads on first use, like PreloadAllImages, so a released image comes back when asked for.
		return theme == ApplicationTheme.Light
			? _lightMapImage ??= LoadMap(ApplicationTheme.Light)
			: _darkMapImage ??= LoadMap(ApplicationTheme.Dark);
	}

	public void UnloadUnrelatedImages(ApplicationTheme currentTheme)
	{
		if (currentTheme == ApplicationTheme.Light)
			ReleaseImage(ref _darkMapImage);
		else
			ReleaseImage(ref _lightMapImage);
	}
}
