using System;
using System.Collections;
using System.Text;

namespace EAGetMail
{
    /// <summary>
    /// A part of a MIME message: where it stands in the message, its headers and its sub parts.
    /// </summary>
    internal class MimePart
    {
        public HeaderCollection m_headerCollection = new HeaderCollection();
        /// <summary>
        /// Byte offset and length of this part within the message data, headers included.
        /// </summary>
        public int m_startIndex = 0;
        public int m_len = 0;
        public string m_boundary = "";
        public MimePartList m_subParts = new MimePartList();

        public HeaderCollection Headers
        {
            get { return m_headerCollection; }
        }

        public MimePartList SubParts
        {
            get { return m_subParts; }
            set { m_subParts = value; }
        }

        /// <summary>
        /// The body of this part in data, decoded by its transfer encoding and charset.
        /// </summary>
        public string GetText(byte[] data)
        {
            byte[] content = GetContent(data, m_startIndex, m_len, false, m_headerCollection);
            string charset = "";
            MimeHelper.GetParameterValue((MailBuffer)m_headerCollection.GetValueOfKey("Content-Type"), "charset", ref charset);
            // Encoding.Default is used when no charset is given or GetEncoding rejects the name.
            // The exception is swallowed so an unknown charset never fails the read.
            Encoding encoding = Encoding.Default;
            try
            {
                if (charset.Length > 0)
                {
                    encoding = Encoding.GetEncoding(charset);
                }
            }
            catch (Exception)
            {
            }
            return encoding.GetString(content, 0, content.Length);
        }

        /// <summary>
        /// The body of the part of data from start for length bytes (the whole of it where it has no headers),
        /// decoded by the Content-Transfer-Encoding of headers.
        /// </summary>
        public static byte[] GetContent(byte[] data, int start, int length, bool noheader, HeaderCollection headers)
        {
            MailBuffer body = MailBuffer.Advance((MailBuffer)data, start);
            int end = start + length;
            if (!noheader)
            {
                MailBuffer headerEnd = body.FindEndOfHeader();
                // A header end found past this part's range belongs to later data, so the body
                // then stays at start.
                if (headerEnd != null && headerEnd.Index <= end)
                {
                    body = headerEnd;
                }
                // the line break before a boundary belongs to the boundary
                if (end < data.Length && end > body.Index && data[end - 1] == '\n')
                {
                    end--;
                    if (end > body.Index && data[end - 1] == '\r')
                    {
                        end--;
                    }
                }
            }
            // From here on, length covers only the body, not the headers skipped above.
            length = end - body.Index;

            // The value is compared trimmed and lower-cased. Any value not matched below copies
            // the bytes unchanged.
            string encoding = headers.GetValueOfKey("Content-Transfer-Encoding").Trim().ToLower();
            byte[] output = null;
            int decoded;
            if (encoding == "base64")
            {
                // Each decoder runs twice. The count from the first call sizes output, and the
                // second call fills it.
                decoded = MimeHelper.DecodeBase64Range(data, body.Index, length, ref output);
                output = new byte[decoded];
                MimeHelper.DecodeBase64Range(data, body.Index, length, ref output);
            }
            else if (encoding == "quoted-printable")
            {
                decoded = MimeHelper.DecodeQuotedPrintableRange(data, body.Index, length, ref output);
                output = new byte[decoded];
                MimeHelper.DecodeQuotedPrintableRange(data, body.Index, length, ref output);
            }
            else if (encoding == "uuencode" || encoding == "x-uuencode" || encoding == "x-uue")
            {
                decoded = MimeHelper.DecodeUuencoded(data, body.Index, length, ref output);
                output = new byte[decoded];
                MimeHelper.DecodeUuencoded(data, body.Index, length, ref output);
            }
            else
            {
                output = new byte[length];
                Buffer.BlockCopy(data, body.Index, output, 0, length);
            }
            return output;
        }
    }

    /// <summary>
    /// A list of MimePart.
    /// </summary>
    internal class MimePartList : ArrayList
    {
    }
}
