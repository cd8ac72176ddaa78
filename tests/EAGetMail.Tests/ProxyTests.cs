/*
 * Reads one seeded message through SOCKS4, SOCKS5 and HTTP CONNECT proxies, over POP3, IMAP4 and
 * SSL. xUnit builds a new instance for every test, so the constructor reseeds the "proxy" INBOX
 * each time. ReadThrough then connects, collects the subjects and quits. Servers.Proxy resolves
 * each proxy port from an environment variable and falls back to the number given.
 */
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // Connecting through SOCKS4, SOCKS5 (Dante) and HTTP CONNECT (Squid) proxies to Dovecot.
    public class ProxyTests
    {
        /// <summary>
        /// The proxy account; tests that authenticate pass Servers.Password with it.
        /// </summary>
        private const string ProxyUser = "eagproxy";

        /// <summary>
        /// Returns the subjects in list order; with one seeded message that is a single "through a
        /// proxy".
        /// </summary>
        private static string[] ReadThrough(MailServer server)
        {
            MailClient client = Servers.Connect(server);
            string[] subjects = Servers.Subjects(client);
            client.Quit();
            return subjects;
        }

        public ProxyTests()
        {
            Servers.Fill("proxy", "through a proxy");
        }

        [Fact]
        public void Socks4ByHostNameAndAddress()
        {
            MailServer byName = Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Socks4, "SOCKS_PORT", 11080);
            // The first read asks the proxy for the target by the host name "localhost"; the
            // second keeps Servers.Host, the address 127.0.0.1.
            byName.Server = "localhost";
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(byName));
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Imap4("proxy"), SocksProxyProtocol.Socks4, "SOCKS_PORT", 11080)));
        }

        [Fact]
        public void Socks5WithAndWithoutCredentials()
        {
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Socks5, "SOCKS_PORT", 11080)));
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Imap4("proxy"), SocksProxyProtocol.Socks5, "SOCKS_PORT", 11080, ProxyUser, Servers.Password)));
            MailServer byIpv6 = Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Socks5, "SOCKS_PORT", 11080);
            // Asks the SOCKS5 proxy for the IPv6 loopback target instead of 127.0.0.1.
            byIpv6.Server = "::1";
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(byIpv6));
            MailServer wrong = Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Socks5, "SOCKS_PORT", 11080, ProxyUser, "wrong");
            // A proxy login failure surfaces as ProxyServerException, not as a mail server error.
            Assert.Throws<ProxyServerException>(() => Servers.Connect(wrong));
        }

        [Fact]
        public void HttpConnectWithoutBasicAndNtlmAuthentication()
        {
            // Three separate proxy ports: plain CONNECT without login, Basic authentication and
            // NTLM, each with the same account.
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Http, "HTTP_PROXY_PORT", 13128)));
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Imap4("proxy"), SocksProxyProtocol.Http, "HTTP_BASIC_PORT", 13129, ProxyUser, Servers.Password)));
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Http, "HTTP_NTLM_PORT", 13130, ProxyUser, Servers.Password)));
            ProxyServerException refused = Assert.Throws<ProxyServerException>(() => Servers.Connect(Servers.Proxy(Servers.Pop3("proxy"), SocksProxyProtocol.Http, "HTTP_BASIC_PORT", 13129)));
            // Without credentials the Basic proxy answers 407, the HTTP status for proxy
            // authentication required, and ErrorCode carries it.
            Assert.Equal(407, refused.ErrorCode);
        }

        [Fact]
        public void SslThroughAProxy()
        {
            // Secure runs before Proxy, so the target is already the IMAPS or POP3S port and SSL
            // runs inside the proxy tunnel.
            MailServer socks = Servers.Proxy(Servers.Secure(Servers.Imap4("proxy"), SSLConnectType.ConnectSSL), SocksProxyProtocol.Socks5, "SOCKS_PORT", 11080);
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(socks));
            MailServer http = Servers.Proxy(Servers.Secure(Servers.Pop3("proxy"), SSLConnectType.ConnectSSL), SocksProxyProtocol.Http, "HTTP_PROXY_PORT", 13128);
            Assert.Equal(new[] { "through a proxy" }, ReadThrough(http));
        }
    }
}
