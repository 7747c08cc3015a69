/*
 * Creates, checks, unpacks and deletes a fixed on-disk sample set for responsiveness timing. Block
 * yields a deterministic 1 MiB pattern that Prepare slices into the binary files and that Verify
 * compares against, so the two must agree on names, offsets and sizes. ExtractBundle unpacks an
 * embedded archive and accepts it only if Verify then passes. DeleteOwnedTree checks a
 * run-ownership marker before handing the folder to the recursive Delete.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Text.Json.Nodes;

namespace TechKit.App.Responsiveness;

public static class DesktopWorkload
{
  public const int BlockSize = 1048576;
  /// <summary>
  /// 16 MiB: read-test.bin is 16 whole blocks (16777216 / 1048576), and ExtractBundle rejects any
  /// larger entry.
  /// </summary>
  public const int ReadFileSize = 16777216;
  public const string HtmlContent = "<!doctype html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'none'; img-src 'none'\"><title>TechKit desktop-v1</title></head>\n<body><h1>TechKit local desktop check</h1><p id=\"state\">Preparing local document</p><button id=\"check\" onclick=\"this.dataset.count=(Number(this.dataset.count||0)+1);document.getElementById('state').textContent='TechKit interaction complete '+this.dataset.count\">Run local check</button>\n<script>requestAnimationFrame(()=>requestAnimationFrame(()=>document.getElementById('state').textContent='TechKit desktop-v1 readiness webpage'));</script></body></html>";
  public static readonly string TextContent = "TechKit desktop-v1 readiness document\r\n" + string.Concat(Enumerable.Repeat("A fixed local document for everyday responsiveness measurement.\r\n", 100));
  /// <summary>
  /// An xorshift sequence from a fixed seed fills the first 16 KiB, and that span is then repeated,
  /// so every call returns the same bytes and byte i equals byte i % 16384.
  /// </summary>
  public static byte[] Block()
  { var b = new byte[BlockSize]; uint s = 1414201345u; for (int i = 0; i < 16384; i++) { unchecked { s ^= s << 13; s ^= s >> 17; s ^= s << 5; b[i] = (byte)s; } } for (int i = 16384; i < b.Length; i++) b[i] = b[i % 16384]; return b; }
  /// <summary>
  /// Text and HTML are written without a byte-order mark so that Verify can compare them with
  /// Encoding.UTF8.GetBytes. Small file i is 4096 bytes taken from offset i*16, so the last starts
  /// at 1008. Each large file is 4 blocks, or 4 MiB. CreateNew makes a rerun into the same folder
  /// throw.
  /// </summary>
  public static void Prepare(string root, CancellationToken t)
  { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "sample.txt"), TextContent, new UTF8Encoding(false)); File.WriteAllText(Path.Combine(root, "sample.html"), HtmlContent, new UTF8Encoding(false)); var b = Block(); for (int i = 0; i < 64; i++) { t.ThrowIfCancellationRequested(); File.WriteAllBytes(Path.Combine(root, $"small-{i:00}.bin"), b.AsSpan(i * 16, 4096).ToArray()); } for (int f = 0; f < 4; f++) { using var s = new FileStream(Path.Combine(root, $"large-{f}.bin"), FileMode.CreateNew, FileAccess.Write); for (int i = 0; i < 4; i++) { t.ThrowIfCancellationRequested(); s.Write(b); } s.Flush(true); }
    using var r = new FileStream(Path.Combine(root, "read-test.bin"), FileMode.CreateNew, FileAccess.Write); for (int i = 0; i < ReadFileSize / b.Length; i++) { t.ThrowIfCancellationRequested(); r.Write(b); } r.Flush(true); }
  public static void Verify(string root, CancellationToken t)
  {
    var expected = Enumerable.Range(0,64).Select(i=>$"small-{i:00}.bin").Concat(Enumerable.Range(0,4).Select(i=>$"large-{i}.bin")).Concat(new[]{"sample.txt","sample.html","read-test.bin",".ready"}).ToHashSet(StringComparer.Ordinal);
    // Rejects a linked root, any subdirectory, and any unknown or linked file. The .ready file is
    // allowed but not required, and a missing expected file fails later when it is opened.
    if ((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0||Directory.EnumerateDirectories(root).Any()||Directory.EnumerateFiles(root).Any(f=>!expected.Contains(Path.GetFileName(f))||(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)) throw new IOException("Unexpected or linked source sample content; workload cannot be compared safely.");
    if(!File.ReadAllBytes(Path.Combine(root,"sample.txt")).SequenceEqual(Encoding.UTF8.GetBytes(TextContent))||!File.ReadAllBytes(Path.Combine(root,"sample.html")).SequenceEqual(Encoding.UTF8.GetBytes(HtmlContent))) throw new IOException("Text/HTML workload contents differ from desktop-v1.");
    var expectedBlock=Block();for(int i=0;i<64;i++){t.ThrowIfCancellationRequested();if(!File.ReadAllBytes(Path.Combine(root,$"small-{i:00}.bin")).SequenceEqual(expectedBlock.AsSpan(i*16,4096).ToArray()))throw new IOException("Workload verification failed.");}
    // Each large file must hold exactly 4 blocks and read-test.bin exactly 16. ReadExactly throws
    // on a short file, and the final ReadByte rejects any extra bytes.
    foreach(var file in Enumerable.Range(0,4).Select(i=>$"large-{i}.bin").Append("read-test.bin")){t.ThrowIfCancellationRequested();using var s=File.OpenRead(Path.Combine(root,file));int passes=file=="read-test.bin"?16:4;var actual=new byte[expectedBlock.Length];for(int p=0;p<passes;p++){s.ReadExactly(actual);if(!CryptographicOperations.FixedTimeEquals(actual,expectedBlock))throw new IOException("Workload verification failed.");}if(s.ReadByte()!=-1)throw new IOException("Workload size differs.");}
  }
  /// <summary>
  /// Entries with a directory part or over 16 MiB are rejected, and no existing file is
  /// overwritten. Verify runs with no cancellation after extraction, and files already written stay
  /// in place if it throws.
  /// </summary>
  public static void ExtractBundle(string destination)
  { using var zip=typeof(DesktopWorkload).Assembly.GetManifestResourceStream("TechKit.App.Responsiveness.DesktopSamples.v1.zip")??throw new IOException("Bundled desktop-v1 samples are unavailable.");using var a=new ZipArchive(zip,ZipArchiveMode.Read);Directory.CreateDirectory(destination);foreach(var e in a.Entries){if(e.FullName!=Path.GetFileName(e.FullName)||e.Length>ReadFileSize)throw new IOException("Invalid workload archive.");e.ExtractToFile(Path.Combine(destination,e.FullName),false);}Verify(destination,default);}
  /// <summary>
  /// Example: runId "7" needs the folder to be named "TechKit-Desktop-7" and its .owner file to
  /// contain exactly "7".
  /// </summary>
  public static void DeleteOwnedTree(string root, string runId) { var full=Path.GetFullPath(root); if(!Path.GetFileName(full).Equals("TechKit-Desktop-"+runId,StringComparison.Ordinal)||!File.Exists(Path.Combine(full,".owner"))||File.ReadAllText(Path.Combine(full,".owner"))!=runId) throw new IOException("Cleanup refused: run ownership not established."); Delete(full); }
  /// <summary>
  /// Each .owner is removed only after its sibling files and subdirectories. If a linked entry
  /// stops cleanup, the marker remains and a retry still passes the ownership check. Subdirectories
  /// are tested for reparse points on entry, so links are refused rather than followed.
  /// </summary>
  internal static void Delete(string directory) { if ((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("Cleanup refused: reparse point."); foreach (var f in Directory.EnumerateFiles(directory).Where(f=>Path.GetFileName(f)!=".owner")) { if ((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0) throw new IOException("Cleanup refused: linked file."); File.Delete(f); } foreach (var d in Directory.EnumerateDirectories(directory)) Delete(d); var owner=Path.Combine(directory,".owner"); if(File.Exists(owner))File.Delete(owner); Directory.Delete(directory); }
}
