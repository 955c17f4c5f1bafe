/*
 * Collects exceptions so a batch of work can go on and throw once at the end. Create returns a
 * list-backed Collector, or the shared Fallback if building one fails; the private constructor
 * keeps these two nested classes as the only kinds. Callers Add exceptions, then call
 * ThrowIfErrors or CreateException, which returns a single error as itself, several as one
 * AggregateException, and then clears the list.
 */
namespace SYSARO.Aux;

public abstract class ErrorAggregator
{
    private static readonly ErrorAggregator m_fallback = new Fallback();
    private static readonly ErrorAggregatorFailedException m_failureException = new();

    public abstract bool HasErrors { get; }

    public abstract bool Add(Exception ex);

    public abstract Exception CreateException(bool flat);

    public abstract void ThrowIfErrors(bool flat);

    public static ErrorAggregator Create()
    {
        try
        {
            return new Collector();
        }
        catch (Exception)
        {
            return m_fallback;
        }
    }

    private ErrorAggregator()
    {
    }

    private class Collector : ErrorAggregator
    {
        private readonly List<Exception> m_exceptions = new();

        private bool m_failed;

        public override bool HasErrors => m_failed || 0 < m_exceptions.Count;

        public override bool Add(Exception ex)
        {
            try
            {
                m_exceptions.Add(ex);
            }
            catch
            {
                // A failed Add is remembered, so HasErrors stays true and CreateException returns
                // the shared failure exception.
                m_failed = true;
            }

            return !m_failed;
        }

        public override Exception CreateException(bool flat)
        {
            try
            {
                if (m_failed)
                {
                    return m_failureException;
                }
                else if (1 == m_exceptions.Count)
                {
                    return m_exceptions[0];
                }
                else if (1 < m_exceptions.Count)
                {
                    var ex = new AggregateException(m_exceptions);

                    // Flatten unwraps nested AggregateExceptions so their inner exceptions sit at
                    // one level.
                    if (flat) ex = ex.Flatten();

                    return ex;
                }
                else
                {
                    // With no stored errors the shared ErrorAggregatorFailedException is returned.
                    return m_failureException;
                }
            }
            catch
            {
                return m_failureException;
            }
            finally
            {
                // The list is cleared after every call, so a second CreateException with no new
                // Add returns the failure exception.
                try
                {
                    m_exceptions.Clear();
                }
                catch
                {
                }
            }
        }

        public override void ThrowIfErrors(bool flat)
        {
            // Only stored exceptions cause a throw; a failed Add with an empty list throws nothing
            // here.
            if (0 < m_exceptions.Count)
            {
                throw CreateException(flat);
            }
        }
    }

    private class Fallback : ErrorAggregator
    {
        public override bool HasErrors => true;

        public override bool Add(Exception ex)
        {
            // Having no list, the fallback rethrows each added exception at once.
            throw ex;
        }

        public override Exception CreateException(bool flat)
        {
            return m_failureException;
        }

        public override void ThrowIfErrors(bool flat)
        {
        }
    }
}
