/*
 * Holds one TypeHandler per event type, built around a delegate that deserializes a JSON event
 * once and runs each handler in the list it is given. Subscribe creates the TypeHandler on first
 * use for a type and adds delegates to it, and TryGet lets a caller fetch it by TypeInformation.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Linq;
using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.PipeSub;

internal sealed class EventHandlers
{
    private readonly ConcurrentDictionary<TypeInformation, TypeHandler> _eventHandlers = new();

    public void Subscribe<TEvent>(Func<TEvent, Task> handler)
    {
        var eventType = TypeInformation.FromType(typeof(TEvent));

        if (!_eventHandlers.TryGetValue(eventType, out TypeHandler typeHandler))
        {
            typeHandler = BuildTypeBasedHandler<TEvent>();
            var added = _eventHandlers.TryAdd(eventType, typeHandler);

            // Another thread stored a TypeHandler first; the recursive call finds that one, so
            // handlers for a type are never split across two instances.
            if (!added)
            {
                Subscribe(handler); // try again when not added concurrently
                return;
            }
        }

        typeHandler.Add(handler);
    }

    private static TypeHandler BuildTypeBasedHandler<TEvent>()
    {
        static async Task TypeBasedHandler(string jsonEvent, ArrayList eventArrayList)
        {
            var eventData = JsonSerializer.Deserialize<TEvent>(jsonEvent);
            if (eventData is not null)
            {
                // The list is copied to an array before any await, and the handlers run one after
                // another; an exception from one stops the ones after it.
                Func<TEvent, Task>[] tasks = eventArrayList
                    .Cast<Func<TEvent, Task>>()
                    .ToArray();
                foreach (Func<TEvent, Task> task in tasks)
                {
                    await task(eventData).ConfigureAwait(false);
                }
            }
        }

        return new TypeHandler(TypeBasedHandler);
    }

    public void Unsubscribe<TEvent>(Func<TEvent, Task> handler)
    {
        if (!_eventHandlers.TryGetValue(TypeInformation.FromType(typeof(TEvent)), out TypeHandler typeHandler))
        {
            return;
        }

        // The type's entry stays in the dictionary even with no handlers left, so GetTypes keeps
        // reporting it.
        typeHandler.Remove(handler);
    }

    public TypeInformation[] GetTypes()
    {
        ICollection<TypeInformation> keys = _eventHandlers.Keys;

        var i = 0;
        var typeInformations = new TypeInformation[keys.Count];
        foreach (TypeInformation key in keys)
        {
            typeInformations[i] = key;
            i++;
        }

        return typeInformations;
    }

    public TypeHandler? TryGet(TypeInformation eventType)
    {
        if (_eventHandlers.TryGetValue(eventType, out TypeHandler handler))
        {
            return handler;
        }

        return null;
    }
}
