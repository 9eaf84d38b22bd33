using Xunit;

namespace LanmeLio.Tests
{
    public class LaunchPayloadTests
    {
        [Fact]
        public void A_payload_made_with_the_key_and_IV_gives_its_url_back_trimmed()
        {
            string reason;
            // The rcu value carries spaces at both ends, which the returned URL must not.
            string url = LaunchPayload.GetDownloadUrl(StandIns.Encrypt("{\"v\":1,\"rcu\":\" https://cdn.garveto.in/NortaRaCheck.exe \"}"), out reason);
            Assert.Equal("https://cdn.garveto.in/NortaRaCheck.exe", url);
            Assert.Null(reason);
        }

        // A payload is either given as it is (raw) or as the plaintext that is encrypted with the program's key.
        [Theory]
        [InlineData(" ", null, "empty payload")]
        [InlineData(null, null, "payload too long (8193 chars)")]
        [InlineData("not*base64", null, "payload is not base64")]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAA==", null, "payload could not be decrypted (wrong key or corrupted)")]
        [InlineData(null, "rcu=https://cdn.garveto.in/a.exe", "decrypted payload is not JSON")]
        [InlineData(null, "{\"v\":1,\"rcu\":\"  \"}", "decrypted payload has no 'rcu' download URL")]
        public void Each_bad_payload_gives_no_url_and_its_reason(string raw, string plaintext, string expected)
        {
            // With raw and plaintext both null, the payload becomes 8193 'A' characters, the
            // length the expected reason quotes; the other raw cases are passed as they are.
            string payload = plaintext != null ? StandIns.Encrypt(plaintext) : raw ?? new string('A', 8193);
            string reason;
            Assert.Null(LaunchPayload.GetDownloadUrl(payload, out reason));
            Assert.Equal(expected, reason);
        }
    }
}
