namespace SheetExplorer.Services;

/// <summary>
/// Event logging level. Values are cumulative in terms of verbosity:
/// <see cref="Off"/> disables logging, and each higher level includes the previous ones.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// A zero value keeps default(LogLevel) meaning logging is disabled.
    /// </summary>
    Off = 0,
    Error = 1,
    Warning = 2,
    Info = 3,
    /// <summary>
    /// Comparisons such as level &gt;= Warning depend on these numbers rising with verbosity.
    /// </summary>
    Verbose = 4,
}
