/*
 * Checks the Mail class on formats beyond plain MIME: uuencoded blocks, delivery and read reports,
 * S/MIME markers and TNEF data, then edits, saving, encoders and the licence code. Messages come
 * from MailTests.Parse or from Tnef, a small writer that lays out TNEF records in memory so no
 * sample files are needed. Each TNEF test adds records in order and passes ToArray to ParseTNEF or
 * ParseTNEFVCAL, so the order of the records decides the order of the attachments asserted on.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // Class Mail on uuencoded and TNEF mail, reports and S/MIME flags; changing and saving a message, helpers, licence.
    public class MailFormatsTests
    {
        [Fact]
        public void UuencodedMailWithoutMimeHeadersGivesItsAttachments()
        {
            // With no MIME headers at all, the block between begin and end becomes an attachment
            // named from the begin line, and the text before it stays the text body.
            Mail mail = MailTests.Parse("From: a@example.com\nSubject: uu\n\nHere is the file.\n\nbegin 644 hello.txt\n.2&5L;&\\L('=O<FQD(0H \n`\nend\n");
            Attachment attachment = Assert.Single(mail.Attachments);
            Assert.Equal("hello.txt", attachment.Name);
            Assert.Equal("Hello, world!\n", Encoding.ASCII.GetString(attachment.Content));
            Assert.Equal("Here is the file.", mail.TextBody.Trim());

            // uuencoded lines that end with a bare line feed
            mail = new Mail("TryIt");
            // The headers go through Bytes and get CRLF ends, but the uuencoded body is appended
            // as raw ASCII and keeps bare line feeds; two identical lines must decode to the
            // expected text twice.
            mail.Load(MailTests.Bytes("Content-Type: application/octet-stream; name=two.txt\nContent-Transfer-Encoding: x-uuencode\n\n")
                .Concat(Encoding.ASCII.GetBytes("begin 644 two.txt\n.2&5L;&\\L('=O<FQD(0H \n.2&5L;&\\L('=O<FQD(0H \n`\nend\n")).ToArray());
            Assert.Equal("Hello, world!\nHello, world!\n", Encoding.ASCII.GetString(mail.Attachments[0].Content));

            // a begin line with no mode
            mail = MailTests.Parse("Subject: uu\n\nbegin hello.txt\n.2&5L;&\\L('=O<FQD(0H \n`\nend\n");
            Assert.Equal("hello.txt", Assert.Single(mail.Attachments).Name);
        }

        /// <summary>
        /// A multipart/report holding a text part, a message/delivery-status part and the returned
        /// message; its fields feed the MailReport checks below.
        /// </summary>
        internal const string DeliveryStatus =
@"From: MAILER-DAEMON@mx.example.com
To: sender@example.com
Subject: Undelivered Mail Returned to Sender
MIME-Version: 1.0
Content-Type: multipart/report; report-type=delivery-status; boundary=""b1""

--b1
Content-Type: text/plain

Your message could not be delivered to <nobody@example.org>.
--b1
Content-Type: message/delivery-status

Reporting-MTA: dns; mx.example.com

Original-Recipient: rfc822;nobody@example.org
Action: failed
Status: 5.1.1
Diagnostic-Code: smtp; 550 5.1.1 User unknown

--b1
Content-Type: message/rfc822

From: sender@example.com
To: nobody@example.org
Subject: =?utf-8?Q?Gr=C3=BC=C3=9Fe?=
Message-ID: <abc@example.com>

Hi
--b1--
";

        [Fact]
        public void DeliveryStatusReportIsRead()
        {
            Mail mail = MailTests.Parse(DeliveryStatus);
            Assert.True(mail.IsReport);
            // Reporting-MTA gives ReportMTA and Diagnostic-Code gives Response. Original-Recipient
            // is expected without its rfc822; prefix. Sender, subject and Message-ID come from the
            // embedded message's headers, with the subject decoded from its encoded word.
            MailReport report = mail.GetReport();
            Assert.Equal(DeliveryReportType.FailureReport, report.ReportType);
            // For the 5.1.1 status line the expected Status is 500, not the detailed code.
            Assert.Equal("500", report.Status);
            Assert.Equal("nobody@example.org", report.OriginalRecipient);
            Assert.Equal("sender@example.com", report.OriginalSender);
            Assert.Equal("Grüße", report.OriginalSubject);
            Assert.Equal("<abc@example.com>", report.OriginalMessageID);
            Assert.Equal("sender@example.com", report.OriginalHeaders.GetValueOfKey("From"));
            Assert.Equal("dns; mx.example.com", report.ReportMTA);
            Assert.Equal("smtp; 550 5.1.1 User unknown", report.Response);
        }

        [Fact]
        public void ReadReceiptIsRead()
        {
            Mail mail = MailTests.Parse(
@"From: bob@example.com
Subject: Read: Hello
Content-Type: multipart/report; report-type=disposition-notification; boundary=""b2""

--b2
Content-Type: text/plain

Your message to bob@example.com was displayed.
--b2
Content-Type: message/disposition-notification

Reporting-UA: client.example.com; Mailer 1.0
Final-Recipient: rfc822;bob@example.com
Original-Message-ID: <abc@example.com>
Disposition: manual-action/MDN-sent-manually; displayed
--b2--
");
            MailReport report = mail.GetReport();
            // A disposition-notification report counts as a ReadReceipt, with Status expected as
            // 200. ReportMTA is taken from Reporting-UA, since this report has no Reporting-MTA.
            Assert.Equal(DeliveryReportType.ReadReceipt, report.ReportType);
            Assert.Equal("200", report.Status);
            Assert.Equal("<abc@example.com>", report.OriginalMessageID);
            Assert.Equal("client.example.com; Mailer 1.0", report.ReportMTA);
        }

        [Fact]
        public void FailureNoticeIsReadFromItsBodyText()
        {
            Mail mail = MailTests.Parse(
@"From: MAILER-DAEMON@mx.example.com
Subject: failure notice

Hi. This is the mail program at mx.example.com.
I'm afraid I wasn't able to deliver your message to the following addresses.

<nobody@example.org>:
Remote host said:
550 5.1.1 Mailbox unavailable

--- Below this line is a copy of the message.

Received: from sender.example.com by mx.example.com
From: sender@example.com
To: nobody@example.org
Subject: Hello there

Hi
");
            // This notice has no report content type, so IsReport has to be decided from the body
            // text.
            Assert.True(mail.IsReport);
            // Assert.Throws matches the exact type, so GetReport on an ordinary message must throw
            // Exception itself, not a subclass.
            Assert.Throws<Exception>(() => MailTests.Parse("Subject: hello\n\nhi\n").GetReport());
            MailReport report = mail.GetReport();
            Assert.Equal(DeliveryReportType.FailureReport, report.ReportType);
            // Status is the reply code at the start of the remote host's line, 550, and Response
            // is that whole line.
            Assert.Equal("550", report.Status);
            Assert.Equal("550 5.1.1 Mailbox unavailable", report.Response);
            Assert.Equal("nobody@example.org", report.OriginalRecipient);
            // The recipient comes from the address in angle brackets, and the subject from the
            // copy after the "Below this line" marker.
            Assert.Equal("Hello there", report.OriginalSubject);
        }

        [Fact]
        public void SignedAndEncryptedMailsAreTold()
        {
            // Signing is recognised from multipart/signed with a pkcs7-signature protocol, and
            // encryption from application/pkcs7-mime with smime-type enveloped-data. Each flag
            // stays false for the other kind and for plain text.
            Mail signed = MailTests.Parse("Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; boundary=s\n\n--s\n\nx\n--s--\n");
            Mail encrypted = MailTests.Parse("Content-Type: application/pkcs7-mime; smime-type=enveloped-data; name=smime.p7m\n\nMIIB\n");
            Mail plain = MailTests.Parse("Content-Type: text/plain\n\nx\n");
            Assert.True(signed.IsSigned);
            Assert.False(signed.IsEncrypted);
            Assert.True(encrypted.IsEncrypted);
            Assert.False(encrypted.IsSigned);
            Assert.False(plain.IsSigned || plain.IsEncrypted);
        }

        [Fact]
        public void TnefGivesItsAttachmentsAndRtfBody()
        {
            byte[] rtf = Encoding.ASCII.GetBytes("{\\rtf1 Hello TNEF}");
            Tnef tnef = new Tnef();
            // The same RTF goes in twice, once through CompressedRtf and once through
            // UncompressedRtf, and both copies must decode to identical bytes.
            tnef.Record(1, 0x00069003, Tnef.Props(Tnef.Binary(0x1009, Tnef.CompressedRtf(rtf))));
            tnef.Record(1, 0x00069003, Tnef.Props(Tnef.Binary(0x1009, Tnef.UncompressedRtf(rtf))));
            tnef.Record(2, 0x00069002, new byte[14]);
            tnef.Record(2, 0x00018010, Encoding.ASCII.GetBytes("hello.txt\0"));
            tnef.Record(2, 0x0006800f, Encoding.ASCII.GetBytes("Hello attachment"));
            tnef.Record(2, 0x00069005, Tnef.Props());
            // An HTML body whose charset appears only in a meta tag; the parser must carry it into
            // the Content-Type of the fourth attachment.
            tnef.Record(1, 0x00069003, Tnef.Props(Tnef.Binary(0x1013, Encoding.ASCII.GetBytes("<meta charset=\"iso-8859-2\"><p>Hi</p>"))));

            // With true the bodies come back as attachments too: two RTF bodies, the file and the
            // HTML body, in the order their records were written.
            Attachment[] attachments = Mail.ParseTNEF(tnef.ToArray(), true);
            Assert.Equal(4, attachments.Length);
            Assert.Contains("charset=iso-8859-2;", attachments[3].Headers.GetValueOfKey("Content-Type"));
            Assert.Equal("application/rtf", attachments[0].ContentType);
            Assert.Equal(rtf, attachments[0].Content);
            Assert.Equal(rtf, attachments[1].Content);
            Assert.Equal("hello.txt", attachments[2].Name);
            Assert.Equal("Hello attachment", Encoding.ASCII.GetString(attachments[2].Content));

            // With false only the file attachment is returned.
            Assert.Equal("hello.txt", Assert.Single(Mail.ParseTNEF(tnef.ToArray(), false)).Name);
        }

        [Fact]
        public void TnefMeetingRequestBecomesACalendar()
        {
            Tnef tnef = new Tnef();
            // One property list holds the message class, the organizer's name and address, a named
            // binary property, a named integer property and the topic.
            tnef.Record(1, 0x00069003, Tnef.Props(
                Tnef.String(0x001A, "IPM.Schedule.Meeting.Request"),
                Tnef.String(0x0C1A, "Alice"),
                Tnef.String(0x0C1F, "alice@example.com"),
                Tnef.Named(0x0102, 0x0003, Tnef.Values(new byte[] { 1, 2, 3, 4 })),
                Tnef.Named(0x0003, 0x8201, BitConverter.GetBytes(2)),
                Tnef.String(0x0070, "Planning")));

            Mail mail = MailTests.Parse("From: alice@example.com\nTo: John <john@example.com>\nBcc: eve@example.com\nSubject: Planning\n\n");
            Attachment calendar = mail.ParseTNEFVCAL(tnef.ToArray(), "Agenda");
            // Unfolds iCalendar continuation lines, a CRLF followed by a space, so that a long
            // ORGANIZER or ATTENDEE line split by the writer still matches.
            string text = Encoding.UTF8.GetString(calendar.Content).Replace("\r\n ", "");
            Assert.Equal("text/calendar", calendar.ContentType);
            Assert.Contains("METHOD:REQUEST\r\n", text);
            Assert.Contains("ORGANIZER;CN=Alice:MAILTO:alice@example.com", text);
            // The attendees come from the Mail's To and Bcc headers, while the organizer comes
            // from the TNEF data.
            Assert.Contains("CN=John:MAILTO:john@example.com", text);
            Assert.Contains("MAILTO:eve@example.com", text);
            // The UID is the named binary property's bytes written in hex: bytes 1, 2, 3, 4 give
            // 01020304.
            Assert.Contains("UID:01020304\r\n", text);
            Assert.Contains("SEQUENCE:2\r\n", text);
            Assert.Contains("SUMMARY:Planning\r\n", text);
        }

        [Fact]
        public void AttachmentsAreRemovedAndReplaced()
        {
            Mail mail = MailTests.Parse(MailTests.Sample);
            // The byte overload swaps only the content and keeps the name data.bin.
            mail._ReplaceAttachmentContent(mail.Attachments[0], new byte[] { 9, 8, 7 });
            Assert.Equal(new byte[] { 9, 8, 7 }, mail.Attachments[0].Content);
            Assert.Equal("data.bin", mail.Attachments[0].Name);

            // The text overload replaces the attachment with one carrying the given text, name and
            // charset, so there is still exactly one attachment.
            mail._ReplaceAttachmentContent(mail.Attachments[0], "was removed", "note.txt", "utf-8");
            Attachment note = Assert.Single(mail.Attachments);
            Assert.Equal("note.txt", note.Name);
            Assert.Equal("was removed", Encoding.UTF8.GetString(note.Content));

            mail.RemoveAttachment(mail.Attachments[0]);
            Assert.Empty(mail.Attachments);
            // Removing the last attachment leaves the text body unchanged.
            Assert.Equal("Café au lait ok", mail.TextBody);
        }

        [Fact]
        public void HeaderChangesAreSavedAndCleared()
        {
            Mail mail = MailTests.Parse(MailTests.Sample);
            mail.Headers.ReplaceHeader("Subject", "Changed");
            mail.Headers.Add("X-Note: kept");
            // UpdateHeader writes the edited Headers back into the message. Subject and X-Note are
            // then read from the result, and the attachment must still decode to its original
            // bytes.
            mail.UpdateHeader();
            Assert.Equal("Changed", mail.Subject);
            Assert.Equal("kept", mail.Headers.GetValueOfKey("X-Note"));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 255 }, mail.Attachments[0].Content);

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
            try
            {
                // Passing false refuses an existing file, so the second call throws IOException;
                // passing true overwrites it.
                mail.SaveAs(path, false);
                Assert.Equal(mail.Content, File.ReadAllBytes(path));
                Assert.Throws<IOException>(() => mail.SaveAs(path, false));
                mail.SaveAs(path, true);
                Mail saved = new Mail("TryIt");
                saved.Load(path, false);
                Assert.Equal("Changed", saved.Subject);
            }
            finally
            {
                File.Delete(path);
            }

            // Sample has no Reply-To, so ReplyTo falls back to From. After Clear, ReplyTo is empty
            // like From.
            Assert.Equal("zhang@example.com", mail.ReplyTo.Address);
            // Clear leaves empty strings and empty arrays behind, not nulls.
            mail.Clear();
            Assert.Empty(mail.Content);
            Assert.Equal("", mail.Subject);
            Assert.Equal("", mail.From.Address);
            Assert.Equal("", mail.ReplyTo.Address);
            Assert.Empty(mail.Attachments);
        }

        [Fact]
        public void FileNamesAndDataAreEncoded()
        {
            // ASCII names pass through unchanged even under EncodingAuto, while a non-ASCII name
            // becomes a single B encoded word.
            Assert.Equal("report.pdf", Mail.EncodeFileName("report.pdf", "utf-8", HeaderEncodingType.EncodingAuto));
            Assert.Equal("=?utf-8?B?w6l0w6kucGRm?=", Mail.EncodeFileName("été.pdf", "utf-8", HeaderEncodingType.EncodingAuto));
            Assert.Equal("=?utf-8?B?w6l0w6kucGRm?=", Mail.EncodeFileName("été.pdf", "utf-8", HeaderEncodingType.EncodingBase64));
            string quoted = Mail.EncodeFileName("été.pdf", "iso-8859-1", HeaderEncodingType.EncodingQuotedPrintable);
            // Only the start is checked here; the Q word must decode back to été.pdf once it is
            // put in a name parameter and parsed.
            Assert.StartsWith("=?iso-8859-1?Q?=E9t=E9.pdf", quoted);
            Mail mail = MailTests.Parse("Content-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: application/pdf; name=\"" + quoted + "\"\n\n%PDF\n--b--\n");
            Assert.Equal("été.pdf", mail.Attachments[0].Name);
            Assert.Equal("été.pdf", Mail.EncodeFileName("été.pdf", "utf-8", HeaderEncodingType.EncodingNone));
            string longName = "Überraschung für die ganze Familie zum Geburtstag – Übersicht.pdf";
            // A long name stays one encoded word: all its UTF-8 bytes are Base64 encoded in a
            // single piece, with no split.
            Assert.Equal("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(longName)) + "?=", Mail.EncodeFileName(longName, "utf-8", HeaderEncodingType.EncodingAuto));

            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            // 100 bytes give 136 Base64 characters, laid out as a 76-character line and a
            // 60-character line joined by CRLF. After trimming trailing whitespace this must match
            // the .NET InsertLineBreaks layout.
            string encoded = Encoding.ASCII.GetString(Mail.EncodeBase64(data, 76, "\r\n"));
            Assert.Equal(Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks), encoded.TrimEnd());
            // A line length of 75 is expected to give exactly the output of 76.
            Assert.Equal(encoded, Encoding.ASCII.GetString(Mail.EncodeBase64(data, 75, "\r\n")));

            Assert.Equal("application/octet-stream", Mail.GetContentTypebyFileName("noextension"));
        }

        [Fact]
        public void OnlyTheTrialCodeIsAccepted()
        {
            Assert.Equal("Café and Привет", MailTests.Parse(MailTests.Sample).Subject);
            // Any licence code other than TryIt makes both constructors throw Exception.
            Assert.Throws<Exception>(() => new Mail("WrongCode"));
            Assert.Throws<Exception>(() => new MailClient("WrongCode"));
        }
    }

    // Builds TNEF (winmail.dat) data: records of attributes and MAPI properties.
    internal class Tnef
    {
        /// <summary>
        /// Holds everything written so far: the constructor writes the header, Record appends
        /// records and ToArray copies out the result.
        /// </summary>
        private MemoryStream m_stream = new MemoryStream();

        public Tnef()
        {
            // The header is a fixed four-byte value in machine byte order followed by the bytes 1
            // and 0, written before any record.
            Write(BitConverter.GetBytes(0x223e9f78));
            Write(new byte[] { 0x01, 0x00 });
        }

        private void Write(byte[] data)
        {
            m_stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Each record is the level byte, the attribute and the data length as four bytes each, the
        /// data, then a two-byte checksum.
        /// </summary>
        public void Record(byte level, int attribute, byte[] data)
        {
            m_stream.WriteByte(level);
            Write(BitConverter.GetBytes(attribute));
            Write(BitConverter.GetBytes(data.Length));
            Write(data);
            // The checksum is the sum of the data bytes cut to 16 bits: data 1, 2, 3 gives 6, and
            // 300 bytes of 255 give 76500 − 65536 = 10964.
            Write(BitConverter.GetBytes((ushort)data.Sum(b => b)));
        }

        public byte[] ToArray()
        {
            return m_stream.ToArray();
        }

        public static byte[] Props(params byte[][] props)
        {
            // A property list is the property count as four bytes, followed by each property's
            // bytes as given.
            return BitConverter.GetBytes(props.Length).Concat(props.SelectMany(p => p)).ToArray();
        }

        // one value of a variable length: count, length, data padded to 4 bytes
        public static byte[] Values(byte[] value)
        {
            // Rounds the length up to a multiple of 4: 5 gives 8, while 8 stays 8 and 0 stays 0.
            byte[] padded = new byte[(value.Length + 3) & ~3];
            value.CopyTo(padded, 0);
            // The length written is the unpadded length; only the data that follows is padded.
            return BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(value.Length)).Concat(padded).ToArray();
        }

        public static byte[] Prop(ushort type, ushort id, byte[] value)
        {
            // Writes the type and the id as two bytes each, then the value bytes unchanged.
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(id)).Concat(value).ToArray();
        }

        public static byte[] String(ushort id, string text)
        {
            // Strings are UTF-8 with a terminating zero byte that is counted in the length.
            return Prop(0x001e, id, Values(Encoding.UTF8.GetBytes(text + "\0")));
        }

        public static byte[] Binary(ushort id, byte[] data)
        {
            return Prop(0x0102, id, Values(data));
        }

        // a named property, known by its number in a property set
        public static byte[] Named(ushort type, int lid, byte[] value)
        {
            // Writes the fixed id 0x8001, then sixteen zero bytes, a zero int, lid as four bytes
            // and finally the value.
            return Prop(type, 0x8001, new byte[16].Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(lid)).Concat(value).ToArray());
        }

        public static byte[] UncompressedRtf(byte[] rtf)
        {
            // The size field is the RTF length plus 12, followed by the RTF length, a fixed
            // marker, four zero bytes and the RTF unchanged. The 18-byte test RTF gives 30 and 18.
            return BitConverter.GetBytes(rtf.Length + 12).Concat(BitConverter.GetBytes(rtf.Length))
                .Concat(BitConverter.GetBytes(0x414C454D)).Concat(new byte[4]).Concat(rtf).ToArray();
        }

        // compressed RTF made of literals only: a zero control byte before each 8 bytes
        public static byte[] CompressedRtf(byte[] rtf)
        {
            // Each group of up to 8 bytes is preceded by a zero byte. The 18-byte test RTF splits
            // into groups of 8, 8 and 2, so the body is 21 bytes and the size field is 33.
            List<byte> body = new List<byte>();
            for (int i = 0; i < rtf.Length; i += 8)
            {
                body.Add(0);
                body.AddRange(rtf.Skip(i).Take(8));
            }
            return BitConverter.GetBytes(body.Count + 12).Concat(BitConverter.GetBytes(rtf.Length))
                .Concat(BitConverter.GetBytes(0x75465A4C)).Concat(new byte[4]).Concat(body).ToArray();
        }
    }
}
