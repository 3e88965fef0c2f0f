/*
 * Builds the final request URI from the base URI set earlier in the pipeline, the resource path
 * and extra query parameters, replacing the base path with a /v1-prefixed one.
 */
using System;

using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.Url;

internal class UriBuilder : IUriBuilder
{
    private const char QuerySeparator = '?';

    public Uri Build(HttpRequestCommand request)
    {
        // Splits at the first '?': "/cities?x=1" gives path "/cities" and query "x=1", so the
        // result path is "/v1/cities".
        TryParsePathWithQuery(request.Data.ResourcePath, out var path, out var query);

        var resultUriBuilder = new System.UriBuilder(request.Data.BaseUri)
        {
            Path = $"/v1{path}",
            Query = UriQueryBuilder.GetQuery(in query, request.Data.QueryParameters)
        };

        return resultUriBuilder.Uri;
    }

    private static void TryParsePathWithQuery(string resourcePath, out ReadOnlySpan<char> path, out ReadOnlySpan<char> query)
    {
        var queryIndex = resourcePath.IndexOf(QuerySeparator);
        // A '?' at index 0 is not taken as a separator, so the whole string becomes the path.
        if (queryIndex > 0)
        {
            path = resourcePath.AsSpan(0, queryIndex);
            query = resourcePath.AsSpan(queryIndex + 1);

            return;
        }

        path = resourcePath.AsSpan();
        query = ReadOnlySpan<char>.Empty;
    }
}
