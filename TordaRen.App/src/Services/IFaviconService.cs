/*
 * Supplies a bitmap icon for a given domain name, asynchronously.
 */
using System.Windows.Media.Imaging;

namespace TordaRen.App.Services;

public interface IFaviconService
{
    Task<BitmapImage> GetIcon(string domain);
}
