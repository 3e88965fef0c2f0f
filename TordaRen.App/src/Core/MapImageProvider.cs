/*
 * Loads the light and dark map bitmaps from application resources, keeping each in a field once
 * loaded, and offers a helper that drops a bitmap reference and requests a collection of its
 * generation.
 */
using Microsoft.Extensions.Logging;
using TordaRen.Common.Enums;
using System.IO;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media.Imaging;

namespace TordaRen.App.Core;

public sealed partial class MapImageProvider : Interfaces.IMapImageProvider
{
	private BitmapImage? _lightMapImage;
	private BitmapImage? _darkMapImage;

	public void PreloadAllImages()
	{
		_lightMapImage ??= LoadMap(ApplicationTheme.Light);
		_darkMapImage ??= LoadMap(ApplicationTheme.Dark);
	}

	private static BitmapImage LoadMap(ApplicationTheme theme)
	{
		var imageName = theme == ApplicationTheme.Light ? "Light" : "Dark";
		using var stream = Application.GetResourceStream(new Uri($"/Resources/Images/Map/Map-{imageName}.png", UriKind.Relative))!.Stream;
		var image = new BitmapImage();
		image.BeginInit();
		// OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
		// method returns, and Freeze then lets other threads read the bitmap.
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.StreamSource = stream;
		image.EndInit();
		image.Freeze();
		return image;
	}

	internal static void ReleaseImage(ref BitmapImage? image)
	{
		if (image is null)
			return;

		var generation = GC.GetGeneration(image);
		image = null;
		GC.Collect(generation, GCCollectionMode.Optimized, false);
	}
}
