/*
 * Adds an asynchronous disposal path: DisposeAsync awaits the async managed and unmanaged hooks,
 * then runs the synchronous hooks with async disposables skipped, suppresses finalization and
 * reports completion.
 */
namespace SYSARO.Aux;

public class AsyncDisposableObject : DisposableObject, IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        if (!IsDisposed)
        {
            await DisposeManagedAsync();
            await DisposeUnmanagedAsync();

            Dispose(skipAsyncDisposables: true);
            GC.SuppressFinalize(this);
            Disposed(disposed: true);
        }
    }

    protected virtual ValueTask DisposeManagedAsync()
    {
        return ValueTask.CompletedTask;
    }
    
    protected virtual ValueTask DisposeUnmanagedAsync()
    {
        return ValueTask.CompletedTask;
    }
}
