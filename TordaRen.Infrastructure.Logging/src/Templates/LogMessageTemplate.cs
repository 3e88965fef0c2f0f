/*
 * Shared formatter for file output: an expression template showing time, three-letter level,
 * thread id, short source name and message, wrapped so that user-profile names are scrubbed.
 */
using TordaRen.Infrastructure.Logging.Sanitization;
using Serilog.Expressions;
using Serilog.Formatting;
using Serilog.Templates;

namespace TordaRen.Infrastructure.Logging.Templates;

internal static class LogMessageTemplate
{
    /// <summary>
    /// The Substring keeps the text after the last dot, so A.B.Worker prints as Worker; with no
    /// dot, LastIndexOf gives -1, the start becomes 0, and the full name prints.
    /// </summary>
    public const string OutputTemplate = "[{@t:HH:mm:ss.fff}] [{@l:u3}] [{ThreadId}]\t[{Substring(SourceContext, LastIndexOf(SourceContext, '.') + 1)}] {@m:l}\n{@x}";

    public static readonly ITextFormatter Instance = new SanitizingTextFormatter(
        new ExpressionTemplate(LogMessageTemplate.OutputTemplate),
        TextSanitizerFactory.Create());
}
