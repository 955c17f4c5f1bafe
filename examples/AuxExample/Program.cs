// A short example of SYSARO.Aux used as a caller would use it.
using SYSARO.Aux;

var reporter = new ConsoleErrorReporter();

// Collect the errors of several steps, then throw them together.
var errors = ErrorAggregator.Create();
foreach (var step in new[] { "prvi", "drugi", "treći" })
{
    try
    {
        if (step != "drugi")
            throw new InvalidOperationException($"Korak {step} nije uspio.");
        Console.WriteLine($"Korak {step} je uspio.");
    }
    catch (Exception ex)
    {
        errors.Add(ex);
    }
}
try
{
    errors.ThrowIfErrors(flat: true);
}
catch (Exception ex)
{
    // The report carries where it was made (this file, member and line) and the data given with it.
    reporter.Report<Program>(ex, ["koraci"]);
}

// A resource is held while it is used, and dropped once at the end of the block.
var resource = new Resource();
using (SharedRes.Hold(resource))
{
    Console.WriteLine($"Resurs se koristi, drže ga: {resource.Holders}.");
}
Console.WriteLine($"Resurs je otpušten, drže ga: {resource.Holders}.");

// A disposable is disposed at the end of the block unless it is taken out with Reset.
using (var file = SafeUse.New(new StringWriter(), w => Console.WriteLine("StringWriter je zatvoren.")))
{
    file.Ref.Write("tekst");
}

// Entries into a section are counted; a waiter goes on once every entry has left.
var section = new SectionEntryCount(0);
var workers = Enumerable.Range(1, 3).Select(async i =>
{
    using var entry = section.Increment();
    await Task.Delay(10 * i);
}).ToArray();
Console.WriteLine($"U sekciji: {section.Query().Value}.");
await section.Query().SpinWaitForZeroAsync();
await Task.WhenAll(workers);
Console.WriteLine($"U sekciji nakon čekanja: {section.Query().Value}.");

sealed class ConsoleErrorReporter : ErrorReporter
{
    public override void Report(Exception ex)
    {
        var source = (ErrorSource)ex.Data[DefaultErrorSourceKey]!;
        Console.WriteLine($"Greška ({source.Message}, {source.Source}), podaci: {string.Join(", ", (IEnumerable<object>)ex.Data[DefaultErrorDataKey]!)}");
        foreach (var inner in (ex as AggregateException)?.InnerExceptions ?? [ex])
            Console.WriteLine("  " + inner.Message);
    }
}

sealed class Resource : IShareableRes
{
    public int Holders;

    public void Hold() => ++Holders;

    public void Drop() => --Holders;

    public ValueTask DropAsync()
    {
        Drop();
        return ValueTask.CompletedTask;
    }
}
