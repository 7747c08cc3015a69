namespace TechKit.App.ScanSetup;

/// <summary>
/// What a worker step returns. The worker writes this as one JSON object on its last output line;
/// a failed step carries its reason in Error and may leave Data null.
/// </summary>
public sealed record ScanSetupOperationResult<T>
{
    public bool Succeeded { get; init; }
    public string Error { get; init; } = "";
    public T? Data { get; init; }
}

/// <summary>
/// Step 01 and Recheck. PortResults is empty when no printer IP was given.
/// </summary>
public sealed record ScanSetupPreflight
{
    public string ComputerName { get; init; } = "";
    public string WindowsVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    public bool IsArm64 { get; init; }
    public string IPv4Address { get; init; } = "";
    public string SubnetMask { get; init; } = "";
    public string DefaultGateway { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string NetworkCategory { get; init; } = "";
    public string ActiveAdapter { get; init; } = "";
    public InspectState? InspectState { get; init; }
    public IReadOnlyList<PortProbeResult> PortResults { get; init; } = [];
}

/// <summary>
/// The existing account, folder and share found for the entered values, read without changing
/// anything.
/// </summary>
public sealed record InspectState
{
    public AccountState? Account { get; init; }
    public ShareState? Share { get; init; }
    public bool FolderExists { get; init; }
    public bool FolderHasModifyPermission { get; init; }
    public string NetworkCategory { get; init; } = "";
    public string NetworkInterfaceAlias { get; init; } = "";
}

public sealed record AccountState
{
    public bool Exists { get; init; }
    public bool Enabled { get; init; }
    public bool PasswordNeverExpires { get; init; }
}

/// <summary>
/// HasChangePermission is the share permission (Change or Full) for the scanner account;
/// FolderHasModifyPermission is its NTFS Modify on the folder.
/// </summary>
public sealed record ShareState
{
    public bool Exists { get; init; }
    public string Path { get; init; } = "";
    public bool PathMatches { get; init; }
    public bool HasChangePermission { get; init; }
    public bool FolderHasModifyPermission { get; init; }
}

public sealed record PortProbeResult
{
    public string Name { get; init; } = "";
    public bool Succeeded { get; init; }
}

/// <summary>
/// Step 05. TestFileResult says whether the test file could be written, read back and removed.
/// </summary>
public sealed record ScanSetupVerification
{
    public AccountState? Account { get; init; }
    public ShareState? Share { get; init; }
    public bool FolderExists { get; init; }
    public bool FolderHasModifyPermission { get; init; }
    public string? TestFileResult { get; init; }
}

/// <summary>
/// One line per thing removed or deliberately kept.
/// </summary>
public sealed record ScanSetupRemoval
{
    public string[] Actions { get; init; } = [];
}
