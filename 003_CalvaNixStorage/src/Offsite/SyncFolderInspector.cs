using CalvaNix.Transport.Cloud;

namespace CalvaNix.Storage.Offsite;

/// <summary>
/// What pointing the offsite repository at a sync folder actually does to its files.
/// </summary>
/// <remarks>
/// <para>
/// <b>Pinning</b> ("Always keep on this device") keeps the sync client from turning the repository's
/// files into cloud-only placeholders that restic would then have to download, or could not read at all.
/// </para>
/// <para>
/// <b>Google Drive in stream mode</b> and <b>Dropbox</b> get advice instead: the user sets the folder
/// to be available offline.
/// </para>
/// </remarks>
public static class SyncFolderInspector
{
	/// <summary>Windows' own flag for "Always keep on this device".</summary>
	public const FileAttributes Pinned = (FileAttributes)0x80000;

	/// <summary>Windows' flag for "Always keep only in the cloud".</summary>
	public const FileAttributes Unpinned = (FileAttributes)0x100000;

	/// <summary>The file's content is fetched from the network when read.</summary>
	public const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

	/// <summary>Legacy placeholder flag; set alongside <see cref="RecallOnDataAccess"/>.</summary>
	public const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

	/// <summary>Inspects the offsite folder against the sync roots detected on this PC.</summary>
	/// <remarks>
	/// The hooks let tests supply the sync roots and the upload state instead of detecting them.
	/// </remarks>
	public static OffsiteFolderReport Inspect(
		string folder,
		IReadOnlyList<SyncRoot>? roots = null,
		Func<string, UploadState>? upload = null)
	{
		// With no roots passed, this detects the machine's sync folders each call.
		var root = SyncRoots.Owning(folder, roots);
		var advice = new List<string>();
		var exists = Directory.Exists(folder);
		// A missing folder reports as not pinned and with no cloud-only files, so only the
		// sync-root advice applies to it.
		var pinned = exists && IsPinned(folder);
		var cloudOnly = exists ? CountCloudOnly(folder) : 0;
		// Upload state is only asked for inside a sync tree; outside one there is nothing to
		// upload and the state stays Unknown.
		var uploads = exists && root is not null ? (upload ?? CloudFiles.Inspect)(folder) : UploadState.Unknown;

		if (root is null)
		{
			advice.Add(
				"The offsite folder is not inside a sync client's tree, so the copy never leaves this PC.");
		}
		else if (root.Client.StartsWith("OneDrive", StringComparison.Ordinal))
		{
			// A OneDrive folder that does not exist yet gets no pinning advice; only an existing,
			// unpinned one does.
			if (exists && !pinned)
			{
				advice.Add(
					"OneDrive: the folder is not marked \"Always keep on this device\"; "
					+ "BugOut Backup pins it on the next copy.");
			}
		}
		else if (root.Client == SyncRoots.GoogleDriveStreaming)
		{
			advice.Add(
				"Google Drive is in \"Stream files\" mode: the files live in the cloud unless the "
				+ "folder is set to \"Available offline\". BugOut Backup pins what it writes; set the "
				+ "folder to \"Available offline\" too, or switch Google Drive to \"Mirror files\".");
		}
		else if (root.Client == "Dropbox")
		{
			advice.Add(
				"Dropbox: keep the folder \"Available offline\" (not \"Online-only\") so restic never "
				+ "waits for a download.");
		}

		if (cloudOnly > 0)
		{
			advice.Add($"{cloudOnly} file(s) in the offsite folder are cloud-only placeholders on this PC.");
		}

		if (uploads is { Known: true, Waiting: > 0 })
		{
			// root is non-null here because uploads is only Known when it was inspected, which
			// requires a sync root.
			advice.Add(
				$"{uploads.Waiting} file(s) from earlier nights are still waiting to upload; "
				+ $"{root!.Client} is behind or paused.");
		}

		return new OffsiteFolderReport(root, exists, pinned, cloudOnly, advice, uploads);
	}

	/// <summary>True when Windows records the folder as pinned rather than free to be dehydrated.</summary>
	/// <remarks>
	/// "Pinned" alone is not enough: when both <c>Pinned</c> and <c>Unpinned</c> are set the folder
	/// counts as unpinned.
	/// </remarks>
	public static bool IsPinned(string path)
	{
		try
		{
			var attributes = File.GetAttributes(path);
			// Both flags set counts as unpinned, so Unpinned must be clear as well as Pinned set.
			return (attributes & Pinned) != 0 && (attributes & Unpinned) == 0;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unreadable folder reports as not pinned, which at worst adds OneDrive advice
			// rather than failing the inspection.
			return false;
		}
	}

	/// <summary>True when the file is a placeholder whose content is not held on this PC.</summary>
	public static bool IsCloudOnly(FileAttributes attributes) =>
		(attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

	private static int CountCloudOnly(string folder)
	{
		var count = 0;
		try
		{
			// Recursive, so placeholders in nested pack folders count too; a large repository
			// makes this sweep cost one attribute read per file.
			foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
			{
				if (IsCloudOnly(File.GetAttributes(file)))
				{
					// Files counted before an error are kept, so an interrupted sweep can
					// under-report.
					count++;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An interrupted sweep is not fatal: the count is a heads-up, not a gate.
		}

		return count;
	}
}
