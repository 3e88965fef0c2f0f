/*
 * Always returns a new UserNameSanitizer as the sanitizer for log formatting.
 */
namespace TordaRen.Infrastructure.Logging.Sanitization;

internal static class TextSanitizerFactory
{
    public static ITextSanitizer Create()
    {
        return new UserNameSanitizer();
    }
}
