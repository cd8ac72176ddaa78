/*
 * Runs IMAP4 sessions through the Servers helpers. Each test prepares a mailbox, connects, calls
 * one group of MailClient methods and checks the result through subjects, flags or folder
 * properties it reads back. Folder and Flatten search the client's folder tree, which nests
 * through SubFolders, by full path. Several tests use the same account name, so each one first
 * resets the state it depends on, such as emptying Archive or deleting old folders.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // IMAP4 against Dovecot, plain connection: mail and folders.
    public class Imap4Tests
    {
        /// <summary>
        /// Returns null when no folder anywhere in the tree has this full path; the Archive lookup
        /// relies on that null to decide whether to create the folder.
        /// </summary>
        private static Imap4Folder Folder(MailClient client, string fullPath)
        {
            return Flatten(client.Imap4Folders).FirstOrDefault(f => f.FullPath == fullPath);
        }

        private static IEnumerable<Imap4Folder> Flatten(Imap4Folder[] folders)
        {
            // Walks depth first, parent before children: a tree of INBOX and Projects, with
            // Projects holding X, yields INBOX, Projects, Projects/X. Recursion stops at folders
            // whose SubFolders array is empty.
            return folders.SelectMany(f => new[] { f }.Concat(Flatten(f.SubFolders)));
        }

        [Fact]
        public void LoginAndCramMd5LogIn()
        {
            Servers.Fill("imap", "login");
            MailServer server = Servers.Imap4("imap");
            // Only this first login sets AuthCRAM5; the later logins use freshly built servers
            // that leave AuthType untouched.
            server.AuthType = ServerAuthType.AuthCRAM5;
            MailClient client = Servers.Connect(server);
            Assert.Equal(new[] { "login" }, Servers.Subjects(client));
            client.Quit();

            server = Servers.Imap4("quoted");
            server.Password = Servers.QuotedPassword;
            Servers.Connect(server).Quit();

            server = Servers.Imap4("imap");
            server.Password = "wrong";
            // A rejected password surfaces as a MailServerException thrown from Connect, not as a
            // returned client.
            Assert.Throws<MailServerException>(() => Servers.Connect(server));
        }

        [Fact]
        public void AppendedMailIsListedRetrievedAndFlagged()
        {
            Servers.Fill("imap");
            MailClient client = Servers.Connect(Servers.Imap4("imap"));
            Imap4Folder inbox = Folder(client, "INBOX");
            client.Append(inbox, Servers.Message("plain"));
            // AppendEx also stores flags, and with a date an internal date. Checking them at
            // infos[1] and infos[2] relies on GetMailInfos listing mail in append order.
            client.AppendEx(inbox, Servers.Message("flagged"), "(\\Flagged)");
            client.AppendEx(inbox, Servers.Message("dated"), "(\\Seen)", new DateTime(2020, 5, 6, 7, 8, 9));

            // The folder is selected only after appending, so the listing includes all three new
            // messages.
            client.SelectFolder(inbox);
            MailInfo[] infos = client.GetMailInfos();
            Assert.Equal(3, infos.Length);
            Assert.True(infos[0].Size > 100);
            // Every message must get its own UIDL, so the three values stay distinct.
            Assert.Equal(3, infos.Select(i => i.UIDL).Distinct().Count());
            Assert.Contains("\\Flagged", infos[1].IMAP4MailFlags);
            Assert.Contains("\\Seen", infos[2].IMAP4MailFlags);
            Assert.Equal("dated", client.GetMail(infos[2]).Subject);
            Assert.StartsWith("From: Sender", Encoding.ASCII.GetString(client.GetMailHeader(infos[0])));

            client.ChangeMailFlags(infos[0], "(\\Answered)");
            // INBOX is selected again so that the next GetMailInfos reads the flags fresh instead
            // of reusing the earlier listing.
            client.SelectFolder(inbox);
            Assert.Contains("\\Answered", client.GetMailInfos()[0].IMAP4MailFlags);
            client.Logout();
        }

        [Fact]
        public void SearchFindsMailByIndexOrUid()
        {
            Servers.Fill("imap", "apple", "banana", "apple pie");
            MailClient client = Servers.Connect(Servers.Imap4("imap"));
            // Without UID mode both subjects containing apple come back in mailbox order, and
            // banana is not matched.
            MailInfo[] found = client.SearchMail("SUBJECT apple");
            Assert.Equal(new[] { "apple", "apple pie" }, found.Select(i => client.GetMail(i).Subject));

            // From here the search runs in UID mode, the second path this test covers.
            client._IMAP4UIDOnly = true;
            MailInfo[] byUid = client.SearchMail("SUBJECT banana");
            Assert.Equal("banana", client.GetMail(Assert.Single(byUid)).Subject);
            client.Quit();
        }

        [Fact]
        public void CopyMoveDeleteExpungeAndReset()
        {
            Servers.Fill("imap", "one", "two", "three");
            MailClient client = Servers.Connect(Servers.Imap4("imap"));
            // Reuses Archive when the tree already holds it; the ?? operator creates it only when
            // the lookup returns null.
            Imap4Folder archive = Folder(client, "Archive") ?? client.CreateFolder(null, "Archive");
            client.SelectFolder(archive);
            // Archive is emptied with Delete and Expunge so that the final check sees only what
            // this test copies and moves.
            foreach (MailInfo info in client.GetMailInfos())
            {
                client.Delete(info);
            }
            client.Expunge();
            client.SelectFolder(Folder(client, "INBOX"));

            MailInfo[] infos = client.GetMailInfos();
            // Copy leaves "one" in INBOX and Move takes "two" out. Delete only marks "three", and
            // Reset clears that mark before Expunge, so INBOX keeps "one" and "three".
            client.Copy(infos[0], archive);
            client.Move(infos[1], archive);
            client.Delete(infos[2]);
            client.Reset();
            client.Expunge();
            Assert.Equal(new[] { "one", "three" }, Servers.Subjects(client));

            // Index 1 is now "three", as the previous assertion shows; deleting and expunging it
            // leaves only "one".
            client.Delete(client.GetMailInfos()[1]);
            client.Expunge();
            Assert.Equal(new[] { "one" }, Servers.Subjects(client));

            client.SelectFolder(archive);
            // Archive holds the copy of "one" and the moved "two".
            Assert.Equal(new[] { "one", "two" }, Servers.Subjects(client));
            client.Quit();
        }

        [Fact]
        public void FoldersAreATreeThatCanBeChanged()
        {
            MailClient client = Servers.Connect(Servers.Imap4("folder"));
            // Deletes every top-level folder except INBOX, so the tree checks start from a known
            // state.
            foreach (Imap4Folder old in client.Imap4Folders.Where(f => f.Name != "INBOX"))
            {
                client.DeleteFolder(old);
            }
            Imap4Folder projects = client.CreateFolder(null, "Projects");
            Imap4Folder child = client.CreateFolder(projects, "Café 日本");
            Assert.Equal("Projects/Café 日本", child.FullPath);
            // ServerPath is the name as sent to the server, in the modified UTF-7 form IMAP uses
            // for mailbox names, while FullPath stays readable.
            Assert.Equal("Projects/Caf&AOk- &ZeVnLA-", child.ServerPath);
            Assert.True(client.ExistFolder(child));

            // A second connection reads the tree fresh from the server, so these checks see the
            // stored names, not the objects CreateFolder returned.
            MailClient other = Servers.Connect(Servers.Imap4("folder"));
            Imap4Folder read = Assert.Single(Folder(other, "Projects").SubFolders);
            Assert.Equal("Café 日本", read.Name);
            Assert.Equal("Café 日本", Assert.Single(other.GetImap4FoldersByRoot("Projects", other.Imap4Folders)).Name);

            other.SubscribeFolder(read);
            // The folder is looked up again after each change because Subscribed is expected to
            // reflect the latest state in the refreshed tree.
            Assert.True(Folder(other, "Projects/Café 日本").Subscribed);
            other.UnsubscribeFolder(read);
            Assert.False(Folder(other, "Projects/Café 日本").Subscribed);

            other.SelectFolder(read);
            Assert.Equal("Projects/Café 日本", other.SelectedFolder);
            other.Append(read, Servers.Message("in a folder"));
            Assert.Equal(new[] { "in a folder" }, Servers.Subjects(other));
            other.RefreshFolderUID(read);
            Assert.NotEqual("", read.UID);

            other.RenameFolder(read, "メール");
            Assert.NotNull(Folder(other, "Projects/メール"));
            // Moves the selection to INBOX before the renamed folder is deleted.
            other.SelectFolder(Folder(other, "INBOX"));
            other.GetMailInfos();
            other.DeleteFolder(Folder(other, "Projects/メール"));
            Assert.Empty(Folder(other, "Projects").SubFolders);
            // The first connection's ExistFolder must report the deletion made through the other
            // connection.
            Assert.False(client.ExistFolder(child));
            other.Quit();
            client.Quit();
        }
    }
}
