/*
 * Times sequential unbuffered reads or writes on Windows, and a buffered copy of the sample
 * folder. Transfer copies the DesktopWorkload block into a page-aligned native buffer and repeats
 * whole-block transfers. It returns the elapsed milliseconds, the bytes moved and the test
 * conditions. Copy uses ordinary streams instead.
 */
using System; using System.Linq; using System.Diagnostics; using System.IO; using Microsoft.Win32.SafeHandles; using System.Runtime.InteropServices; using System.ComponentModel;
namespace TechKit.App.Responsiveness;
public static class StorageProbe
{
  /// <summary>
  /// VirtualAlloc returns page-aligned memory, which suits unbuffered I/O because that needs an
  /// aligned buffer.
  /// </summary>
  [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr VirtualAlloc(IntPtr address,nuint size,uint allocation,uint protection);
  [DllImport("kernel32.dll")] static extern bool VirtualFree(IntPtr address,nuint size,uint type);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool ReadFile(SafeFileHandle file,IntPtr buffer,int size,out uint done,IntPtr overlapped);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool WriteFile(SafeFileHandle file,IntPtr buffer,int size,out uint done,IntPtr overlapped);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool FlushFileBuffers(SafeFileHandle file);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFilePointerEx(SafeFileHandle file,long distance,out long position,uint method);
  /// <summary>
  /// Writes run 32 blocks, or 256 when extended; reads run 16 blocks (16 MiB), matching
  /// read-test.bin. An extended read that finishes its last pass within 8 seconds rewinds and adds
  /// 16 more passes. For example, three fast rounds followed by a fourth that ends past 8 seconds
  /// read 64 MiB. Any short transfer throws. The write flush falls inside the timed span, and the
  /// handle closes before finally frees the buffer.
  /// </summary>
  public static Measurement Transfer(string id,string path,bool write,bool extended)
  { var block=DesktopWorkload.Block(); IntPtr buffer=VirtualAlloc(IntPtr.Zero,DesktopWorkload.BlockSize,0x3000,0x04); if(buffer==IntPtr.Zero) throw new Win32Exception(); try{Marshal.Copy(block,0,buffer,block.Length); using var file=WindowsResources.CreateFile(path,write?0x40000000:0x80000000,(uint)(write?0:1),IntPtr.Zero,(uint)(write?1:3),0x20000000|(write?0x80000000:0),IntPtr.Zero); if(file.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error(),"Unbuffered file open unsupported/denied; no cached fallback used."); if((File.GetAttributes(path)&(FileAttributes.SparseFile|FileAttributes.Compressed|FileAttributes.Encrypted))!=0)throw new IOException("Compressed, sparse or encrypted test file; isolated device-rate interpretation is unsupported."); var sw=Stopwatch.StartNew();long total=0;int passes=write?(extended?256:32):16;for(int n=0;n<passes;n++){uint done;bool ok=write?WriteFile(file,buffer,DesktopWorkload.BlockSize,out done,IntPtr.Zero):ReadFile(file,buffer,DesktopWorkload.BlockSize,out done,IntPtr.Zero);if(!ok||done!=DesktopWorkload.BlockSize)throw new Win32Exception(Marshal.GetLastWin32Error(),"Unbuffered transfer incomplete.");total+=done;if(!write&&extended&&n==passes-1&&sw.Elapsed.TotalSeconds<8){if(!SetFilePointerEx(file,0,out _,0))throw new Win32Exception();passes+=16;}} if(write && !FlushFileBuffers(file)) throw new Win32Exception(Marshal.GetLastWin32Error()); sw.Stop(); return new(id,"Completed",sw.Elapsed.TotalMilliseconds,"1 MiB aligned reusable buffer; FILE_FLAG_NO_BUFFERING"+(write?"; WRITE_THROUGH; FlushFileBuffers included":"; existing supplied file; no destination writes")+"; device/controller caches not disabled; short file workload",total,null,null,null); }finally{VirtualFree(buffer,0,0x8000);} }
  /// <summary>
  /// Skips read-test.bin and .ready. CreateNew makes a non-empty destination throw on the first
  /// name clash. The total counts source bytes, and the time includes opening, copying and flushing
  /// each file.
  /// </summary>
  public static Measurement Copy(string source,string destination)
  { Directory.CreateDirectory(destination);long total=0;var sw=Stopwatch.StartNew();foreach(var file in Directory.EnumerateFiles(source).Order()){var name=Path.GetFileName(file);if(name=="read-test.bin"||name==".ready")continue;using var input=File.OpenRead(file);using var output=new FileStream(Path.Combine(destination,Path.GetFileName(file)),FileMode.CreateNew,FileAccess.Write,FileShare.None,DesktopWorkload.BlockSize,FileOptions.WriteThrough);input.CopyTo(output,DesktopWorkload.BlockSize);output.Flush(true);total+=input.Length;}sw.Stop();return new("folder.copy","Completed",sw.Elapsed.TotalMilliseconds,"Buffered filesystem folder copy of 64 × 4 KiB + 4 × 4 MiB + text/HTML; destination write-through + Flush(true) per file included; source cache may be warm; NOT isolated physical disk throughput",total,null,null,null); }
}
