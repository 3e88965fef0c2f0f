namespace TordaRen.Infrastructure.Http.Caching;

internal interface ICachingService
{
    void Set(string key, Type type, object value);

    bool TryGet(string key, Type type, out object value);
}
