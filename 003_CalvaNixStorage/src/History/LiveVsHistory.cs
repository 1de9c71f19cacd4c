using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Storage.History;

/// <summary>How one path compares between the live server and a snapshot.</summary>
public enum EntryStatus
{
	BackedUp,
	ChangedSinceBackup,
	NotBackedUp,
	SameAsLive,
	DiffersFromLive,
	NotOnLive,
}

/// <summary>
/// Compares snapshot content with the live server listing — shared by the site browser's
/// availability column and the detail grid's history column.
/// </summary>
public static class LiveVsHistory
{
	/// <summary>Mtime difference tolerated when sizes match (server time formatting drift).</summary>
	private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(1);

	/// <summary>Status of a live entry against its snapshot entry (or absence).</summary>
	public static EntryStatus ForLive(RemoteEntry live, LsEntry? inSnapshot)
	{
		if (inSnapshot is null)
		{
			return EntryStatus.NotBackedUp;
		}

		if (live.IsDirectory)
		{
			// A path that is a directory live but a file in the snapshot counts as changed.
			return inSnapshot.IsDirectory ? EntryStatus.BackedUp : EntryStatus.ChangedSinceBackup;
		}

		// A missing stored size counts as 0, so only an empty live file can match it.
		return Matches(live.Size, live.Modified, inSnapshot.Size ?? 0, inSnapshot.Mtime)
			? EntryStatus.BackedUp
			: EntryStatus.ChangedSinceBackup;
	}

	/// <summary>Status of a snapshot entry against the live listing (or absence).</summary>
	public static EntryStatus ForHistory(LsEntry snapshot, RemoteEntry? live)
	{
		if (live is null)
		{
			return EntryStatus.NotOnLive;
		}

		if (snapshot.IsDirectory)
		{
			return live.IsDirectory ? EntryStatus.SameAsLive : EntryStatus.DiffersFromLive;
		}

		return Matches(live.Size, live.Modified, snapshot.Size ?? 0, snapshot.Mtime)
			? EntryStatus.SameAsLive
			: EntryStatus.DiffersFromLive;
	}

	/// <summary>Short label for a status (table cells).</summary>
	public static string Label(EntryStatus status) => status switch
	{
		EntryStatus.BackedUp => "Backed up",
		EntryStatus.ChangedSinceBackup => "Changed after backup",
		EntryStatus.NotBackedUp => "Not backed up",
		EntryStatus.SameAsLive => "Same as live",
		EntryStatus.DiffersFromLive => "Differs from live",
		EntryStatus.NotOnLive => "Not on live",
		_ => string.Empty,
	};

	internal static bool Matches(long liveSize, DateTimeOffset? liveTime, long snapshotSize, DateTimeOffset? snapshotTime)
	{
		// Size is checked first, so a size change is never excused by matching times.
		if (liveSize != snapshotSize)
		{
			return false;
		}

		if (liveTime is null || snapshotTime is null)
		{
			// With either time unknown, equal sizes alone decide a match.
			return true;
		}

		// Duration makes the tolerance symmetric: live 12:00:00.6 against stored 12:00:01.4
		// differs by 0.8 s and matches; 1.2 s apart does not.
		return (liveTime.Value - snapshotTime.Value).Duration() <= Tolerance;
	}
}
