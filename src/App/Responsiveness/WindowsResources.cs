/*
 * Measures system and per-process resource use on Windows through PDH, kernel32 and power APIs.
 * The constructor opens a PDH query, adds memory and logical-disk counters for one volume, and
 * records a first collection and CPU-time baseline. Each Sample call then works out rates from the
 * difference to the previous call. CPU time, process CPU seconds and process I/O bytes carry over
 * between calls, so per-process rates are null the first time a process is seen. Setup failures go
 * to Diagnostics instead of throwing. Static helpers build a hashed machine identity and read disk
 * numbers, volume path, free space, power state and Windows version. Dispose closes the query.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TechKit.App.Responsiveness;

public sealed class WindowsResources : IDisposable
{
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQuery")]
    private static extern uint PdhOpenQuery(string? source, nint data, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounter")]
    private static extern uint PdhAddEnglishCounter(nint query, string path, nint data, out nint counter);
    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterValue")]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out CounterValue value);
    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(nint query);
    [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", EntryPoint = "GetProcessIoCounters")]
    private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);
    [DllImport("kernel32.dll", EntryPoint = "GetSystemPowerStatus")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);
    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[]? buffer, uint size);
    [DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static extern uint PowerGetActiveScheme(nint root, out nint scheme);
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint ptr);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFile", SetLastError = true)]
    internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code, nint input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVolumePathName")]
    private static extern bool GetVolumePathName(string path, StringBuilder volume, int length);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVolumeNameForVolumeMountPoint")]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volume, int length);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetDiskFreeSpaceEx")]
    private static extern bool GetDiskFreeSpaceEx(string path, out ulong available, out ulong total, out ulong free);

    /// <summary>
    /// Holds only counters that were added without error, so Value returns null for any counter
    /// that failed and for all counters when the query could not open.
    /// </summary>
    private readonly Dictionary<string, nint> counters = [];
    /// <summary>
    /// Per pid: UTC start ticks, total CPU seconds, read plus write bytes, and whether I/O counters
    /// could be read, all taken in the previous Sample.
    /// </summary>
    private Dictionary<int, (long, double, ulong, bool)> previous = [];
    public List<string> Diagnostics { get; } = [];
    private nint query;
    /// <summary>
    /// Starts at zero, so the first Sample's elapsed time is the time since construction.
    /// </summary>
    private double lastSeconds;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// System idle, kernel and user times from the previous reading; Sample subtracts them to get
    /// CPU use over the interval.
    /// </summary>
    private ulong idle;
    private ulong kernel;
    private ulong user;
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus { public uint Length; public uint Load; public ulong TotalPhys; public ulong AvailPhys; public ulong TotalPage; public ulong AvailPage; public ulong TotalVirtual; public ulong AvailVirtual; public ulong Extended; }
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters { public ulong ReadOperations; public ulong WriteOperations; public ulong OtherOperations; public ulong ReadTransferCount; public ulong WriteTransferCount; public ulong OtherTransferCount; }
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus { public byte Ac; public byte Flags; public byte Percent; public byte Reserved; public uint Life; public uint FullLife; }
    /// <summary>
    /// Matches the layout of PDH's formatted counter value: the status comes first and the double
    /// sits at offset 8 after padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CounterValue { [FieldOffset(0)] public uint Status; [FieldOffset(8)] public double Value; }
    public WindowsResources(string volume)
    {
        // The CPU baseline is taken before the PDH setup, so CPU percent still works when PDH is
        // unavailable.
        GetSystemTimes(out idle, out kernel, out user);
        var result = PdhOpenQuery(null, nint.Zero, out query);
        if (result != 0)
        {
            Diagnostics.Add($"PDH query unavailable (0x{result:X8}); counter measurements remain unavailable.");
            return;
        }
        Add("commit", @"\Memory\% Committed Bytes In Use");
        Add("pages", @"\Memory\Pages Input/sec");
        // A volume path such as "C:\" becomes the "C:" instance name that LogicalDisk counters
        // expect.
        var drive = volume.TrimEnd('\\');
        Add("idle", $@"\LogicalDisk({drive})\% Idle Time");
        Add("read", $@"\LogicalDisk({drive})\Disk Read Bytes/sec");
        Add("write", $@"\LogicalDisk({drive})\Disk Write Bytes/sec");
        Add("rlat", $@"\LogicalDisk({drive})\Avg. Disk sec/Read");
        Add("wlat", $@"\LogicalDisk({drive})\Avg. Disk sec/Write");
        Add("queue", $@"\LogicalDisk({drive})\Avg. Disk Queue Length");
        // Rate counters need two collections, so this first collection lets the first Sample
        // report rates.
        PdhCollectQueryData(query);
    }
    private void Add(string name, string path)
    {
        // A counter that fails is left out of the dictionary and gets a diagnostic, while the
        // other counters are still added.
        var result = PdhAddEnglishCounter(query, path, nint.Zero, out var counter);
        if (result == 0) counters[name] = counter;
        else Diagnostics.Add($"PDH counter {name} unavailable (0x{result:X8}); {(result==0xC0000BB8 ? "Windows could not read counter name/help strings; access restrictions or counter installation may be involved." : "permissions, counter installation or volume/provider support may be involved.")}");
    }
    private double? Value(string name, double scale = 1)
    {
        if (!counters.TryGetValue(name, out var counter)) return null;
        // Asks PDH for the value as a double; a failed call, a status above 1 or a non-finite
        // value gives null instead of a number.
        var result = PdhGetFormattedCounterValue(counter, 0x200, out _, out var value);
        return result == 0 && value.Status <= 1 && double.IsFinite(value.Value) ? value.Value * scale : null;
    }
    private static bool TryReadMemory(out MemoryStatus memory)
    {
        // GlobalMemoryStatusEx needs Length set to the struct size before the call.
        memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref memory);
    }
    internal static ulong? TotalUsableMemory()
    {
        if (!TryReadMemory(out var memory)) return null;
        return memory.TotalPhys;
    }
    public ResourceSample Sample()
    {
        var now = clock.Elapsed.TotalSeconds;
        var elapsed = now - lastSeconds;
        double? cpu = null;
        if (GetSystemTimes(out var newIdle, out var newKernel, out var newUser))
        {
            // Kernel time includes idle time, so busy time is kernel plus user minus idle. For
            // example, deltas of kernel 600, user 200 and idle 500 give system 800, busy 300 and
            // CPU 37.5%.
            var system = (double)(newKernel - kernel + (newUser - user));
            if (system > 0) cpu = Math.Clamp(100 * (system - (newIdle - idle)) / system, 0, 100);
            idle = newIdle; kernel = newKernel; user = newUser;
        }
        var memoryReadable = TryReadMemory(out var memory);
        // This collection must happen before any Value call below so that counters show the
        // interval since the last Sample.
        if (query != nint.Zero) PdhCollectQueryData(query);
        var current = new Dictionary<int, (long, double, ulong, bool)>();
        var samples = new List<ProcessSample>();
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            using (process)
            {
                // A process whose start time, CPU time or handle cannot be read, or that has
                // exited, is skipped. It is missing from the new baseline, so the next Sample has
                // nothing to compare it with either.
                try
                {
                    var started = process.StartTime.ToUniversalTime().Ticks;
                    var cpuSeconds = process.TotalProcessorTime.TotalSeconds;
                    var ioReadable = GetProcessIoCounters(process.Handle, out var io);
                    var bytes = io.ReadTransferCount + io.WriteTransferCount;
                    current[process.Id] = (started, cpuSeconds, bytes, ioReadable);
                    // Start time must match as well as pid, so a pid reused by a new process is
                    // not compared with the old one.
                    var comparable = previous.TryGetValue(process.Id, out var old) && old.Item1 == started && elapsed > 0;
                    // CPU is divided across all processors: 2 CPU-seconds over 1 second on 8
                    // processors is 25%. I/O MiB/s needs readable counters in both samples and a
                    // byte count that did not drop.
                    samples.Add(new(process.Id, process.ProcessName, comparable ? Math.Max(0, (cpuSeconds - old.Item2) / elapsed / Environment.ProcessorCount * 100) : null, process.WorkingSet64 / 1024.0 / 1024 / 1024, comparable && old.Item4 && ioReadable && bytes >= old.Item3 ? (bytes - old.Item3) / elapsed / 1048576.0 : null));
                }
                catch { }
            }
        }
        // Baselines are replaced as a whole, so processes that exited or were skipped drop out.
        previous = current; lastSeconds = now;
        // Takes the top five processes by CPU, by memory and by I/O and removes duplicates by pid,
        // giving up to 15 entries. Null rates sort last when ordered from highest to lowest.
        var topProcesses = samples.OrderByDescending(p => p.CpuPercent).Take(5).Concat(samples.OrderByDescending(p => p.MemoryGiB).Take(5)).Concat(samples.OrderByDescending(p => p.IoMiBPerSecond).Take(5)).DistinctBy(p => p.Pid).ToList();
        var idlePercent = Value("idle");
        var read = Value("read", 1.0 / 1048576); var write = Value("write", 1.0 / 1048576);
        // Used memory is given in GiB and as a percent, available memory in MiB, and disk busy as
        // 100 minus idle. Read and write latency are in milliseconds and are reported only when
        // there is traffic in that direction.
        return new(now, cpu, memoryReadable ? (memory.TotalPhys - memory.AvailPhys) / 1024.0 / 1048576 : null,
            memoryReadable && memory.TotalPhys > 0 ? 100.0 * (memory.TotalPhys - memory.AvailPhys) / memory.TotalPhys : null,
            memoryReadable ? memory.AvailPhys / 1048576.0 : null, Value("commit"), Value("pages"),
            idlePercent is null ? null : Math.Clamp(100 - idlePercent.Value, 0, 100), read, write,
            read is > 0 ? Value("rlat", 1000) : null, write is > 0 ? Value("wlat", 1000) : null, Value("queue"), topProcesses);
    }
    /// <summary>
    /// Closes the query once and clears the handle, so repeated calls do nothing.
    /// </summary>
    public void Dispose() { if (query != nint.Zero) { PdhCloseQuery(query); query = nint.Zero; } }
    public static string MachineIdentity()
    {
        return MachineIdentity(out _);
    }

    public static string MachineIdentity(out string? unavailableReason)
    {
        unavailableReason = null;
        // Uses the 64-bit registry view so that a 32-bit process reads the same MachineGuid as a
        // 64-bit one.
        using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machine))
        {
            unavailableReason = "Windows machine identifier is inaccessible or missing; before/after pairing is disabled.";
            return string.Empty;
        }
        // Provider signature for the raw SMBIOS firmware table.
        const uint rsmb = 0x52534D42;
        // A call with a null buffer and zero size returns the size the table needs.
        var length = GetSystemFirmwareTable(rsmb, 0, null, 0);
        if (length == 0 || length > 4 * 1024 * 1024)
        {
            unavailableReason = $"SMBIOS identity table is unavailable or exceeds the {4 * 1024 * 1024 / 1024 / 1024} MiB safety bound (Win32 {Marshal.GetLastWin32Error()}); before/after pairing is disabled.";
            return string.Empty;
        }
        var table = new byte[(int)length];
        var actual = GetSystemFirmwareTable(rsmb, 0, table, length);
        if (actual == 0 || actual > length)
        {
            unavailableReason = $"SMBIOS identity table could not be read (Win32 {Marshal.GetLastWin32Error()}); before/after pairing is disabled.";
            return string.Empty;
        }
        length = actual;
        // Skips the 8-byte raw SMBIOS header. Each structure has a type byte, the length of its
        // formatted part, then strings that end with two zero bytes.
        for (int offset = 8; offset + 4 < length;)
        {
            int formatted = table[offset + 1];
            if (formatted < 4 || offset + formatted > length) break;
            // Type 1 is System Information; its 16-byte UUID starts at offset 8, so the formatted
            // part must be long enough to hold it.
            if (table[offset] == 1 && formatted >= 0x19)
            {
                var uuid = table.AsSpan(offset + 8, 16).ToArray();
                // A UUID of all zero bytes or all 0xFF bytes counts as unset, and no identity is
                // produced.
                if (uuid.All(x => x == 0) || uuid.All(x => x == 255))
                {
                    unavailableReason = "SMBIOS system UUID is unset; before/after pairing is disabled.";
                    return string.Empty;
                }
                // The identity is the hex SHA-256 of the UTF-8 MachineGuid followed by the raw
                // UUID bytes, which is 64 characters. An empty string with a reason means there is
                // no identity.
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(machine).Concat(uuid).ToArray()));
            }
            offset += formatted;
            while (offset + 1 < length && (table[offset] != 0 || table[offset + 1] != 0)) offset++;
            offset += 2;
        }
        unavailableReason = "No valid SMBIOS system UUID was found; before/after pairing is disabled.";
        return string.Empty;
    }
    public static List<int> Disks(string volume)
    {
        // Asks for the volume's disk extents. In the output, the extent count is at offset 0 and
        // 24-byte extents start at offset 8, each beginning with its disk number.
        const uint ioctlVolumeDiskExtents = 0x560000;
        var volumeName = new StringBuilder(1024);
        if (!GetVolumeNameForVolumeMountPoint(volume, volumeName, volumeName.Capacity)) return [];
        // The trailing backslash is removed so that the volume device is opened rather than its
        // root directory. Zero access is enough for this query.
        using var handle = CreateFile(volumeName.ToString().TrimEnd('\\'), 0, 3, nint.Zero, 3, 0, nint.Zero);
        if (handle.IsInvalid) return [];
        var output = new byte[4096];
        if (!DeviceIoControl(handle, ioctlVolumeDiskExtents, nint.Zero, 0, output, output.Length, out var bytes, nint.Zero)) return [];
        var extents = BitConverter.ToInt32(output, 0);
        var result = new List<int>();
        // The loop reads at most 100 extents.
        for (var index = 0; index < Math.Min(extents, 100); index++)
        {
            var extent = 8 + index * 24;
            // If the output is shorter than the count claims, an empty list is returned rather
            // than a partial one.
            if (extent + 24 > bytes) return [];
            result.Add(BitConverter.ToInt32(output, extent));
        }
        return result.Distinct().ToList();
    }
    public static string Volume(string path)
    {
        var volume = new StringBuilder(1024);
        // Returns the literal "Unavailable" when the path cannot be resolved, so callers get a
        // string either way.
        return GetVolumePathName(path, volume, volume.Capacity) ? volume.ToString() : "Unavailable";
    }
    /// <summary>
    /// Gives the bytes free to the caller, or null when the call fails.
    /// </summary>
    public static ulong? FreeBytes(string path) => GetDiskFreeSpaceEx(path, out var available, out _, out _) ? available : null;
    public static string PowerDescription()
    {
        // Ac values other than 1 or 0, and a failed call, are both reported as unavailable.
        var description = GetSystemPowerStatus(out var power)
            ? power.Ac == 1 ? "AC" : power.Ac == 0 ? "Battery" : "Power source unavailable"
            : "Power source unavailable";
        var scheme = "effective power mode unavailable";
        if (PowerGetActiveScheme(nint.Zero, out var pointer) == 0)
        {
            // The scheme GUID buffer comes from Windows and is freed with LocalFree right after it
            // is read.
            scheme = $"active power scheme {Marshal.PtrToStructure<Guid>(pointer)}";
            LocalFree(pointer);
        }
        return $"{description}; {scheme} (scheme does not identify the Windows power-mode overlay)";
    }
    public static string WindowsVersion()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var version = Environment.OSVersion.VersionString;
        // UBR and DisplayVersion fall back to "Unavailable" when the key or value is missing.
        var ubr = key?.GetValue("UBR") ?? "Unavailable";
        return $"{version}; UBR={ubr}; display={key?.GetValue("DisplayVersion") ?? "Unavailable"}";
    }
}
