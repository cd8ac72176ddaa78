using System;

namespace EAGetMail
{
    /// <summary>
    /// An attachment of an email: its headers and its content.
    /// </summary>
    public class Attachment
    {
        protected internal byte[] m_data = null;
        protected internal int m_startIndex = 0;
        protected internal int m_len = 0;
        protected internal int m_index = 0;
        protected internal HeaderCollection m_headerCollection = new HeaderCollection();
        // m_data holds the content alone, without headers
        protected internal bool m_noheader = false;
        protected internal string m_name = "";
        protected internal string m_cid = "";
        protected internal string m_tag = "";

        public Attachment()
        {
        }

        public HeaderCollection Headers
        {
            get { return m_headerCollection; }
        }

        /// <summary>
        /// Gets the file name of the attachment.
        /// </summary>
        public string Name
        {
            get
            {
                if (m_name.Length > 0)
                {
                    return m_name;
                }
                string name = "";
                if (!MimeHelper.GetParameterValue((MailBuffer)Headers.GetValueOfKey("Content-Disposition"), "filename", ref name))
                {
                    MimeHelper.GetParameterValue((MailBuffer)Headers.GetValueOfKey("Content-Type"), "name", ref name);
                }
                string charset = "";
                return MimeHelper.DecodeEncodedWords((MailBuffer)name, "", ref charset);
            }
        }

        /// <summary>
        /// Gets the content type, such as "image/png".
        /// </summary>
        public string ContentType
        {
            get
            {
                string contentType = "";
                MimeHelper.ParseHeaderValue((MailBuffer)Headers.GetValueOfKey("Content-Type"), ref contentType);
                return contentType;
            }
        }

        /// <summary>
        /// Gets the decoded content.
        /// </summary>
        public byte[] Content
        {
            get { return MimePart.GetContent(m_data, m_startIndex, m_len, m_noheader, m_headerCollection); }
        }
    }
}
