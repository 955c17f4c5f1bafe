/*
 * Gives typed access to the parsed command line. Each property reads its option's value from the
 * parse result on every access, using the same Option objects the root command was built with.
 * Schema and SettingsName use GetValue and can be null when not given; the others rely on their
 * option defaults.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using SYSARO.HzzoAgentLib;

namespace SYSARO.HzzoSchema;

internal class ProgramArgs
{
    private readonly ParseResult m_pars;
    private readonly ProgramOptions m_opts;

    public ProgramArgs(ParseResult parser, ProgramOptions options)
    {
        m_pars = parser;
        m_opts = options;
    }

    public bool CommitChanges => m_pars.GetRequiredValue(m_opts.CommitChanges);
    public bool DontValidateSchemas => m_pars.GetRequiredValue(m_opts.DontValidateSchemas);
    public bool ListDDLs => m_pars.GetRequiredValue(m_opts.ListDDLs);
    public ErrorHandling ErrorHandling => m_pars.GetRequiredValue(m_opts.ErrorHandling);
    public bool ShowInfo => m_pars.GetRequiredValue(m_opts.ShowInfo);
    /// <summary>
    /// Null means no --schema was given, so every schema is installed.
    /// </summary>
    public Schema? Schema => m_pars.GetValue(m_opts.Schema);
    public string HeraVerKey => m_pars.GetRequiredValue(m_opts.HeraVerKey);
    public string? SettingsName => m_pars.GetValue(m_opts.SettingsName);
}
