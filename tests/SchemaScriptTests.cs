/*
 * Tests DocumentNumber from HzzoAgentLib directly, without starting a program. One test parses a
 * number, unit and terminal separated by '/', checks each part, formats them again with '-', and
 * checks that Comparer treats a lowercase unit as equal, for equality and as a hash set key. The
 * other test lists inputs that parsing must reject, and a numeric value that cannot be read.
 */
using SYSARO.HzzoAgentLib.Data;
using Xunit;

namespace SYSARO.Tests;

public class DocumentNumberTests
{
    [Fact]
    public void ParsesAndFormatsNumberUnitAndTerminal()
    {
        // Spaces around each part are accepted and trimmed.
        Assert.True(DocumentNumber.TryParse(true, " 15 / POS1 / 2 ", '/', out var number));
        Assert.Equal(15, number.NumberValue);
        Assert.Equal("POS1", number.Device.UnitCode);
        Assert.Equal((ushort)2, number.Device.Terminal);
        Assert.True(number.Device.IsForInvoicing);
        Assert.Equal("15-POS1-2", number.ToString('-'));
        // Comparer treats "pos1" and "POS1" as equal.
        Assert.True(DocumentNumber.Comparer.Equals(number, new DocumentNumber(15, new InvoicingDevice("pos1", 2, true))));
        // The hash set lookup only works if the comparer's hash agrees with that equality.
        Assert.Contains(new DocumentNumber(15, new InvoicingDevice("pos1", 2, true)), new HashSet<DocumentNumber>([number], DocumentNumber.Comparer));
    }

    [Fact]
    public void RejectsOtherPartCountsAndBadTerminals()
    {
        // Two parts are rejected, and the number handed back is not Valid.
        Assert.False(DocumentNumber.TryParse(true, "15/POS1", '/', out var number));
        Assert.False(number.Valid);
        Assert.False(DocumentNumber.TryParse(true, "15-POS1-2", '/', out _));
        // A terminal with a leading zero is rejected, and so is terminal 0 below.
        Assert.False(DocumentNumber.TryParse(true, "15/POS1/02", '/', out _));
        Assert.False(DocumentNumber.TryParse(true, "15/POS1/0", '/', out _));
        // The constructor accepts "1A"; reading NumberValue then throws an
        // InvalidOperationException or a subclass of it.
        Assert.ThrowsAny<InvalidOperationException>(() => new DocumentNumber("1A", new InvoicingDevice("POS1", 1, true)).NumberValue);
    }
}
