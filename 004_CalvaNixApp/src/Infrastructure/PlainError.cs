/*
 * Turns any exception into a short "what happened" sentence and a "what to do next" sentence for
 * the user, plus a redacted technical trail for the Details view and the log. From first unwraps
 * aggregate and reflection wrappers, then picks the first matching arm of one large type switch.
 * Transport failures that carry a socket error, and bare socket errors, share the Socket mapping,
 * and transient transport failures are sorted further by their inner exception. Any message text
 * taken from an exception passes through LogRedactor before it is shown, both in Technical and in
 * the sentences that reuse the message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using CalvaNix.Core.Logging;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.Pull;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;
using Renci.SshNet.Common;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// Any exception the app can show, turned into two plain sentences: what happened and what to do
/// next. <see cref="Technical"/> holds the exception chain, passed through <see cref="LogRedactor"/>.
/// </summary>
public sealed record PlainError(string What, string Next, string Technical)
{
    /// <summary>Both sentences on one line.</summary>
    public string Line => What + " " + Next;

    /// <param name="context">
    /// What the caller was doing, when the caller can say; rendered on its own line above the
    /// sentences.
    /// </param>
    public string Message(string? context = null) =>
        context == null ? What + "\n" + Next : context + "\n" + What + " " + Next;

    /// <summary>Both sentences for an exception, on one line.</summary>
    public static string Describe(Exception exception) => From(exception).Line;

    /// <summary>
    /// Never throws for a known or unknown exception type: anything unmatched falls to the last
    /// arm, "Something went wrong.", which points the user to a diagnostics bundle.
    /// </summary>
    public static PlainError From(Exception exception)
    {
        // The unwrapped root drives both the sentence choice and the technical chain, so an
        // AggregateException around an IOException reads as the IOException and the wrapper itself
        // never appears in Details.
        var root = Unwrap(exception);
        // Built before the switch and stored unchanged whichever arm wins, so Details is the same
        // for every outcome of the match.
        var technical = TechnicalChain(root);

        // The switch takes the first arm that matches, so a more specific type or guarded arm must
        // stay above a broader one. For example, the disk-full IOException arm,
        // FileNotFoundException and DirectoryNotFoundException all sit above the plain IOException
        // arm, and OperationCanceledException is first, so a TaskCanceledException reads as a
        // cancellation. The wait in the ServerBusy arm is RetryAfter rounded up to whole minutes,
        // never below one: 90 seconds gives 1.5, shown as 2, and 0 seconds gives 0, shown as 1.
        var (what, next) = root switch
        {
            OperationCanceledException => ("The operation was cancelled.", "Nothing was changed."),
            AuthenticationFailedException auth when auth.Message.StartsWith(
                    "No password", StringComparison.Ordinal) =>
                ("No password is saved for this account.", "Edit the connection and enter it."),
            AuthenticationFailedException => (
                "The sign-in was not accepted.",
                "Check the username and password in your hosting panel, then try again. The app does not retry on its own, because hosts lock accounts after five wrong tries."),
            HostKeyChangedException => (
                "The server's identity has changed.",
                "Ask your host whether the server was reinstalled or its keys were rotated. Do not trust the new identity until they confirm it."),
            ServerBusyException busy => (
                "The host asked the app to wait.",
                $"It allows only a few connections at a time. Try again in {Math.Max(1, (int)Math.Ceiling(busy.RetryAfter.TotalMinutes))} minute(s)."),
            TransientTransportException transient => Transient(transient),
            PermissionDeniedException denied => (
                $"The server did not allow access to {denied.Path}.",
                "Check the folder's permissions in your hosting panel, or that this login owns it."),
            RemotePathNotFoundException missing => (
                $"{missing.Path} does not exist on the server.",
                "Check the name; it may have been renamed or deleted."),
            RemoteEntryExistsException exists => (
                $"{exists.Path} already exists.",
                "Choose another name, or delete the existing one first."),
            TransportException transport when transport.Message.Contains("connections to", StringComparison.Ordinal)
                && transport.Message.Contains("in use", StringComparison.Ordinal) =>
                (
                    "Every allowed connection to this host is busy.",
                    "Wait for a transfer or a backup to finish, or close a session tab, then try again."),
            TransportException transport => (SentenceOf(transport.Message),
                "Try again. If it keeps failing, the Details below and the log say more."),
            ResticPasswordException => (
                "The key to your backups was not accepted.",
                "Type it again exactly as written on your recovery sheet; capital letters and spaces count."),
            ResticLockedException => (
                "The backups are in use by another run.",
                "Wait for the nightly backup or the other run to finish, then try again."),
            ResticRepositoryMissingException => (
                "The backups could not be found where they are expected.",
                "Check the backup folder in Settings, Backups. If it is on an external drive, plug the drive in."),
            ResticNotFoundException => (
                "A part of the app is missing (the backup engine).",
                "Reinstall BugOut Backup."),
            ResticException => (
                "The backup engine reported a problem.",
                "Try again. The Details below and the log say more."),
            PassphraseMissingException => (
                "The key to your backups is not on this PC.",
                "Open Backups, Set up backups, and type it from your recovery sheet."),
            DumpConfigException => (
                "A website's settings file could not be read for its database details.",
                "Its files are still backed up. Check the settings file in the browser pane, or add the database by hand."),
            DumpToolMissingException => (
                "The host has no tool to copy databases.",
                "The app uses its own method for this host; nothing to do."),
            DumpException => (
                "A database could not be copied.",
                "The rest of the run went on. Open the Backups tab for the item and run again later."),
            PullException => (
                "A website's files could not be copied.",
                "The rest of the run went on. Open the Backups tab for the item and run again later."),
            IOException io when IsDiskFull(io) => (
                "The drive is full.",
                "Free space on the backup drive, or choose another backup folder in Settings, Backups."),
            FileNotFoundException missing => (
                $"{missing.FileName ?? "A file"} was not found on this PC.",
                "Check that the drive is connected and the folder still exists."),
            DirectoryNotFoundException => (
                "A folder was not found on this PC.",
                "Check that the drive is connected and the folder still exists."),
            IOException _ => (
                "A file on this PC could not be read or written.",
                "Check that the drive is connected and not full. The Details below say which file."),
            UnauthorizedAccessException => (
                "Windows did not allow access to a file or folder.",
                "Check the folder's permissions, or choose a folder inside your own user profile."),
            HttpRequestException => (
                "A website could not be reached from this PC.",
                "Check your internet connection. The site, or a firewall, may be blocking this PC."),
            TimeoutException => (
                "The server did not answer in time.",
                "Check your internet connection and try again in a minute."),
            SocketException socket => Socket(socket),
            System.ComponentModel.Win32Exception => (
                "Windows could not open that.",
                "Check that a program is set for this kind of file."),
            NotSupportedException unsupported => (SentenceOf(unsupported.Message),
                "Nothing to do; it works where the host offers it."),
            _ => (
                "Something went wrong.",
                "Try again. If it keeps happening, save a diagnostics bundle from Help, About, and send it along."),
        };

        // What and Next come from the matched arm; Technical is the chain built from the root.
        return new PlainError(what, next, technical);
    }

    /// <summary>
    /// Task Scheduler refusing to hand over a task is almost always access, so the sentence says
    /// what to do rather than reporting a COM code.
    /// </summary>
    public static string ForScheduler(Exception exception)
    {
        // Unwrapped here too, so a COMException that arrives inside an AggregateException still
        // gets the scheduler sentence rather than the generic one.
        var root = Unwrap(exception);
        // Both COMException and UnauthorizedAccessException get this one sentence, with no look at
        // the COM error code.
        if (root is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
            return "Windows refused to register the nightly backup task. Sign in with an account that may create scheduled tasks, or ask the person who set up this PC.";
        // Any other failure goes through the general mapping, which unwraps again on its own.
        return Describe(exception);
    }

    /// <summary>
    /// Only the direct InnerException is inspected, checked in this order: socket, timeout,
    /// encryption refusal, protocol mismatch, and otherwise a lost connection.
    /// </summary>
    private static (string What, string Next) Transient(TransientTransportException transient)
    {
        // May be null; then every type test below fails and the lost-connection sentences are
        // returned.
        var inner = transient.InnerException;

        // A name that does not resolve arrives as a socket error inside the transient one.
        if (inner is SocketException socket)
            return Socket(socket);
        // Both the platform timeout and the SSH library's timeout give the same sentence, which
        // adds that a backup resumes.
        if (inner is TimeoutException or SshOperationTimeoutException)
            return ("The server did not answer in time.",
                "Check your internet connection and try again in a minute. A backup resumes where it stopped.");

        // A refusal while setting up encryption, or a server that does not speak SSH at all, is not
        // a dropped connection; anything else is.
        if (inner is AuthenticationException)
            return ("The secure connection could not be set up.",
                "Check that the host offers encrypted access on this port; plain file transfer is the fallback under Advanced.");
        // Matched by message text, not by type alone: only an SSH connection error whose message
        // mentions protocol identification, compared case-insensitively, counts as the wrong kind
        // of server. Any other SshConnectionException counts as a lost connection.
        if (inner is SshConnectionException { Message: var message }
            && message.Contains("protocol identification", StringComparison.OrdinalIgnoreCase))
            return ("Nothing at this address and port speaks the secure file protocol.",
                "Check the port: secure file access is usually 22, plain file transfer 21.");

        // The default also covers a null inner exception and any inner type not tested above.
        return ("The connection to the server was lost.",
            "Check your internet connection and try again. A backup resumes where it stopped.");
    }

    /// <summary>
    /// Several socket codes share one sentence pair; a code not listed, including ones the app
    /// never expects, falls to the generic "could not be reached" pair.
    /// </summary>
    private static (string What, string Next) Socket(SocketException socket) => socket.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData =>
            ("The address could not be found.",
                "Check it for a typo; it is the host name or the numbers from your hosting panel."),
        SocketError.ConnectionRefused =>
            ("The server refused the connection.",
                "Check the port, and that the host offers this kind of access."),
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.TimedOut
            or SocketError.HostUnreachable =>
            ("The server did not answer.",
                "Check your internet connection and the address. A firewall, or the host, may be blocking this PC."),
        SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.Shutdown =>
            ("The connection was dropped.",
                "Try again. If it keeps happening, the host may be limiting connections."),
        SocketError.AccessDenied =>
            ("Windows blocked the connection.",
                "Check the firewall on this PC."),
        _ => ("The server could not be reached.",
                "Check your internet connection and the address, then try again."),
    };

    /// <summary>
    /// The low 16 bits of HResult carry the Windows error code, so HResult 0x80070070 masked with
    /// 0xFFFF gives 0x70 and counts as full. Any other code lets the exception fall to the later
    /// IOException arms.
    /// </summary>
    private static bool IsDiskFull(IOException io) =>
        (io.HResult & 0xFFFF) is 0x27 or 0x70;

    /// <summary>
    /// Looks through an <see cref="AggregateException"/> or a
    /// <see cref="System.Reflection.TargetInvocationException"/> to the exception that caused it.
    /// </summary>
    private static Exception Unwrap(Exception exception) => exception switch
    {
        AggregateException aggregate when aggregate.InnerExceptions is { Count: > 0 } =>
            Unwrap(aggregate.InnerExceptions[0]),
        System.Reflection.TargetInvocationException { InnerException: { } inner } => Unwrap(inner),
        _ => exception,
    };

    /// <summary>
    /// Walks from the given exception through its InnerException links, so it follows one path only
    /// and skips the siblings of an AggregateException.
    /// </summary>
    private static string TechnicalChain(Exception exception)
    {
        // Capped at four entries, so a deep chain is cut after its fourth exception without any
        // marker.
        var pieces = new List<string>();
        // Each entry is the short type name and the trimmed message, for example "IOException:
        // Access denied".
        for (var cursor = exception; cursor != null && pieces.Count < 4; cursor = cursor.InnerException)
            pieces.Add($"{cursor.GetType().Name}: {cursor.Message.Trim()}");

        // Redaction runs once on the joined text, so a secret split across entries is still in a
        // single string when redacted; later entries are indented under "caused by".
        return LogRedactor.Redact(string.Join("\n  caused by ", pieces));
    }

    /// <summary>
    /// Reuses an exception message as the "what" sentence, so the text is made to end like a
    /// sentence.
    /// </summary>
    private static string SentenceOf(string message)
    {
        // Redacted before trimming, so whitespace the redactor leaves at the ends is also removed.
        // An empty result becomes "Something went wrong.", "Connection closed" becomes "Connection
        // closed.", "Done!" stays as it is, and text ending in "?" still gets a period added.
        var text = LogRedactor.Redact(message).Trim();
        return text.Length == 0 ? "Something went wrong." :
            text.EndsWith('.') || text.EndsWith('!') ? text : text + ".";
    }
}
