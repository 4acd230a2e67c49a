// Stand-in for the licensing library: only what SheetExplorer's main window calls. Its licence
// server always refuses, so AllowsAppUse is never true; no key, setting or date changes that.

namespace DALRIRIO.Licensing;

public sealed class LicenseStatus
{
    internal LicenseStatus(string message, DateTimeOffset? checkedAt)
    {
        Message = message;
        CheckedAt = checkedAt;
    }

    /// <summary>Always false: the stand-in's licence server refuses every copy.</summary>
    public bool AllowsAppUse => false;

    public string Message { get; }

    /// <summary>When the server was last asked; null before the first check.</summary>
    public DateTimeOffset? CheckedAt { get; }
}

public sealed class LicenseService
{
    public LicenseStatus Status { get; private set; } = new("The licence has not been checked yet.", null);

    /// <summary>Asks the licence server, which refuses.</summary>
    public void CheckAndSynchronize() =>
        Status = new LicenseStatus("The licence server refused this copy of the program.", DateTimeOffset.Now);

    /// <summary>A refused status has no expiry to count down, so there is nothing to recompute.</summary>
    public void RefreshStatusClock()
    {
    }

    /// <summary>No test key can be active here, so the host is never closed for one.</summary>
    public void CloseHostIfTestKeyBlocked()
    {
    }
}
