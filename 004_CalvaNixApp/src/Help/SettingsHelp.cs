/*
 * Holds the fixed catalogue of help topics and the lookups that the help window and settings
 * screens run against it. All is built once as a read-only list. In filters it by each topic's
 * Section field, so a topic's group comes from that field and not from where it sits in the list,
 * and declaration order is kept within a section. Find reads the ByKey index, and LineFor falls
 * back to a "(no explanation for …)" text when a key is absent. TitleOf gives each section's
 * heading, or the enum name for a value it does not list, and Sections orders sections by their
 * numeric enum value.
 */
using System.Collections.ObjectModel;

namespace CalvaNix.App.Help;

/// <summary>
/// The user guide: every setting in the app, explained in plain words.
/// <para>
/// This is the help window's content: a key here names a setting, and
/// <see cref="HelpWindow"/> can open scrolled to that topic.
/// </para>
/// <para>
/// Each explanation says what the setting does, what it is for, and what
/// to leave it at. The technical detail is in <see cref="HelpTopic.Advanced"/>.
/// </para>
/// </summary>
public static class SettingsHelp
{
    /// <summary>The topic named by a key, or none.</summary>
    public static HelpTopic? Find(string key)
        => ByKey.GetValueOrDefault(key);

    /// <summary>Every topic in one section, in declaration order.</summary>
    public static IReadOnlyList<HelpTopic> In(HelpSection section)
        => All.Where(t => t.Section == section).ToList();

    /// <summary>The heading a section is shown under in the help window.</summary>
    public static string TitleOf(HelpSection section) => section switch
    {
        HelpSection.General => "General",
        HelpSection.Backups => "Backups",
        HelpSection.SecondCopy => "Second copy",
        HelpSection.Nightly => "Nightly backup",
        HelpSection.Background => "Running in the background",
        HelpSection.Advanced => "Advanced",
        HelpSection.HostingAccount => "Your hosting account",
        HelpSection.InstaSync => "Insta sync",
        HelpSection.Key => "The key to your backups",
        _ => section.ToString(),
    };

    /// <summary>
    /// The one-line explanation for a setting's key.
    /// </summary>
    public static string LineFor(string key) => Find(key)?.Plain ?? $"(no explanation for {key})";

