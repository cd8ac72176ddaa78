// Lists the messages of a POP3 or IMAP4 mailbox: sender, subject, date and attachment names.
// Usage: ListMail server port pop3|imap4 user password [ssl]
using System;
using EAGetMail;

class Program
{
    static void Main(string[] args)
    {
        ServerProtocol protocol = args[2] == "imap4" ? ServerProtocol.Imap4 : ServerProtocol.Pop3;
        MailServer server = new MailServer(args[0], args[3], args[4], protocol);
        server.Port = int.Parse(args[1]);
        server.SSLConnection = args.Length > 5 && args[5] == "ssl";

        MailClient client = new MailClient("TryIt");
        client.Connect(server);
        foreach (MailInfo info in client.GetMailInfos())
        {
            Mail mail = client.GetMail(info);
            Console.WriteLine("From: {0} <{1}>", mail.From.Name, mail.From.Address);
            Console.WriteLine("Subject: {0}", mail.Subject);
            Console.WriteLine("Date: {0}", mail.SentDate);
            foreach (Attachment attachment in mail.Attachments)
            {
                Console.WriteLine("Attachment: {0}", attachment.Name);
            }
            Console.WriteLine();
        }
        client.Quit();
    }
}
