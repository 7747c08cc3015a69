/*
 * Reads an ETW trace log file through advapi32's OpenTrace, ProcessTrace and CloseTrace, passes
 * each event to a caller's handler, and extracts an image name from an event payload. Read turns
 * its delegates into native callbacks and lets ProcessTrace call them while it blocks. It then
 * returns the header that OpenTrace wrote into the LogFile struct. The structs mirror native
 * layouts that are passed by reference, so their field order and sizes must stay as they are.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TechKit.App.Launcher;

internal static class EtwFile
{
    internal delegate void Handler(in Record record);
    private delegate uint BufferHandler(IntPtr log);
    internal struct Header
    {
        public uint BufferSize, Version, ProviderVersion, Processors;
        public long EndTime;
        public uint Resolution, MaxFile, Mode, Written, StartBuffers, PointerSize, EventsLost, CpuSpeed;
        public IntPtr Logger, File;
        private TimeZoneInfo zone;
        public long BootTime, Frequency, StartTime;
        public uint Reserved, BuffersLost;
    }
    internal struct Record
    {
        public ushort Size, HeaderType, Flags, EventProperty;
        public int Thread, Process;
        public long Time;
        public Guid Provider;
        public ushort Id;
        public byte Version, Channel, Level, Opcode;
        public ushort Task;
        public ulong Keyword, ProcessorTime;
        public Guid Activity;
        public ushort Processor, Logger, ExtendedCount, Length;
        public IntPtr Extended, Data, Context;
        /// <summary>
        /// Pointer-sized payload fields are 4 bytes when flag bit 32 is set and 8 bytes otherwise.
        /// </summary>
        public readonly int PointerSize => (Flags & 32) == 0 ? 8 : 4;
        public readonly int Int32(int offset) => Marshal.ReadInt32(Data, offset);
    }
    [StructLayout(LayoutKind.Sequential)] private struct LogFile
    {
        public IntPtr Name, Logger;
        public long CurrentTime;
        public uint BuffersRead, Mode;
        public LegacyEvent CurrentEvent;
        public Header Header;
        public IntPtr OnBuffer;
        public uint BufferSize, Filled, Lost;
        public IntPtr OnRecord;
        public uint IsKernel;
        public IntPtr Context;
    }
    /// <summary>
    /// The fixed Size values give these placeholders their native byte counts so that later LogFile
    /// fields keep their offsets; the long forces 8-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 172)] private struct TimeZoneInfo { private int bias; }
    [StructLayout(LayoutKind.Sequential)] private struct LegacyEvent { public LegacyHeader Header; public uint Instance, Parent; public Guid ParentGuid; public IntPtr Data; public uint Length, Context; }
    [StructLayout(LayoutKind.Sequential, Size = 48)] private struct LegacyHeader { private long alignment; }

    [DllImport("advapi32", EntryPoint = "OpenTraceW", SetLastError = true)] private static extern ulong OpenTrace(ref LogFile log);
    [DllImport("advapi32")] private static extern uint ProcessTrace(ref ulong handle, uint count, IntPtr start, IntPtr end);
    [DllImport("advapi32")] private static extern uint CloseTrace(ulong handle);

    internal static string ImageName(in Record record)
    {
        // The payload starts with one pointer and 16 bytes, adds a second pointer from version 3
        // and 4 more bytes from version 4, and then has a variable block and a NUL-terminated ANSI
        // name.
        if (record.Version is < 2 or > 4)
            return "Unknown image";
        int offset = record.PointerSize + 16;
        if (record.Version >= 3)
            offset += record.PointerSize;
        if (record.Version >= 4)
            offset += 4;
        if (offset + 4 > record.Length)
            return "Unknown image";
        // A zero Int32 is a 4-byte empty field. Otherwise two pointers are skipped, followed by 8
        // bytes plus 4 per count in that block's second byte. With 8-byte pointers and version 4,
        // 36 becomes 52, and a count of 5 gives 80.
        if (record.Int32(offset) == 0)
            offset += 4;
        else
        {
            offset += 2 * record.PointerSize;
            if (offset + 8 > record.Length)
                return "Unknown image";
            offset += 8 + 4 * Marshal.ReadByte(record.Data, offset + 1);
        }
        int end = offset;
        while (end < record.Length && Marshal.ReadByte(record.Data, end) != 0)
            end++;
        // An empty name, or one with no NUL before Length, gives "Unknown image".
        return end <= offset || end >= record.Length
            ? "Unknown image" : Marshal.PtrToStringAnsi(record.Data + offset, end - offset) ?? "Unknown image";
    }

    internal static Header Read(string path, Handler handler, CancellationToken token)
    {
        ExceptionDispatchInfo? error = null;
        // Handler exceptions are captured so they do not unwind through native code; once one is
        // captured, later records are skipped.
        Handler safeHandler = (in Record record) =>
        {
            if (error != null) return;
            try { handler(record); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
        };
        // Returning 0 from the buffer callback makes ProcessTrace stop early, on cancellation or
        // after a handler failure.
        BufferHandler bufferHandler = _ => token.IsCancellationRequested || error != null ? 0u : 1u;
        LogFile log = new()
        {
            Name = Marshal.StringToHGlobalUni(path),
            Mode = 0x10000000,
            OnRecord = Marshal.GetFunctionPointerForDelegate(safeHandler),
            OnBuffer = Marshal.GetFunctionPointerForDelegate(bufferHandler)
        };
        ulong handle = ulong.MaxValue;
        try
        {
            handle = OpenTrace(ref log);
            // The invalid handle is all ones, but a 32-bit process may receive it as
            // uint.MaxValue.
            if (handle == ulong.MaxValue || (IntPtr.Size == 4 && handle == uint.MaxValue))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            uint result = ProcessTrace(ref handle, 1, IntPtr.Zero, IntPtr.Zero);
            // The captured exception is thrown first, then cancellation, so an early stop surfaces
            // as its real cause rather than as ProcessTrace's result code.
            error?.Throw();
            token.ThrowIfCancellationRequested();
            if (result != 0)
                throw new Win32Exception((int)result);
            return log.Header;
        }
        finally
        {
            if (handle != ulong.MaxValue)
                CloseTrace(handle);
            Marshal.FreeHGlobal(log.Name);
            // Keeps both delegates alive until ProcessTrace has returned, since native code still
            // holds their function pointers and the GC could otherwise collect them.
            GC.KeepAlive(safeHandler);
            GC.KeepAlive(bufferHandler);
        }
    }
}
