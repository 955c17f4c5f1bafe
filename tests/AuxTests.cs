/*
 * Unit tests for the SYSARO.Aux helpers: error aggregation and reporting, disposal wrappers and
 * shared holds, counted section entries, and a greatest-key search over a sequence. Each test
 * builds its own objects and drives them through a sequence of calls. It then checks the returned
 * values and the side effects recorded by small private subclasses (Collector, Res, Steps). Many
 * checks rest on call order, such as disposing twice, resetting before swapping, or releasing an
 * entry twice, to pin down what repeated or invalid use does.
 */
using SYSARO.Aux;
using Xunit;

namespace SYSARO.Tests;

public class ErrorAggregatorTests
{
    [Fact]
    public void OneErrorIsReturnedAsItIsSeveralAreWrappedNoneGivesTheSharedFailure()
    {
        var errors = ErrorAggregator.Create();
        var none = errors.CreateException(flat: false);
        // With nothing added, CreateException still returns an exception, and ThrowIfErrors on the
        // next line does not throw.
        Assert.IsType<ErrorAggregatorFailedException>(none);
        errors.ThrowIfErrors(flat: false);

        var one = new InvalidOperationException();
        errors.Add(one);
        Assert.True(errors.HasErrors);
        // A single error is thrown as the same instance, not wrapped.
        Assert.Same(one, Assert.Throws<InvalidOperationException>(() => errors.ThrowIfErrors(flat: false)));
        // Getting the empty-case instance back shows that ThrowIfErrors emptied the aggregator and
        // that the empty case returns one shared exception.
        Assert.Same(none, errors.CreateException(flat: false));

        errors.Add(new AggregateException(new ArgumentException(), new FormatException()));
        errors.Add(one);
        var nested = Assert.IsType<AggregateException>(errors.CreateException(flat: false));
        // Without flattening, the added AggregateException stays one inner exception, so there are
        // two in all.
        Assert.Equal(2, nested.InnerExceptions.Count);

        errors.Add(new AggregateException(new ArgumentException(), new FormatException()));
        errors.Add(one);
        // A count of three rather than six shows that the CreateException just before emptied the
        // aggregator as well.
        var flat = Assert.IsType<AggregateException>(errors.CreateException(flat: true));
        // The expected order puts the directly added error ahead of the two taken out of the
        // nested aggregate.
        Assert.Equal([typeof(InvalidOperationException), typeof(ArgumentException), typeof(FormatException)], flat.InnerExceptions.Select(e => e.GetType()));
    }
}

public class ErrorReporterTests
{
    /// <summary>
    /// Records each report instead of acting on it; the second constructor passes its own Data keys
    /// to the base class.
    /// </summary>
    private sealed class Collector : ErrorReporter
    {
        public readonly List<Exception> Reports = new();

        public Collector() { }

        public Collector(string sourceKey, string dataKey) : base(sourceKey, dataKey) { }

        public override void Report(Exception ex) => Reports.Add(ex);
    }

