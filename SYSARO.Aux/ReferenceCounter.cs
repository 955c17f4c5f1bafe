/*
 * Atomic reference count: AddRef increments, and Release decrements and returns true only when the
 * result is zero; as a struct, each copy counts separately.
 */
using System.Diagnostics;

namespace SYSARO.Aux;

[DebuggerDisplay($"{nameof(m_refCount)} = {{{nameof(m_refCount)}}}")]
public struct ReferenceCounter
{
    private int m_refCount;

    public ReferenceCounter(int refCount) => m_refCount = refCount;

    public ReferenceCounter() : this(0) {}

    public void AddRef()
    {
        Interlocked.Increment(ref m_refCount);
    }

    public bool Release()
    {
        return 0 == Interlocked.Decrement(ref m_refCount);
    }
}
