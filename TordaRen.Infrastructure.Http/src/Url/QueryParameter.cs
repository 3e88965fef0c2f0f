/*
 * Positional name/value pair that UriQueryBuilder deconstructs into one name=value entry.
 */
namespace TordaRen.Infrastructure.Http.Url;

public sealed record QueryParameter(string Name, string Value);
