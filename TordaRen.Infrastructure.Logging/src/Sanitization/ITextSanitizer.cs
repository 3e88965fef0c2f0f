/*
 * Contract for rewriting already formatted log text in place.
 */
using System.Text;

namespace TordaRen.Infrastructure.Logging.Sanitization;

internal interface ITextSanitizer
{
    void Sanitize(StringBuilder sb);
}
