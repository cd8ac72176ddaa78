/*
 * Checks the POP3 client on a plain connection: listing, retrieval, header-only reads, login
 * types, deletion and refused calls. Each test first reseeds the user's INBOX through IMAP4 with
 * Servers.Fill or Append. It then reads that mailbox back over POP3, so the expected order and
 * count come from the seeding.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // POP3 against Dovecot, plain connection.
    public class Pop3Tests
    {
        [Fact]
        public void UserPassListsAndRetrieves()
        {
            Servers.Fill("pop", "first", "second");
            MailClient imap = Servers.Connect(Servers.Imap4("pop"));
            // Adds a third message through IMAP4 whose body lines start with dots, so retrieval
            // must undo POP3's dot-stuffing and hand the dots back unchanged.
            imap.Append(imap.Imap4Folders.First(f => f.Name == "INBOX"), Servers.Message("dots", ".one\n..two\nend"));
            imap.Quit();
            MailClient client = Servers.Connect(Servers.Pop3("pop"));
            MailInfo[] infos = client.GetMailInfos();
            Assert.Equal(3, infos.Length);
            // infos[2] is the appended message, after "first" and "second". Only the line endings
            // change, from LF to CRLF, and TrimEnd drops the trailing newline that Message adds.
            Assert.Equal(".one\r\n..two\r\nend", client.GetMail(infos[2]).TextBody.TrimEnd());
            // POP3 message numbers start at 1.
            Assert.Equal(1, infos[0].Index);
            Assert.True(infos[0].Size > 100);
            Assert.NotEqual(infos[0].UIDL, infos[1].UIDL);
            Assert.Equal("second", client.GetMail(infos[1]).Subject);
            // GetMailHeader returns raw bytes. "Hello" is Message's default body, so its absence
            // shows that no body came with the header.
            string header = Encoding.ASCII.GetString(client.GetMailHeader(infos[0]));
            Assert.Contains("Subject: first\r\n", header);
            Assert.DoesNotContain("Hello", header);
            client.Quit();
        }

        [Fact]
        public void ApopLogsIn()
        {
            Servers.Fill("pop", "apop");
            MailServer server = Servers.Pop3("pop");
            // The test is named for APOP; it sets AuthCRAM5 on a POP3 server and expects the login
            // and the read to succeed.
            server.AuthType = ServerAuthType.AuthCRAM5;
            MailClient client = Servers.Connect(server);
            Assert.Equal(new[] { "apop" }, Servers.Subjects(client));
            client.Quit();
        }

        [Fact]
        public void DeleteTakesEffectOnQuitAndNotOnReset()
        {
            Servers.Fill("pop", "one", "two", "three");
            MailClient client = Servers.Connect(Servers.Pop3("pop"));
            client.Delete(client.GetMailInfos()[0]);
            // Reset clears the deletion mark before QUIT, so after ReConnect all three messages
            // are still listed.
            client.Reset();
            client.ReConnect();
            Assert.Equal(3, client.GetMailInfos().Length);
            client.Delete(client.GetMailInfos()[0]);
            // Quit commits this second deletion, and the new session sees only "two" and "three".
            client.Quit();

            client = Servers.Connect(Servers.Pop3("pop"));
            Assert.Equal(new[] { "two", "three" }, Servers.Subjects(client));
            client.Quit();
        }

        [Fact]
        public void WrongPasswordAndImap4CallsAreRefused()
        {
            MailServer server = Servers.Pop3("pop");
            server.Password = "wrong";
            Assert.Throws<MailServerException>(() => Servers.Connect(server));

            MailClient client = Servers.Connect(Servers.Pop3("pop"));
            // Expunge is an IMAP4 call, so on a POP3 session it throws.
            Assert.Throws<MailServerException>(() => client.Expunge());
            client.Quit();
        }
    }
}
