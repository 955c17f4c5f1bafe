/*
 * Counts how many callers are inside a section and lets others wait for that count to fall.
 * Increment adds one and returns a Decrement handle whose Dispose subtracts it again, so a using
 * block brackets the section; Query returns a ReadOnly handle that only reads and waits. Both
 * handles call the shared waiting helpers, which poll Value with SpinWait, the async helper also
 * yielding through a one-millisecond delay between polls.
 */
using System.Diagnostics;

namespace SYSARO.Aux;

[System.Diagnostics.DebuggerDisplay("Value = {Value}")]
public class SectionEntryCount
{
    private int m_count;
    /// <summary>
    /// When false, any change that leaves the count below zero throws InvalidOperationException.
    /// </summary>
    private readonly bool m_allowNegativeValue;

    public SectionEntryCount(int count, bool allowNegativeValue = false)
    {
        m_count = count;
        m_allowNegativeValue = allowNegativeValue;
    }

    public ISectionEntryCount Increment()
    {
        InternalAdd(+1);
        // The handle remembers this +1, so its Dispose subtracts exactly that amount.
        return new Decrement(this, +1);
    }

    public ISectionEntryCount Query() => new ReadOnly(this);

    /// <summary>
    /// CompareExchange with equal operands reads m_count atomically with a full fence and never
    /// changes it.
    /// </summary>
    private int Value => Interlocked.CompareExchange(ref m_count, 0, 0);

    private void InternalAdd(int count)
    {
        // The add happens before the check, so a negative result stays in m_count even when the
        // exception is thrown; e.g. count 0 plus -1 leaves -1 and throws unless negatives are
        // allowed.
        if (Interlocked.Add(ref m_count, count) < 0 && m_allowNegativeValue == false)
        {
            throw new InvalidOperationException();
        }
    }


    [System.Diagnostics.DebuggerDisplay("Value = {Value}")]
    private readonly struct Decrement : ISectionEntryCount
    {
        private readonly SectionEntryCount m_count;
        private readonly int m_decrement;

        public Decrement(SectionEntryCount count, int decrement)
        {
            // Dispose subtracts this amount, so zero or a negative amount is rejected.
            if (decrement <= 0)
                throw new ArgumentException(null, nameof(decrement));

            m_count = count;
            m_decrement = decrement;
        }

        public bool IsOne => 1 == m_count.Value;

        public bool IsZero => m_count.Value == 0;

        public int Value => m_count.Value;

        public void SpinWaitForZero()
        {
            m_count.SpinWaitForLessOrEqualTo(0);
        }

        public Task SpinWaitForZeroAsync(CancellationToken cancellationToken)
        {
            return m_count.SpinWaitForLessOrEqualToAsync(0, cancellationToken);
        }

        public Task SpinWaitForZeroAsync()
        {
            return m_count.SpinWaitForLessOrEqualToAsync(0);
        }

        public void SpinWaitForOne()
        {
            m_count.SpinWaitForLessOrEqualTo(1);
        }

        public Task SpinWaitForOneAsync(CancellationToken cancellationToken)
        {
            return m_count.SpinWaitForLessOrEqualToAsync(1, cancellationToken);
        }

        public Task SpinWaitForOneAsync()
        {
            return m_count.SpinWaitForLessOrEqualToAsync(1);
        }

        void IDisposable.Dispose()
        {
            // Nothing records whether this already ran, so disposing the same handle twice
            // subtracts twice.
            m_count.InternalAdd(-m_decrement);
        }
    }

    [System.Diagnostics.DebuggerDisplay("Value = {Value}")]
    private readonly struct ReadOnly : ISectionEntryCount
    {
        private readonly SectionEntryCount m_count;

        public ReadOnly(SectionEntryCount count) => m_count = count;

        public bool IsOne => 1 == m_count.Value;

        public bool IsZero => m_count.Value == 0;

        public int Value => m_count.Value;

        public void SpinWaitForZero()
        {
            m_count.SpinWaitForLessOrEqualTo(0);
        }

        public Task SpinWaitForZeroAsync(CancellationToken cancellationToken)
        {
            return m_count.SpinWaitForLessOrEqualToAsync(0, cancellationToken);
        }

        public Task SpinWaitForZeroAsync()
        {
            return m_count.SpinWaitForLessOrEqualToAsync(0);
        }

        public void SpinWaitForOne()
        {
            m_count.SpinWaitForLessOrEqualTo(1);
        }

        public Task SpinWaitForOneAsync(CancellationToken cancellationToken)
        {
            return m_count.SpinWaitForLessOrEqualToAsync(1, cancellationToken);
        }

        public Task SpinWaitForOneAsync()
        {
            return m_count.SpinWaitForLessOrEqualToAsync(1);
        }

        /// <summary>
        /// A query handle added nothing to the count, so disposing it changes nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }

    private void SpinWaitForLessOrEqualTo(int count)
    {
        var sw = new SpinWait();
        // Waits while the count is above the target, so waiting for one also returns at zero or
        // below.
        while (count < Value)
        {
            sw.SpinOnce();
        }
    }

    private async Task SpinWaitForLessOrEqualToAsync(int count, CancellationToken cancellationToken)
    {
        var sw = new SpinWait();
        while (count < Value)
        {
            sw.SpinOnce();
            // Cancelling the token makes Task.Delay end the wait as cancelled, but a count already
            // at or below the target returns without checking the token.
            await Task.Delay(1, cancellationToken);
        }
    }

    private Task SpinWaitForLessOrEqualToAsync(int count)
        => SpinWaitForLessOrEqualToAsync(count, CancellationToken.None);
}
