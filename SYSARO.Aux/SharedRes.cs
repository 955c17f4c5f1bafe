/*
 * Scopes a hold on a shared resource: Hold calls IShareableRes.Hold on construction, while Take
 * assumes the hold already exists. Disposing, sync or async, clears the field and then calls Drop
 * or DropAsync; objects that are not IShareableRes are only carried. DontDrop takes the reference
 * out so that disposal drops nothing.
 */
namespace SYSARO.Aux;

public struct SharedRes<T> : IAsyncDisposable, IDisposable where T : class
{
    private T? m_reference;

    public SharedRes(T reference, bool hold)
    {
        ArgumentNullException.ThrowIfNull(reference);

        m_reference = reference;

        if (hold)
        {
            if (m_reference is IShareableRes r)
            {
                r.Hold();
            }
        }
    }

    /// <summary>
    /// Returns null if the reference was already taken out or disposed.
    /// </summary>
    public T DontDrop() => Interlocked.Exchange(ref m_reference, default)!;

    ValueTask IAsyncDisposable.DisposeAsync()
    {
        var reference = m_reference;
        m_reference = default;
        return reference is IShareableRes r ? r.DropAsync() : ValueTask.CompletedTask;
    }

    void IDisposable.Dispose()
    {
        var reference = m_reference;
        m_reference = default;
        if (reference is IShareableRes r)
        {
            r.Drop();
        }
    }
}

public static class SharedRes
{
    public static SharedRes<T> Hold<T>(T reference) where T : class
    {
        return new(reference, hold: true);
    }

    /// <summary>
    /// Also hands the reference out, so one expression can both hold it and bind it to a variable.
    /// </summary>
    public static SharedRes<T> Hold<T>(T inReference, out T outReference) where T : class
    {
        outReference = inReference;
        return Hold(inReference);
    }

    public static SharedRes<T> Take<T>(T reference) where T : class
    {
        return new(reference, hold: false);
    }
}
