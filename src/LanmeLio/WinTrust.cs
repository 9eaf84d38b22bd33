/*
 * Checks a PE file's Authenticode signature step by step and records how far it got in a
 * SignatureInfo. It finds the certificate table through the optional header, decodes the PKCS#7
 * with SignedCms and checks the CMS signature. It then recomputes the image digest, compares it
 * with the signed one, builds the signer's chain and checks its code-signing usage and common
 * name. A failed step sets Note and returns early, so Signed, Valid and ChainsToExpectedSigner are
 * set in that order, and a later flag can only be true when the earlier ones are.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace LanmeLio
{
    // Authenticode check of a PE file with managed APIs only (runs on .NET Framework and under Mono):
    // the PKCS#7 in the certificate table, its signature, the image digest it signs, and the signer's chain.
    internal static class WinTrust
    {
        const int WinCertTypePkcsSignedData = 0x0002;

        /// <summary>
        /// Any exception, for example from reading past the end of a short file, lands in the
        /// catch, which words the Note by whether decoding had already set Signed.
        /// </summary>
        public static SignatureInfo Verify(string path, string expectedSigner)
        {
            var info = new SignatureInfo();
            try
            {
                byte[] pe = File.ReadAllBytes(path);
                // Offset 0x3C of the DOS header holds the PE header's file offset; a file under 64
                // bytes makes this read throw, which the catch reports as not a signed PE file.
                int peOffset = BitConverter.ToInt32(pe, 0x3C);
                int optional = peOffset + 4 + 20;                                    // "PE\0\0" + COFF header
                // Magic 0x20B marks PE32+, whose wider optional header fields move the data
                // directories 16 bytes further on than in PE32.
                bool pe32Plus = BitConverter.ToUInt16(pe, optional) == 0x20B;
                int checksum = optional + 64;
                // Worked example: with peOffset 0x80, optional is 152, checksum is 216, and the
                // certificate entry is 152 + 96 + 32 = 280 for PE32 or 296 for PE32+.
                int securityEntry = optional + (pe32Plus ? 112 : 96) + 4 * 8;          // data directory 4: certificate table
                int certTable = BitConverter.ToInt32(pe, securityEntry);
                int certSize = BitConverter.ToInt32(pe, securityEntry + 4);
                // This directory entry holds a file offset, not an RVA, so it is checked against
                // the file length; the long cast keeps a large offset plus size from overflowing.
                if (certTable <= 0 || certSize < 8 || (long)certTable + certSize > pe.Length)
                {
                    info.Note = "no Authenticode signature";
                    return info;
                }

                // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the PKCS#7 SignedData.
                int certLength = BitConverter.ToInt32(pe, certTable);
                // dwLength must cover at least the 8-byte WIN_CERTIFICATE header and stay inside
                // the table, since the PKCS#7 copy below is dwLength - 8 bytes long.
                if (BitConverter.ToUInt16(pe, certTable + 6) != WinCertTypePkcsSignedData || certLength < 8 || certLength > certSize)
                {
                    info.Note = "certificate table holds no PKCS#7 signature";
                    return info;
                }
                byte[] pkcs7 = new byte[certLength - 8];
                Buffer.BlockCopy(pe, certTable + 8, pkcs7, 0, pkcs7.Length);

                var cms = new SignedCms();
                cms.Decode(pkcs7);
                // Signed only means the PKCS#7 decoded; nothing has been verified yet, and only
                // the first SignerInfo is used.
                info.Signed = true;
                SignerInfo signer = cms.SignerInfos[0];
                X509Certificate2 cert = signer.Certificate;
                if (cert != null)
                {
                    info.SignerSubject = cert.Subject;
                    info.Thumbprint = cert.Thumbprint;
                }

                // CheckSignature(true) checks the CMS signature alone; the signer's chain is built
                // separately below, with revocation off.
                try { cms.CheckSignature(true); }
                catch (CryptographicException ex) { info.Note = "signature does not verify: " + ex.Message; return info; }

                // The image digest covers every byte but the checksum, the certificate table entry and the table itself.
                byte[] digest;
                // The digest algorithm is the one the signer used, found by the OID's friendly
                // name; HashAlgorithm.Create returns null for a name it does not know, hence the
                // check.
                using (HashAlgorithm hash = HashAlgorithm.Create(new Oid(signer.DigestAlgorithm.Value).FriendlyName))
                {
                    if (hash == null) { info.Note = "unsupported digest algorithm " + signer.DigestAlgorithm.Value; return info; }
                    // The four ranges assume the checksum lies before the certificate entry and
                    // that entry before the table; the final call hashes whatever follows the
                    // table.
                    hash.TransformBlock(pe, 0, checksum, null, 0);
                    hash.TransformBlock(pe, checksum + 4, securityEntry - checksum - 4, null, 0);
                    hash.TransformBlock(pe, securityEntry + 8, certTable - securityEntry - 8, null, 0);
                    hash.TransformFinalBlock(pe, certTable + certSize, pe.Length - certTable - certSize);
                    digest = hash.Hash;
                }
                byte[] content = cms.ContentInfo.Content;   // SpcIndirectDataContent, ending with the DigestInfo's digest
                // Only the tail of the signed content is compared, as long as the computed digest,
                // for example 32 bytes for SHA-256.
                if (content.Length < digest.Length || !content.Skip(content.Length - digest.Length).SequenceEqual(digest))
                {
                    info.Note = "file digest does not match the signed digest (changed after signing)";
                    return info;
                }
                // Valid means the signature verifies and the image is unchanged since signing; who
                // signed it is judged below.
                info.Valid = true;

                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;   // as WinVerifyTrust with WTD_REVOKE_NONE
                    chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);           // intermediates carried in the signature
                    // A chain that fails to build leaves Valid true but ChainsToExpectedSigner
                    // false.
                    if (!chain.Build(cert))
                    {
                        info.Note = "certificate chain does not build to a trusted root: "
                            + String.Join(", ", chain.ChainStatus.Select(s => s.Status.ToString()));
                        return info;
                    }
                }
                // A certificate with no enhanced key usage extension passes this step; only one
                // that lists usages without code signing is refused.
                var usage = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                if (usage != null && usage.EnhancedKeyUsages["1.3.6.1.5.5.7.3.3"] == null)   // no code signing usage
                {
                    info.Note = "certificate is not valid for code signing";
                    return info;
                }
                // SimpleName gives the subject's common name when there is one, compared
                // case-sensitively with expectedSigner.
                string name = cert.GetNameInfo(X509NameType.SimpleName, false);
                if (!String.Equals(name, expectedSigner, StringComparison.Ordinal))
                {
                    info.Note = "signed by '" + name + "', expected '" + expectedSigner + "'";
                    return info;
                }
                info.ChainsToExpectedSigner = true;
            }
            catch (Exception ex)
            {
                info.Note = (info.Signed ? "signature could not be checked: " : "not a signed PE file: ") + ex.Message;
            }
            return info;
        }
    }
}
