using System;
using System.Text;

namespace EAGetMail
{
    /// <summary>
    /// A growable text buffer, used to fold encoded text into lines.
    /// </summary>
    internal sealed class LineBuffer
    {
        private StringBuilder m_text = new StringBuilder();

        /// <summary>Index of the first value, or -1.</summary>
        public int IndexOf(char value)
        {
            return m_text.ToString().IndexOf(value);
        }

        /// <summary>Index of the last value, or -1.</summary>
        public int LastIndexOf(char value)
        {
            return m_text.ToString().LastIndexOf(value);
        }

        /// <summary>Length of the text.</summary>
        public int Length
        {
            get { return m_text.Length; }
        }

        /// <summary>Clears the text.</summary>
        public void Clear()
        {
            m_text.Length = 0;
        }

        /// <summary>Removes count chars from start.</summary>
        public void Remove(int start, int count)
        {
            m_text.Remove(start, count);
        }

        /// <summary>Inserts text at start.</summary>
        public void Insert(int start, string text)
        {
            m_text.Insert(start, text);
        }

        /// <summary>Reserves room for capacity chars.</summary>
        public void EnsureCapacity(int capacity)
        {
            m_text.EnsureCapacity(capacity);
        }

        /// <summary>A new buffer with the part of length chars from start.</summary>
        public LineBuffer Part(int start, int length)
        {
            LineBuffer part = new LineBuffer();
            part.Append(Substring(start, length));
            return part;
        }

        /// <summary>The text from start to the end.</summary>
        public string Substring(int start)
        {
            return Substring(start, m_text.Length - start);
        }

        /// <summary>The text of length chars from start, cut at the end.</summary>
        public string Substring(int start, int length)
        {
            if (start >= m_text.Length || length <= 0)
            {
                return "";
            }
            return m_text.ToString(start, Math.Min(length, m_text.Length - start));
        }

        public void Append(string text)
        {
            m_text.Append(text);
        }

        public void Append(byte value)
        {
            m_text.Append((char)value);
        }

        /// <summary>The char at index.</summary>
        public char this[int index]
        {
            get { return m_text[index]; }
        }
    }
}
