/*
 * Describes a set of files with their sizes and SHA-256 hashes, where some files are also split
 * into hashed chunks. The manifest moves between memory, hand-built JSON and disk. Scan walks a
 * folder, drops skipped paths, sorts the rest ordinally and hashes each file through Cdc.HashFile,
 * asking it for chunks once a file reaches Cdc.ChunkFilesFrom. Parse reads the JSON back with
 * JavaScriptSerializer and rebuilds chunk offsets from their lengths. Save writes a temporary file
 * first and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace EvmeVan.Launcher {

public class Manifest {
  /// <summary>
  /// Cdc starts at Cdc.CdcVersion for new manifests, but Parse falls back to 1 when the "cdc" key
  /// is absent.
  /// </summary>
  public int Schema = 1, Cdc = EvmeVan.Launcher.Cdc.CdcVersion;
  public int Build;
  public string Created = "", Label = "", MinLauncher = "1.0.0", Prereq = "";
  public LauncherInfo Launcher;                                   // new launcher version
  public List<FileEntry> Files = new List<FileEntry>();
  /// <summary>
  /// Recomputed on every access; files of 10 and 5 bytes give 15.
  /// </summary>
  public long TotalSize { get { long s = 0; foreach (var f in Files) s += f.Size; return s; } }

  // JSON string: quotes and backslashes are escaped, control characters become \uXXXX.
  static string Q(string s) {
    var sb = new StringBuilder("\"");
    foreach (char c in s ?? "") {
      if (c == '"' || c == '\\') sb.Append('\\').Append(c);
      else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
      else sb.Append(c);
    }
    return sb.Append('"').ToString();
  }

  /// <summary>
  /// Keys are written in a fixed order with invariant-culture numbers. The launcher object is left
  /// out when Launcher is null, and "chunks" is written only when Chunks is non-null.
  /// </summary>
  public string ToJson() {
    var ci = CultureInfo.InvariantCulture;
    var sb = new StringBuilder();
    sb.Append("{\n");
    sb.Append("  \"schema\": ").Append(Schema).Append(",\n");
    sb.Append("  \"cdc\": ").Append(Cdc).Append(",\n");
    sb.Append("  \"build\": ").Append(Build).Append(",\n");
    sb.Append("  \"created\": ").Append(Q(Created)).Append(",\n");
    sb.Append("  \"label\": ").Append(Q(Label)).Append(",\n");
    sb.Append("  \"min_launcher\": ").Append(Q(MinLauncher)).Append(",\n");
    if (Launcher != null) sb.Append("  \"launcher\": { \"version\": ").Append(Q(Launcher.Version))
        .Append(", \"path\": ").Append(Q(Launcher.Path))
        .Append(", \"sha256\": ").Append(Q(Launcher.Sha256))
        .Append(", \"size\": ").Append(Launcher.Size.ToString(ci)).Append(" },\n");
    sb.Append("  \"prereq\": ").Append(Q(Prereq)).Append(",\n");
    sb.Append("  \"files\": [\n");
    for (int i = 0; i < Files.Count; i++) {
      var f = Files[i];
      sb.Append("    { \"path\": ").Append(Q(f.Path))
        .Append(", \"size\": ").Append(f.Size.ToString(ci))
        .Append(", \"sha256\": ").Append(Q(f.Sha256));
      if (f.Chunks != null) {
        sb.Append(",\n      \"chunks\": [");
        for (int j = 0; j < f.Chunks.Count; j++) {
          if (j > 0) sb.Append(',');
          // A line break goes before chunks 0, 4, 8 and so on, after the separating comma, so the
          // pairs wrap four to a line.
          if (j % 4 == 0) sb.Append("\n        ");
          sb.Append("[\"").Append(f.Chunks[j].Hash).Append("\",").Append(f.Chunks[j].Length.ToString(ci)).Append(']');
        }
        sb.Append("]");
      }
      // Every entry except the last gets a trailing comma, so the array stays valid JSON.
      sb.Append(" }").Append(i + 1 < Files.Count ? ",\n" : "\n");
    }
    sb.Append("  ]\n}\n");
    return sb.ToString();
  }

  public void Save(string path) {
    // If writing fails partway, the existing manifest is left untouched. File.Replace swaps the
    // temp file in when the target exists, and File.Move is used otherwise.
    string tmp = path + ".tmp";
    File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
    if (File.Exists(path)) File.Replace(tmp, path, null);
    else File.Move(tmp, path);
  }

  static long L(object o) { return Convert.ToInt64(o, CultureInfo.InvariantCulture); }
  static string S(Dictionary<string, object> d, string k) {
    // A missing key or a null value reads as an empty string.
    object o; return d.TryGetValue(k, out o) && o != null ? o.ToString() : "";
  }
  public static Manifest Parse(string json) {
    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
    var root = (Dictionary<string, object>)ser.DeserializeObject(json);
    var m = new Manifest();
    // "schema", "build" and "files" are required, so indexing a missing one throws
    // KeyNotFoundException.
    m.Schema = (int)L(root["schema"]);
    object c; m.Cdc = root.TryGetValue("cdc", out c) ? (int)L(c) : 1;
    m.Build = (int)L(root["build"]);
    m.Created = S(root, "created");
    m.Label = S(root, "label");
    m.MinLauncher = S(root, "min_launcher");
    m.Prereq = S(root, "prereq");
    object lo;
    // The launcher section is read only when it is a JSON object, and its "size" key is then
    // required.
    if (root.TryGetValue("launcher", out lo) && lo is Dictionary<string, object>) {
      var d = (Dictionary<string, object>)lo;
      m.Launcher = new LauncherInfo { Version = S(d, "version"), Path = S(d, "path"), Sha256 = S(d, "sha256"), Size = L(d["size"]) };
    }
    foreach (object fo in (System.Collections.IEnumerable)root["files"]) {
      var d = (Dictionary<string, object>)fo;
      var f = new FileEntry { Path = S(d, "path"), Size = L(d["size"]), Sha256 = S(d, "sha256") };
      object ch;
      if (d.TryGetValue("chunks", out ch) && ch != null) {
        f.Chunks = new List<Chunk>();
        // Offsets are not stored in the JSON and are rebuilt as a running total. For example,
        // lengths 3 and 5 give offsets 0 and 3.
        long off = 0;
        foreach (object p in (System.Collections.IEnumerable)ch) {           // each chunk: ["hash", length]
          var pair = ((System.Collections.IEnumerable)p).Cast<object>().ToArray();
          var chunk = new Chunk { Hash = pair[0].ToString(), Length = (int)L(pair[1]), Offset = off };
          off += chunk.Length;
          f.Chunks.Add(chunk);
        }
        // The chunk lengths must add up to the file size; in the example above, 3 plus 5 must
        // equal a Size of 8.
        if (off != f.Size) throw new InvalidDataException("chunks of " + f.Path + " sum to " + off + ", not " + f.Size);
      }
      m.Files.Add(f);
    }
    return m;
  }

  public static Manifest Load(string path) { return Parse(File.ReadAllText(path, Encoding.UTF8)); }

  public static bool Skip(string rel) {
    // Matching ignores case and tests the whole relative path, so only a root-level manifest.json
    // is excluded.
    var l = rel.ToLowerInvariant();
    return l.EndsWith(".pdb") || l.EndsWith(".tmp") || l == "manifest.json";
  }
  public static string Rel(string root, string full) {
    // Assumes full starts with root. With root "C:\g\" and full "C:\g\bin\a.dll", the result is
    // "bin/a.dll".
    string f = full.Substring(root.TrimEnd('\\', '/').Length);
    return f.TrimStart('\\', '/').Replace('\\', '/');
  }

  // Scan: hash a folder into a manifest. Stored with '/' separators, even under Windows.
  // Files of at least 4 MiB are split into chunks; onChunk receives each chunk with its data.
  public static Manifest Scan(string root, Action<FileEntry, Chunk, byte[], int> onChunk, TextWriter log) {
    var m = new Manifest();
    // Ordinal sorting makes the file order the same under any culture.
    var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
      .Select(p => new { Full = p, Rel = Rel(root, p) })
      .Where(x => !Skip(x.Rel))
      .OrderBy(x => x.Rel, StringComparer.Ordinal)
      .ToList();
    foreach (var e in files) {
      var f = new FileEntry { Path = e.Rel, Size = new FileInfo(e.Full).Length };
      // Small files keep Chunks null, so ToJson writes no "chunks" array for them.
      bool chunked = f.Size >= EvmeVan.Launcher.Cdc.ChunkFilesFrom;
      if (chunked) f.Chunks = new List<Chunk>();
      var start = DateTime.UtcNow;
      // The lambda captures this file's entry so onChunk learns which file each chunk belongs to.
      f.Sha256 = EvmeVan.Launcher.Cdc.HashFile(e.Full, chunked, f.Chunks,
        onChunk == null ? null : new Action<Chunk, byte[], int>((c, b, o) => onChunk(f, c, b, o)), null);
      if (chunked && log != null)
        log.WriteLine("  chunked {0}: {1:N0} MB, {2} chunks, {3:F1} s",
          e.Rel, f.Size / 1048576.0, f.Chunks.Count, (DateTime.UtcNow - start).TotalSeconds);
      m.Files.Add(f);
    }
    return m;
  }
}

/// <summary>
/// Parse derives Offset, and ToJson never writes it.
/// </summary>
public struct Chunk {
  public long Offset;
  public int Length;
  public string Hash;
}
}
