using Serilog.Events;
using Serilog.Formatting;

namespace TordaRen.Infrastructure.Logging.Sanitization;

internal class SanitizingTextFormatter : ITextFormatter
{
    private ITextFormatter _formatter;
    private ITextSanitizer _sanitizer;

    public SanitizingTextFormatter(ITextFormatter formatter, ITextSanitizer sanitizer)
    {
        _formatter = formatter;
        _sanitizer = sanitizer;
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using (var swriter = new StringWriter())
        {
            _formatter.Format(logEvent, swriter);

            var sb = swriter.GetStringBuilder();

            // Runs before anything is written, so unsanitized text never reaches the output.
            _sanitizer.Sanitize(sb);

            output.Write(sb);
        }
    }
}
