/*
 * Base for the dispose pattern: Dispose runs the managed then the unmanaged hook, marks the object
 * disposed, suppresses finalization and calls Disposed(true); the finalizer runs only the
 * unmanaged hook and calls Disposed(false).
 */
namespace SYSARO.Aux;

public class DisposableObject : IDisposable
{
    private bool m_disposed;

    ~DisposableObject()
    {
        DisposeUnmanaged(skipAsyncDisposables: false);
        Disposed(disposed: false);
    }

    public bool IsDisposed => m_disposed;

    public void Dispose()
    {
        if (!IsDisposed)
        {
            Dispose(skipAsyncDisposables: false);
            GC.SuppressFinalize(this);
            Disposed(disposed: true);
        }
    }

    protected void Dispose(bool skipAsyncDisposables)
    {
        if (!IsDisposed)
        {
            DisposeManaged(skipAsyncDisposables);
            DisposeUnmanaged(skipAsyncDisposables);

            // Set only after both hooks return, so if a hook throws the object stays undisposed
            // and Dispose can run again.
            m_disposed = true;
        }
    }

    protected virtual void DisposeManaged(bool skipAsyncDisposable)
    {
    }

    protected virtual void DisposeUnmanaged(bool skipAsyncDisposables)
    {
    }

    protected virtual void Disposed(bool disposed)
    {
    }
}
