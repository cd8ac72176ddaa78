using System;
using System.Collections;
using System.Text;

namespace EAGetMail
{
    /// <summary>
    /// One header of an email: "Key: Value".
    /// </summary>
    public class HeaderItem
    {
        private string m_key = "";
        private string m_value = "";

        /// <summary>
        /// Parses a header line (folded lines included).
        /// </summary>
        public HeaderItem(string header)
        {
            int pos = header.IndexOf(':');
            if (pos == -1)
            {
                m_key = header.Trim();
                return;
            }
            m_key = header.Substring(0, pos).Trim();
            m_value = header.Substring(pos + 1).Trim(" \t\r\n".ToCharArray());
        }

        public HeaderItem(string key, string value)
        {
            m_key = key;
            m_value = value;
        }

        public string HeaderKey
        {
            get { return m_key; }
        }

        public string HeaderValue
        {
            get { return m_value; }
            set { m_value = value; }
        }

        /// <summary>
        /// Gets the value of a parameter of this header, such as "charset" of Content-Type.
        /// </summary>
        public string SubValue(string name)
        {
            string value = "";
            MimeHelper.GetParameterValue((MailBuffer)m_value, name, ref value);
            return value;
        }

        public override string ToString()
        {
            return m_key + ": " + m_value;
        }
    }

    /// <summary>
    /// The headers of an email or of a part, in their order.
    /// </summary>
    public class HeaderCollection
    {
        private ArrayList m_items = new ArrayList();

        public int Count
        {
            get { return m_items.Count; }
        }

        public HeaderItem this[int index]
        {
            get { return m_items[index] as HeaderItem; }
        }

        public void Add(HeaderItem item)
        {
            m_items.Add(item);
        }

        public void Add(string header)
        {
            Add(new HeaderItem(header));
        }

        public void Add(string key, string value)
        {
            Add(new HeaderItem(key, value));
        }

        public void RemoveAt(int index)
        {
            m_items.RemoveAt(index);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        /// <summary>
        /// Gets the index of the first header with this key, or -1.
        /// </summary>
        public int SearchKey(string key)
        {
            for (int i = 0; i < m_items.Count; i++)
            {
                if (String.Compare(this[i].HeaderKey, key, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets the value of the first header with this key, or "".
        /// </summary>
        public string GetValueOfKey(string key)
        {
            int i = SearchKey(key);
            return (i == -1) ? "" : this[i].HeaderValue;
        }

        /// <summary>
        /// Sets the value of the header with this key; adds the header if there is none.
        /// </summary>
        public void ReplaceHeader(string key, string value)
        {
            int i = SearchKey(key);
            if (i == -1)
            {
                Add(key, value);
            }
            else
            {
                this[i].HeaderValue = value;
            }
        }

        public HeaderCollection Copy()
        {
            HeaderCollection headers = new HeaderCollection();
            for (int i = 0; i < m_items.Count; i++)
            {
                headers.Add(this[i].HeaderKey, this[i].HeaderValue);
            }
            return headers;
        }

        /// <summary>
        /// The headers as text, a line each.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < m_items.Count; i++)
            {
                text.Append(this[i].ToString());
                text.Append("\r\n");
            }
            return text.ToString();
        }
    }
}
