/*
 * Turns raw license bytes into a parsed License in three steps: it loads them as XML, checks the
 * embedded XML signature and the chain of the signing certificate, and flattens the child elements
 * of one License element into key="value" lines. The chain check uses certificates from an
 * embedded resource, kept only when the first matching root has a fixed thumbprint, and the last
 * chain element must be one of them. Parse returns the input unchanged when the data isn't XML or
 * verification fails, and returns null when the signed document lacks the expected element.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace SAPHub.Licensing;

internal static class LicenseExtensions
{
    public static License Parse(this License license)
    {
        try
        {
            var xmlLicenseDoc = new XmlDocument { PreserveWhitespace = true };
            // Encoding.Default is UTF-8 on .NET Core and later. PreserveWhitespace keeps the text
            // exactly as it was signed, because changed whitespace would break the signature
            // digest.
            xmlLicenseDoc.LoadXml(Encoding.Default.GetString(license.LicenseData));

            // Verify the XML signature
            if (!VerifyXmlWithBuildInSignature(xmlLicenseDoc))
                return license;

            // Only the License element whose Product attribute equals this fixed value is read,
            // and the first match in document order is the one used.
            var licenseElement = xmlLicenseDoc.SelectSingleNode("//License[@Product='{2EC42374-A1D0-4A5B-B983-F0BA4BDC494F}']");
            if (licenseElement == null)
                return null;

            var licenseData = new StringBuilder();
            // Only element children become properties, so text and comment nodes are dropped; for
            // example, <CustomerNo>123</CustomerNo> becomes the line CustomerNo="123".
            foreach(var element in licenseElement.ChildNodes.Cast<object>()
                                .Select(childNode => childNode as XmlElement)
                                .Where(element => element != null))
            {
                if (element == null)
                    continue;

                licenseData.Append($"{element.Name}=\"{element.InnerText}\"");
                licenseData.Append('\n');
            }

            // The new License keeps the original signed bytes in LicenseData alongside the parsed
            // properties.
            return new License(license.LicenseData, licenseData.ToString());
        }
        catch
        {
            //Probably not in XML format, do nothing
        }

        // Reached when loading, verification or property building throws, including VerifyXml's
        // CryptographicException for a document with no signature or with several.
        return license;
    }

    /// <summary>
    /// First checks the signature against the certificate carried in the document, then builds that
    /// certificate's chain with the embedded issuers as an extra store. A failed build is tolerated
    /// only when the single remaining status is UntrustedRoot, meaning the root is absent from the
    /// machine store. Acceptance then needs at least two chain elements and a last element whose
    /// thumbprint is among the embedded issuers.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    private static bool VerifyXmlWithBuildInSignature(XmlDocument doc)
    {
        var allowedIssuer = GetSoftwareSingingIssuers();
        var verifyXml = VerifyXml(doc, out var certificate);


        if (!verifyXml)
        {
            return false;
        }

        var allowedIssuerChain = new X509Chain();
        allowedIssuerChain.ChainPolicy.ExtraStore.AddRange(allowedIssuer);
        // Expired or not-yet-valid certificates do not fail the chain, and no revocation lookup is
        // made.
        allowedIssuerChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid;
        allowedIssuerChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (certificate != null)
        {
            verifyXml = allowedIssuerChain.Build(certificate);
        }

        if (!verifyXml)
        {
            // Time-related statuses are dropped because the flags above ignore them, and any other
            // status, or more than one status, rejects the license.
            var chainStatus = allowedIssuerChain.ChainStatus.Where(x =>
                    x.Status != X509ChainStatusFlags.NotTimeValid &&
                    x.Status != X509ChainStatusFlags.NotTimeNested
                ).ToArray(); ;
            if(chainStatus.Length != 1 || chainStatus.First().Status != X509ChainStatusFlags.UntrustedRoot)
                return false;
        }

        // A chain with a single element, such as a self-signed leaf, is rejected even if its
        // thumbprint were listed.
        if (allowedIssuerChain.ChainElements.Count > 1)
        {
            var issuer = allowedIssuerChain.ChainElements[allowedIssuerChain.ChainElements.Count - 1].Certificate;
            var allowed = allowedIssuer.Any(allowedIssuer => issuer.Thumbprint == allowedIssuer.Thumbprint);
            if (allowed)
            {
                return true;
            }
        }

        allowedIssuerChain.Reset();

        return false;

    }

    /// <summary>
    /// Requires exactly one element named Signature anywhere in the document and otherwise throws
    /// CryptographicException. The certificate used is the first one in the last X509Data clause
    /// that has any, and the signature must verify with that certificate's RSA public key; finding
    /// no certificate gives false.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    private static bool VerifyXml(XmlDocument doc, out X509Certificate2 certificate)
    {
        if (doc == null)
            throw new ArgumentNullException("doc");

        var xmlDigitalSignature = new SignedXml(doc);

        if (doc.GetElementsByTagName("Signature").Count <= 0)
            throw new CryptographicException("Verification failed: No Signature was found in the document.");

        if (doc.GetElementsByTagName("Signature").Count >= 2)
            throw new CryptographicException("Verification failed: More that one signature was found for the document.");

        //Load Xml Digital Signature
        var signature = doc.GetElementsByTagName("Signature")[0];
        xmlDigitalSignature.LoadXml((XmlElement)signature);

        certificate = null;

        foreach (KeyInfoX509Data x509Data in xmlDigitalSignature.KeyInfo.OfType<KeyInfoX509Data>().Where(clause => clause.Certificates.Count > 0))
        {
            certificate = (X509Certificate2)x509Data.Certificates[0];

        }

        return certificate != null && xmlDigitalSignature.CheckSignature(certificate.PublicKey.GetRSAPublicKey());
    }



    /// <summary>
    /// Loads the certificates from the embedded resource and keeps them only if the first
    /// certificate whose issuer name matches the first loaded certificate's issuer has the fixed
    /// thumbprint. Otherwise it returns an empty collection, which makes the thumbprint comparison
    /// in VerifyXmlWithBuildInSignature reject every license.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    private static X509Certificate2Collection GetSoftwareSingingIssuers()
    {
        var allowedIssuers = new X509Certificate2Collection();
        allowedIssuers.Import(Properties.Resources.Certificate);
        if (allowedIssuers.Count == 0)
            return new X509Certificate2Collection();

        var roots = allowedIssuers.Find(X509FindType.FindByIssuerDistinguishedName, allowedIssuers[0].IssuerName.Name, false);

        if (roots.Count == 0 || roots[0].Thumbprint != "803E17490C42AB0F351AB8DE23CF812977BB9FA5")
            return new X509Certificate2Collection();

        return allowedIssuers;
    }
}
