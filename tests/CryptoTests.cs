using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Security.Cryptography;
using Mono.Security.Protocol.Ntlm;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxException;
using Xunit;

public class CryptoTests
{
    static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    // MS-NLMP 4.2.4: user "User", domain "Domain", password "Password", its CHALLENGE_MESSAGE
    // (server challenge 0123456789abcdef, target info Domain/Server) and NTOWFv2.
    static readonly byte[] Challenge = Hex("4e544c4d53535000 02000000 0c000c00 38000000 33828ae2 0123456789abcdef 0000000000000000 24002400 44000000 060070170000000f"
        + "530065007200760065007200 02000c00 44006f006d00610069006e00 01000c00 530065007200760065007200 00000000");
    static readonly byte[] NtowfV2 = Hex("0c868a403bfd7a93a3001ef22ef02e3f");

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)]
    public void ClientAndServerAgreeOnEachSuiteAndDecryptEachOther(int index)
    {
        var factory = new CryptoV6Factory(null, null);
        ICryptoV6 server = factory.Create(), client = factory.Create();
        server.InitializeServerSession(out var initiate, out var suites);
        Assert.Equal(5, suites.Length);
        client.InitializeClientSessionWithCredentials(initiate, BitConverter.GetBytes(suites[index]), "secret", out var respond, out var credentials, out var suite);
        Assert.Equal(suites[index], suite);
        server.FinalizeServerSession(respond, credentials, suite, "secret", out var accepted);
        Assert.True(accepted);
        client.FinalizeClientSession(accepted);

        byte[] plain = Encoding.ASCII.GetBytes("a message longer than one cipher block, sent in two parts");
        foreach (var (from, to) in new[] { (client, server), (server, client) })
        {
            byte[] cipher = new byte[plain.Length], back = new byte[plain.Length];
            from.Encrypt(plain, 0, 20, cipher, 0);
            from.Encrypt(plain, 20, plain.Length - 20, cipher, 20);
            Assert.NotEqual(plain, cipher);
            to.Decrypt(cipher, back);
            Assert.Equal(plain, back);
        }
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        var factory = new CryptoV6Factory(null, null);
        ICryptoV6 server = factory.Create(), client = factory.Create();
        server.InitializeServerSession(out var initiate, out var suites);
        byte[] offered = suites.SelectMany(BitConverter.GetBytes).ToArray();
        client.InitializeClientSessionWithCredentials(initiate, offered, "guess", out var respond, out var credentials, out var suite);
        server.FinalizeServerSession(respond, credentials, suite, "secret", out var accepted);
        Assert.False(accepted);
    }

    [Fact]
    public void NtlmV2ResponsesMatchMsNlmp()
    {
        Assert.Equal(NtowfV2, ChallengeResponse2Prx.NTOWFv2("Domain", "User", "Password"));
        ChallengeResponse2Prx.GetResponses(new Type2Message(Challenge), "Domain", "User", "Password", Hex("aaaaaaaaaaaaaaaa"), 0,
            out var lm, out var ntlm, out var sessionBaseKey);
        Assert.Equal(Hex("86c35097ac9cec102554764a57cccc19aaaaaaaaaaaaaaaa"), lm);
        Assert.Equal(Hex("68cd0ab851e51c96aabc927bebef6a1c"), ntlm.Take(16));
        Assert.Equal(Hex("8de40ccadbc14a82f15cb0ad0de95ca3"), sessionBaseKey);
    }

    [Fact]
    public void NtlmV2SigningMatchesMsNlmp()
    {
        // MS-NLMP 4.2.4.4: exported session key 55..55, signing key, and the sealed "Plaintext"
        // with its checksum under the published sealing key.
        ChallengeResponse2Prx.CalculateNTLM2SigningSubkeys(Enumerable.Repeat((byte)0x55, 16).ToArray(), out var clientKey, out _);
        Assert.Equal(Hex("4788dc861b4782f35d43fd98fe1a2d39"), clientKey);
        byte[] plaintext = Encoding.Unicode.GetBytes("Plaintext");
        byte[] signature = new NTLM2SigningPrx(clientKey).Sign(plaintext);
        using var rc4 = new ARC4Managed { Key = Hex("59f600973cc4960a25480a7c196e4c58") };
        Assert.Equal(Hex("54e50165bf1936dc996020c1811b0f06fb5f"), rc4.TransformFinalBlock(plaintext, 0, plaintext.Length));
        Assert.Equal(Hex("7fb38ec5c55d4976"), rc4.TransformFinalBlock(signature, 4, 8));
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, signature.Take(4));
    }

    [Fact]
    public void CryptoV6NtlmV2AuthenticatesAndSigns()
    {
        ICryptoV6 crypto = new CryptoV6Factory(null, null).Create();
        crypto.NTLMv2Initialize("User", "Domain", "Password");
        Assert.Throws<ProxySecurityException>(() => crypto.NTLMv2Sign(new byte[1]));
        crypto.NTLMv2GetType1Message();
        byte[] type3 = crypto.NTLMv2GetType3Message(Challenge);

        // The NTLMv2 response proves the MS-NLMP key of User/Domain/Password.
        byte[] nt = type3.Skip(BitConverter.ToInt32(type3, 24)).Take(BitConverter.ToUInt16(type3, 20)).ToArray();
        using var hmac = new HMACMD5(NtowfV2);
        byte[] proof = hmac.ComputeHash(Hex("0123456789abcdef").Concat(nt.Skip(16)).ToArray());
        Assert.Equal(proof, nt.Take(16));

        ChallengeResponse2Prx.CalculateNTLM2SigningSubkeys(hmac.ComputeHash(proof), out var clientKey, out var serverKey);
        byte[] message = Encoding.ASCII.GetBytes("status");
        Assert.Equal(new NTLM2SigningPrx(clientKey).Sign(message), crypto.NTLMv2Sign(message));
        var server = new NTLM2SigningPrx(serverKey);
        Assert.True(crypto.NTLMv2CheckSign(message, server.Sign(message)));
        Assert.False(crypto.NTLMv2CheckSign(Encoding.ASCII.GetBytes("statuS"), server.Sign(message)));
    }
}
