namespace SYSARO.HzzoSchema;

/// <summary>
/// What the installer does when a DDL statement fails: stop there, or report it and go on.
/// </summary>
internal enum ErrorHandling { Break, Continue }
