/*
 * Tests the licensing tool's list, install and activate commands by calling Program.Main with the
 * data folder set to a fresh temporary folder and the console captured. Each test checks the exit
 * code, 0 on success and -1 on a refused command, and the text the tool wrote to output or error.
 * One test builds a license that is well formed and properly signed, but with a self-signed
 * certificate made on the spot. It shows that install rejects a signer it does not expect, not
 * only a broken signature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace SAPHub.Licensing.Tests;

/// <summary>
/// Runs the licensing tool through Program.Main against a temporary data folder. The tests of this
/// class run one after another, since they redirect the console and the data folder.
/// </summary>
public class LicensingToolTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder, which
    /// Dispose deletes with its contents.
    /// </summary>
    private readonly string _dataPath = Directory.CreateTempSubdirectory("saphub-lic").FullName;

    /// <summary>
    /// The variable is set in the constructor so it is in place before Main runs; it applies to the
    /// whole process.
    /// </summary>
    public LicensingToolTests() => Environment.SetEnvironmentVariable("SAPHUB_DATA_PATH", _dataPath);

    public void Dispose() => Directory.Delete(_dataPath, true);

    private static async Task<(int ExitCode, string Out, string Error)> Run(params string[] args)
    {
        // The previous writers are kept and put back in finally, so a failing run does not leave
        // the console redirected for later tests.
        var (stdOut, stdErr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdOut);
            Console.SetError(stdErr);
        }
    }

    [Fact]
    public async Task List_without_licenses_says_none_are_installed()
    {
        var (exitCode, output, _) = await Run("list");

        Assert.Equal(0, exitCode);
        Assert.Contains("No SAP System licenses installed.", output);
    }

    [Fact]
    public async Task List_check_lists_and_checks_each_system_license()
    {
        // A file named SAP_ABC.lic is listed as system ABC even though it holds no signed license,
        // and checking it does not make the command fail.
        File.WriteAllText(Path.Combine(_dataPath, "SAP_ABC.lic"), "not signed");

        var (exitCode, output, _) = await Run("list", "--check");

        Assert.Equal(0, exitCode);
        Assert.Contains("  - System ABC", output);
        Assert.Contains("Checking validity of installed licenses:", output);
    }

    [Fact]
    public async Task Install_refuses_a_license_signed_by_another_signer()
    {
        var file = Path.Combine(_dataPath, "foreign.lic");
        File.WriteAllText(file, SignedLicense("<CustomerNo>4711</CustomerNo>"));

        var (exitCode, _, error) = await Run("install", file);

        Assert.Equal(-1, exitCode);
        Assert.Contains($"File '{file}' is not a valid license file.", error);
        // A refused file must not be copied into the data folder as customer_license.lic.
        Assert.False(File.Exists(Path.Combine(_dataPath, "customer_license.lic")));
    }

    [Fact]
    public async Task Install_of_a_missing_file_asks_for_a_valid_filename()
    {
        var (exitCode, _, error) = await Run("install", Path.Combine(_dataPath, "missing.lic"));

        Assert.Equal(-1, exitCode);
        Assert.Contains("Please provide a valid filename", error);
    }

    [Fact]
    public async Task Activate_refuses_a_sysid_that_is_not_three_characters()
    {
        var (exitCode, _, error) = await Run("activate", "AB");

        Assert.Equal(-1, exitCode);
        Assert.Contains("Please provide a valid SAP System id.", error);
    }

    [Fact]
    public async Task Activate_without_activation_license_says_one_is_required()
    {
        // A three-character id in lower case passes the id check, so the error comes from the
        // missing activation license.
        var (exitCode, _, error) = await Run("activate", "abc", "--temp");

        Assert.Equal(-1, exitCode);
        Assert.Contains("This commands requires a existing customer activation license.", error);
    }

    // A well-formed signed license of this product, signed with a throwaway certificate made here.
    private static string SignedLicense(string properties)
    {
        // A new 2048-bit RSA key and a certificate valid from a day before to a day after now, so
        // the certificate is within its validity period when the test runs.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Not the issuer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        var doc = new XmlDocument { PreserveWhitespace = true };
        // The doubled braces in the interpolated string produce literal braces around the product
        // GUID.
        doc.LoadXml($"<License Product=\"{{2EC42374-A1D0-4A5B-B983-F0BA4BDC494F}}\">{properties}</License>");

        var signedXml = new SignedXml(doc) { SigningKey = key };
        var reference = new Reference("");
        // The empty reference URI with the enveloped transform signs the whole document except the
        // Signature element, which is appended to the root afterwards.
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo = new KeyInfo();
        // The certificate is embedded in KeyInfo, so the signature verifies against it, and the
        // tool must still decide whether to accept that signer.
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
        return doc.OuterXml;
    }
}
