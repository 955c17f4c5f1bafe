/*
 * Wraps a COM runtime wrapper so it can be released through using: Use builds a ComObject, whose
 * constructor rejects null and non-COM objects, and Release, run by Dispose or the finalizer,
 * fully releases the wrapper.
 */
using System.Runtime.InteropServices;

namespace SYSARO.Aux;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
class Com
{
    public static ComObject<T> Use<T>(T o) where T : class
    {
        return new ComObject<T>(o);
    }

    public class ComObject<T> : IDisposable where T : class
    {
        private T? m_ptr;

        public ComObject(T ptr)
        {
            ArgumentNullException.ThrowIfNull(ptr);
            
            if (!Marshal.IsComObject(ptr))
            {
                throw new ArgumentException(default, nameof(ptr));
            }

            m_ptr = ptr;
        }

        public T Object => m_ptr ?? throw new NullReferenceException();

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        protected virtual void Release()
        {
            // Exchange clears the field atomically, so only the first of Dispose and the finalizer
            // gets the object and releases it; after that Object throws NullReferenceException.
            if (System.Threading.Interlocked.Exchange(ref m_ptr, default) is T ptr)
            {
                Marshal.FinalReleaseComObject(ptr);
            }
        }

        ~ComObject()
        {
            Release();
        }
    }
}
