namespace CalvaNix.Engine.Pull;

// One row of the inventory taken at the start of a run:
//
//   path \t size \t mtime
//
// It is size and mtime only — no content hash — so it shows which paths existed when the run began
// and whether they disappeared or changed afterwards; it proves nothing about whether an individual
// file was archived correctly.
public sealed record ManifestEntry(string Path, long Size, long Mtime);
