/*
 * Holds build version details as public static string fields, each a separate piece of version
 * information about the assembly. Even numeric values such as the commit count are kept as text,
 * so readers print or compare them as strings. LicenseCheckService.GetProductVersion looks up this
 * type and its Major field through reflection, by name.
 */
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
internal static class GitVersionInformation
{
    /// <summary>
    /// GetProductVersion reads Major by its field name, so renaming this field changes what that
    /// lookup finds.
    /// </summary>
    public static string Major = "2";
    public static string Minor = "1";
    public static string Patch = "2";
    public static string PreReleaseTag = "";
    public static string PreReleaseTagWithDash = "";
    public static string PreReleaseLabel = "";
    public static string PreReleaseLabelWithDash = "";
    public static string PreReleaseNumber = "";
    public static string WeightedPreReleaseNumber = "60000";
    public static string BuildMetaData = "";
    public static string BuildMetaDataPadded = "";
    /// <summary>
    /// FullBuildMetaData joins the branch and the commit id, and InformationalVersion is the
    /// semantic version followed by '+' and this same metadata.
    /// </summary>
    public static string FullBuildMetaData = "Branch.tags-v2.1.2.Sha.528f263a3bab6442c652d0fe4acf543960f68800";
    public static string MajorMinorPatch = "2.1.2";
    public static string SemVer = "2.1.2";
    public static string LegacySemVer = "2.1.2";
    public static string LegacySemVerPadded = "2.1.2";
    public static string AssemblySemVer = "2.1.2.0";
    public static string AssemblySemFileVer = "2.1.2.0";
    public static string FullSemVer = "2.1.2";
    public static string InformationalVersion = "2.1.2+Branch.tags-v2.1.2.Sha.528f263a3bab6442c652d0fe4acf543960f68800";
    public static string BranchName = "tags/v2.1.2";
    public static string EscapedBranchName = "tags-v2-1-2";
    public static string Sha = "528f263a3bab6442c652d0fe4acf543960f68800";
    public static string ShortSha = "528f263";
    public static string NuGetVersionV2 = "2.1.2";
    public static string NuGetVersion = "2.1.2";
    public static string NuGetPreReleaseTagV2 = "";
    public static string NuGetPreReleaseTag = "";
    public static string VersionSourceSha = "528f263a3bab6442c652d0fe4acf543960f68800";
    public static string CommitsSinceVersionSource = "0";
    /// <summary>
    /// This is the commit count padded with zeros to four digits, so 0 becomes 0000.
    /// </summary>
    public static string CommitsSinceVersionSourcePadded = "0000";
    public static string UncommittedChanges = "0";
    public static string CommitDate = "2026-03-30";
}
