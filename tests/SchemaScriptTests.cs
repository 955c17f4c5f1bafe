using SYSARO.HzzoAgentLib.Data;
using SYSARO.HzzoSchema.Schemas;
using Xunit;

namespace SYSARO.Tests;

public class SchemaScriptTests
{
    [Fact]
    public void AdminScriptAddsColumnsThenTablesThenSeedsThePayers()
    {
        var payer = new BuyerProfile(PayerCode.HealthInsuranceFund, "02958272670", "HZZO", "Margaretska", "3", "Zagreb", "10000", "HR");
        var script = new Admin([payer]).InstallScript.ToList();

        Assert.Equal("ALTER TABLE PRJ_POD ADD COLUMN FSK_START INTEGER ;", script[0]);
        Assert.Equal("ALTER TABLE PRJ_POD ADD COLUMN POD_SIFRA TEXT(9) ;", script[1]);
        Assert.Equal("CREATE TABLE FSC_NUM ( FSN_INDEX COUNTER NOT NULL CONSTRAINT FSC_NUM_PK PRIMARY KEY );", script[2]);
        Assert.Contains("CREATE UNIQUE INDEX FSC_NUM_IX1 ON FSC_NUM (FSN_YEAR, FSK_POSID, FSN_NUM) ;", script);
        Assert.Contains("ALTER TABLE FSC_BUY ADD CONSTRAINT FSC_BUY_AK1 UNIQUE (FSB_PAYER, FSB_ID);", script);
        Assert.Equal("INSERT INTO FSC_BUY ( FSB_PAYER, FSB_ID, FSB_BT44, FSB_BT50, FSB_BT50_A, FSB_BT52, FSB_BT53, FSB_BT55 ) "
            + "VALUES ( \"H\", \"02958272670\", \"HZZO\", \"Margaretska\", \"3\", \"Zagreb\", \"10000\", \"HR\" );", script[^1]);
    }

    [Fact]
    public void InvoiceSchemasBuildEachTableBeforeItsKeysAndAddTheSpecInvoiceReferences()
    {
        var pzz = new PzzSchema().InstallScript.ToList();
        var skz = new SkzSchema().InstallScript.ToList();
        var common = new CommonInvoiceSchema().InstallScript.ToList();

        Assert.Equal("CREATE TABLE FIN_REQ ( FIQ_INDEX COUNTER NOT NULL CONSTRAINT FIN_REQ_PK PRIMARY KEY );", common[0]);
        Assert.Equal("ALTER TABLE FIN_REQ ADD COLUMN FIQ_REQ CHARACTER(1) NOT NULL;", common[1]);
        Assert.True(common.IndexOf("ALTER TABLE FIN_RCP ADD COLUMN Errors INTEGER NOT NULL;")
            < common.IndexOf("ALTER TABLE FIN_RCP ADD CONSTRAINT FIN_RCP_AK1 UNIQUE (FIQ_INDEX, FIQ_ORDER);"));
        Assert.Equal("ALTER TABLE FSC_INV_CAP ADD CONSTRAINT FSC_INV_CAP_AK1 UNIQUE (BT10);", common[^1]);

        Assert.Equal(common, pzz.Take(common.Count));
        Assert.Equal(["ALTER TABLE PZZ_PRM ADD COLUMN FSI_INDEX INTEGER ;", "ALTER TABLE PZZ_PRM ADD COLUMN FSI_INDEX_DO INTEGER ;"], pzz.Skip(common.Count));
        Assert.Equal(pzz, new ZzrSchema().InstallScript);
        Assert.Equal(["ALTER TABLE SKZ_PRM ADD COLUMN FSI_INDEX INTEGER ;", "ALTER TABLE SKZ_PRM ADD COLUMN FSI_INDEX_DO INTEGER ;"], skz.Skip(common.Count));
    }
}

public class DocumentNumberTests
{
    [Fact]
    public void ParsesAndFormatsNumberUnitAndTerminal()
    {
        Assert.True(DocumentNumber.TryParse(true, " 15 / POS1 / 2 ", '/', out var number));
        Assert.Equal(15, number.NumberValue);
        Assert.Equal("POS1", number.Device.UnitCode);
        Assert.Equal((ushort)2, number.Device.Terminal);
        Assert.True(number.Device.IsForInvoicing);
        Assert.Equal("15-POS1-2", number.ToString('-'));
        Assert.True(DocumentNumber.Comparer.Equals(number, new DocumentNumber(15, new InvoicingDevice("pos1", 2, true))));
    }

    [Fact]
    public void RejectsOtherPartCountsAndBadTerminals()
    {
        Assert.False(DocumentNumber.TryParse(true, "15/POS1", '/', out var number));
        Assert.False(number.Valid);
        Assert.False(DocumentNumber.TryParse(true, "15-POS1-2", '/', out _));
        Assert.ThrowsAny<ArgumentException>(() => DocumentNumber.TryParse(true, "15/POS1/02", '/', out _));
        Assert.ThrowsAny<ArgumentException>(() => DocumentNumber.TryParse(true, "15/POS1/0", '/', out _));
        Assert.ThrowsAny<InvalidOperationException>(() => new DocumentNumber("1A", new InvoicingDevice("POS1", 1, true)).NumberValue);
    }
}
