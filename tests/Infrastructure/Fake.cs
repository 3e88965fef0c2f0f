using System.Collections.Concurrent;
using System.Reflection;

namespace TordaRen.Tests.Infrastructure;

/// <summary>
/// A test double for any interface: records calls, keeps property values, and answers methods with
/// the results (or failures) the test sets; otherwise Task methods complete, Task&lt;bool&gt; answers true.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private readonly ConcurrentDictionary<string, object?> _properties = new();

    public ConcurrentQueue<(string Name, object?[] Args)> Calls { get; } = new();

    public Func<string, Exception?> Failure { get; set; } = _ => null;

    public Func<string, object?[], object?> Answer { get; set; } = (_, _) => null;

    public static (T Instance, Fake<T> Fake) Create()
    {
        var instance = DispatchProxy.Create<T, Fake<T>>();
        return (instance, (Fake<T>)(object)instance);
    }

    public Fake<T> Set(string property, object? value)
    {
        _properties[property] = value;
        return this;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        if (name.StartsWith("set_", StringComparison.Ordinal))
        {
            _properties[name[4..]] = args![0];
            return null;
        }

        if (name.StartsWith("get_", StringComparison.Ordinal))
        {
            return _properties.TryGetValue(name[4..], out var value) ? value : Default(method.ReturnType);
        }

        Calls.Enqueue((name, args ?? []));
        var returnType = method.ReturnType;
        if (Failure(name) is { } failure)
        {
            return returnType == typeof(Task) ? Task.FromException(failure)
                : returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                    ? typeof(Task).GetMethod(nameof(Task.FromException), 1, [typeof(Exception)])!
                        .MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, [failure])
                    : throw failure;
        }

        if (Answer(name, args ?? []) is { } answer)
        {
            return answer;
        }

        if (returnType == typeof(Task))
        {
            return Task.CompletedTask;
        }

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var resultType = returnType.GetGenericArguments()[0];
            var result = resultType == typeof(bool) ? true : Default(resultType);
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(resultType).Invoke(null, [result]);
        }

        return Default(returnType);
    }

    private static object? Default(Type type) => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
}
