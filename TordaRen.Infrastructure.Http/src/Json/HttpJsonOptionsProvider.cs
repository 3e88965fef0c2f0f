/*
 * Builds one options object per provider using web defaults (camelCase names, case-insensitive
 * property matching), a UTC date converter, and enum converters falling back to Trial and None for
 * unknown values.
 */
using System.Text.Json;
using TordaRen.Contract.Entities.User;

namespace TordaRen.Infrastructure.Http.Json;

internal sealed class HttpJsonOptionsProvider : IHttpJsonOptionsProvider
{
    public JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters =
            {
                new UtcDateTimeJsonConverter(),
                new LenientEnumConverter<SubscriptionStatus>(SubscriptionStatus.Trial),
                new LenientEnumConverter<PurchaseChannel>(PurchaseChannel.None)
            }
        };
    }
}
