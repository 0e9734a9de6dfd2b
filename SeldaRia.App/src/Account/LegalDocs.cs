namespace SeldaRia.App.Account;

/// <summary>What each legal document is called and where it lives on the website of the server in use.</summary>
public static class LegalDocs
{
    public static readonly LegalDoc[] All = [LegalDoc.Terms, LegalDoc.Privacy, LegalDoc.AcceptableUse, LegalDoc.Copyright];

    public static string Glyph(LegalDoc doc) => doc switch
    {
        LegalDoc.Terms => "\uE8A5",
        LegalDoc.Privacy => "\uE72E",
        LegalDoc.AcceptableUse => "\uE946",
        _ => "\uE8D7",
    };

    public static string Title(LegalDoc doc) => doc switch
    {
        LegalDoc.Terms => "Terms of Service",
        LegalDoc.Privacy => "Privacy Policy",
        LegalDoc.AcceptableUse => "Acceptable Use Policy",
        _ => "Copyright Policy",
    };

    public static string Slug(LegalDoc doc) => doc switch
    {
        LegalDoc.Terms => "terms",
        LegalDoc.Privacy => "privacy",
        LegalDoc.AcceptableUse => "acceptable-use",
        _ => "copyright",
    };

    /// <summary>The page on the website.</summary>
    public static Uri PublicUrl(LegalDoc doc) => new(AppModel.Shared.Api.WebOrigin, "/legal/" + Slug(doc));

    /// <summary>The same page without the site's header and footer, for the in-app window.</summary>
    public static Uri EmbedUrl(LegalDoc doc) => new(AppModel.Shared.Api.WebOrigin, "/legal/" + Slug(doc) + "?embed=1");
}
