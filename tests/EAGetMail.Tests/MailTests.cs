/*
 * Parses mail as a client would receive it and checks what Mail exposes: headers, addresses,
 * dates, both bodies and attachments, for messages loaded from bytes and from a file. Sample,
 * Bytes and Parse are shared with the other test classes, which use them to turn a string into
 * CRLF mail bytes and a loaded Mail.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // Class Mail, each call on a message made here as a sender would.
    public class MailTests
    {
        /// <summary>
        /// Covers folded encoded words in two charsets, a quoted display name containing a comma,
        /// nested multiparts, quoted-printable and Base64 bodies, and one attachment.
        /// </summary>
        internal const string Sample =
@"Received: from mx.example.com by in.example.com; Tue, 03 Dec 2024 20:05:00 +0100
From: =?utf-8?B?5byg5LiJ?= <zhang@example.com>
To: ""Doe, John"" <john@example.com>, mary@example.com
Cc: Bob <bob@example.com>
Bcc: hidden@example.com
Subject: =?iso-8859-1?Q?Caf=E9_and_?=
 =?koi8-r?B?8NLJ18XU?=
Date: Tue, 03 Dec 2024 11:03:13 -0800
X-Priority: 1
MIME-Version: 1.0
Content-Type: multipart/mixed; boundary=""outer""

This is a multi-part message in MIME format.

--outer
Content-Type: multipart/alternative; boundary=""inner""

--inner
Content-Type: text/plain; charset=""iso-8859-1""
Content-Transfer-Encoding: quoted-printable

Caf=E9 au lait=
 ok
--inner
Content-Type: text/html; charset=""utf-8""
Content-Transfer-Encoding: base64

PHA+Q2Fmw6k8L3A+
--inner--

--outer
Content-Type: application/octet-stream; name=""data.bin""
Content-Disposition: attachment; filename=""data.bin""
Content-Transfer-Encoding: base64

AAECAwQF/w==
--outer--
";

        internal static byte[] Bytes(string text)
        {
            // First turns CRLF into LF so that no line end is doubled, then every LF into CRLF.
            // Latin1 maps each character up to code 255 to one byte, so tests can write raw 8-bit
            // bytes as escaped characters.
            return Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        internal static Mail Parse(string text)
        {
            // TryIt is the code the constructor accepts; any other code throws.
            Mail mail = new Mail("TryIt");
            mail.Load(Bytes(text));
            return mail;
        }

        [Fact]
        public void LoadGivesHeadersAddressesDatesBodiesAndAttachments()
        {
            Mail mail = Parse(Sample);

            // The ISO-8859-1 and KOI8-R encoded words join across the fold into a single subject.
            Assert.Equal("Café and Привет", mail.Subject);
            Assert.Equal("张三", mail.From.Name);
            Assert.Equal("zhang@example.com", mail.From.Address);
            Assert.Equal(new[] { "john@example.com", "mary@example.com" }, mail.To.Select(a => a.Address));
            Assert.Equal("Doe, John", mail.To[0].Name);
            Assert.Equal("Bob", mail.Cc[0].Name);
            Assert.Equal("hidden@example.com", mail.Bcc[0].Address);
            // There is no Reply-To header, so ReplyTo falls back to From.
            Assert.Equal("zhang@example.com", mail.ReplyTo.Address);
            Assert.Equal(MailPriority.High, mail.Priority);
            // The zone −0800 turns 11:03:13 local into 19:03:13 UTC, and SentLocalTimeOffset keeps
            // the zone as −480 minutes.
            Assert.Equal(new DateTime(2024, 12, 3, 19, 3, 13, DateTimeKind.Utc), mail.SentDate.ToUniversalTime());
            Assert.Equal(-8 * 60, mail.SentLocalTimeOffset);
            // ReceivedDate comes from the date in the Received header: at +0100, 20:05 local is
            // 19:05 UTC.
            Assert.Equal(new DateTime(2024, 12, 3, 19, 5, 0, DateTimeKind.Utc), mail.ReceivedDate.ToUniversalTime());
            // The soft line break after "lait" removes the line end but keeps the next line's
            // leading space, giving "lait ok".
            Assert.Equal("Café au lait ok", mail.TextBody);
            Assert.Equal("<p>Café</p>", mail.HtmlBody);
            Assert.Equal(BodyTextFormat.TextAndHtmlBody, mail.OriginalBodyFormat);
            Assert.Equal("1.0", mail.Headers.GetValueOfKey("mime-version"));
            // BodyHeaders is expected to carry base64, which among the body parts only the HTML
            // part uses.
            Assert.Equal("base64", mail.BodyHeaders.GetValueOfKey("Content-Transfer-Encoding"));

            Attachment attachment = Assert.Single(mail.Attachments);
            Assert.Equal("data.bin", attachment.Name);
            Assert.Equal("application/octet-stream", attachment.ContentType);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 255 }, attachment.Content);
        }

        [Fact]
        public void LoadFromFileReadsTheBodyWhenItIsAsked()
        {
            string path = Path.GetTempFileName();
            string filler = new string('x', 70);
            // 100 lines of 70 characters, each ending in CRLF after Bytes, make 7200 body bytes,
            // which is why Content must exceed 7000 bytes.
            string body = string.Join("\n", Enumerable.Repeat(filler, 100));
            File.WriteAllBytes(path, Bytes("From: a@example.com\nReply-To: Help <help@example.com>\nSubject: big\n\n" + body + "\n"));
            try
            {
                Mail mail = new Mail("TryIt");
                mail.Load(path, true);
                Assert.Equal("big", mail.Subject);
                Assert.Equal("Help", mail.ReplyTo.Name);
                Assert.StartsWith(filler + "\r\n", mail.TextBody);
                // Parsed separately: a text-only mail gets a generated HTML body in which < is
                // escaped.
                Assert.Contains("&lt;", Parse("Subject: t\n\na <b>\n").HtmlBody);
                Assert.Equal(BodyTextFormat.TextBodyOnly, mail.OriginalBodyFormat);
                Assert.True(mail.Content.Length > 7000);

                File.WriteAllBytes(path, Bytes("From: b@example.com\nReply-To: other@example.com\nSubject: small\n\nx\n"));
                // Loading again into the same Mail replaces the earlier Reply-To.
                mail.Load(path, false);
                Assert.Equal("other@example.com", mail.ReplyTo.Address);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void HtmlOnlyMailGetsATextBody()
        {
            Mail mail = Parse("Subject: h\nContent-Type: text/html\n\n<html><body><p>Hello</p><script>x()</script>World</body></html>\n");
            Assert.Equal(BodyTextFormat.HtmlBodyOnly, mail.OriginalBodyFormat);
            // Script content is dropped, and the paragraph end becomes a line break between Hello
            // and World; consecutive divs likewise give one break each.
            Assert.Equal("Hello\r\nWorld", mail.TextBody.Trim());
            Assert.Equal("One\r\nTwo", Parse("Content-Type: text/html\n\n<body><div>One</div><div>Two</div></body>\n").TextBody.Trim());
        }
    }
}
