/*
 * Holds the shared endpoints and setup steps for the server tests. Pop3 and Imap4 build a
 * MailServer for a user at 127.0.0.1. Secure and Proxy change that same object and return it, so
 * calls chain, as in Proxy(Secure(Imap4(u), t), ...). Fill resets a user's INBOX through IMAP4
 * before a test. Every test shares one set of servers and mailboxes, so the assembly attribute
 * turns off parallel test runs; otherwise two tests could reseed the same INBOX at once.
 */
using System.Text;
using EAGetMail;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EAGetMail.Tests
{
    // Where the servers that tests/servers.sh starts listen, and the calls that every server test begins with.
    internal static class Servers
    {
        public const string Host = "127.0.0.1";
        /// <summary>
        /// Pop3 and Imap4 give this password to every user they build.
        /// </summary>
        public const string Password = "secret";
        public const string QuotedPassword = "a \"b\" c\\d"; // the user "quoted" has it

        /// <summary>
        /// An unset or empty variable gives the fallback; for example, POP3_PORT unset gives 11110.
        /// A non-numeric value makes int.Parse throw.
        /// </summary>
        public static int Port(string name, int fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : int.Parse(value);
        }

        public static MailServer Pop3(string user)
        {
            MailServer server = new MailServer(Host, user, Password, ServerProtocol.Pop3);
            server.Port = Port("POP3_PORT", 11110);
            return server;
        }

        public static MailServer Imap4(string user)
        {
            MailServer server = new MailServer(Host, user, Password, ServerProtocol.Imap4);
            server.Port = Port("IMAP4_PORT", 11143);
            return server;
        }

        // POP3S or IMAPS: SSL from the first byte, on their own ports
        public static MailServer Secure(MailServer server, SSLConnectType type)
        {
            server.SSLConnection = true;
            server.SSLType = type;
            // ConnectTLS upgrades on the plain port, so only the other SSL types move to the
            // dedicated ports.
            if (type != SSLConnectType.ConnectTLS)
            {
                // Any protocol other than POP3 gets the IMAPS port.
                server.Port = server.Protocol == ServerProtocol.Pop3 ? Port("POP3S_PORT", 11995) : Port("IMAPS_PORT", 11993);
            }
            return server;
        }

        /// <summary>
        /// Callers that pass no credentials leave the proxy user and password as empty strings.
        /// </summary>
        public static MailServer Proxy(MailServer server, SocksProxyProtocol protocol, string portName, int port, string user = "", string password = "")
        {
            server.ProxyProtocol = protocol;
            server.SocksProxyServer = Host;
            server.SocksProxyPort = Port(portName, port);
            server.SocksProxyUser = user;
            server.SocksProxyPassword = password;
            return server;
        }

        public static MailClient Connect(MailServer server)
        {
            // Every call makes a new client, so each connection has its own session and
            // Conversation.
            MailClient client = new MailClient("TryIt");
            client.Connect(server);
            return client;
        }

        public static byte[] Message(string subject, string body = "Hello")
        {
            // A fresh Guid in Message-ID keeps messages with the same subject distinct. The Date
            // is fixed, so only the ID and subject vary.
            return MailTests.Bytes("From: Sender <sender@example.com>\nTo: tester@example.com\nSubject: " + subject +
                "\nDate: Tue, 03 Dec 2024 11:03:13 +0000\nMessage-ID: <" + Guid.NewGuid() + "@example.com>\n\n" + body + "\n");
        }

        // Empties the user's INBOX and puts these messages in it, through IMAP4 Append.
        public static void Fill(string user, params string[] subjects)
        {
            MailClient client = Connect(Imap4(user));
            foreach (MailInfo info in client.GetMailInfos())
            {
                client.Delete(info);
            }
            // IMAP4 Delete only marks messages. Expunge removes them before the new messages are
            // appended, so the INBOX ends up holding exactly the given subjects in order.
            client.Expunge();
            // First throws InvalidOperationException if the account has no folder named INBOX.
            Imap4Folder inbox = client.Imap4Folders.First(f => f.Name == "INBOX");
            foreach (string subject in subjects)
            {
                client.Append(inbox, Message(subject));
            }
            client.Quit();
        }

        public static string[] Subjects(MailClient client)
        {
            // Downloads every message in full, in list order, to read its Subject.
            return client.GetMailInfos().Select(info => client.GetMail(info).Subject).ToArray();
        }
    }
}
