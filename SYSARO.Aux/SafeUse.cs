/*
 * Holds a reference and a disposer so a using block disposes the reference unless it was taken out
 * first. Reset removes and returns the reference, Set and Swap replace it, and Dispose runs the
 * disposer on whatever is held. The SafeUse factories pair an IDisposable with its Dispose method
 * or take a custom disposer.
 */
namespace SYSARO.Aux;

public struct SafeUse<T> : IDisposable where T : class
{
    private readonly Action<T> m_disposer;
    private T? m_reference;

    public readonly T Ref => m_reference ?? throw new NullReferenceException();

    /// <summary>
    /// Being readonly, Dispose leaves the reference in place, and each call runs the disposer on it
    /// again.
    /// </summary>
    public readonly void Dispose()
    {
        if (m_reference is not null)
        {
            m_disposer(m_reference);
        }
    }

    /// <summary>
    /// Reset throws if nothing is held; Set accepts an empty holder and returns the old value,
    /// possibly null, while Swap stores the new value and then throws if the old one was null.
    /// </summary>
    public T Reset() => Interlocked.Exchange(ref m_reference, default) ?? throw new NullReferenceException();

    public T Set(T reference) => Interlocked.Exchange(ref m_reference, reference ?? throw new ArgumentNullException(nameof(reference)));

    public T Swap(T reference) => Interlocked.Exchange(ref m_reference, reference ?? throw new ArgumentNullException(nameof(reference))) ?? throw new NullReferenceException();

    public readonly bool IsReset => m_reference is null;

    internal SafeUse(T reference, Action<T> disposer)
    {
        m_disposer = disposer;
        m_reference = reference;
    }
}

public static class SafeUse
{
    public static SafeUse<T> New<T>(T reference) where T : class, IDisposable
    {
        return NewOpt(reference);
    }

    public static SafeUse<T> NewOpt<T>(T reference) where T : class, IDisposable
    {
        return new SafeUse<T>(reference, r => r.Dispose());
    }

    public static SafeUse<T> New<T>(T reference, Action<T> disposer) where T : class
    {
        return new SafeUse<T>(reference, disposer);
    }
}
