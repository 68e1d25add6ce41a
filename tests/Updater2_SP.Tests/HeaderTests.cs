/*
 * Checks the two authentication headers AlririoHTTP builds. Each ends in ten uppercase hex digits,
 * the first five SHA-1 bytes over the rest of the header plus a suffix. Sha1Hex5 recomputes them.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Updater2_SP;
using Xunit;

namespace Updater2_SP.Tests
{
    public class HeaderTests
    {
        private static string Sha1Hex5(string s)
        {
            byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(s));
            return BitConverter.ToString(hash, 0, 5).Replace("-", "");
        }

        [Fact]
        public void UserAgentIsVersionHandCodeAndHash()
        {
            string ua = AlririoHTTP.BuildStr_UserAgent_V2("ALU_3.01.0001");
            Assert.Matches("^ALU_3\\.01\\.0001_1[0-9A-F]{8}[0-9A-F]{10}$", ua);
            string body = ua.Substring(0, ua.Length - 10);
            Assert.Equal(Sha1Hex5(body + "*ALU"), ua.Substring(ua.Length - 10));

            // An empty version falls back to ALU_2.00.3007.
            Assert.StartsWith("ALU_2.00.3007_1", AlririoHTTP.BuildStr_UserAgent_V2(""));
        }

        [Fact]
        public void AlririoIsXmlHashRandomCodeAndHash()
        {
            string xmlHash = "DA39A3EE5E6B4B0D3255BFEF95601890AFD80709";
            string alririo = AlririoHTTP.BuildStr_Alririo_V2(xmlHash, "SN123", "1");
            Assert.Matches("^1" + xmlHash + "[0-9A-F]{7}[0-9A-F]{10}$", alririo);
            // The seven-digit random code starts at offset 41, after "1" and the 40-character
            // hash.
            string random = alririo.Substring(41, 7);
            Assert.Equal(Sha1Hex5("1" + xmlHash + random + "SN123" + "1"), alririo.Substring(48));
        }
    }
}
