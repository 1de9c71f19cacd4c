using System.Text;
using System.Text.Json;
using CalvaNix.Core.Paths;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// Restic said no. Carries the exit code and the tail of standard error, which is where restic sends its
/// diagnostics.
/// </summary>
public class ResticException : Exception
{
	public ResticException(string message, int exitCode, string standardError) : base(message)
	{
		ExitCode = exitCode;
		StandardError = standardError;
	}

	public int ExitCode { get; }

	public string StandardError { get; }

	/// <summary>
	/// Picks the most specific exception for what restic said. The generic one is the honest fallback rather than a
	/// guess about why it failed.
	/// </summary>
	public static ResticException From(string what, int exitCode, string standardError)
	{
		// The tail is computed once up front because every branch below appends it, including the
		// disk-full one that is decided from the full text.
		var tail = Tail(standardError);

		// A full disk comes back as an ordinary failure with an OS message buried in the middle, so it has to be
		// matched on the text.
		if (DiskFull.Is(standardError))
			return new ResticDiskFullException(what + ": the drive is full. " + tail, exitCode, standardError);

		// Exit codes are checked only after the disk-full match, so a full drive reported under
		// any code still gets the specific exception.
		return exitCode switch
		{
			10 => new ResticRepositoryMissingException(what + ": no repository at that location. " + tail, exitCode, standardError),
			11 => new ResticLockedException(what + ": the repository is locked by another process. " + tail, exitCode, standardError),
			12 => new ResticPasswordException(what + ": the passphrase is wrong. " + tail, exitCode, standardError),
			130 => new ResticException(what + ": interrupted. " + tail, exitCode, standardError),
			_ => new ResticException($"{what} failed (exit {exitCode}): {tail}", exitCode, standardError),
		};
	}

	/// <summary>
	/// The last few lines of restic's output, with any `--json` wrapping removed. When standard error went through
	/// restic's own JSON renderer the real explanation sits inside a `message` field, and surfacing the bare JSON
	/// would bury exactly the text anyone needs to read.
	/// </summary>
	internal static string Tail(string text)
	{
		// Lines are trimmed and whitespace-only lines dropped before unwrapping, so the last few lines taken are the
		// last few non-empty ones.
		var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(Unwrap)
			.ToList();

		// Empty or all-whitespace input yields a fixed phrase rather than an empty string, so
		// messages never end on a dangling separator. Five non-empty lines produce only the last
		// three, joined with " | ".
		return lines.Count == 0
			? "no error output"
			: string.Join(" | ", lines.TakeLast(3));
	}

	private static string Unwrap(string line)
	{
		// The cheap prefix and substring checks skip parsing for plain text lines; only lines that
		// could hold a message field pay for a JSON parse.
		if (!line.StartsWith('{') || !line.Contains("\"message\"", StringComparison.Ordinal))
			return line;

		try
		{
			using var document = JsonDocument.Parse(line);
			// A message that is missing, not a string, or null keeps the original line, so
			// unwrapping never loses text.
			return document.RootElement.TryGetProperty("message", out var message) &&
			       message.ValueKind == JsonValueKind.String
				? message.GetString() ?? line
				: line;
		}
		catch (JsonException)
		{
			// A line that starts like JSON but is malformed or truncated is shown as it stands
			// instead of failing the whole error report.
			return line;
		}
	}
}

/// <summary>Restic is not installed, or not where the process could find it.</summary>
public sealed class ResticNotFoundException : ResticException
{
	/// <summary>
	/// Exit code -1 and empty standard error mark that restic never ran, so there is no process
	/// output to carry.
	/// </summary>
	public ResticNotFoundException(string message) : base(message, -1, "") { }
}

/// <summary>The path holds no repository.</summary>
public sealed class ResticRepositoryMissingException : ResticException
{
	public ResticRepositoryMissingException(string message, int exitCode, string standardError) : base(message, exitCode, standardError) { }
}

/// <summary>Another process holds the lock.</summary>
public sealed class ResticLockedException : ResticException
{
	public ResticLockedException(string message, int exitCode, string standardError) : base(message, exitCode, standardError) { }
}

/// <summary>The passphrase did not open the repository's key.</summary>
public sealed class ResticPasswordException : ResticException
{
	public ResticPasswordException(string message, int exitCode, string standardError) : base(message, exitCode, standardError) { }
}

/// <summary>
/// The drive filled up while writing.
/// </summary>
public sealed class ResticDiskFullException : ResticException
{
	public ResticDiskFullException(string message, int exitCode, string standardError) : base(message, exitCode, standardError) { }
}
