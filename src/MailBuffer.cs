using System;
using System.Text;

namespace EAGetMail
{
    /// <summary>
    /// A cursor over a byte array. The static moving methods move the cursor they are given and return it;
    /// the searching methods return a new cursor, or null when nothing is found.
    /// Text is read and written one char a byte, so that string positions and byte positions agree.
    /// </summary>
    internal sealed class MailBuffer
    {
        /// <summary>
        /// Latin1 maps every byte 0-255 to the char with the same code and back, so ToString(n)
        /// yields exactly n chars for n bytes, and a string's Length can stand for a byte count.
        /// </summary>
        private static readonly Encoding TextEncoding = Encoding.Latin1;

        /// <summary>
        /// Copies and search results share this array, so a SetByte through one cursor is seen by
        /// every other cursor on it.
        /// </summary>
        private byte[] m_buffer;
        private int m_index;

        /// <summary>
        /// The index is not checked. An index past the end makes Length negative, which AtEnd still
        /// treats as the end.
        /// </summary>
        public MailBuffer(byte[] buffer, int index)
        {
            m_buffer = buffer;
            m_index = index;
        }

        public static explicit operator MailBuffer(string text)
        {
            // A null text gives an empty buffer that is already at its end.
            return new MailBuffer(TextEncoding.GetBytes(text == null ? "" : text), 0);
        }

        public static explicit operator MailBuffer(byte[] data)
        {
            return new MailBuffer(data, 0);
        }

        public byte[] Buffer
        {
            get { return m_buffer; }
        }

        public int Index
        {
            get { return m_index; }
        }

        /// <summary>Bytes left from the cursor to the end.</summary>
        public int Length
        {
            get { return m_buffer.Length - m_index; }
        }

        public bool AtEnd
        {
            get { return Length <= 0; }
        }

        public MailBuffer Copy()
        {
            // Only the position is new; the byte array is shared.
            return new MailBuffer(m_buffer, m_index);
        }

        public override string ToString()
        {
            return ToString(Length);
        }

        public string ToString(int length)
        {
            // Asking for more than is left returns only what is left, and zero or less returns "".
            if (length > Length)
            {
                length = Length;
            }
            if (length <= 0)
            {
                return "";
            }
            return TextEncoding.GetString(m_buffer, m_index, length);
        }

        public void SetByte(byte value)
        {
            // Unlike Current, this does not check for the end and throws there.
            m_buffer[m_index] = value;
        }

        #region the byte at the cursor

        /// <summary>The byte at the cursor, 0 at the end.</summary>
        public byte Current
        {
            // A NUL byte in the data reads the same as the end, so loops that stop on 0 also stop
            // at an embedded NUL.
            get { return AtEnd ? (byte)0 : m_buffer[m_index]; }
        }

        public char CurrentChar
        {
            get { return (char)Current; }
        }

        /// <summary>The char at the cursor, lower-cased.</summary>
        public char LowerCaseChar
        {
            get { return char.ToLower(CurrentChar); }
        }

        #endregion

        #region moving

        public MailBuffer Skip(int count)
        {
            // The index is clamped to 0..buffer length. From index 8 of 10 bytes, Skip(5) stops at
            // 10, so a later Distance sees only 2.
            m_index = Math.Max(0, Math.Min(m_buffer.Length, m_index + count));
            return this;
        }

        /// <summary>
        /// Moves and returns the same instance, so every variable holding it moves too. Take a Copy
        /// first to keep a position.
        /// </summary>
        public static MailBuffer Advance(MailBuffer cursor, int count)
        {
            return cursor.Skip(count);
        }

        public static MailBuffer Next(MailBuffer cursor)
        {
            return cursor.Skip(1);
        }

        public static MailBuffer Previous(MailBuffer cursor)
        {
            return cursor.Skip(-1);
        }

        /// <summary>Bytes from start to end.</summary>
        public static int Distance(MailBuffer end, MailBuffer start)
        {
            // Only meaningful for two cursors over the same array.
            return end.m_index - start.m_index;
        }

        public static bool IsGreaterThan(MailBuffer cursor, MailBuffer other)
        {
            return cursor.m_index > other.m_index;
        }

        public static bool IsLessThan(MailBuffer cursor, MailBuffer end)
        {
            return cursor.m_index < end.m_index;
        }

        #endregion

        #region searching

        public MailBuffer IndexOf(byte value)
        {
            // Array.IndexOf accepts a start equal to the array length and returns -1 there, so a
            // cursor at the end finds nothing.
            int i = Array.IndexOf(m_buffer, value, m_index);
            return i == -1 ? null : new MailBuffer(m_buffer, i);
        }

        public MailBuffer IndexOf(char value)
        {
            return IndexOf((byte)value);
        }

        public MailBuffer IndexOfAny(string values)
        {
            for (int i = m_index; i < m_buffer.Length; i++)
            {
                // Each byte is compared as the char with the same code, so only chars below 256
                // can match.
                if (values.IndexOf((char)m_buffer[i]) != -1)
                {
                    return new MailBuffer(m_buffer, i);
                }
            }
            return null;
        }

        public MailBuffer LastIndexOf(char value)
        {
            // Searches the whole array from its end and rejects a hit before the cursor, so the
            // result is the last match at or after the cursor.
            int i = Array.LastIndexOf(m_buffer, (byte)value);
            return i < m_index ? null : new MailBuffer(m_buffer, i);
        }

        public static MailBuffer IndexOf(MailBuffer cursor, string text)
        {
            byte[] pattern = TextEncoding.GetBytes(text);
            int i = cursor.m_buffer.AsSpan(cursor.m_index).IndexOf(pattern);
            return i == -1 ? null : new MailBuffer(cursor.m_buffer, cursor.m_index + i);
        }

        /// <summary>0 when the first count chars at the cursor are those of text.</summary>
        public static int Neq(MailBuffer cursor, string text, int count)
        {
            // Returns an ordering, not a bool. If fewer than count bytes are left, the shorter
            // string differs from text, and the result is non-zero unless text is just as short.
            return string.CompareOrdinal(cursor.ToString(count), 0, text, 0, count);
        }

        public static int NeqCaseInsensitive(MailBuffer cursor, string text, int count)
        {
            return string.Compare(cursor.ToString(count), 0, text, 0, count, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region lines and headers

        /// <summary>The start of the next line, or null.</summary>
        public MailBuffer NextLine()
        {
            // A line ends at LF; a CR before it stays with the line being left.
            MailBuffer end = IndexOf((byte)10);
            return end == null ? null : end.Skip(1);
        }

        /// <summary>Where the empty line that ends the headers starts, or null.</summary>
        public MailBuffer FindStartOfBody()
        {
            for (MailBuffer line = this; line != null; line = line.NextLine())
            {
                // The first line tested is the cursor's own, so the cursor must sit at a line
                // start. Length > 1 keeps a CR at the very end from reading past the array.
                if (line.Current == 10 || (line.Current == 13 && line.Length > 1 && line.m_buffer[line.m_index + 1] == 10))
                {
                    // A copy, so the caller never gets this instance back to move.
                    return line.Copy();
                }
            }
            return null;
        }

        /// <summary>The first byte after the empty line that ends the headers, or null.</summary>
        public MailBuffer FindEndOfHeader()
        {
            MailBuffer start = FindStartOfBody();
            // Also null when the empty line is a CR with no LF after it.
            return start == null ? null : start.NextLine();
        }

        #endregion
    }
}
