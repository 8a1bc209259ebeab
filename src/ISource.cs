/*
 * Declares a named source that reads text and fetches files by relative path.
 */
using System;

namespace EvmeVan.Launcher {
public interface ISource {
  string Name { get; }
  string GetText(string rel);
  void GetFile(string rel, string dest, long size, Action<long> progress);
}
}
