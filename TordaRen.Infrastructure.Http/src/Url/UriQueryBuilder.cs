/*
 * Merges a query already present in the resource path with extra parameters into one query string,
 * joining entries with '&' and appending names and values as given.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TordaRen.Infrastructure.Http.Url;

internal static class UriQueryBuilder
{
    private const char QueryParameterSeparator = '&';
    private const char QueryParameterNameValueSeparator = '=';

    public static string GetQuery(in ReadOnlySpan<char> query, IList<QueryParameter> queryParameters)
    {
        if (queryParameters.Count == 0)
        {
            return query.IsEmpty ? string.Empty : query.ToString();
        }

        var queryBuilder = new StringBuilder(128);

        if (!query.IsEmpty)
        {
            queryBuilder.Append(query.ToArray());
        }

        foreach (var (name, value) in queryParameters)
        {
            // Skips the '&' only while nothing is written yet: query "a=1" plus (b,2) gives
            // "a=1&b=2", while an empty query gives "b=2".
            if (queryBuilder.Length > 0)
            {
                queryBuilder.Append(QueryParameterSeparator);
            }

            queryBuilder.Append(name).Append(QueryParameterNameValueSeparator).Append(value);
        }

        return queryBuilder.ToString();
    }
}
