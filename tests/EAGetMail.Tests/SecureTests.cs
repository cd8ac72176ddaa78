/*
 * Exercises encrypted sessions against Dovecot: implicit SSL, SSL auto mode, STARTTLS, NTLM login
 * and the OnSecuring event. LargeMessage builds a message of roughly 400 KB once base64-encoded.
 * It is uploaded with Append and downloaded again, which pushes many TLS records each way. The
 * tests check the decoded attachment length. Tests that need a clean mailbox call Servers.Fill
 * first.
 */
using System.ComponentModel;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // SSL, STARTTLS and NTLM against Dovecot, through SspiNative and the secur32 stand-in.
    public class SecureTests
    {
        // a message with an attachment of a few hundred KB: many TLS records
        private static byte[] LargeMessage()
        {
            // The fixed seed makes the 300000 attachment bytes the same on every run.
            byte[] data = new byte[300000];
            new Random(7).NextBytes(data);
            // InsertLineBreaks wraps the base64 text every 76 characters, as MIME bodies expect.
            return MailTests.Bytes("From: a@example.com\nSubject: large\nMIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=b\n\n" +
                "--b\nContent-Type: text/plain\n\nsee attached\n--b\nContent-Type: application/octet-stream; name=big.bin\n" +
                "Content-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks) + "\n--b--\n");
        }

        [Fact]
        public void ImapsAppendsAndRetrievesALargeMessage()
        {
            Servers.Fill("secure");
            MailClient client = Servers.Connect(Servers.Secure(Servers.Imap4("secure"), SSLConnectType.ConnectSSL));
            byte[] large = LargeMessage();
            client.Append(client.Imap4Folders[0], large);
            // Assert.Single fails unless the mailbox holds exactly the appended message, then
            // returns it.
            Mail mail = client.GetMail(Assert.Single(client.GetMailInfos()));
            Assert.Equal("large", mail.Subject);
            // The attachment decodes back to exactly the 300000 random bytes.
            Assert.Equal(300000, mail.Attachments[0].Content.Length);
            client.Quit();
        }

        [Fact]
        public void Pop3sWithSslAutoOnItsOwnPortRetrievesALargeMessage()
        {
            Servers.Fill("secure");
            // Uploads over plain IMAP4, so only the POP3 download below runs through SSL.
            MailClient imap = Servers.Connect(Servers.Imap4("secure"));
            imap.Append(imap.Imap4Folders[0], LargeMessage());
            imap.Quit();

            MailClient client = Servers.Connect(Servers.Secure(Servers.Pop3("secure"), SSLConnectType.ConnectSSLAuto));
            MailInfo info = Assert.Single(client.GetMailInfos());
            // Size counts the encoded message, and base64 grows 300000 bytes to about 400000, so
            // it exceeds the raw length.
            Assert.True(info.Size > 300000);
            Assert.Equal(300000, client.GetMail(info).Attachments[0].Content.Length);
            client.Quit();

            // the certificate is for 127.0.0.1 alone
            MailServer other = Servers.Secure(Servers.Pop3("secure"), SSLConnectType.ConnectSSL);
            // Same POP3S port but a host name the certificate does not name.
            other.Server = "localhost";
            Win32Exception error = Assert.Throws<Win32Exception>(() => Servers.Connect(other));
            // The SSPI handshake failure comes back as Win32Exception. unchecked is needed because
            // 0x80090322 is above int.MaxValue and only fits an int as a negative value.
            Assert.Equal(unchecked((int)0x80090322), error.NativeErrorCode); // SEC_E_WRONG_PRINCIPAL
        }

        [Fact]
        public void StartTlsOnThePlainPorts()
        {
            Servers.Fill("secure", "over tls");
            // ConnectTLS keeps the plain POP3 and IMAP4 ports; the session upgrades to TLS after
            // the greeting.
            MailClient pop3 = Servers.Connect(Servers.Secure(Servers.Pop3("secure"), SSLConnectType.ConnectTLS));
            Assert.Equal(new[] { "over tls" }, Servers.Subjects(pop3));
            pop3.Quit();
            MailClient imap4 = Servers.Connect(Servers.Secure(Servers.Imap4("secure"), SSLConnectType.ConnectTLS));
            Assert.Equal(new[] { "over tls" }, Servers.Subjects(imap4));
            // Conversation holds the IMAP4 dialogue, so the explicit upgrade command shows up in
            // it.
            Assert.Contains("STARTTLS", imap4.Conversation);
            imap4.Quit();
        }

        [Fact]
        public void NtlmLogsInWithUserAndDomainUser()
        {
            // The same two MailServer objects are reused; User and AuthType are overwritten each
            // pass, giving four NTLM logins.
            foreach (MailServer server in new[] { Servers.Pop3("secure"), Servers.Imap4("secure") })
            {
                foreach (string user in new[] { "secure", "EXAMPLE\\secure" })
                {
                    server.User = user;
                    server.AuthType = ServerAuthType.AuthNTLM;
                    MailClient client = Servers.Connect(server);
                    // A listing after login shows the session is usable.
                    client.GetMailInfos();
                    client.Quit();
                }
            }
        }

        [Fact]
        public void OnSecuringFiresAndCancels()
        {
            bool fired = false;
            MailClient client = new MailClient("TryIt");
            // The handler leaves cancel false, so the handshake goes on.
            client.OnSecuring += (object sender, ref bool cancel) => fired = true;
            client.Connect(Servers.Secure(Servers.Pop3("secure"), SSLConnectType.ConnectSSL));
            client.Quit();
            Assert.True(fired);

            client = new MailClient("TryIt");
            client.OnSecuring += (object sender, ref bool cancel) => cancel = true;
            // Setting cancel aborts Connect with ClientTerminatedException before the session is
            // established.
            Assert.Throws<ClientTerminatedException>(() => client.Connect(Servers.Secure(Servers.Imap4("secure"), SSLConnectType.ConnectSSL)));
            client.Close();
        }
    }
}
