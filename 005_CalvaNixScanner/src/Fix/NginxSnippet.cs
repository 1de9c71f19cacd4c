using CalvaNix.Scanner.Patterns;

namespace CalvaNix.Scanner.Fix;

/// <summary>
/// The snippet that has to go in for a finding about an Nginx server, which reads no <c>.htaccess</c> and so cannot be made safe by this tool.
///
/// Nginx refuses any request whose path ends in a leftover pattern and returns 403. The regular expression below covers, in one piece, what <see cref="CalvaNix.Scanner.Patterns.LeftoverPatterns" /> finds. It is shown as text and never applied: the operator adds it to their own server configuration.
/// </summary>
public static class NginxSnippet
{
    /// <summary>
    /// The snippet to add to a server block, with the domain named in the comment.
    /// </summary>
    /// <param name="domain">The site's domain.</param>
    public static string For(string domain)
    {
        // The pattern is the .htaccess rule's own, so nginx and Apache refuse the same names.
        return $$"""
            # BugOut Backup: never serve backup, old, log, sql or env files on {{domain}}
            # Put this inside the server block for the site, then: nginx -t && systemctl reload nginx
            location ~ "{{HtaccessBlockRule.FilesMatch}}" {
                return 403;
            }
            """ + "\n";
    }
}
