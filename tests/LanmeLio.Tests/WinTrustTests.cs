using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace LanmeLio.Tests
{
    [Collection("stand-ins")]
    public class WinTrustTests
    {
        readonly StandIns standIns;
        public WinTrustTests(StandIns standIns) { this.standIns = standIns; }

        [Fact]
        public void A_file_signed_by_GarveTo_under_a_trusted_root_passes()
        {
            SignatureInfo sig = WinTrust.Verify(standIns.SignedChecker, "GarveTo");
            Assert.True(sig.Signed && sig.Valid && sig.ChainsToExpectedSigner, sig.Note);
            Assert.Equal("CN=GarveTo", sig.SignerSubject);
            Assert.Equal(new X509Certificate2(Path.Combine(standIns.Stubs, "out", "garveto.crt")).Thumbprint, sig.Thumbprint);
        }

        [Theory]
        [InlineData("unsigned/NortaRaCheck.exe", false, false, false, "no Authenticode signature")]
        [InlineData("page.html", false, false, false, "not a signed PE file")]
        [InlineData("changed", true, false, false, "changed after signing")]
        [InlineData("other/NortaRaCheck.exe", true, true, false, "signed by 'OtherSigner', expected 'GarveTo'")]
        [InlineData("noncode/NortaRaCheck.exe", true, true, false, "not valid for code signing")]
        public void Files_that_are_not_signed_by_the_expected_signer_say_why(string file, bool signed, bool valid, bool chains, string note)
        {
            string path = Path.Combine(standIns.Www, file);
            // The changed case writes a copy of the signed checker with one image byte flipped:
            // the CMS signature still verifies, so Signed is true, but the recomputed digest no
            // longer matches, so Valid is false.
            if (file == "changed")
            {
                byte[] pe = File.ReadAllBytes(standIns.SignedChecker);
                pe[0x400] ^= 0xFF;   // a byte of the image, after signing
                File.WriteAllBytes(path, pe);
            }
            // The note is matched as a substring because some notes end with an exception message.
            SignatureInfo sig = WinTrust.Verify(path, "GarveTo");
            Assert.Equal(new[] { signed, valid, chains }, new[] { sig.Signed, sig.Valid, sig.ChainsToExpectedSigner });
            Assert.Contains(note, sig.Note);
        }
    }
}
