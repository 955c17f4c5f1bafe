namespace SYSARO.Aux;

public static class SafeUse
{
    public static SafeUse<T> New<T>(T reference) where T : class, IDisposable
    {
        return NewOpt(reference);
    }

    public static SafeUse<T> NewOpt<T>(T reference) where T : class, IDisposable
    {
        // The disposer calls Dispose on the reference, so a null reference makes Dispose throw.
        return new SafeUse<T>(reference, r => r.Dispose());
    }

    public static SafeUse<T> New<T>(T reference, Action<T> disposer) where T : class
    {
        return new SafeUse<T>(reference, disposer);
    }
}
