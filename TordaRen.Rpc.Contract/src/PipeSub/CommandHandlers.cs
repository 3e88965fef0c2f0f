/*
 * Keeps one JSON-deserializing delegate per command type, keyed by TypeInformation, so a server
 * can find a handler from a type name read off the wire and pass it the raw body string. Add,
 * Remove and lookup all go through a ConcurrentDictionary and may run from several threads.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.PipeSub;

internal sealed class CommandHandlers
{
    private readonly ConcurrentDictionary<TypeInformation, Func<string, Task>> _commands = new();

    public void Add<TCommand>(Func<TCommand, Task> handler)
    {
        var eventType = TypeInformation.FromType(typeof(TCommand));
        // TryAdd decides duplicates: a second Add for the same type throws below, and the first
        // handler stays registered.
        var wasAdded = _commands.TryAdd(eventType, async data =>
        {
            var command = JsonSerializer.Deserialize<TCommand>(data);
            // A JSON body of null deserializes to null; the handler is then skipped and the task
            // completes without error.
            if (command is null)
            {
                return;
            }

            await handler(command).ConfigureAwait(false);
        });

        if (!wasAdded)
        {
            throw new InvalidOperationException($"Command handler for {eventType.TypeName} already exists");
        }
    }

    public void Remove<TCommand>()
    {
        _commands.TryRemove(TypeInformation.FromType(typeof(TCommand)), out _);
    }

    public TypeInformation[] GetTypes()
    {
        ICollection<TypeInformation> keys = _commands.Keys;

        var i = 0;
        var typeInformations = new TypeInformation[keys.Count];
        foreach (TypeInformation key in keys)
        {
            typeInformations[i] = key;
            i++;
        }

        return typeInformations;
    }

    public Func<string, Task>? TryGet(TypeInformation eventType)
    {
        return _commands.GetValueOrDefault(eventType);
    }
}
