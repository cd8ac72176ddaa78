using System;
using System.Collections;

namespace EAGetMail
{
    /// <summary>
    /// An email address with its display name: Name &lt;Address&gt;.
    /// </summary>
    public class MailAddress
    {
        private string m_name = "";
        private string m_address = "";

        /// <summary>
        /// Parses "Name &lt;address&gt;", "address (Name)" or a bare address.
        /// </summary>
        public MailAddress(string text)
        {
            string quotes = "\" \t\r\n";
            // The text after the last '<' is taken as the address, and everything before it
            // becomes the name.
            int pos = text.LastIndexOf('<');
            if (pos != -1)
            {
                m_name = text.Substring(0, pos).Trim(quotes.ToCharArray());
                m_address = text.Substring(pos + 1);
                int end = m_address.IndexOf('>');
                if (end != -1)
                {
                    m_address = m_address.Substring(0, end);
                }
            }
            else if ((pos = text.IndexOf('(')) != -1)
            {
                m_address = text.Substring(0, pos);
                m_name = text.Substring(pos + 1).Trim(") \t\r\n".ToCharArray()).Trim(quotes.ToCharArray());
            }
            else
            {
                m_address = text;
            }
            // This runs for all three forms and strips stray quotes, angle brackets and whitespace
            // from the address.
            m_address = m_address.Trim("\"<> \t\r\n".ToCharArray());
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Address
        {
            get { return m_address; }
        }

        public MailAddress Copy()
        {
            // Parsing "" leaves both fields empty, and the fields are then copied directly without
            // parsing again.
            MailAddress address = new MailAddress("");
            address.m_name = m_name;
            address.m_address = m_address;
            return address;
        }
    }

    /// <summary>
    /// The addresses of a header such as To or Bcc, split at commas and semicolons outside quotes.
    /// </summary>
    public class AddressList
    {
        private ArrayList m_addresses = new ArrayList();

        public AddressList(string text)
        {
            bool quoted = false;
            int start = 0;
            // The loop runs once past the end so that the last piece, which has no separator after
            // it, is still added.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (i == text.Length || (!quoted && (text[i] == ',' || text[i] == ';')))
                {
                    string address = text.Substring(start, i - start).Trim();
                    // Empty pieces are skipped, such as those from "a@b;;c@d" or from a trailing
                    // comma.
                    if (address.Length > 0)
                    {
                        m_addresses.Add(new MailAddress(address));
                    }
                    start = i + 1;
                }
            }
        }

        public int Count
        {
            get { return m_addresses.Count; }
        }

        public MailAddress this[int index]
        {
            get { return m_addresses[index] as MailAddress; }
        }
    }
}
