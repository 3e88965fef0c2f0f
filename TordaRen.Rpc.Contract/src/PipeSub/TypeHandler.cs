/*
 * Keeps a thread-synchronized list of handlers and hands the raw message JSON plus that whole list
 * to the supplied adapter delegate, which performs the actual dispatch.
 */
using System.Collections;

namespace TordaRen.Rpc.Contract.PipeSub;

internal readonly record struct TypeHandler(
    Func<string, ArrayList, Task> AdapterCall)
{
    /// <summary>
    /// Copies of this struct share one list, so adding through any copy affects all.
    /// </summary>
    private readonly ArrayList _handlers =
        ArrayList.Synchronized(new ArrayList());

    private readonly Func<string, ArrayList, Task> _adapterCall =
        AdapterCall;

    public int Add<TEvent>(Func<TEvent, Task> handler)
    {
        // Returns the stored handler's index.
        return _handlers.Add(handler);
    }

    public void Remove<TEvent>(Func<TEvent, Task> handler)
    {
        _handlers.Remove(handler);
    }

    public async Task Invoke(string messageJson)
    {
        await _adapterCall(messageJson, _handlers).ConfigureAwait(false);
    }
}
