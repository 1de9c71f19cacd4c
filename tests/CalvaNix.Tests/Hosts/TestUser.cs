namespace CalvaNix.Tests.Hosts;

/// <summary>
/// The unprivileged account the hosts log in with by password (SSH, FTP); made once per machine
/// and shared, so tests keep their files in their own folders, not loose in its home.
/// </summary>
public static class TestUser
{
    public const string Name = "calvatest";
    public const string Password = "Calva-Test-7391";
    public static string Home => "/home/" + Name;

    /// <summary>Creates the account with a home when missing and sets its password; a file lock keeps parallel runs apart.</summary>
    public static Task EnsureAsync() => ServerProcess.RunAsync("flock", [Path.Combine(Path.GetTempPath(), "calvanix-testuser.lock"),
        "sh", "-c", $"id -u {Name} >/dev/null 2>&1 || useradd -m -s /bin/bash {Name}; echo '{Name}:{Password}' | chpasswd"]);
}
