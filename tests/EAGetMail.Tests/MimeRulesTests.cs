/*
 * Checks the low-level rules parsing rests on, using small messages built with MailTests.Parse. It
 * covers where MIME boundaries start and end parts, how folded and empty headers join, how encoded
 * words and body charsets decode, how address lists split, and how dates and zones become times.
 * Each case is built so that a wrong rule changes a visible property such as TextBody or
 * Attachments.
 */
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    // The rules that parsing rests on: MIME boundaries, header folding, encoded words, charsets, address lists, dates.
    public class MimeRulesTests
    {
        [Fact]
        public void BoundariesSplitPartsExactly()
        {
            // The boundary text inside the preamble line is not a boundary because it does not
            // start the line.
            Mail mail = MailTests.Parse(
@"Content-Type: multipart/mixed; boundary=""=_b""

preamble --=_b not a boundary
--=_b
Content-Type: text/plain

first line
--=_b
Content-Type: application/octet-stream; name=a.bin

AB
CD

--=_b
Content-Type: image/png; name=last.png
Content-Transfer-Encoding: base64

iVBO
");
            Assert.Equal("first line", mail.TextBody);
            Assert.Equal(2, mail.Attachments.Length);
            // The CRLF before the next boundary belongs to the delimiter, so of CD, CRLF, CRLF
            // only one CRLF stays.
            Assert.Equal("AB\r\nCD\r\n", Encoding.ASCII.GetString(mail.Attachments[0].Content));
            // The last part has no closing boundary and is still read; its four Base64 characters
            // give three bytes.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4e }, mail.Attachments[1].Content);

            // a nested list: a text part, then an alternative whose named HTML part becomes the HTML body
            mail = MailTests.Parse(
@"Content-Type: multipart/mixed; boundary=outer

--outer
Content-Type: multipart/mixed; boundary=inner

--inner
Content-Type: text/plain

Hello text
--inner
Content-Type: multipart/alternative; boundary=alt

--alt
Content-Type: text/html; name=page.html

<p>Hello html</p>
--alt--
--inner--
--outer
Content-Type: application/octet-stream; name=data.bin

xyz
--outer--
");
            Assert.Equal("Hello text", mail.TextBody);
            Assert.Equal("<p>Hello html</p>", mail.HtmlBody);
            // A named HTML part serves as the HTML body and is also listed as an attachment, ahead
            // of the outer data.bin.
            Assert.Equal(new[] { "page.html", "data.bin" }, mail.Attachments.Select(a => a.Name));
        }

        [Fact]
        public void FoldedHeadersAreJoined()
        {
            // Lowercase subject still maps to Subject, the tab fold joins with one space, and
            // X-Empty keeps an empty value.
            Mail mail = MailTests.Parse("subject: a long\n\tsubject line\nX-Empty:\nContent-Type: text/plain;\n charset=\"iso-8859-1\"\n\n\xe9t\xe9\n");
            Assert.Equal("a long subject line", mail.Subject);
            Assert.Equal("", mail.Headers.GetValueOfKey("X-Empty"));
            // Once folded lines are joined, three headers remain.
            Assert.Equal(3, mail.Headers.Count);
            Assert.Equal("été\r\n", mail.TextBody);
        }

        [Fact]
        public void EncodedWordsDecodeInTheirCharsets()
        {
            Mail mail = MailTests.Parse(
                "Subject: =?iso-2022-jp?b?GyRCRnxLXDhsGyhC?= =?gb2312?B?1tDOxA==?= =?windows-1252?q?=80_5?= =?x-unknown?Q?plain?=\n" +
                "Content-Type: text/plain; charset=koi8-r\n\n\xf0\xd2\xc9\xd7\xc5\xd4");
            // B and Q words in several charsets decode, an underscore in a Q word becomes a space,
            // and a word in an unknown charset still yields its text.
            Assert.Equal("日本語 中文 € 5 plain", mail.Subject);
            Assert.Equal("Привет", mail.TextBody);
        }

        [Fact]
        public void AddressListsSplitOutsideQuotes()
        {
            Mail mail = MailTests.Parse(
                "To: \"Smith; Anna\" <anna@example.com>; bob@example.com (Bob B), <carl@example.com>,\n =?utf-8?Q?J=C3=B6rg?= <jorg@example.com>\nCc: dan@example.com\nCc: eve@example.com\n\n");
            // Semicolons and commas both separate addresses outside quotes, a parenthesised
            // comment becomes the name, and the two Cc headers merge.
            Assert.Equal(new[] { "anna@example.com", "bob@example.com", "carl@example.com", "jorg@example.com" }, mail.To.Select(a => a.Address));
            Assert.Equal(new[] { "Smith; Anna", "Bob B", "", "Jörg" }, mail.To.Select(a => a.Name));
            Assert.Equal(new[] { "dan@example.com", "eve@example.com" }, mail.Cc.Select(a => a.Address));
            // With no From header the address is an empty string, not null.
            Assert.Equal("", mail.From.Address);
        }

        [Fact]
        public void DatesAreReadWithTheirZones()
        {
            // The two-digit year 99 is read as 1999, and +0530 moves 08:34:05 back to 03:04:05
            // UTC.
            Assert.Equal(new DateTime(1999, 1, 2, 3, 4, 5, DateTimeKind.Utc), SentUtc("2 Jan 99 08:34:05 +0530"));
            // CDT is five hours behind UTC and CST six, so noon becomes 17:00 and 18:00 UTC.
            Assert.Equal(new DateTime(2024, 7, 4, 17, 0, 0, DateTimeKind.Utc), SentUtc("Thu, 4-Jul-2024 12:00:00 CDT"));
            Assert.Equal(new DateTime(2024, 7, 4, 18, 0, 0, DateTimeKind.Utc), SentUtc("4 Jul 2024 12:00:00 CST"));
            // Without a zone, the time is kept as written.
            Assert.Equal(new DateTime(2024, 7, 4, 12, 0, 0), MailTests.Parse("Date: 4 Jul 2024 12:00:00\n\n").SentDate);

            Mail noDate = MailTests.Parse("Received: by host with local id 12\nDate: Fri, 05 Jan 2024 10:00:00 +0000\n\n");
            // A Received header without a date makes ReceivedDate fall back to Date.
            Assert.Equal(new DateTime(2024, 1, 5, 10, 0, 0, DateTimeKind.Utc), noDate.ReceivedDate.ToUniversalTime());
            // An unreadable date gives the current time.
            Assert.True((DateTime.Now - MailTests.Parse("Date: someday\n\n").SentDate).TotalMinutes < 1);
        }

        private static DateTime SentUtc(string date)
        {
            return MailTests.Parse("Date: " + date + "\n\n").SentDate.ToUniversalTime();
        }
    }
}
