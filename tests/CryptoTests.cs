using System;
using System.Text;
using Proxy.Mono.Transport.Security;
using Xunit;

public class CryptoTests
{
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
}
