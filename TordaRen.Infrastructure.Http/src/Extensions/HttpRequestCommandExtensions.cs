/*
 * Fluent helpers that fill in an HttpRequestCommand before it is sent. Each method writes to the
 * command's Data (query, body, connection flag) or Config (gateways, timeout policy, anycast,
 * caching, phase, event) and returns the same instance. The return is typed as TCommand, so
 * chained calls keep the derived command type. Calls can come in any order, except that at most
 * one body setter may run per command.
 */
using TordaRen.Infrastructure.Http.Url;
using TordaRen.Infrastructure.Http.Resiliency;
using System;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Request.Body;

namespace TordaRen.Infrastructure.Http.Extensions;

internal static class HttpRequestCommandExtensions
{
    /// <summary>
    /// A null value is passed through to the QueryParameter as is.
    /// </summary>
    public static TCommand WithQueryParameter<TCommand>(this TCommand command, string name, string? value) where TCommand : HttpRequestCommand
    {
        return command.WithQueryParameter(new QueryParameter(name, value));
    }
    
    /// <summary>
    /// Appends rather than replaces, so adding the same name twice sends it twice; the list keeps
    /// the order of the calls.
    /// </summary>
    public static TCommand WithQueryParameter<TCommand>(this TCommand command, QueryParameter queryParameter) where TCommand : HttpRequestCommand
    {
        command.Data.QueryParameters.Add(queryParameter);
        return command;
    }
    
    /// <summary>
    /// A null array leaves the configured gateways unchanged.
    /// </summary>
    public static TCommand WithApiGateways<TCommand>(this TCommand command, string[]? apiGateways) where TCommand : HttpRequestCommand
    {
        // A non-null array replaces the earlier one whole, even when it is empty; gateways are
        // never merged.
        if (apiGateways is not null)
            command.Config.ServerApiGateways = apiGateways;
        return command;
    }
    
    /// <summary>
    /// Only one body per command; a second With…Body call throws.
    /// </summary>
    public static TCommand WithJsonBody<TCommand>(this TCommand command, object value) where TCommand : HttpRequestCommand
    {
        ThrowIfBodyAlreadySet(command.Data.Body);
        command.Data.Body = new JsonRequestBody(value);
        return command;
    }
    
    /// <summary>
    /// Reflection runs now, so an unsupported property type throws while building the command, not
    /// while sending.
    /// </summary>
    public static TCommand WithFormDataBody<TCommand>(this TCommand command, object value) where TCommand : HttpRequestCommand
    {
        ThrowIfBodyAlreadySet(command.Data.Body);
        command.Data.Body = FormDataRequestBody.From(value);
        return command;
    }

    public static TCommand WithFastTimeOut<TCommand>(this TCommand command) where TCommand : HttpRequestCommand
    {
        // Overwrites any earlier timeout policy, so repeat calls change nothing further.
        command.Config.TimeoutPolicy = TimeoutPolicy.Fast;
        return command;
    }

    public static TCommand WithCloseConnection<TCommand>(this TCommand command) where TCommand : HttpRequestCommand
    {
        // Only sets the flag to true; no helper here clears it again.
        command.Data.CloseConnection = true;
        return command;
    }

    public static TCommand AnycastEndpoint<TCommand>(this TCommand command) where TCommand : HttpRequestCommand
    {
        // Like the other flag helpers, this cannot be undone by a later call in the chain.
        command.Config.Anycast = true;
        return command;
    }
    
    public static TCommand Cacheable<TCommand>(this TCommand command) where TCommand :  HttpRequestCommand
    {
        command.Config.Cacheable = true;
        return command;
    }

    public static TCommand WithPhase<TCommand>(this TCommand command, string phase) where TCommand : HttpRequestCommand
    {
        // A later call replaces the earlier phase; WithEvent below works the same way.
        command.Config.Phase = phase;
        return command;
    }

    public static TCommand WithEvent<TCommand>(this TCommand command, string @event) where TCommand : HttpRequestCommand
    {
        command.Config.Event = @event;
        return command;
    }

    private static void ThrowIfBodyAlreadySet(HttpRequestBody? body)
    {
        // Only a non-null body counts, so a body set by either With…Body method blocks the other.
        if (body is not null)
        {
            throw new InvalidOperationException("Request body has already been set");
        }
    }
}