    /// <summary>
    /// Returns the caller's source line, so a call placed on the same line as Report yields the
    /// line number the report should carry.
    /// </summary>
    private static int Line([System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => line;

    [Fact]
    public void AReportCarriesItsSourceAndDataUnderTheKeys()
    {
        var reporter = new Collector();
        var ex = new InvalidOperationException();
        // Line() shares this line with Report so both get the same caller line number.
        reporter.Report<ErrorReporterTests>(ex, ["a", 1]); int line = Line();

        var reported = Assert.Single(reporter.Reports);
        Assert.Same(ex, reported);
        // Report attaches an ErrorSource built from the caller information to the exception's Data
        // under the default key: file name without extension, member name and line.
        var source = Assert.IsType<ErrorSource>(ex.Data[ErrorReporter.DefaultErrorSourceKey]);
        Assert.Equal("AuxTests", source.FileName);
        Assert.Equal(nameof(AReportCarriesItsSourceAndDataUnderTheKeys), source.MemberName);
        Assert.Equal(line, source.LineNumber);
        Assert.Equal("SYSARO.Tests", source.Source);
        // The message has the form "file (line), member".
        Assert.Equal($"AuxTests ({line}), {nameof(AReportCarriesItsSourceAndDataUnderTheKeys)}", source.Message);
        // The data array is stored under the data key with its items in the given order.
        Assert.Equal(["a", 1], (IEnumerable<object>)ex.Data[ErrorReporter.DefaultErrorDataKey]!);

        // The same exception reported again is reported, with its new source.
        reporter.Report<ErrorReporterTests>(ex);
        Assert.Equal(2, reporter.Reports.Count);
    }

    [Fact]
    public void AReportWithoutAnExceptionMakesOneAndOwnKeysAreUsed()
    {
        var reporter = new Collector("zdroj", "podaci");
        // Given a type and no exception, Report makes a new exception and reports that, with
        // source and data under the keys given to the constructor.
        reporter.Report(typeof(ErrorReporterTests), new object[] { "x" });

        var reported = Assert.Single(reporter.Reports);
        Assert.IsType<ErrorSource>(reported.Data["zdroj"]);
        Assert.Equal(["x"], (IEnumerable<object>)reported.Data["podaci"]!);
        // Nil accepts a report without throwing.
        ErrorReporter.Nil.Report(new Exception());
    }
}

public class SafeDisposalTests
{
    /// <summary>
    /// Counts each call so the tests can see how often SharedRes holds, drops or drops
    /// asynchronously.
    /// </summary>
    private sealed class Res : IShareableRes
    {
        public int Holds, Drops, AsyncDrops;
        public void Hold() => ++Holds;
        public void Drop() => ++Drops;
        public ValueTask DropAsync() { ++AsyncDrops; return ValueTask.CompletedTask; }
    }

    [Fact]
    public void SafeUseDisposesUnlessResetAndSetOrSwapReplaceWithoutDisposing()
    {
        var disposed = new List<string>();
        // Set and Swap each return the previous value and do not call the disposer; only Dispose
        // does.
        var use = SafeUse.New("a", s => disposed.Add(s));
        Assert.Equal("a", use.Set("b"));
        Assert.Equal("b", use.Swap("c"));
        use.Dispose();
        use.Dispose();
        // Dispose keeps the reference, so the second Dispose passes "c" to the disposer again.
        Assert.Equal(["c", "c"], disposed);

        Assert.Equal("c", use.Reset());
        Assert.True(use.IsReset);
        // Reset returns the value and leaves the holder empty, so a second Reset throws.
        Assert.Throws<NullReferenceException>(() => use.Reset());
        // Swap sets the new reference before it finds none was there.
        Assert.Throws<NullReferenceException>(() => use.Swap("d"));
        use.Dispose();
        // Swap stored "d" before it threw, so this Dispose disposes "d".
        Assert.Equal(["c", "c", "d"], disposed);

        var writer = new StringWriter();
        // With no disposer given, the value's own Dispose runs, so the writer is closed after the
        // block.
        using (SafeUse.New(writer)) { }
        Assert.Throws<ObjectDisposedException>(() => writer.Write('x'));
    }

    [Fact]
    public void SharedResDropsOnceAndTakeTakesAnExistingHoldOver()
    {
        var res = new Res();
        // Hold calls Hold on the resource and returns a handle whose first Dispose calls Drop
        // once; the second Dispose adds nothing.
        IDisposable held = SharedRes.Hold(res, out var same);
        Assert.Same(res, same);
        held.Dispose();
        held.Dispose();
        Assert.Equal((1, 1), (res.Holds, res.Drops));

        // Take does not call Hold: it takes over a hold the caller already owns, so Holds stays 1.
        var taken = SharedRes.Take(res);
        Assert.Equal(1, res.Holds);
        // DontDrop hands the resource back and keeps the later Dispose from dropping it, so Drops
        // stays 1.
        Assert.Same(res, taken.DontDrop());
        ((IDisposable)taken).Dispose();
        Assert.Equal(1, res.Drops);

        // Disposed asynchronously, a taken hold calls DropAsync instead of Drop.
        IAsyncDisposable async = SharedRes.Take(res);
        async.DisposeAsync();
        Assert.Equal(1, res.AsyncDrops);
    }

    /// <summary>
    /// Logs every disposal hook with its argument, so the test can check which hooks run, in what
    /// order and with which flag.
    /// </summary>
    private sealed class Steps : AsyncDisposableObject
    {
        public readonly List<string> Log = new();
        protected override ValueTask DisposeManagedAsync() { Log.Add("managed async"); return ValueTask.CompletedTask; }
        protected override ValueTask DisposeUnmanagedAsync() { Log.Add("unmanaged async"); return ValueTask.CompletedTask; }
        protected override void DisposeManaged(bool skip) => Log.Add($"managed {skip}");
        protected override void DisposeUnmanaged(bool skip) => Log.Add($"unmanaged {skip}");
        protected override void Disposed(bool disposed) => Log.Add($"disposed {disposed}");
    }

    [Fact]
    public async Task DisposalStepsRunInOrderAndOnlyOnce()
    {
        var sync = new Steps();
        sync.Dispose();
        sync.Dispose();
        // Synchronous disposal runs the managed and then the unmanaged hook with false, then
        // Disposed(true); the second Dispose adds nothing.
        Assert.Equal(["managed False", "unmanaged False", "disposed True"], sync.Log);

        var async = new Steps();
        await async.DisposeAsync();
        await async.DisposeAsync();
        async.Dispose();
        Assert.True(async.IsDisposed);
        // After DisposeAsync, the async hooks run first, then the synchronous hooks with true,
        // then Disposed(true); the later DisposeAsync and Dispose calls add nothing.
        Assert.Equal(["managed async", "unmanaged async", "managed True", "unmanaged True", "disposed True"], async.Log);
    }

    [Fact]
    public void AReferenceCounterReleasesAtZeroOnly()
    {
        // Starts at 1 and AddRef makes 2; the first Release brings it to 1 and returns false, the
        // second to 0 and returns true, and one more Release returns false.
        var counter = new ReferenceCounter(1);
        counter.AddRef();
        Assert.False(counter.Release());
        Assert.True(counter.Release());
        Assert.False(counter.Release());
    }
}

public class SectionEntryCountTests
{
    [Fact]
    public async Task EntriesAreCountedAndAWaiterGoesOnWhenTheyLeave()
    {
        // Each Increment returns an entry whose Dispose decrements the shared count; Query reads
        // the count without adding to it, so Value is 2.
        var section = new SectionEntryCount(0);
        var first = section.Increment();
        var second = section.Increment();
        var query = section.Query();
        Assert.Equal(2, query.Value);
        // Both waits start while two entries are inside; one leaving ends the first wait only.
        var waitForOne = query.SpinWaitForOneAsync();
        var waitForZero = query.SpinWaitForZeroAsync();

        second.Dispose();
        await waitForOne;
        Assert.True(query.IsOne);
        Assert.False(waitForZero.IsCompleted);
        query.Dispose();
        // Disposing the query leaves the count at 1, and an entry handle reads the same shared
        // count.
        Assert.True(first.IsOne);

        first.Dispose();
        await waitForZero;
        Assert.True(section.Query().IsZero);

        // The entry itself waits for zero while still counted, so only cancellation can end this
        // wait.
        var waiting = section.Increment();
        using var cancel = new CancellationTokenSource();
        var cancelled = waiting.SpinWaitForZeroAsync(cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Fact]
    public void ACountGoingNegativeThrowsAndStaysUnlessAllowed()
    {
        var section = new SectionEntryCount(0);
        var entry = section.Increment();
        entry.Dispose();
        // The second Dispose of one entry decrements again to -1 and throws, and the count stays
        // at -1.
        Assert.Throws<InvalidOperationException>(() => entry.Dispose());
        Assert.Equal(-1, section.Query().Value);

        // With allowNegativeValue the second Dispose reaches -1 without throwing.
        var allowed = new SectionEntryCount(0, allowNegativeValue: true);
        var other = allowed.Increment();
        other.Dispose();
        other.Dispose();
        Assert.Equal(-1, allowed.Query().Value);
    }
}

public class LexicographicallyLastTests
{
    [Fact]
    public void TheGreatestIndexWinsAndFavourPreviousKeepsTheFirstOfEquals()
    {
        // Item2 is the key; null sorts lowest under Comparer<int?>.Default.
        var items = new[] { ("a", (int?)1), ("b", 3), ("c", null), ("d", 3), ("e", 2) };
        var others = new List<string>();

        // With favourPrevious false, a later equal key replaces the best, so d at index 3 wins
        // over b; the callback gets each item as it is set aside: a, c, then b when d replaces it,
        // then e.
        var last = items.LexicographicallyLastOrDefault(i => i.Item2, Comparer<int?>.Default, (i, _) => others.Add(i.Item1), favourPrevious: false, out var index);
        Assert.Equal(("d", (int?)3), (last.Item1, index));
        Assert.Equal(["a", "c", "b", "e"], others);

        others.Clear();
        // With favourPrevious true, b, the first of the equal keys, is kept.
        last = items.LexicographicallyLastOrDefault(i => i.Item2, Comparer<int?>.Default, (i, _) => throw new Exception(), favourPrevious: true, out index);
        Assert.Equal("b", last.Item1);

        // An empty sequence gives the default value and a null index, and a null callback is
        // accepted.
        Assert.Equal(default, Array.Empty<(string, int?)>().LexicographicallyLastOrDefault(i => i.Item2, Comparer<int?>.Default, null, true, out index));
        Assert.Null(index);
    }
}
