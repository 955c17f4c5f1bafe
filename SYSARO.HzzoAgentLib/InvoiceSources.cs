/*
 * Builds and owns the admin source and the three schema-specific invoice sources, creating each
 * one lazily on first use. One HeraSettings instance is created from the configured key and shared
 * by all of them. Every invoice source forces the admin source first, because it needs the
 * seller's institution code. The config flags decide which invoice sources the properties, All and
 * the lookups expose. Dispose releases only the sources that were actually created, invoice
 * sources before the admin source.
 */
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib;

public sealed class InvoiceSources : IDisposable
{
    private readonly InvoiceSourceConfig m_config;

    /// <summary>
    /// These Lazy instances use the default thread-safe mode, so each factory runs at most once
    /// even under concurrent access. A factory that throws caches its exception and rethrows it on
    /// every later access.
    /// </summary>
    private readonly Lazy<HeraSettings> m_settings;
    private readonly Lazy<AdminSource> m_adminSource;
    private readonly Lazy<InvoiceSource> m_pzzSource;
    private readonly Lazy<InvoiceSource> m_zzrSource;
    private readonly Lazy<InvoiceSource> m_skzSource;
    
    public InvoiceSources(InvoiceSourceConfig config)
    {
        m_config = config;
        m_settings = new (() => new HeraSettings(config.HeraVerKey));
        m_adminSource = new (() => CreateAdminSource(m_settings.Value));
        // Reading m_adminSource.Value here means the first access to any invoice source also
        // creates the admin source and reads its seller profile.
        m_pzzSource = new (() => CreatePzzInvoiceSource(m_adminSource.Value.SellerProfile.InstitutionCode, 
            m_settings.Value));
        m_zzrSource = new (() => CreateZzrInvoiceSource(m_adminSource.Value.SellerProfile.InstitutionCode, 
            m_settings.Value));
        m_skzSource = new (() => CreateSkzInvoiceSource(m_adminSource.Value.SellerProfile.InstitutionCode, 
            m_settings.Value));
    }

    public AdminSource Admin => m_adminSource.Value;

    /// <summary>
    /// When the flag is off, the property returns null without touching m_pzzSource, so that source
    /// is never created.
    /// </summary>
    public InvoiceSource? Pzz => m_config.HasPzz ? m_pzzSource.Value : null;

    public InvoiceSource? Zzr => m_config.HasZzr ? m_zzrSource.Value : null;

    public InvoiceSource? Skz => m_config.HasSkz ? m_skzSource.Value : null;

    public InvoiceSource GetInvoiceSource(Schema schema)
    {
        // A disabled schema yields null despite the ! operator, so the caller gets null rather
        // than an exception.
        return schema switch
        {
            Schema.Pzz => Pzz!,
            Schema.Zzr => Zzr!,
            Schema.Skz => Skz!,
            _ => throw new ArgumentOutOfRangeException(nameof(schema))
        };
    }

    /// <summary>
    /// Yields the enabled sources in Pzz, Zzr, Skz order. Each property is read twice, which costs
    /// nothing after the first read because Lazy caches the value.
    /// </summary>
    public IEnumerable<InvoiceSource> All()
    {
        if (Pzz != null)
        {
            yield return Pzz;
        }
        if (Zzr != null)
        {
            yield return Zzr;
        }
        if (Skz != null)
        {
            yield return Skz;
        }
    }

    public bool TryGetInvoicingDeviceSource(InvoicingDevice device, out InvoiceSource? source)
    {
        // sources is a deferred query, so Count and First each run All and the filter again; the
        // result does not change because the sources are cached.
        var sources = All().Where(b => b.InvoicingDevices.Contains(device, InvoicingDevice.Comparer));
        var cnt = sources.Count();

        // No match returns false with a null source, and exactly one match returns true. Two or
        // more matches throw MultipleInvoiceSourcesForDevice rather than pick one.
        if (cnt == 0)
        {
            source = null;
        }
        else if (1 == cnt)
        {
            source = sources.First();
        }
        else
        {
            throw new MultipleInvoiceSourcesForDevice(device);
        }

        return source != null;
    }

    public bool TryGetInvoicingDeviceSource(string specNumber, out InvoiceSource? source)
    {
        int cnt = 0;
        source = null;
        foreach (var src in All())
        {
            // The spec number is parsed again for each source because each source supplies its own
            // separator. A source whose separator does not parse the number is skipped.
            if (DocumentNumber.TryParse(false, specNumber, src.OrgUnitProfile.SpecNumberPartSeparator, out var parsedSpecNumber)
                && src.InvoicingDevices.Contains(parsedSpecNumber.Device, InvoicingDevice.Comparer))
            {
                source = src;
                ++cnt;
            }
        }

        // For example, if both Pzz and Skz own the parsed device, cnt reaches 2 and the method
        // throws instead of returning Skz, the last match.
        if (1 < cnt)
        {
            throw new MultipleInvoiceSourcesForSpec(specNumber);
        }

        return source != null;
    }

    public void Dispose()
    {
        // Each dispose has its own try block, so one failure does not leave the others open.
        // IsValueCreated prevents a source from being created only to be disposed. The admin
        // source goes last because the invoice sources were built from it.
        try { if (m_skzSource.IsValueCreated) m_skzSource.Value.Dispose(); } catch { }
        try { if (m_zzrSource.IsValueCreated) m_zzrSource.Value.Dispose(); } catch { }
        try { if (m_pzzSource.IsValueCreated) m_pzzSource.Value.Dispose(); } catch { }
        try { if (m_adminSource.IsValueCreated) m_adminSource.Value.Dispose(); } catch { }
    }

    private static AdminSource CreateAdminSource(HeraSettings settings)
    {
        var schema = new AdminSource.Schema();
        return new AdminSource(settings, schema);
    }

    /// <summary>
    /// The three invoice factories differ only in the schema object, and each creates a fresh
    /// schema per source.
    /// </summary>
    private static InvoiceSource CreatePzzInvoiceSource(string institutionCode, HeraSettings settings)
    {
        var schema = new InvoiceSource.PzzSchema();
        return new InvoiceSource(institutionCode, settings, schema);
    }

    private static InvoiceSource CreateZzrInvoiceSource(string institutionCode, HeraSettings settings)
    {
        var schema = new InvoiceSource.ZzrSchema();
        return new InvoiceSource(institutionCode, settings, schema);
    }

    private static InvoiceSource CreateSkzInvoiceSource(string institutionCode, HeraSettings settings)
    {
        var schema = new InvoiceSource.SkzSchema();
        return new InvoiceSource(institutionCode, settings, schema);
    }
}
