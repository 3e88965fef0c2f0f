/*
 * A link target whose only operation is being opened.
 */
namespace TordaRen.Core.Interfaces.Configuration;

public interface INavigatableUrl
{
    void Open();
}
