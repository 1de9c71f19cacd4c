namespace CalvaNix.Core;

/// <summary>
/// The product's own name and details, said once instead of once per file.
/// </summary>
public static class ProductInfo
{
    /// <summary>
    /// Renaming this leaves DataFolderName, and so the existing data folder, unchanged.
    /// </summary>
    public const string Name = "BugOut Backup";

    /// <summary>The product's one-line pitch.</summary>
    public const string Tagline = "Your sites. Your drive. Before your host decides otherwise.";

    /// <summary>The product's domain.</summary>
    public const string Domain = "product.example";

    /// <summary>
    /// The company behind the product, for signing and licensing.
    /// </summary>
    public const string Company = "Sample Vendor Inc.";

    /// <summary>
    /// The data folder's name — not derived from <see cref="Name"/>.
    /// </summary>
    public const string DataFolderName = "CalvaNix";

    /// <summary>Where support is reached through the contact page.</summary>
    public const string SupportUrl = "https://vendor.example/contact/";

    /// <summary>Direct email support route printed alongside the contact page.</summary>
    public const string SupportEmail = "support@vendor.example";

    /// <summary>
    /// Written out in full rather than built from Domain, so each must be changed by hand if Domain
    /// changes.
    /// </summary>
    public const string TermsUrl = "https://product.example/terms.html";

    public const string PrivacyUrl = "https://product.example/privacy.html";

    /// <summary>
    /// The name of the third-party notices file.
    /// </summary>
    public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";
}
