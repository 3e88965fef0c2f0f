/*
 * Supplies map images per theme and lets callers preload all or unload unrelated ones.
 */
using TordaRen.Common.Enums;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordaRen.App.Interfaces;

public interface IMapImageProvider
{
	ImageSource GetMapImage(ApplicationTheme theme);

	void PreloadAllImages();

	void UnloadUnrelatedImages(ApplicationTheme currentTheme);
}
