namespace CalvaNix.Tests.Hosts;

/// <summary>
/// Apache httpd on loopback serving <see cref="DocumentRoot"/> with .htaccess allowed
/// (AllowOverride All; rewrite, headers and access_compat loaded). Its workers run as www-data,
/// since Apache will not serve as root: files placed in the root must stay world-readable.
/// </summary>
public sealed class ApacheHost : LoopbackHost
{
    private const string Modules = "/usr/lib/apache2/modules/";

    public string DocumentRoot => Path.Combine(Folder, "www");
    public Uri BaseUri => new($"http://{Host}:{Port}/");

    public override async Task InitializeAsync()
    {
        Directory.CreateDirectory(DocumentRoot);
        var config = Path.Combine(Folder, "apache2.conf");
        File.WriteAllText(config, $"""
            ServerRoot {Folder}
            DefaultRuntimeDir {Folder}
            PidFile {Folder}/apache2.pid
            ErrorLog /dev/stderr
            LogLevel warn
            Listen 127.0.0.1:{Port}
            ServerName 127.0.0.1
            User www-data
            Group www-data
            LoadModule mpm_event_module {Modules}mod_mpm_event.so
            LoadModule authz_core_module {Modules}mod_authz_core.so
            LoadModule access_compat_module {Modules}mod_access_compat.so
            LoadModule dir_module {Modules}mod_dir.so
            LoadModule mime_module {Modules}mod_mime.so
            LoadModule rewrite_module {Modules}mod_rewrite.so
            LoadModule headers_module {Modules}mod_headers.so
            TypesConfig /etc/mime.types
            DirectoryIndex index.html
            DocumentRoot {DocumentRoot}
            <Directory {DocumentRoot}>
                AllowOverride All
                Require all granted
            </Directory>
            """);
        Server = await ServerProcess.StartAsync(Port, "/usr/sbin/apache2", ["-DFOREGROUND", "-f", config]);
    }
}
