/*
 * Handle that reads a shared count and waits, blocking or async, until it falls to one or zero;
 * Dispose ends the handle.
 */
namespace SYSARO.Aux;

public interface ISectionEntryCount : IDisposable
{
    bool IsOne { get; }

    bool IsZero { get; }

    int Value { get; }

    void SpinWaitForZero();

    Task SpinWaitForZeroAsync();

    Task SpinWaitForZeroAsync(CancellationToken cancellationToken);

    void SpinWaitForOne();

    Task SpinWaitForOneAsync();

    Task SpinWaitForOneAsync(CancellationToken cancellationToken);
}