    /// <summary>Every topic, grouped by section in the order they are declared.</summary>
    public static IReadOnlyList<HelpTopic> All { get; } = new ReadOnlyCollection<HelpTopic>(
    [
        // ----- General (the top of Settings) -----

        new HelpTopic(
            "Theme", HelpSection.General, "Colours",
            Plain: "Light or dark colours for the app, or whatever Windows is set to.",
            Why: "Following Windows means the app changes with your PC's day and night setting.",
            Recommended: "Follow Windows"),

        new HelpTopic(
            "ConfirmDelete", HelpSection.General, "Ask before deleting",
            Plain: "A question before anything is deleted on this PC or on your website.",
            Why: "A deleted file on a website is gone for good unless a backup holds it.",
            Recommended: "On"),

        new HelpTopic(
            "ConfirmOverwrite", HelpSection.General, "Ask before replacing files",
            Plain: "A question before a copy replaces a file that already exists.",
            Why: "One wrong drag can replace a newer file with an older one.",
            Recommended: "On"),

        new HelpTopic(
            "ShowHiddenFiles", HelpSection.General, "Show hidden files",
            Plain: "Also list files whose names start with a dot, and files Windows hides. Websites keep settings in such files, for example .htaccess.",
            Why: "Off keeps the lists short; turn it on when you need to see one of those files.",
            Recommended: "Off"),

        new HelpTopic(
            "DefaultLocalPath", HelpSection.General, "Where the This PC side starts",
            Plain: "The folder the left-hand side shows first when you open a site. Leave it empty and the app picks a sensible folder.",
            Why: "Most people keep their website files in one place; starting there saves clicks.",
            Recommended: "Empty, or your web projects folder"),

        new HelpTopic(
            "License", HelpSection.General, "Licence",
            Plain: "The free version backs up two websites. A Pro licence covers up to 25 and an Agency licence any number; a server counts as one website however many it hosts. Browsing your server and Insta sync are never limited.",
            Why: "The key arrives by email when you buy and is printed on your recovery sheet. The app checks it on this PC and never sends it anywhere; a key never expires, only its year of updates does.",
            Recommended: "Enter your key once from Help; the free version needs nothing"),

        // ----- Backups -----

        new HelpTopic(
            "BackupRoot", HelpSection.Backups, "Backup folder on this PC",
            Plain: "The folder on this PC that holds every backup of your websites. It needs free space, roughly twice the size of your sites, and it must not be inside OneDrive, Google Drive, Dropbox or another folder that a cloud program syncs.",
            Why: "A synced folder would upload every backup a second time and can turn files into placeholders that break restores. The second copy is the right way to get backups into the cloud.",
            Recommended: "A folder such as D:\\CalvaNix on your largest drive that is not synced",
            Advanced: "The restic repository (repo\\) and the staging mirror live under this folder; one run folder per connection per day."),

        new HelpTopic(
            "Retention", HelpSection.Advanced, "How many old versions to keep",
            Plain: "Every backup keeps older versions of your files so you can go back in time. These numbers say how many daily, weekly, monthly and yearly versions stay before the oldest are tidied away.",
            Why: "30 daily, 12 weekly and 12 monthly give a year of history while the folder stays about the size of your sites plus what changed.",
            Recommended: "30 daily, 12 weekly, 12 monthly, 0 yearly",
            Advanced: "restic forget --keep-daily/--keep-weekly/--keep-monthly/--keep-yearly after every run, then prune."),

        new HelpTopic(
            "RequirePassphraseForRestore", HelpSection.Advanced, "Ask for the key before every restore",
            Plain: "Ask you to type the key to your backups each time you restore a file, even though the app remembers it.",
            Why: "Useful on a PC other people use; on your own PC it only adds typing.",
            Recommended: "Off",
            Advanced: "The passphrase is stored with DPAPI for your Windows account; this box asks for it anyway and compares."),

        // ----- Second copy -----

        new HelpTopic(
            "OffsiteFolder", HelpSection.SecondCopy, "Second copy in your cloud folder",
            Plain: "A folder inside OneDrive, Google Drive, Dropbox or Proton Drive on this PC. After every backup the app puts a second copy there, and your cloud program carries it off this PC.",
            Why: "If this PC is lost, the copy in the cloud still has everything, and it is as private as the first: it can only be read with your key.",
            Recommended: "A folder inside your OneDrive; the app names it CalvaNix-offsite",
            Advanced: "restic copy into a second repository with the same chunker parameters and 128 MiB packs; the folder is pinned (always keep on this device) where the client supports it."),

        new HelpTopic(
            "OffsitePackSizeMiB", HelpSection.Advanced, "Size of the pieces in the second copy",
            Plain: "The second copy is written in pieces of this size, in megabytes.",
            Why: "Cloud programs cope best with fewer, larger pieces; 128 is the tested value.",
            Recommended: "128",
            Advanced: "restic --pack-size for the offsite repository; 16 to 256."),

        // ----- Nightly backup -----

        new HelpTopic(
            "Schedule.Enabled", HelpSection.Nightly, "Back up every night",
            Plain: "Windows runs a backup of your websites every night on its own, even when the app window is closed.",
            Why: "A backup that only runs when you remember it is not a backup.",
            Recommended: "On",
            Advanced: "A per-user Task Scheduler task \"BugOut Backup nightly\" that runs CalvaNix.exe --backup; StartWhenAvailable, network required, one retry."),

        new HelpTopic(
            "Schedule.At", HelpSection.Nightly, "Time",
            Plain: "The time of night the backup starts, in 24-hour time. Your PC does not have to be awake at that moment: if it is asleep or off, the backup runs as soon as it is back on.",
            Why: "Two in the morning is when your sites and your PC are quietest.",
            Recommended: "02:00",
            Advanced: "Local time; the task's StartWhenAvailable covers a sleeping PC, the catch-up rule covers one that was off."),

        new HelpTopic(
            "Schedule.CatchUp", HelpSection.Nightly, "Catch up a missed night",
            Plain: "If a night was missed because the PC was off, the backup runs when the app next starts or the PC wakes up.",
            Why: "A PC that is off at night still gets its backup the next morning.",
            Recommended: "On",
            Advanced: "Due when the last scheduled time is six hours past and no completed run covers it; checked at start and on resume."),

        new HelpTopic(
            "Schedule.Connections", HelpSection.Nightly, "Which accounts to back up",
            Plain: "Tick the hosting accounts and servers the nightly backup covers. All ticked means every account, including ones you add later.",
            Why: "Everything, unless an account is only there for browsing.",
            Recommended: "All"),

        // ----- Running in the background -----

        new HelpTopic(
            "Tray.CloseToTray", HelpSection.Background, "Keep running when the window closes",
            Plain: "Closing the window keeps the app running quietly next to the clock, so Insta sync keeps working and notifications still arrive. Exit is in the icon's menu.",
            Why: "The app can only watch your folders and report the nightly result while it is running.",
            Recommended: "On"),

        new HelpTopic(
            "Tray.StartWithWindows", HelpSection.Background, "Start with Windows",
            Plain: "Start the app, hidden next to the clock, when you sign in to Windows.",
            Why: "The nightly backup runs on its own either way; this is for Insta sync and the notifications.",
            Recommended: "On",
            Advanced: "A Run key entry for your account that starts CalvaNix.exe --tray."),

        new HelpTopic(
            "Tray.Toasts", HelpSection.Background, "Notifications",
            Plain: "A short message when a backup finishes, when the second copy was handed to your cloud program, when something failed, and when files anyone can download were found on a site.",
            Why: "One line a day tells you the backup is working without opening the app.",
            Recommended: "On"),

        new HelpTopic(
            "Updates.Check", HelpSection.Background, "Check for a newer version",
            Plain: "Once a day the app asks the BugOut Backup website whether a newer version exists, and shows one line when there is. Nothing about you or your PC is sent: the app only reads one small public file.",
            Why: "A newer version fixes problems you may not have met yet. You choose when to install it; the app never downloads or installs anything on its own.",
            Recommended: "On",
            Advanced: "GET https://updates.example/version.json once a day, no query string, no identifiers, five-second timeout; the file names the version, the download address on updates.example and the installer's SHA-256."),

        // ----- Leftovers that anyone can download -----

        new HelpTopic(
            "Scan.Enabled", HelpSection.Background, "Check for files anyone can download",
            Plain: "After each backup the app looks through your websites for leftovers that should not be public: old copies, database exports, logs and settings files. It tells you which ones anyone on the internet can download. Nothing is changed unless you ask.",
            Why: "Real sites were found with database exports and settings files sitting in the open.",
            Recommended: "On",
            Advanced: "The scan walks the staging mirror for the phase-0 leftover patterns, then probes each URL over HTTP with a soft-404 check."),

        new HelpTopic(
            "Scan.CheckOverHttp", HelpSection.Background, "Test each find from the internet",
            Plain: "For each leftover, fetch it the way a stranger would, to know whether it really is reachable.",
            Why: "A file can exist on the server and still be blocked; only a real fetch tells.",
            Recommended: "On",
            Advanced: "HEAD then a 1 KB GET from this PC; 403 and 404 count as blocked and missing."),

        new HelpTopic(
            "Scan.HttpTimeoutSeconds", HelpSection.Advanced, "Time allowed per check",
            Plain: "How many seconds to wait for a website to answer one check.",
            Why: "Fifteen seconds is long enough for a slow host and short enough that a check never holds up the backup.",
            Recommended: "15",
            Advanced: "3 to 120 seconds, per request."),

        new HelpTopic(
            "Scan.ExcludedSites", HelpSection.Advanced, "Sites left out of the check",
            Plain: "Websites the check skips.",
            Why: "Only for a site that serves downloads on purpose and keeps raising the same finds.",
            Recommended: "None"),

        new HelpTopic(
            "ExternalEditorPath", HelpSection.Advanced, "Program for Edit",
            Plain: "The program that opens a file when you choose Edit. Leave it empty to use whatever Windows uses for that kind of file.",
            Why: "Windows already knows a program for most files.",
            Recommended: "Empty",
            Advanced: "The edited file is uploaded back when it is saved."),

        new HelpTopic(
            "MaxConnectionsPerHost", HelpSection.Advanced, "Connections to one host at once",
            Plain: "How many connections the app opens to the same hosting account at the same time.",
            Why: "Hosts block an address that opens too many; four is the most any host allows, and the app never goes above it.",
            Recommended: "4",
            Advanced: "Hard ceiling 4 (CLAUDE.md §2); cPHulk-style protection bans after five failed logins, so no login is ever retried. Takes effect after a restart."),

        new HelpTopic(
            "SiteParallelism", HelpSection.Advanced, "Sites copied at the same time",
            Plain: "How many of your websites are copied at once from one hosting account.",
            Why: "Two keeps one slot free for the database copies and one for browsing, under the limit of four that hosts allow.",
            Recommended: "2",
            Advanced: "Site archive streams per account; the per-host cap of 4 is shared with dumps and the browser. 1 matches phase 0 exactly."),

        // ----- The hosting account dialog -----

        new HelpTopic(
            "Connection.Name", HelpSection.HostingAccount, "Name",
            Plain: "What the app calls this account in the list. Anything you like, for example the host's name."),

        new HelpTopic(
            "Connection.Protocol", HelpSection.HostingAccount, "How the app connects",
            Plain: "Most hosting accounts offer secure file access with your hosting login, and the app picks it first. Older hosts only offer plain file transfer, which works for files, but databases then cannot be copied.",
            Why: "Secure access also lets the app copy your databases on the server, so their passwords never leave it.",
            Recommended: "Secure file access (the first choice)",
            Advanced: "SFTP over SSH (port 22) lets the app run the dump script on the server; FTP (21) and FTPS (21 explicit, 990 implicit) are file-only."),

        new HelpTopic(
            "Connection.Host", HelpSection.HostingAccount, "Address",
            Plain: "The server address from your hosting panel, such as ftp.example.com or a set of numbers like 203.0.113.25."),

        new HelpTopic(
            "Connection.Port", HelpSection.HostingAccount, "Port",
            Plain: "A number your host may show next to the address. Leave it as it is unless the host says otherwise.",
            Recommended: "The number the app fills in",
            Advanced: "22 for SFTP, 21 for FTP and explicit FTPS, 990 for implicit FTPS."),

        new HelpTopic(
            "Connection.Username", HelpSection.HostingAccount, "Username",
            Plain: "The login name from your hosting panel, usually shown next to the address."),

        new HelpTopic(
            "Connection.Auth", HelpSection.HostingAccount, "How to sign in",
            Plain: "With a password, or with a key file your host gave you. Password is the usual case.",
            Recommended: "Password",
            Advanced: "Key authentication reads an OpenSSH private key file; agent forwarding is not used."),

        new HelpTopic(
            "Connection.Password", HelpSection.HostingAccount, "Password",
            Plain: "Kept on this PC, scrambled so only your Windows account can read it. It never leaves this PC except to sign in to your host.",
            Advanced: "DPAPI (CurrentUser) in secrets.json; never logged, never in the diagnostics bundle."),

        new HelpTopic(
            "Connection.PrivateKey", HelpSection.HostingAccount, "Key file",
            Plain: "The key file your host gave you, if you sign in with one.",
            Advanced: "OpenSSH format; PuTTY .ppk files need converting first."),

        new HelpTopic(
            "Connection.KeyPassphrase", HelpSection.HostingAccount, "Key file password",
            Plain: "Some key files have a password of their own. Type it here if yours does; leave it empty otherwise."),

        new HelpTopic(
            "Connection.StartInServer", HelpSection.HostingAccount, "Start in (server)",
            Plain: "The folder the server side shows first. Empty means your account's home folder."),

        new HelpTopic(
            "Connection.StartInLocal", HelpSection.HostingAccount, "Start in (this PC)",
            Plain: "The folder the This PC side shows first for this account."),

        // ----- Insta sync -----

        new HelpTopic(
            "Sync.LocalFolder", HelpSection.InstaSync, "Folder on this PC",
            Plain: "The folder you work in. The app watches it and sends changed files to the website. It never writes into this folder."),

        new HelpTopic(
            "Sync.ServerFolder", HelpSection.InstaSync, "Folder on the website",
            Plain: "Where the files land on the server, usually the site's public folder.",
            Recommended: "The public folder the app found",
            Advanced: "Pre-filled with the document root that discovery found for the site."),

        new HelpTopic(
            "Sync.UseGitignore", HelpSection.InstaSync, "Use .gitignore",
            Plain: "Skip whatever your project's .gitignore files skip, so build output and tool folders never go to the site.",
            Why: "A build can write hundreds of files in a second; none of them belong on the site.",
            Recommended: "On"),

        new HelpTopic(
            "Sync.ExtraIgnores", HelpSection.InstaSync, "Extra things to skip",
            Plain: "More names or patterns to leave out, one per line, in the same style as .gitignore."),

        new HelpTopic(
            "Sync.MirrorDeletions", HelpSection.InstaSync, "Delete on the site what you delete here",
            Plain: "Off means a file you delete here stays on the site. On means it is deleted there too, after a question, with the old copy kept in History first.",
            Why: "Deleting on a live site is the one thing worth a second look.",
            Recommended: "Off"),

        new HelpTopic(
            "Sync.QuietPeriod", HelpSection.InstaSync, "Wait after a save",
            Plain: "How long the app waits after your last save before sending, so a burst of saves goes out as one batch.",
            Why: "A second and a half catches a save-all without making you wait.",
            Recommended: "1.5 seconds"),

        new HelpTopic(
            "Sync.Rescan", HelpSection.InstaSync, "Full check every",
            Plain: "How often the app compares the whole folder with what it last sent, in case a change was missed.",
            Recommended: "5 minutes"),

        new HelpTopic(
            "Sync.Enabled", HelpSection.InstaSync, "Insta sync is on",
            Plain: "While on, every save goes to the site after the wait. Pause it from the toolbar or with Ctrl+Shift+P while you build."),

        new HelpTopic(
            "Sync.Wizard", HelpSection.InstaSync, "Insta sync, in short",
            Plain: "Insta sync pushes every save in a folder on this PC to one website, a moment after you save. It only ever goes one way: nothing on the server is pulled back into your folder, and the folder itself is never touched, so your build tools keep working.",
            Why: "Before a file on the server is replaced, its current version goes into History as an undo snapshot, so every push can be undone. A file changed on the server since the last push is never overwritten without asking.",
            Recommended: "Off until you want it: set it up per website from the toolbar pill or the website's right-click menu"),

        // ----- The key to your backups -----

        new HelpTopic(
            "Repository.Passphrase", HelpSection.Key, "The key to your backups",
            Plain: "A passphrase that locks every backup. Nobody can read a backup without it, including the maker of this app, and there is no reset.",
            Why: "That is what makes it safe to put the second copy in the cloud.",
            Recommended: "Six random words, written on your recovery sheet by hand",
            Advanced: "The restic repository password; stored with DPAPI for the nightly run; at least 12 characters."),

        new HelpTopic(
            "Repository.RecoveryKit", HelpSection.Key, "Recovery sheet",
            Plain: "One printed page with everything needed to get your files back without this app or this PC: where the copies are and how to open them. The key is not printed on it; you write it on by hand.",
            Why: "A sheet in a drawer survives a lost PC, a lost phone and a forgotten password manager.",
            Recommended: "Print it and keep it with your papers",
            Advanced: "Lists the repository paths, the restic version to download and the commands to restore."),
    ]);

    /// <summary>
    /// Index from key to topic, built from All with case-sensitive ordinal matching, so "theme"
    /// finds nothing where "Theme" does. Static initializers run in text order, so this field must
    /// stay below All: placed above it, All would still be null and ToDictionary would throw when
    /// the type initializes. A second topic with a key already in use also makes ToDictionary
    /// throw. Either way, the first use of any member then fails with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, HelpTopic> ByKey =
        All.ToDictionary(t => t.Key, StringComparer.Ordinal);

    /// <summary>The sections, in the order Settings shows their controls.</summary>
    public static IReadOnlyList<HelpSection> Sections { get; } = Enum.GetValues<HelpSection>();
}
