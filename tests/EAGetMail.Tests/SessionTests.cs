/*
 * Checks session behaviour around the mail calls: events, cancellation, the recorded Conversation
 * and the log file. Every handler appends its name to one list. The test then asserts that each
 * name appears at least once, without checking order or counts. The log goes to a temporary file
 * that the finally block deletes even when an assertion fails. Cancelling from a handler ends the
 * session with ClientTerminatedException, whether during Connect or in a later call.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // The session around the calls: events, cancelling, the conversation and its log.
    public class SessionTests
    {
        [Fact]
        public void EventsFireAndTheDialogueIsRecordedWithoutThePassword()
        {
            Servers.Fill("session", "watched");
            List<string> events = new List<string>();
            MailClient client = new MailClient("TryIt");
            client.OnConnected += (object sender, ref bool cancel) => events.Add("connected");
            client.OnAuthorized += (object sender, ref bool cancel) => events.Add("authorized");
            // dataStream tells a message body sent with Append apart from ordinary command lines.
            client.OnSendCommand += (object sender, byte[] data, bool dataStream, ref bool cancel) => events.Add(dataStream ? "data" : "command");
            client.OnReceiveResponse += (object sender, byte[] data, bool dataStream, ref bool cancel) => events.Add("response");
            client.OnReceivingDataStream += (object sender, MailInfo info, int received, int total, ref bool cancel) => events.Add("receiving");
            client.OnSendingDataStream += (object sender, int sent, int total, ref bool cancel) => events.Add("sending");
            client.OnIdle += (object sender, ref bool cancel) => events.Add("idle");
            client.OnQuit += (object sender, ref bool cancel) => events.Add("quit");
            // GetTempFileName creates the empty file and returns its path for the client to write
            // the log to.
            string log = Path.GetTempFileName();
            client.LogFileName = log;
            try
            {
                MailServer server = Servers.Imap4("session");
                client.Connect(server);
                Assert.True(client.Connected);
                Assert.Equal("session", client.CurrentMailServer.User);
                // Connecting over IMAP4 leaves INBOX selected, which is why GetMailInfos works
                // without selecting a folder.
                Assert.Equal("INBOX", client.SelectedFolder);
                Mail mail = client.GetMail(client.GetMailInfos()[0]);
                Assert.Equal("watched", mail.Subject);
                // Append is what produces the "sending" and "data" events; the GetMail above
                // produces "receiving".
                client.Append(client.Imap4Folders[0], Servers.Message("sent"));
                client.Quit();
                Assert.False(client.Connected);

                foreach (string name in new[] { "connected", "authorized", "command", "data", "response", "receiving", "sending", "idle", "quit" })
                {
                    Assert.Contains(name, events);
                }
                Assert.Contains("LOGOUT", client.Conversation);
                // The login line is recorded with the password replaced by this marker, both in
                // Conversation and in the log file.
                Assert.Contains("[credentials hidden]", client.Conversation);
                Assert.DoesNotContain(Servers.Password, client.Conversation);
                string logged = File.ReadAllText(log);
                Assert.Contains("LOGOUT", logged);
                Assert.DoesNotContain(Servers.Password, logged);
            }
            finally
            {
                File.Delete(log);
            }
        }

        [Fact]
        public void CancellingInAnEventEndsTheSession()
        {
            MailClient client = new MailClient("TryIt");
            client.OnAuthorized += (object sender, ref bool cancel) => cancel = true;
            // Cancelling in OnAuthorized makes Connect throw after login. Close then leaves the
            // client disconnected.
            Assert.Throws<ClientTerminatedException>(() => client.Connect(Servers.Pop3("session")));
            client.Close();
            Assert.False(client.Connected);

            client = Servers.Connect(Servers.Pop3("session"));
            // This handler is attached only after Connect, so the login runs untouched and the
            // first command of GetMailInfos is cancelled.
            client.OnSendCommand += (object sender, byte[] data, bool dataStream, ref bool cancel) => cancel = true;
            Assert.Throws<ClientTerminatedException>(() => client.GetMailInfos());
            client.Close();
        }
    }
}
