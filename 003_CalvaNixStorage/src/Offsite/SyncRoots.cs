namespace CalvaNix.Storage.Offsite;

/// <summary>One cloud folder as the sync client itself reports it.</summary>
public sealed record SyncRoot(string Client, string Path);

/// <summary>
/// Finds this PC's cloud-sync folders.
/// </summary>
/// <remarks>
/// OneDrive's folders come from its environment variables; Dropbox, Google Drive in mirror mode and
/// Proton Drive from their default folders under the profile; Google Drive in stream mode from a
/// volume labelled "Google Drive". A folder that is not found leaves the offsite folder reported as
/// "not inside a sync folder".
/// </remarks>
public static class SyncRoots
{
	/// <summary>The client name for the stream-mode drive root.</summary>
	public const string GoogleDriveStreaming = "Google Drive (streaming)";

	/// <summary>Every sync folder this machine knows about.</summary>
	public static IReadOnlyList<SyncRoot> Detect() =>
		Detect(
			Environment.GetEnvironmentVariable,
			Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			Directory.Exists,
			Volumes);

	/// <summary>Testable form: the environment, the profile path, and "does this path exist" are inputs.</summary>
	public static IReadOnlyList<SyncRoot> Detect(
		Func<string, string?> variable, string home, Func<string, bool> exists) =>
		Detect(variable, home, exists, static () => Array.Empty<(string Root, string Label)>());

	/// <summary>The same, with the machine's volumes supplied — the testable form of the sweep.</summary>
	public static IReadOnlyList<SyncRoot> Detect(
		Func<string, string?> variable,
		string home,
		Func<string, bool> exists,
		Func<IEnumerable<(string Root, string Label)>> volumes)
	{
		var found = new List<SyncRoot>();
		void Add(string client, string? path)
		{
			// Blank, missing and already-listed paths (compared case-insensitively) are skipped,
			// so one folder never appears under two clients.
			if (string.IsNullOrWhiteSpace(path) || !exists(path) || found.Any(f =>
					   string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}

			found.Add(new SyncRoot(client, path));
		}

		Add("OneDrive", variable("OneDriveConsumer"));
		// OneDriveConsumer goes first, so when both variables name the same folder the entry keeps
		// the "OneDrive" client.
		Add("OneDrive", variable("OneDrive"));
		Add("OneDrive for Business", variable("OneDriveCommercial"));

		Add("Dropbox", Path.Combine(home, "Dropbox"));

		// Mirror mode puts the folder under the profile; stream mode mounts a volume labelled
		// "Google Drive".
		Add("Google Drive", Path.Combine(home, "Google Drive"));
		// Both the older and newer mirror-mode folder names are tried; the first that exists wins
		// if they coincide.
		Add("Google Drive", Path.Combine(home, "My Drive"));

		var proton = Path.Combine(home, "Proton Drive");
		if (exists(proton))
		{
			Add("Proton Drive", proton);
		}

		foreach (var (root, label) in volumes())
		{
			if (!string.Equals(label, "Google Drive", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			var mine = Path.Combine(root, "My Drive");
			// The stream-mode root is the volume's My Drive folder when present, otherwise the
			// volume root itself.
			Add(GoogleDriveStreaming, exists(mine) ? mine : root);
		}

		return found;
	}

	/// <summary>Every ready drive and its label, for finding the stream-mode drive.</summary>
	/// <remarks>
	/// Google labels stream-mode volumes "Google Drive"; a renamed volume goes undetected.
	/// </remarks>
	private static IEnumerable<(string Root, string Label)> Volumes()
	{
		foreach (var drive in DriveInfo.GetDrives())
		{
			string label;
			try
			{
				// Not-ready drives (empty card readers, disconnected shares) are skipped before
				// their label is read, since reading it would throw.
				if (!drive.IsReady)
				{
					continue;
				}

				label = drive.VolumeLabel;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				continue;
			}

			// Yield sits outside the try because C# forbids yield return inside a try with a catch
			// clause.
			yield return (drive.RootDirectory.FullName, label);
		}
	}

	/// <summary>The first detected root that contains <paramref name="folder"/>, if any.</summary>
	public static SyncRoot? Owning(string folder, IReadOnlyList<SyncRoot>? roots = null) =>
		(roots ?? Detect()).FirstOrDefault(r => Repo.RepositoryLayout.IsUnder(folder, r.Path));
}
