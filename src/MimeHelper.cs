/*
 * Supplies static MIME helpers for a mail library: unfolding and decoding header encoded words;
 * decoding base64, quoted-printable and uuencoded data; encoding base64 and quoted-printable with
 * line breaking; wrapping text; reading header fields and their parameters; building message IDs
 * and boundaries; mapping charset names to code pages; and licence-key and trial checks. Most byte
 * codecs share a two-call contract: a first call with a null output array only counts and returns
 * the result length, the caller allocates exactly that many bytes, and a second call fills them.
 * Header parsing walks MailBuffer cursors, where Distance(later, earlier) gives the byte count
 * between two positions. The public static fields are mutable settings read by the encoders.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EAGetMail
{
    /// <summary>
    /// A holder for static helpers only: its constructor does nothing and no member reads instance
    /// state.
    /// </summary>
    internal class MimeHelper
    {
        /// <summary>
        /// NeedsEncoding treats any text of at least this many characters as needing encoding, and
        /// EncodeFileName passes it as the base64 line length. It is public and not readonly, so an
        /// assignment changes both for the whole process.
        /// </summary>
        public static int LineLength = 76;				// MIME encoding line breaker
        /// <summary>
        /// CRLF, the line end the MIME standards require between header and body lines.
        /// </summary>
        public static string LineBreak = "\r\n";				// line end
        /// <summary>
        /// A CRLF followed by a tab, the sequence that folds a long header onto a continuation
        /// line.
        /// </summary>
        public static string FoldingChars = "\r\n\t";			// MIME break line
        /// <summary>
        /// Indexed by a 6-bit value (0 to 63) in EncodeBase64Block. All 64 characters are ASCII, so
        /// they take one byte each under UTF-8 or any ASCII-compatible code page.
        /// </summary>
        protected static byte[] Base64Alphabet = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

        /// <summary>
        /// Win32 import: the caller passes an unmanaged buffer and its capacity in characters
        /// through nSize, and on success nSize holds the number of characters written, not counting
        /// the terminator.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetComputerNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetComputerNameW(IntPtr lpBuffer, ref uint nSize);

        /// <summary>
        /// Decoded once, during type initialization. ValidateLicenseKey always uses this value in
        /// place of the salt its caller passes.
        /// </summary>
        private static string LicenseSalt = FromBase64("ezYxMDQ0Q0I2LTBGRjgtNGEwYy1BRDY0LTYyMTA5NkQxQjhGMX0=");
        public MimeHelper()
        {

        }

        // the charsets that .NET Framework had built in (windows-1252, iso-2022-jp, gb2312, koi8-r...)
        [ModuleInitializer]
        internal static void RegisterEncodings()
        {
            // A module initializer runs once when the module loads, before any other code in it.
            // Registering the code-pages provider lets Encoding.GetEncoding resolve names such as
            // windows-1252 or koi8-r. Without it, DecodeEncodedWords would fall back to
            // Encoding.Default for such charsets, and EncodeFileName would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        protected internal static string FromBase64(string text)
        {
            // Convert.FromBase64String throws FormatException on malformed input. The caller gets
            // that exception, because it is not caught here.
            byte[] bytes = Convert.FromBase64String(text);
            // The decoded bytes are turned into text with Encoding.Default, which is UTF-8 on .NET
            // Core and later.
            return Encoding.Default.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Rejects a key before any parsing when the check is disabled, when the key is empty, or
        /// when it is longer than 2006 characters. Only keys that pass go on to ValidateLicenseKey.
        /// A null key throws at the first Length access.
        /// </summary>
        protected internal static bool CheckSignature(string key, string salt, bool enabled)
        {
            if (enabled == false)
            {
                return false;
            }

            if (key.Length > 2006)
            {
                return false;
            }

            if (key.Length == 0)
            {
                return false;
            }

            return ValidateLicenseKey(key, salt, enabled);
        }
        /// <summary>
        /// Builds the hashed input by interleaving the two strings one character at a time:
        /// text[0], salt[0], text[1], salt[1], and so on. Once the salt runs out, only text
        /// characters follow, and salt characters beyond the text's length are never used. For
        /// example, text "ab-" with salt "XY" becomes "aXbY-". The MD5 digest of that string's
        /// Encoding.Default bytes is written as 32 uppercase hex digits and compared with the
        /// signature.
        /// </summary>
        protected internal static bool VerifyMd5Signature(string text, string salt, string signature)
        {
            StringBuilder mixed = new StringBuilder();
            int textIndex = 0;
            int saltIndex = 0;
            while (textIndex < text.Length)
            {
                mixed.Append(text[textIndex]);
                textIndex++;
                if (saltIndex < salt.Length)
                {
                    mixed.Append(salt[saltIndex]);
                    saltIndex++;
                }
            }

            Encoding encoding = Encoding.Default;
            byte[] data = encoding.GetBytes(mixed.ToString());

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(data);
            // Clear releases the hash object's resources; the computed hash array stays valid.
            md5.Clear();
            StringBuilder hex = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                byte value = hash[i];
                // "X2" gives exactly two uppercase digits per byte, including a leading zero, so
                // the string is always 32 characters long.
                hex.Append(value.ToString("X2"));
            }

            string computed = hex.ToString();

            // The comparison ignores case, so a signature written in lowercase hex matches the
            // uppercase digest.
            return (String.Compare(signature, computed, true) == 0);
        }

        /// <summary>
        /// Treats the last '-' as the divider between the signed body and its signature. The five
        /// characters just before that dash are read as a decimal serial, which must lie in 0 to
        /// 1000 and outside the listed rejected ranges and values. Substring or Int32.Parse throw,
        /// and the exception propagates, when fewer than five characters precede the dash or they
        /// are not digits.
        /// </summary>
        protected internal static bool ValidateLicenseKey(string key, string salt, bool enabled)
        {
            int dash = key.LastIndexOf('-');
            if (dash == -1)
            {
                return false;
            }

            string serialText = key.Substring(dash - 5, 5);
            int serial = Int32.Parse(serialText);
            // 100 + 900 is 1000, so the accepted range is 0 to 1000 inclusive before the
            // exclusions below.
            if (serial < 0 || serial > (100 + 900))
            {
                return false;
            }

            // Each block below rejects one closed range of serials. For example, serial 95 falls
            // in 88..222 and is refused, while 84 passes this block and the next ones.
            if (serial >= 0 && serial <= 83)
            {
                return false;
            }

            if (serial >= 88 && serial <= 222)
            {
                return false;
            }

            if (serial >= 284 && serial <= 310)
            {
                return false;
            }

            if (serial >= 492 && serial <= 565)
            {
                return false;
            }

            if (serial == 900 || serial == 601)
            {
                return false;
            }

            // The body keeps the dash itself, so for "XXXXX-00084-SIG" the hashed text is
            // "XXXXX-00084-" and the signature is "SIG".
            string body = key.Substring(0, dash + 1);
            string signature = key.Substring(dash + 1);

            // Overwrites the parameter, so whatever salt the caller supplied has no effect on the
            // result.
            salt = LicenseSalt;

            if (signature.Length == 0 || body.Length == 0)
            {
                return false;
            }

            return VerifyMd5Signature(body, salt, signature);
        }

        /// <summary>
        /// Throws unless mode matches a fixed decoded string, compared ignoring case. It then picks
        /// the first loaded module whose name starts with modulePath and dates the trial from that
        /// file. The result is false on every path that does not throw, and an expired trial is
        /// reported only by throwing.
        /// </summary>
        protected internal static bool CheckTrialPeriod(string mode, System.Type type)
        {
            if (String.Compare(mode, FromBase64("VHJ5SXQ="), true) != 0)
            {
                throw new Exception(FromBase64(""));
            }

            bool expired = false;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                Module[] modules = assembly.GetModules();
                string modulePath = FromBase64("");
                // The loop stops at the first module whose name begins with modulePath, ignoring
                // case, and replaces modulePath with that module's full path. If none match,
                // modulePath keeps its decoded value.
                for (int count = modules.Length, i = 0; i < count; i++)
                {
                    if (String.Compare(modulePath, 0, modules[i].Name, 0, modulePath.Length, true) == 0)
                    {
                        modulePath = modules[i].FullyQualifiedName;
                        break;
                    }
                }

                FileInfo file = new FileInfo(modulePath);
                DateTime writeTime;
                try
                {
                    writeTime = file.LastWriteTime;
                    // A timestamp more than two days in the future also counts as expired.
                    if (writeTime.Ticks > DateTime.Now.AddDays(2).Ticks)
                    {
                        expired = true;
                    }
                    // 30 + 6 gives a 36-day window from the last write. A file written 40 days ago
                    // reaches its limit 4 days ago, which is before now, so it has expired.
                    writeTime = writeTime.AddDays(30 + 6);
                    if (writeTime.Ticks < DateTime.Now.Ticks)
                    {
                        expired = true;
                    }
                }
                catch (Exception)
                {
                    // Used only when reading LastWriteTime threw. The fallback allows 30 days from
                    // the creation time, not 36.
                    DateTime creationTime = file.CreationTime;
                    if (creationTime.Ticks > DateTime.Now.AddDays(2).Ticks)
                    {
                        expired = true;
                    }
                    creationTime = creationTime.AddDays(30);
                    if (creationTime.Ticks < DateTime.Now.Ticks)
                    {
                        expired = true;
                    }
                }
            }
            catch (Exception)
            {

            }
            // Any exception in the outer try is swallowed, so expired keeps whatever value it had
            // reached when the exception happened.
            if (expired)
            {
                throw new Exception(FromBase64(""));
            }

            return false;
        }

        /// <summary>
        /// Works in two phases. It first unfolds the header into a byte array, dropping line breaks
        /// and the space or tab that starts each continuation line. It then replaces every
        /// "=?charset?B|Q?text?=" word with its decoded text and keeps the plain text between
        /// words. usedCharset ends as the last word charset that resolved, or as charset when none
        /// did. An empty source returns "" and leaves usedCharset unchanged.
        /// </summary>
        public static string DecodeEncodedWords(MailBuffer source, string charset, ref string usedCharset)
        {
            if (source.Length == 0)
            {
                return "";
            }

            usedCharset = charset;
            MailBuffer cursor = source.Copy();
            // Unfolding only removes bytes, or replaces three with one, so the source length is
            // always enough room.
            byte[] data = new byte[cursor.Length];
            MailBuffer marker = null;
            int length = 0;
            bool hasEncodedWords = true;

            // Decided once, up front, because the presence of encoded words changes how folds are
            // unfolded below.
            if ((MailBuffer.IndexOf(cursor, "=?")) == null)
            {
                hasEncodedWords = false;
            }

            while (!cursor.AtEnd)
            {
                // Every CR and LF byte is dropped, whether or not a fold follows. For a fold, the
                // one space or tab after the break is dropped as well. Only when the header holds
                // no encoded words is a single space written in its place. As a result,
                // "=?utf-8?B?QQ==?=\r\n =?utf-8?B?Qg==?=" joins its two words with nothing between
                // them and decodes to "AB".
                if (cursor.Current == 13)
                {
                    cursor = MailBuffer.Next(cursor);
                    if (cursor.Current == 10)
                    {
                        cursor = MailBuffer.Next(cursor);

                        if (cursor.Current == 32 || cursor.Current == 9)
                        {
                            cursor = MailBuffer.Next(cursor);
                            if (!hasEncodedWords)
                            {
                                data[length] = 32;
                                length++;
                            }
                        }
                    }
                }
                else if (cursor.Current == 10)
                {
                    cursor = MailBuffer.Next(cursor);
                    if (cursor.Current == 32 || cursor.Current == 9)
                    {
                        cursor = MailBuffer.Next(cursor);
                        if (!hasEncodedWords)
                        {
                            data[length] = 32;
                            length++;
                        }
                    }
                }
                else
                {
                    data[length] = cursor.Current;
                    length++;
                    cursor = MailBuffer.Next(cursor);
                }
            }

            Encoding encoding = null;
            try
            {
                // GetEncoding throws on an unknown or null charset name. That is caught here and
                // handled by the Encoding.Default fallback below.
                encoding = Encoding.GetEncoding(charset);
            }
            catch (Exception)
            {
            }

            if (encoding == null)
            {
                encoding = Encoding.Default;
            }

            if (!hasEncodedWords)
            {
                // Without encoded words, the unfolded bytes are decoded in a single step with the
                // caller's charset.
                return encoding.GetString(data, 0, length);
            }

            // Shrinks the array to the unfolded length, so the buffer wrapped next holds only real
            // header bytes.
            if (length < data.Length)
            {
                byte[] trimmed = new byte[length];
                Buffer.BlockCopy(data, 0, trimmed, 0, length);
                data = trimmed;
            }

            cursor = (MailBuffer)data;
            MailBuffer rest = cursor;
            StringBuilder result = new StringBuilder();
            // rest marks the first byte not yet written to result. The loop moves it forward only
            // past a complete encoded word, so when a word turns out to be malformed, the loop
            // breaks and that word's raw text is appended after the loop.
            while ((cursor = MailBuffer.IndexOf(rest, "=?")) != null)
            {
                int plainLength = MailBuffer.Distance(cursor, rest);
                if (plainLength > 0)
                {
                    // Plain text between words is decoded with the current encoding, which by now
                    // may be the charset of the word before it rather than the caller's.
                    result.Append(encoding.GetString(rest.Buffer, rest.Index, plainLength));
                }
                cursor = MailBuffer.Advance(cursor, "=?".Length);
                // The charset name runs from just after "=?" up to the next '?'. With no '?' the
                // word is malformed and decoding stops.
                marker = cursor.IndexOf((byte)'?');
                if (marker == null)
                {
                    break;
                }

                string wordCharset = encoding.GetString(cursor.Buffer, cursor.Index, MailBuffer.Distance(marker, cursor));
                marker = MailBuffer.Next(marker);
                try
                {
                    // usedCharset changes only when the charset resolves. Otherwise the encoding
                    // from the previous step stays in use.
                    encoding = Encoding.GetEncoding(wordCharset);
                    usedCharset = wordCharset;
                }
                catch (Exception)
                {
                }

                if (encoding == null)
                {
                    encoding = Encoding.Default;
                }

                bool quotedPrintable = false;
                // The encoding letter is matched without regard to case. Any letter other than b
                // or q, or a missing '?' after it, stops decoding at this word.
                if (marker.LowerCaseChar == 'b')
                {
                    quotedPrintable = false;

                }
                else if (marker.LowerCaseChar == 'q')
                {
                    quotedPrintable = true;
                }
                else
                {
                    break;
                }

                marker = MailBuffer.Next(marker);
                if (marker.Current != '?')
                {
                    break;
                }
                marker = MailBuffer.Next(marker);
                cursor = marker.Copy();
                // The encoded text ends at the first "?=" after the second '?'. A word with no
                // closing "?=" stops decoding.
                marker = MailBuffer.IndexOf(cursor, "?=");
                if (marker == null)
                {
                    break;
                }

                if (MailBuffer.Distance(marker, cursor) > 0)
                {
                    byte[] encoded = new byte[MailBuffer.Distance(marker, cursor)];
                    Buffer.BlockCopy(cursor.Buffer, cursor.Index, encoded, 0, MailBuffer.Distance(marker, cursor));
                    if (quotedPrintable)
                    {
                        for (int count = encoded.Length, i = 0; i < count; i++)
                        {
                            // In Q-encoded words, '_' stands for a space, so it is mapped to 0x20
                            // before the usual =XX decoding.
                            if (encoded[i] == '_')
                            {
                                encoded[i] = 32;
                            }
                        }

                        byte[] decoded = null;
                        // This is the two-call pattern: the null-output call returns the decoded
                        // length, and the second call fills an array of exactly that size.
                        int decodedLength = DecodeQuotedPrintable(encoded, ref decoded);
                        decoded = new byte[decodedLength];
                        DecodeQuotedPrintable(encoded, ref decoded);
                        result.Append(encoding.GetString(decoded, 0, decoded.Length));
                    }
                    else
                    {
                        byte[] decoded = null;
                        int decodedLength = DecodeBase64(encoded, ref decoded);
                        decoded = new byte[decodedLength];
                        DecodeBase64(encoded, ref decoded);
                        result.Append(encoding.GetString(decoded, 0, decoded.Length));

                    }
                }

                // Steps past "?=" so the next search and the trailing text both start after this
                // word.
                marker = MailBuffer.Advance(marker, "?=".Length);

                rest = marker.Copy();

            }

            // Whatever follows the last complete word, including a malformed word's text, is
            // appended decoded with the current encoding.
            if (!rest.AtEnd)
            {
                result.Append(encoding.GetString(rest.Buffer, rest.Index, rest.Length));
            }

            return result.ToString();
        }
        /// <summary>
        /// Copies only base64 alphabet characters and '=' from source[offset .. offset+count) into
        /// output, skipping line breaks and anything else. It then pads with '=' to a multiple of
        /// four. For example, "QUJD\r\nRA" keeps "QUJDRA", six characters, and gets "==" appended,
        /// giving 8. With a null output it only counts, so the result of a null call is the exact
        /// size the filling call needs.
        /// </summary>
        public static int CollectBase64Chars(byte[] source, int offset, int count, ref byte[] output)
        {
            int length = count;

            int written = 0;

            for (int i = offset; i < offset + length; i++)
            {
                byte value = source[i];
                if ((value < 65 || value > 90) &&
                    (value < 97 || value > 122) &&
                    (value < 48 || value > 57) &&
                    value != '+' &&
                    value != '/' &&
                    value != '=')
                {
                    continue;
                }

                if (output != null)
                {
                    output[written] = value;
                }
                written++;
            }
            // Padding is added after the scan, so the count includes '=' characters that never
            // appeared in the source.
            int remainder = written % 4;
            if (remainder != 0)
            {
                for (int i = 0; i < (4 - remainder); i++)
                {
                    if (output != null)
                    {
                        output[written] = (byte)'=';
                    }
                    written++;
                }
            }
            return written;
        }
        /// <summary>
        /// Applies the same filter as CollectBase64Chars over the whole array but adds no padding.
        /// The result can therefore be any length, not only a multiple of four.
        /// </summary>
        public static int CountBase64Chars(byte[] source, ref byte[] output)
        {
            int length = source.Length;

            int written = 0;

            for (int i = 0; i < length; i++)
            {
                byte c = source[i];
                if ((c < 65 || c > 90) &&
                    (c < 97 || c > 122) &&
                    (c < 48 || c > 57) &&
                    c != '+' &&
                    c != '/' &&
                    c != '=')
                {
                    continue;
                }

                if (output != null)
                {
                    output[written] = c;
                }
                written++;
            }

            return written;
        }

        /// <summary>
        /// Decodes uuencoded lines from source[offset .. offset+count). A first line starting with
        /// "begin" is skipped. On each line, the first character minus 0x20 gives how many bytes
        /// the line carries, and each following group of four characters, each minus 0x20, yields
        /// three bytes. Decoding stops at a zero-length line, a zero byte or the end of the range.
        /// With a null output it only counts the bytes.
        /// </summary>
        public static int DecodeUuencoded(byte[] source, int offset, int count, ref byte[] output)
        {
            int written = 0;

            if (count == 0)
            {
                return written;
            }

            int lineLength = 0;
            int groupIndex = 0;
            MailBuffer cursor = (MailBuffer)source;
            cursor = MailBuffer.Advance(cursor, offset);
            MailBuffer nextLine;

            /* skip begin line */
            if (MailBuffer.NeqCaseInsensitive(cursor, "begin", "begin".Length) == 0)
            {
                nextLine = cursor.NextLine();
                if (nextLine != null)
                {
                    count -= MailBuffer.Distance(nextLine, cursor);
                    cursor = nextLine.Copy();
                }
            }

            MailBuffer end = cursor.Copy();
            end = MailBuffer.Advance(end, count);
            byte value;

            int bytesToWrite = 0;
            for (; cursor.Index != end.Index; )
            {
                // A fresh, zero-filled group for each quartet, so a short final group decodes its
                // missing characters as zero.
                byte[] group = new byte[4];

                groupIndex = 0;
                do
                {
                    value = cursor.Current;
                    cursor = MailBuffer.Next(cursor);

                    // A backtick stands for a zero value here. As a line's length character it
                    // means a line of zero bytes.
                    if (value == 0x60)
                    {
                        value = 0x20;
                        // a line of no bytes ends the data
                        if (lineLength == 0)
                        {
                            break;
                        }
                    }
                    else if (value == 0xd || value == 0xa)
                    {
                        // A CRLF is consumed as one line end. Resetting lineLength makes the next
                        // non-space character the new line's length.
                        if (value == 0xd && cursor.Current == 0xa)
                        {
                            cursor = MailBuffer.Next(cursor);
                        }
                        if (cursor.Current == 0)
                        {
                            break;
                        }

                        lineLength = 0;
                    }
                    else if (value == 0)
                    {
                        break;
                    }

                    // A space (0x20) at the start of a line is skipped. Inside a line, a space or
                    // backtick becomes the value 0 after subtracting 0x20.
                    if (value > 0x20 || lineLength > 0)
                    {
                        value -= 0x20;
                        if (lineLength == 0)
                        {
                            lineLength = value;
                            bytesToWrite = lineLength;
                        }
                        else
                        {
                            group[groupIndex] = value;
                            groupIndex++;
                        }
                    }
                } while (MailBuffer.IsLessThan(cursor, end) && groupIndex < 4);

                // Reached when the range ended right after a line break, or when a zero-length
                // line was read.
                if (lineLength == 0)
                {
                    break;
                }

                int expectLength = 3;

                // bytesToWrite counts down the bytes left on the current line, so the last group
                // of a line writes only its remaining one or two bytes.
                if (bytesToWrite >= 3)
                {
                    expectLength = 3;
                }
                else
                {
                    expectLength = bytesToWrite;
                }

                bytesToWrite -= expectLength;

                if (output != null)
                {
                    byte[] decoded = new byte[3];
                    // Trace of "#0V%T": '#' gives a length of 3, and "0V%T" gives 16, 54, 5 and
                    // 52. The three bytes are (16<<2)+(54>>4)=67, ((54<<4)+(5>>2))&0xFF=97 and
                    // ((5<<6)+52)&0xFF=116, which spell "Cat".
                    decoded[0] = (byte)((group[0] << 2) + (group[1] >> 4));
                    decoded[1] = (byte)((group[1] << 4) + (group[2] >> 2));
                    decoded[2] = (byte)((group[2] << 6) + group[3]);
                    for (int j = 0; j < expectLength; j++)
                    {
                        output[written + j] = decoded[j];
                    }
                }

                written += expectLength;

            }

            return written;
        }

        /// <summary>
        /// Filters source[offset .. offset+count) to base64 characters, padded to a multiple of
        /// four, and decodes them. The result is the decoded length, or 0 when fewer than three
        /// input bytes or base64 characters exist. With a null output it returns that length
        /// without decoding. Non-alphabet bytes such as CRLF are ignored, so wrapped input decodes
        /// directly.
        /// </summary>
        public static int DecodeBase64Range(byte[] source, int offset, int count, ref byte[] output)
        {
            int padding = 0;
            int length = 0;
            int blockIndex = 0;
            int decodedLength = 0;

            byte[] lastBlock = new byte[3];

            if (count < 3)
            {
                decodedLength = 0;
                return decodedLength;
            }

            byte[] base64Chars = null;

            // First pass with a null array: it only counts the characters. The second pass below
            // fills an array of that exact size.
            length = CollectBase64Chars(source, offset, count, ref base64Chars);

            if (length < 3)
            {
                decodedLength = 0;
                return decodedLength;
            }

            base64Chars = new byte[length];
            length = CollectBase64Chars(source, offset, count, ref base64Chars);

            // Counts trailing '=', including those CollectBase64Chars added. For example, "QUJDR"
            // is padded to "QUJDR===": padding is 3, the length is 8*3/4-3 = 3, and the lone
            // trailing 'R' yields no byte.
            while (base64Chars[length - padding - (1)] == '=')
            {
                padding++;
            }

            // Whole quartets of padding are dropped from the length. Six '=' give a remainder of
            // 2, so four characters are removed and the padding becomes 2.
            if (padding >= 4)
            {
                int remainder = padding % 4;
                length -= (padding - remainder);
                padding = remainder;
            }

            // For "QUJDRA==": 8*3/4 - 2 = 4 output bytes.
            decodedLength = length * 3 / 4 - padding;

            if (output == null)
            {
                return decodedLength;
            }

            int sourceIndex = 0;
            int targetIndex = 0;
            byte[] quad = new byte[4];
            byte[] triple = new byte[3];

            // Every quartet except the last is written as a full three bytes. The last one is
            // handled separately, so its padding can shorten it.
            for (blockIndex = 0; blockIndex < ((length / 4) - 1); blockIndex++)
            {
                Buffer.BlockCopy(base64Chars, sourceIndex, quad, 0, 4);
                DecodeBase64Quad(quad, triple);
                sourceIndex += 4;
                Buffer.BlockCopy(triple, 0, output, targetIndex, 3);
                targetIndex += 3;
            }

            quad = new byte[4];
            Buffer.BlockCopy(base64Chars, sourceIndex, quad, 0, 4);
            // '=' matches no branch in DecodeBase64Quad, so padding adds zero bits. Only 3 -
            // padding bytes of the last block are copied out.
            DecodeBase64Quad(quad, lastBlock);

            for (blockIndex = 0; blockIndex < 3 - padding; blockIndex++)
            {
                output[blockIndex + targetIndex] = lastBlock[blockIndex];
            }

            return decodedLength;
        }
        /// <summary>
        /// Decodes the whole array, with the same two-call contract and zero return for short input
        /// as DecodeBase64Range.
        /// </summary>
        public static int DecodeBase64(byte[] source, ref byte[] output)
        {
            return DecodeBase64Range(source, 0, source.Length, ref output);
        }

        /// <summary>
        /// Packs four characters into 24 bits, six per character in alphabet order (A-Z 0-25, a-z
        /// 26-51, 0-9 52-61, '+' 62, '/' 63), then splits them into three bytes, most significant
        /// first. Any other character, '=' included, contributes 0.
        /// </summary>
        private static void DecodeBase64Quad(byte[] src, byte[] dest)
        {
            uint bits = 0;
            int i = 0;

            for (i = 0; i < 4; i++)
            {
                bits <<= 6;
                if (src[i] >= 0x41 && src[i] <= 0x5a)
                {
                    bits += (uint)src[i] - 0x41;
                }
                else if (src[i] >= 0x61 && src[i] <= 0x7a)
                {
                    bits += (uint)src[i] - 0x61 + 26;
                }
                else if (src[i] >= 0x30 && src[i] <= 0x39)
                {
                    bits += (uint)src[i] - 0x30 + 52;
                }
                else if (src[i] == 0x2b)
                {
                    bits += 62;
                }
                else if (src[i] == 0x2f)
                {
                    bits += 63;
                }
            }

            dest[2] = (byte)(bits & 0xff);
            bits >>= 8;
            dest[1] = (byte)(bits & 0xff);
            bits >>= 8;
            dest[0] = (byte)(bits & 0xff);
        }
        /// <summary>
        /// Keeps ASCII letters, digits, '.', '-' and '_'. Every other character becomes its UTF-16
        /// code unit as four lowercase hex digits, with no delimiter, so "a b" becomes "a0020b".
        /// </summary>
        public static string EscapeIdentifier(string text)
        {
            StringBuilder result = new StringBuilder();
            int i = 0;
            int length = text.Length;

            string allowed = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            for (i = 0; i < length; i++)
            {
                char c = text[i];
                if (allowed.IndexOf(c) != -1)
                {
                    result.Append(c);
                }
                else
                {
                    ushort code = Convert.ToUInt16(c);
                    result.Append(code.ToString("x4"));
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Decodes quoted-printable bytes from source[offset .. offset+count). "=XX" becomes one
        /// byte, so "caf=C3=A9" gives 'c','a','f',0xC3,0xA9. "=" before CR or LF is a soft break
        /// and is removed. An "=" with non-hex digits is copied as its three original bytes, so
        /// "=ZZ" stays "=ZZ". Other bytes, including hard CR and LF, are copied unchanged. With a
        /// null output it returns the decoded length only.
        /// </summary>
        public static int DecodeQuotedPrintableRange(byte[] source, int offset, int count, ref byte[] output)
        {
            int written = 0;

            int index = offset;
            int end = offset + count;

            while (index < end)
            {
                byte value = source[index++];

                if (value == '=')
                {
                    // If everything's been encoded correctly, then there should
                    // always be at least one character after the '='.
                    if (index >= end)
                    {
                        // A lone '=' at the very end of the range is dropped.
                        break;
                    }


                    value = source[index++];
                    // Decoding stops when the character after '=' is the last one in the range, so
                    // "=\r" at the end produces nothing.
                    if (index >= end)
                    {
                        break;
                    }

                    if (value == '\r' || value == '\n')
                    {
                        // Soft line break: skip the following line feeds and
                        // undo a doubled '.' after them.
                        while (index < end && source[index] == '\n')
                        {
                            index++;
                        }

                        // After a soft break, a doubled "." at the start of the next line is
                        // reduced to one, which undoes SMTP dot-stuffing. This is done only when
                        // more than three bytes remain.
                        if ((index + 3) < end
                            && source[index] == '.'
                            && source[index + 1] == '.')
                        {
                            index++;
                        }

                        continue;
                    }

                    byte high = HexDigitValue(value);

                    if (index >= end)
                    {
                        break;
                    }

                    value = source[index++];
                    if (index > end)
                    {
                        break;
                    }

                    byte low = HexDigitValue(value);

                    // HexDigitValue returns 255 for anything outside 0-9, A-F and a-f.
                    if (high == 255 || low == 255)
                    {
                        // There was an error decoding the hex, so we join with
                        // the original '=EE';
                        if (output != null)
                        {
                            output[written++] = (byte)'=';
                            // index has already passed both digits, so index - 2 and index - 1 are
                            // the two characters that followed '='.
                            output[written++] = source[index - 2];
                            output[written++] = source[index - 1];
                        }
                        else
                        {
                            written += 3;
                        }
                    }
                    else
                    {
                        high = (byte)(high << 4);
                        if (output != null)
                        {
                            output[written] = (byte)(high | low);
                        }
                        written++;
                    }
                }
                else
                {
                    if (output != null)
                    {
                        output[written] = value;
                    }

                    written++;
                }
            }

            return written;
        }

        public static int DecodeQuotedPrintable(byte[] source, ref byte[] output)
        {
            return DecodeQuotedPrintableRange(source, 0, source.Length, ref output);
        }
        /// <summary>
        /// Returns 0 to 15 for a hex digit in either case, and 255 for any other byte. The callers
        /// test for that 255.
        /// </summary>
        private static byte HexDigitValue(byte digit)
        {
            // Convert from a single byte of hex ('0' - '9', 'A' - 'F', 'a' - 'f')
            //   into the equivalent byte value.
            if (digit >= '0' && digit <= '9')
            {
                return (byte)(digit - '0');
            }

            if (digit >= 'A' && digit <= 'F')
            {
                return (byte)(digit - 'A' + 10);
            }

            if (digit >= 'a' && digit <= 'f')
            {
                return (byte)(digit - 'a' + 10);
            }

            if (digit == '=')
            {
                return 255;
            }

            return 255;

        }
        /// <summary>
        /// Reads the bytes as big-endian pairs, each pair forming one UTF-16 code unit. A trailing
        /// odd byte becomes the high half with a zero low half, so {0x00, 0x41, 0x42} becomes "A"
        /// followed by U+4200.
        /// </summary>
        public static string BytesToChars(byte[] data)
        {
            StringBuilder result = new StringBuilder();
            int index = 0;
            int length = data.Length;
            while (index < length)
            {
                int high = data[index];
                int low = 0;
                index++;
                if (index < length)
                {
                    low = data[index];
                    index++;
                }
                high <<= 8;
                high += low;
                result.Append(Convert.ToChar(high));
            }
            return result.ToString();
        }
        /// <summary>
        /// Returns null for any path starting with "http", ignoring case, without opening it.
        /// Otherwise it reads the file, with shared read access, into one array sized from the
        /// stream length and decodes it with the given encoding.
        /// </summary>
        public static string ReadTextFile(string path, Encoding encoding)
        {
            string httpPrefix = "http";
            if (String.Compare(path, 0, httpPrefix, 0, httpPrefix.Length, true) == 0)
            {
                return null;
            }

            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] content = new byte[stream.Length];
            stream.Read(content, 0, (int)stream.Length);
            stream.Close();

            return encoding.GetString(content, 0, content.Length);
        }
        /// <summary>
        /// Hashes the decimal ticks followed by the decimal sequence with MD5, giving 32 lowercase
        /// hex digits. It then replaces characters 24 to 26 with the sequence in hex: sequence 10
        /// gives "00a". A sequence above 0xFFF needs more digits and makes the ID longer. The
        /// format decides the final shape, and a format with no branch here gets "".
        /// </summary>
        public static string GenerateMessageId(string domain, MessageIdFormat format, long ticks, int sequence)
        {
            string seed = String.Format("{0}{1}", ticks, sequence);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(seed));
            md5.Clear();
            StringBuilder id = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                byte value = hash[i];
                id.Append(value.ToString("x2"));
            }

            string sequenceText = sequence.ToString("x3");
            id.Remove(24, 3);
            id.Insert(24, sequenceText);

            if (format == MessageIdFormat.IDFormatNormal)
            {
                return String.Format("<{0}@{1}>", id.ToString(), domain);
            }
            else if (format == MessageIdFormat.IDFormatExchange)
            {
                // The Exchange-style form sets characters 0, 1, 22 and 23 to '0' and characters 12
                // and 21 to '$', and keeps only the first 30 characters.
                id[0] = '0';
                id[1] = '0';
                id[12] = '$';
                id[21] = '$';
                id[22] = '0';
                id[23] = '0';
                id.Remove(30, id.Length - 30);
                return String.Format("<{0}@{1}>", id.ToString(), domain);
            }
            else if (format == MessageIdFormat.IDFormatOther)
            {
                // Keeps 28 characters and maps each digit 0-9 to a letter g-p while hex letters
                // stay, then uppercases the result. For example, "3a7" becomes "JAN". This form
                // joins the domain with '.' instead of '@'.
                id.Remove(28, id.Length - 28);
                string hex = id.ToString();
                id.Remove(0, id.Length);
                for (int i = 0; i < hex.Length; i++)
                {
                    int code = hex[i];
                    if (code >= 0x30 && code <= 0x39)
                    {
                        code = 0x67 + (code - 0x30);
                    }

                    id.Append(Convert.ToChar(code));
                }

                return String.Format("<{0}.{1}>", id.ToString().ToUpper(), domain);
            }
            return "";
        }
        /// <summary>
        /// Always returns the same fixed name; no DNS or machine lookup is made.
        /// </summary>
        public static string GetLocalDomainName()
        {
            string domain = "pocketpc.local";
            return domain;
        }
        /// <summary>
        /// Joins the low 32 bits of the current tick count, in decimal, a '$', the sequence
        /// zero-padded to ten digits and '@' plus the domain. Sequence 7 gives
        /// "…$0000000007@domain". The format argument does not affect the result.
        /// </summary>
        public static string GenerateBoundary(string domain, MessageIdFormat format, int sequence)
        {
            long ticks = DateTime.Now.Ticks;
            // The cast runs unchecked by default, so it keeps the low 32 bits instead of throwing.
            uint lowTicks = (uint)ticks;
            string boundary = String.Format("{0}${1}@{2}", lowTicks, sequence.ToString("d10"), domain);

            return boundary;
        }
        /// <summary>
        /// A path containing ':' anywhere, such as a drive letter or a URI scheme, is returned
        /// unchanged. Otherwise separators are trimmed at the join and the parts are joined with
        /// '/' if the base folder contains one, else with '\'. So ("\a.txt", "C:\mail\") gives
        /// "C:\mail\a.txt".
        /// </summary>
        public static string CombinePath(string path, string baseFolder)
        {
            if (path.IndexOf(":") != -1)
            {
                return path;
            }
            char[] separators = { '\\', '/' };
            string folder = baseFolder.TrimEnd(separators);
            string name = path.TrimStart(separators);

            if (folder.IndexOf('/') != -1)
            {
                return String.Format("{0}/{1}", folder, name);
            }
            else
            {
                return String.Format("{0}\\{1}", folder, name);
            }

        }
        /// <summary>
        /// Returns the Content-Transfer-Encoding token for the enum value. Any value not listed
        /// falls back to "7bit".
        /// </summary>
        public static string GetTransferEncodingName(TransferEncodingType encoding)
        {
            string name = "7bit";
            switch (encoding)
            {
                case TransferEncodingType.Encoding7Bit:
                    {
                        name = "7bit";
                        break;
                    }
                case TransferEncodingType.EncodingBase64:
                    {
                        name = "base64";
                        break;
                    }
                case TransferEncodingType.EncodingQuotedPrintable:
                    {
                        name = "quoted-printable";
                        break;
                    }
                case TransferEncodingType.Encoding8Bit:
                    {
                        name = "8bit";
                        break;
                    }
            }
            return name;
        }
        /// <summary>
        /// Reports whether a byte must be written as =XX. In Normal mode that is '=', bytes above
        /// 126 and control bytes other than CR, LF and TAB. EncodingWord mode escapes every control
        /// byte. Any other mode escapes control bytes except TAB, so CR and LF are escaped too.
        /// Space is never escaped here.
        /// </summary>
        protected static bool NeedsQuotedPrintable(byte value, QuotedPrintableMode mode)
        {
            if (mode == QuotedPrintableMode.Normal)
            {
                return (value == 61 ||
                       value > 126 ||
                           (value < 32 &&
                            value != 13 &&
                            value != 10 &&
                            value != 9 &&
                            value != 32));
            }
            else if (mode == QuotedPrintableMode.EncodingWord)
            {
                return (value == 61 ||
                       value > 126 ||
                           (value < 32));
            }
            else
            {
                return (value == 61 ||
                       value > 126 ||
                         (value < 32 &&
                          value != 9 &&
                          value != 32));

            }
        }
        /// <summary>
        /// Estimates a quoted-printable output size rather than computing it exactly. Each '=',
        /// '.', control byte or byte above 126 counts as 3, and every other byte as 1. For each
        /// line (length / lineLength + 1) it adds a line break plus one character for the soft '=',
        /// and 10 spare. For 100 plain bytes, lineLength 76 and "\r\n", that is 100 + 2*3 + 10 =
        /// 116. lineLength must be positive because it divides.
        /// </summary>
        protected static int ComputeEncodedLength(byte[] data, int lineLength, string lineBreak)
        {
            int length = 0;

            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];
                if (value == 61 ||
                    value > 126 ||
                    value < 32 ||
                    value == 46)
                {
                    length += 3;
                }
                else
                {
                    length ++;
                }
            }

            length = length + (length / lineLength + 1) * (lineBreak.Length + 1) + 10;

            return length;
        }

        /// <summary>
        /// With EncodingAuto, the name becomes a base64 encoded word when NeedsEncoding says so and
        /// is returned as-is otherwise. Any explicit type other than None and Base64 takes the Q
        /// branch. Encoding.GetEncoding throws here for an unknown charset, since nothing catches
        /// it.
        /// </summary>
        public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
        {
            HeaderEncodingType encoding = encodingType;

            if (encoding == HeaderEncodingType.EncodingAuto)
            {
                encoding = (NeedsEncoding(fileName)) ? HeaderEncodingType.EncodingBase64 : HeaderEncodingType.EncodingNone;
            }

            if (encoding == HeaderEncodingType.EncodingNone)
            {
                return fileName;
            }

            Encoding textEncoding = Encoding.GetEncoding(charset);
            byte[] nameBytes = textEncoding.GetBytes(fileName);
            string encodedName;
            // one encoded word, with no line break inside it (a byte takes at most three quoted-printable characters)
            if (encoding == HeaderEncodingType.EncodingBase64)
            {
                // An empty breaker makes EncodeBase64 insert nothing at its line boundaries, so
                // the base64 text stays one unbroken run.
                byte[] base64 = EncodeBase64(nameBytes, LineLength, "");
                encodedName = String.Format("=?{0}?B?{1}?=", charset, Encoding.ASCII.GetString(base64, 0, base64.Length));
            }
            else
            {
                string quoted = EncodeQuotedPrintable(nameBytes, nameBytes.Length * 3 + 1, "", QuotedPrintableMode.EncodingWord);
                encodedName = String.Format("=?{0}?Q?{1}?=", charset, quoted);
            }
            return encodedName;
        }

        /// <summary>
        /// True when the text has at least LineLength characters, or when any byte of its
        /// Encoding.Default form lies outside 32 to 126. So a tab or any non-ASCII character
        /// counts, since UTF-8 encodes those as bytes of 128 or more. For example, "report.pdf"
        /// gives false and "résumé.pdf" gives true.
        /// </summary>
        public static bool NeedsEncoding(string text)
        {
            if (text.Length >= LineLength)
            {
                return true;
            }

            byte[] bytes = Encoding.Default.GetBytes(text);
            int i = 0;
            int length = bytes.Length;
            for (; i < length; i++)
            {
                byte value = bytes[i];
                if (value > 126 || value < 32)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Works like WrapText, but it measures line length in Encoding.Default bytes and decodes
        /// each chunk before looking for break characters. Existing line feeds end a line early,
        /// and lines are cut after the last space, '-', ';', '.', ',', '?' or '!'. When no such
        /// character exists, the chunk is cut at the length. A null array returns "".
        /// </summary>
        public static string WrapBytes(byte[] data, int lineLength, string lineBreak)
        {
            StringBuilder result = new StringBuilder();
            if (data == null)
            {
                return result.ToString();
            }

            string breaker = lineBreak == null ? "\r\n" : lineBreak;

            if (lineLength < 10)
            {
                lineLength = 10;
            }

            char[] breakChars = { ' ', '-', ';', '.', ',', '?', '!' };

            Encoding encoding = Encoding.Default;

            int position = 0;

            while (position < data.Length)
            {
                if ((data.Length - position) < lineLength)
                {
                    result.Append(encoding.GetString(data, position, (data.Length - position)));
                    break;
                }
                // positions count bytes: the chunk ends before a character that it would cut
                int chunkLength = lineLength;
                // Example: if the last byte of the chunk is the first byte of a two-byte UTF-8
                // "é", the decoder (which holds back incomplete sequences) counts one character
                // fewer, so the chunk shrinks by one byte and "é" moves to the next line.
                while (encoding.GetDecoder().GetCharCount(data, position, chunkLength, false) < encoding.GetCharCount(data, position, chunkLength))
                {
                    chunkLength--;
                }
                string segment = encoding.GetString(data, position, chunkLength);

                int breakIndex = -1;
                // Text through each line feed is emitted as-is. position advances by its byte
                // length, so the byte offset stays in step with the consumed characters.
                while ((breakIndex = segment.IndexOf("\n")) != -1)
                {
                    result.Append(segment.Substring(0, breakIndex + 1));
                    position += encoding.GetByteCount(segment.Substring(0, breakIndex + 1));
                    segment = segment.Substring(breakIndex + 1);
                }

                // Reached with the full length only when the chunk held no line feed. A chunk
                // shortened by line feeds is not broken further here, and the next pass starts
                // from the new position.
                if (encoding.GetByteCount(segment) >= chunkLength)
                {
                    if (position + chunkLength + 1 < data.Length)
                    {
                        // When a CR or LF sits at position + chunkLength + 1, the chunk is emitted
                        // with no inserted break, and the existing line end finishes the line.
                        if (data[position + chunkLength + 1] == 0xd || data[position + chunkLength + 1] == 0xa)
                        {
                            result.Append(segment);
                            position += chunkLength;
                            continue;
                        }
                    }

                    // The break character stays on the current line. Only the bytes through it are
                    // consumed, and the rest of the chunk is scanned again in the next pass.
                    breakIndex = segment.LastIndexOfAny(breakChars);
                    if (breakIndex != -1)
                    {
                        result.Append(segment.Substring(0, breakIndex + 1));
                        result.Append(breaker);
                        position += encoding.GetByteCount(segment.Substring(0, breakIndex + 1));
                    }
                    else
                    {
                        result.Append(segment);
                        result.Append(breaker);
                        position += chunkLength;
                    }
                }

            }
            return result.ToString();
        }
        /// <summary>
        /// Wraps a string to lines of at most lineLength characters (at least 10), inserting
        /// lineBreak (CRLF when null). Lines are cut after the last space, '-', ';', '.', ',', '?'
        /// or '!', and a line feed already present ends a line early. For example, "hello world
        /// again" with length 10 gives "hello \r\nworld \r\nagain". A null text returns "".
        /// </summary>
        public static string WrapText(string text, int lineLength, string lineBreak)
        {
            StringBuilder result = new StringBuilder();
            if (text == null)
            {
                return result.ToString();
            }

            string breaker = lineBreak == null ? "\r\n" : lineBreak;

            if (lineLength < 10)
            {
                lineLength = 10;
            }

            char[] breakChars = { ' ', '-', ';', '.', ',', '?', '!' };

            int position = 0;

            while (position < text.Length)
            {
                // A remainder shorter than lineLength is appended whole and ends the loop, so the
                // output never ends with an inserted break.
                if ((text.Length - position) < lineLength)
                {
                    result.Append(text.Substring(position));
                    break;
                }
                int chunkLength = lineLength;
                string segment = text.Substring(position, chunkLength);

                int breakIndex = -1;
                while ((breakIndex = segment.IndexOf("\n")) != -1)
                {
                    result.Append(segment.Substring(0, breakIndex + 1));
                    segment = segment.Substring(breakIndex + 1);
                    position += breakIndex + 1;
                }

                if (segment.Length >= lineLength)
                {
                    if (position + segment.Length + 1 < text.Length)
                    {
                        // If a CR or LF appears at position + segment.Length + 1, the segment is
                        // appended unbroken, so no extra break goes right before an existing line
                        // end.
                        if (text[position + segment.Length + 1] == '\r' || text[position + segment.Length + 1] == '\n')
                        {
                            result.Append(segment);
                            position += segment.Length;
                            continue;
                        }
                    }

                    breakIndex = segment.LastIndexOfAny(breakChars);
                    if (breakIndex != -1)
                    {
                        result.Append(segment.Substring(0, breakIndex + 1));
                        result.Append(breaker);
                        position += breakIndex + 1;
                    }
                    else
                    {
                        result.Append(segment);
                        result.Append(breaker);
                        position += segment.Length;
                    }
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Returns the part after the last '\' or '/', with surrounding whitespace trimmed. "C:\a\
        /// b.txt " gives "b.txt", and a path ending in a separator gives "".
        /// </summary>
        public static string GetFileNameFromPath(string path)
        {
            string fileName = "";
            char[] separators;
            int lastSeparator;
            char[] chars = new char[2];
            chars[0] = '\\';
            chars[1] = '/';
            separators = chars;
            lastSeparator = path.LastIndexOfAny(separators);
            if (lastSeparator == -1)
            {
                fileName = path.Trim();
            }
            else
            {
                fileName = path.Substring(lastSeparator + 1).Trim();
            }

            return fileName;
        }

        /// <summary>
        /// Copies the bytes one at a time into unmanaged memory starting at target + offset. The
        /// caller must ensure that offset + data.Length bytes are writable there.
        /// </summary>
        public static void WriteIntPtr(IntPtr target, int offset, byte[] data)
        {
            int i = 0;
            int length = data.Length;
            for (i = 0; i < length; i++)
            {
                Marshal.WriteByte(target, offset + i, data[i]);
            }

        }

        /// <summary>
        /// Uses the counting overload twice: once with a null output to get the exact length, then
        /// again to fill an array of that size.
        /// </summary>
        public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
        {
            byte[] output = null;
            int outputLength = 0;
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref output, ref outputLength);
            output = new byte[outputLength];
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref output, ref outputLength);

            return output;
        }
        /// <summary>
        /// Writes numberToBreak characters per line, raised to at least 12 and rounded up to a
        /// multiple of 4, with breaker (CRLF when null) after each full line. Null or empty data
        /// gives length 0. With a null output only outputLength is computed, and the same value is
        /// returned.
        /// </summary>
        protected internal static int EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker, ref byte[] output, ref int outputLength)
        {
            if (dataToEncode == null || dataToEncode.Length == 0)
            {
                outputLength = 0;
                return outputLength;
            }

            string lineBreak = breaker == null ? "\r\n" : breaker;

            byte[] breakBytes = Encoding.Default.GetBytes(lineBreak);

            if (numberToBreak < 12)
            {
                numberToBreak = 12;
            }

            int remainder = numberToBreak % 4;
            if (remainder != 0)
            {
                // Rounding to whole quartets keeps line breaks from splitting a four-character
                // group. For example, 76 stays 76 and 13 becomes 16.
                numberToBreak += 4 - remainder;
            }

            int dataLength = dataToEncode.Length;

            byte[] block = new byte[3];
            int sourceIndex = 0;
            int targetIndex = 0;
            int lineCount = 0;

            // The test is strict, so the final group of one to three bytes always goes to the tail
            // branch, even when it is full. For 6 bytes, the loop encodes bytes 0-2 and the tail
            // encodes bytes 3-5 with no padding.
            while (sourceIndex + 3 < dataLength)
            {
                if (output != null)
                {
                    Buffer.BlockCopy(dataToEncode, sourceIndex, block, 0, 3);
                    EncodeBase64Block(block, 3, output, targetIndex);
                }
                sourceIndex += 3;
                targetIndex += 4;
                lineCount += 4;

                // A break follows every full line, including one that the last group completes. So
                // 57 bytes at 76 characters produce 76 characters plus a trailing break.
                if (lineCount >= numberToBreak)
                {
                    if (output != null)
                        Buffer.BlockCopy(breakBytes, 0, output, targetIndex, breakBytes.Length);
                    targetIndex += breakBytes.Length;
                    lineCount = 0;
                }
            }

            if (dataLength > sourceIndex)
            {
                if (output != null)
                {
                    // A fresh zeroed block makes the missing bytes of a short final group encode
                    // as zero bits before they are replaced by '='.
                    block = new byte[3];
                    Buffer.BlockCopy(dataToEncode, sourceIndex, block, 0, (dataLength - sourceIndex));
                    EncodeBase64Block(block, (dataLength - sourceIndex), output, targetIndex);
                }
                targetIndex += 4;
                lineCount += 4;
                if (lineCount >= numberToBreak)
                {
                    if (output != null)
                        Buffer.BlockCopy(breakBytes, 0, output, targetIndex, breakBytes.Length);
                    targetIndex += breakBytes.Length;
                    lineCount = 0;
                }
            }

            outputLength = targetIndex;
            return outputLength;

        }
        /// <summary>
        /// Packs three bytes into 24 bits and writes four characters from last to first, taking six
        /// bits at a time. Positions past count become '=': count 1 gives "xx==", count 2 gives
        /// "xxx=". For "Ma" (0x4D6100, count 2) the result is "TWE=".
        /// </summary>
        protected static void EncodeBase64Block(byte[] source, int count, byte[] target, int targetIndex)
        {
            uint bits = (((uint)source[0] << 16) + ((uint)source[1] << 8) + (uint)source[2]);
            for (int i = 3; i >= 0; i--)
            {
                if ((i - count) > 0)
                {
                    target[targetIndex + i] = Convert.ToByte('=');   // pad
                }
                else
                {
                    target[targetIndex + i] = Base64Alphabet[bits & 63];  // 0x0000003f
                }

                bits >>= 6;
            }
        }
        /// <summary>
        /// Looks up the extension, including its dot and taken after the last '.', so "a.tar.gz"
        /// gives ".gz", in the Windows registry under HKEY_CLASSES_ROOT, and reads its "Content
        /// Type" value. A name without a dot, a missing key or value, a value that is not a string,
        /// an empty value or any exception during the lookup all yield application/octet-stream.
        /// </summary>
        public static string GetContentTypebyFileName(string fileName)
        {
            string contentType = "application/octet-stream";
            string suffix = "";

            int i = fileName.LastIndexOf('.');
            if (i == -1)
            {
                return contentType;
            }

            try
            {
                suffix = fileName.Substring(i);
                using RegistryKey typekey = Registry.ClassesRoot.OpenSubKey(suffix);
                contentType = typekey.GetValue("Content Type") as string;
                if (contentType == null)
                {
                    contentType = "application/octet-stream";
                }
            }
            catch (Exception)
            {

            }

            if (contentType.Length == 0)
            {
                contentType = "application/octet-stream";
            }

            return contentType;
        }
        /// <summary>
        /// Used by EncodeQuotedPrintable to settle where a line may end. true means the line can be
        /// emitted, and consumed is set to the encoded characters it takes from the source. false
        /// means the line was shortened by one or two characters and the caller must retry.
        /// lastArea is true before a soft break, where one column must stay free for the '='. It is
        /// false before a hard break, where a trailing space, tab or '.' is turned into =XX.
        /// </summary>
        private static bool AdjustLineEnd(ref LineBuffer line, int lineLength, ref int consumed, bool lastArea)
        {

            if (line.Length == 0)
            {
                consumed = 0;
                return true;
            }

            char lastChar = line[line.Length - 1];
            // Trailing whitespace before a line end may be stripped in transport, so before a hard
            // break it is escaped. For example, "abc " becomes "abc=20", with consumed still 4,
            // the length before escaping.
            if (lastChar == ' ' || lastChar == '.' || lastChar == '\t')
            {
                if (lastArea == false)
                {
                    // Escaping adds two characters, so the line must be at most lineLength - 2
                    // long.
                    if (line.Length <= (lineLength - 2))
                    {
                        string encodedChar;
                        byte charCode = Convert.ToByte(lastChar);
                        encodedChar = String.Format("={0}", charCode.ToString("X2")); //'='

                        consumed = line.Length;
                        line = line.Part(0, line.Length - 1);
                        line.Append(encodedChar); // has 3 bytes

                        return true;
                    }
                    else
                    {
                        // no room left at the line end, drop the last char
                        line = line.Part(0, line.Length - 1);
                        return false;
                    }
                }
                else
                {
                    if (line.Length <= lineLength - 1)
                    {
                        consumed = line.Length;
                        return true;
                    }
                    else
                    {
                        line = line.Part(0, line.Length - 1);
                        return false;
                    }

                }
            }

            // A line must not end with "=" or "=X", since that would split an escape across lines.
            // The cut moves back before the '=' and the caller retries with the shorter line.
            if (lastChar == '=')
            {
                // a lone '=' at the line end cannot be split, drop it
                line = line.Part(0, line.Length - 1);
                return false;
            }
            else
            {
                if (line.Length > 1)
                {
                    lastChar = line[line.Length - 2];
                    if (lastChar == '=')
                    {
                        line = line.Part(0, line.Length - 2);
                        return false;
                    }
                }
            }

            // Before a soft break the line may be at most lineLength - 1 characters, which leaves
            // room for the '='.
            if (lastArea == true)
            {
                if (line.Length <= lineLength - 1)
                {
                    consumed = line.Length;
                    return true;
                }
                else
                {
                    line = line.Part(0, line.Length - 1);
                    return false;
                }

            }

            consumed = line.Length;
            return true;
        }
        /// <summary>
        /// Returns the part of a header value before the first ';', or all of it, trimmed of
        /// spaces, tabs, CR, LF and ';'. "text/plain; charset=utf-8" gives "text/plain". It returns
        /// false only when the source is already at its end.
        /// </summary>
        public static bool ParseHeaderValue(MailBuffer source, ref string value)
        {
            value = "";
            if (source.AtEnd)
            {
                return false;
            }

            MailBuffer separator = source.IndexOf((byte)';');

            if (separator == null)
            {
                value = source.ToString();
            }
            else
            {
                value = source.ToString(MailBuffer.Distance(separator, source));
            }

            value = value.Trim(" \r\n\t;".ToCharArray());

            return true;
        }

        /// <summary>
        /// Finds a name=value parameter after a ';'. The name is matched ignoring case and must be
        /// followed, after optional whitespace, by '='. So "filename=" is not taken for "name", and
        /// the text before the first ';' is never treated as a parameter. A quoted value runs to
        /// the next '"', and an unquoted one to the next ';'. For example, `attachment; filename="a
        /// b.txt"` gives "a b.txt" for "filename".
        /// </summary>
        public static bool GetParameterValue(MailBuffer source, string name, ref string value)
        {
            value = "";
            if (source.AtEnd || name.Length == 0)
            {
                return false;
            }

            MailBuffer cursor = source.Copy();

            if (cursor.Length == 0)
            {
                return false;
            }

            cursor = cursor.IndexOf((byte)';');
            while (cursor != null)
            {
                // Skips runs of ';' and whitespace, so "a;; name=x" still reaches "name".
                while (cursor.Current == ';'
                       || cursor.Current == ' '
                       || cursor.Current == '\t'
                       || cursor.Current == '\r'
                       || cursor.Current == '\n'
                       )
                {
                    cursor = MailBuffer.Next(cursor);
                }

                if (cursor.AtEnd)
                {
                    return false;
                }

                if (MailBuffer.NeqCaseInsensitive(cursor, name, name.Length) == 0)
                {
                    cursor = MailBuffer.Advance(cursor, name.Length);

                    while (cursor.Current == ' '
                        || cursor.Current == '\t'
                        || cursor.Current == '\r'
                        || cursor.Current == '\n')
                    {
                        cursor = MailBuffer.Next(cursor);
                    }

                    if (cursor.AtEnd)
                    {
                        // A matching name at the very end of the source, with no '=', returns
                        // false.
                        break;
                    }

                    if (cursor.Current == '=')
                    {
                        cursor = MailBuffer.Next(cursor);

                        while (cursor.Current == ' '
                            || cursor.Current == '\t'
                            || cursor.Current == '\r'
                            || cursor.Current == '\n')
                        {
                            cursor = MailBuffer.Next(cursor);
                        }

                        if (cursor.AtEnd)
                        {
                            // An '=' followed only by whitespace up to the end counts as found,
                            // with an empty value.
                            return true;
                        }

                        byte terminator = (byte)(';');


                        if (cursor.Current == '"')
                        {
                            cursor = MailBuffer.Next(cursor);
                            terminator = (byte)'"';
                        }

                        MailBuffer valueEnd = cursor.IndexOf(terminator);

                        if (valueEnd == null)
                        {
                            value = cursor.ToString();
                        }
                        else
                        {
                            value = cursor.ToString(MailBuffer.Distance(valueEnd, cursor));
                        }

                        value = value.Trim(" \r\n\t;\"".ToCharArray());
                        return true;
                    }
                }

                // A parameter with a different name, or a match without '=', moves the search on
                // to the next ';'.
                cursor = cursor.IndexOf((byte)';');
            }

            return false;
        }

        /// <summary>
        /// Looks for a header line whose name matches, ignoring case, and is followed directly by
        /// ':'. Continuation lines starting with a space or tab are skipped, and an empty line
        /// (headers ended) returns false. The value spans its continuation lines and is trimmed.
        /// start is the name's index in the underlying buffer, and end is the value's offset from
        /// source plus its untrimmed length.
        /// </summary>
        public static bool FindHeaderField(MailBuffer source, string name, ref string value, ref int start, ref int end)
        {
            MailBuffer cursor = source.Copy();
            bool firstLine = true;
            value = "";

            if (name.Length == 0)
            {
                return false;
            }

            if (cursor.AtEnd)
            {
                return false;
            }

            while (true)
            {
                if (!firstLine)
                {
                    if (cursor.AtEnd)
                    {
                        return false;
                    }

                    cursor = cursor.NextLine();
                    if (cursor == null)
                    {
                        return false;
                    }

                    // A line starting with a space or tab continues the previous header, so it is
                    // never tested as a field name.
                    if (cursor.Current == ' ')
                    {
                        continue;
                    }
                    else if (cursor.Current == '\t')
                    {
                        continue;
                    }
                    else if (cursor.Current == '\r' || cursor.Current == '\n')
                    {
                        return false;
                    }
                }

                firstLine = false;

                // The name is a prefix test, and the ':' check below keeps "Subject" from matching
                // "Subject-X:". A failed check resumes from the next line.
                if (MailBuffer.NeqCaseInsensitive(cursor, name, name.Length) == 0)
                {
                    start = cursor.Index;
                    cursor = MailBuffer.Advance(cursor, name.Length);
                    if (cursor.Current == ':')
                    {
                        break;
                    }
                }
            }
            cursor = MailBuffer.Next(cursor);

            MailBuffer lineCursor = cursor.Copy();
            bool valueFound = false;

            while (true)
            {
                MailBuffer nextLine = lineCursor.NextLine();
                if (nextLine == null)
                {
                    break;
                }

                // The value runs on while the following lines begin with whitespace. It ends at
                // the first line that does not, or at the end of the buffer.
                if (nextLine.Current == ' ' || nextLine.Current == '\t')
                {
                    lineCursor = nextLine.Copy();
                    continue;
                }

                value = cursor.ToString(MailBuffer.Distance(nextLine, cursor));
                valueFound = true;
                break;
            }

            if (!valueFound)
            {
                value = cursor.ToString();
            }
            // For "Subject: Hi\r\nTo: x", the value starts at offset 8 and the untrimmed value "
            // Hi\r\n" has 5 characters, so end is 13, the offset where "To" begins.
            end = MailBuffer.Distance(cursor, source) + value.Length;
            value = value.Trim("\r\n \t".ToCharArray());

            return true;
        }
        /// <summary>
        /// Runs in two phases. First it escapes '=', bytes above 126 and control bytes other than
        /// CR, LF and TAB as =XX, and escapes a '.' that follows an inner CR or LF. Then it splits
        /// the escaped text into lines of at most lineLength (at least 10), using '=' soft breaks,
        /// preferring a cut after a space, and never splitting an escape. Hard breaks are kept and
        /// trailing whitespace before them is escaped. The output always ends with breaker (CRLF
        /// when null). Empty data gives "".
        /// </summary>
        public static string EncodeQuotedPrintable(byte[] data, int lineLength, string lineBreak, QuotedPrintableMode mode)
        {
            if (data.Length == 0)
            {
                return "";
            }

            string breaker = lineBreak == null ? "\r\n" : lineBreak;

            if (lineLength < 10)
            {
                lineLength = 10;
            }

            int dataLength = data.Length;

            int index = 0;

            LineBuffer encoded = new LineBuffer();
            // Three characters per byte is the worst case, when every byte is escaped.
            encoded.EnsureCapacity(dataLength * 3);

            for (; index < dataLength; index++)
            {
                string escaped = "";
                byte value = data[index];

                if (value == 61
                   || value > 126
                   || (value < 32 &&
                    value != 13 && value != 10 && value != 9 && value != 32))
                {
                    escaped = String.Format("={0}", value.ToString("X2"));

                    encoded.Append(escaped);
                }
                else
                {
                    if (value == 13 || value == 10)
                    {
                        // The first and last bytes are excluded from the dot test. For "a\r\n.b",
                        // the '\n' is followed by '.', so the result is "a\r\n=2Eb", and no line
                        // can begin with a bare '.', which SMTP would read as end-of-data.
                        if (index > 0 && index < (dataLength - 1))
                        {
                            if (data[index + 1] == 46)
                            {
                                encoded.Append(data[index]);
                                index++;
                                escaped = String.Format("={0}", data[index].ToString("X2"));
                                encoded.Append(escaped);
                                continue;
                            }
                            else
                            {
                                encoded.Append(data[index]);
                                continue;
                            }
                        }
                    }

                    encoded.Append(data[index]);

                }

            }
            LineBuffer line = new LineBuffer();
            LineBuffer output = new LineBuffer();
            line.EnsureCapacity(lineLength + breaker.Length + 1);
            int remaining = encoded.Length;
            int position = 0;
            int available = remaining;
            int breakerLength = breaker.Length;
            while (remaining > 0)
            {
                line.Clear();

                available = encoded.Length - position;
                // A full chunk is one line plus room for a break, so a CR that falls within the
                // break's width is still seen. Near the end, the chunk is whatever remains.
                int chunkLength = remaining >= lineLength + breakerLength ? (lineLength + breakerLength) : available;

                // A '.' at the start of any output line is replaced in the buffer by "=2E", and
                // the pass starts again, so the escape is split-checked like any other.
                if (encoded[position] == '.')
                {
                    encoded.Remove(position, 1);
                    encoded.Insert(position, "=2E");
                    remaining += 2;
                    continue;
                }

                line.Append(encoded.Substring(position, chunkLength));
                // A chunk shorter than a full line is the tail: it is appended unsplit, and the
                // cleared line makes the branch below add the final breaker and stop.
                if (line.Length < lineLength + breakerLength)
                {
                    output.Append(encoded.Substring(position));
                    line.Clear();
                }

                if (line.Length == 0)
                {
                    output.Append(breaker);
                    break;
                }
                else
                {
                    bool keepTrying = true;
                    do
                    {
                        // The do-while retries with a shorter line whenever AdjustLineEnd or the
                        // length checks shorten it. A continue inside the loop goes back to the
                        // condition, and keepTrying is never cleared, so every exit is a break.
                        int crIndex = line.IndexOf('\r');
                        if (crIndex == -1)
                        {
                            // can not find \r
                            if (line.Length == lineLength + breakerLength)
                            {
                                //shrink the length of string to match the remaining space of buffer
                                line = line.Part(0, (line.Length - breakerLength));
                            }
                            int spaceIndex = line.LastIndexOf(' ');

                            if (spaceIndex == -1)
                            {
                                // case 1, can not find space at all
                                // try to shrink the area again
                                if (!AdjustLineEnd(ref line, lineLength, ref chunkLength, true))
                                {
                                    continue;
                                }

                                output.Append(line.Substring(0));
                                output.Append("=");    // soft line break
                                output.Append(breaker);

                                // consumed from AdjustLineEnd counts encoded characters from the
                                // source line, so remaining and position stay in step with the
                                // escaped text.
                                remaining -= chunkLength;
                                position += chunkLength;
                                break;
                            }
                            else
                            {
                                // case 2, find the last ' ' in front of break border
                                line = line.Part(0, spaceIndex + 1);
                                // The cut keeps the space and still needs one free column for the
                                // soft '='. If it does not fit, the last character is dropped and
                                // the search repeats.
                                if (line.Length >= lineLength)
                                {
                                    line = line.Part(0, line.Length - 1);
                                    continue;
                                }

                                output.Append(line.Substring(0));
                                output.Append("=");    // soft line break
                                output.Append(breaker);

                                remaining -= line.Length;
                                position += line.Length;

                                break;
                            }
                        }
                        else if (crIndex == 0)
                        {
                            //case 3, the \r at buffer start, folding directly
                            output.Append(breaker);
                            // The hard break in the data is taken to be breaker.Length characters
                            // long, and that many characters are skipped.
                            remaining -= breaker.Length;
                            position += breaker.Length;
                            break;
                        }
                        else
                        {
                            // case 4, find \r in middle of buffer
                            line = line.Part(0, crIndex);

                            // Before a hard break, AdjustLineEnd may turn a trailing space, tab or
                            // '.' into =XX. The advance covers the line's own characters
                            // (chunkLength) plus the break that follows.
                            if (AdjustLineEnd(ref line, lineLength, ref chunkLength, false))
                            {

                                output.Append(line.Substring(0));
                                output.Append(breaker);
                                remaining -= chunkLength + breaker.Length;
                                position += chunkLength + breaker.Length;
                                break;
                            }

                        }

                    } while (keepTrying);
                }

            }
            line.Clear();
            encoded.Clear();

            return output.Substring(0);
        }
        /// <summary>
        /// Maps the process default code page through CodePageTable. On .NET Core and later
        /// Encoding.Default is UTF-8, so the result is "utf-8".
        /// </summary>
        public static string GetDefaultCharsetName()
        {
            return GetCharsetName(Encoding.Default.CodePage);
        }


        /// <summary>
        /// Returns the code page of the first row whose name matches, ignoring case, or 65001
        /// (UTF-8) when none match. For a name listed twice, the first row wins: "iso-2022-jp"
        /// gives 50222.
        /// </summary>
        public static int GetCodePage(string charset)
        {
            int codePage = 65001;
            int row = 0;
            int rowCount = CodePageTable.GetLength(0);
            for (; row < rowCount; row++)
            {
                if (String.Compare(charset, CodePageTable[row, 0], true) == 0)
                {
                    codePage = Int32.Parse(CodePageTable[row, 1]);
                    break;
                }
            }
            return codePage;
        }

        /// <summary>
        /// Returns the name in the first row with this code page, or "utf-8" when none match. 949
        /// gives "ks_c_5601", and both 50222 and 50220 give "iso-2022-jp". Each row's number is
        /// parsed again on every call.
        /// </summary>
        public static string GetCharsetName(int codePage)
        {
            string charset = "utf-8";
            int row = 0;
            int rowCount = CodePageTable.GetLength(0);
            for (; row < rowCount; row++)
            {
                if (codePage == Int32.Parse(CodePageTable[row, 1]))
                {
                    charset = CodePageTable[row, 0];
                    break;
                }
            }
            return charset;
        }
        /// <summary>
        /// Rows of charset name and code page, both as strings. Both lookups scan from the top and
        /// stop at the first match, so row order decides which entry wins for duplicate names or
        /// code pages.
        /// </summary>
        protected static string[,] CodePageTable =
            {
                {"DIN_66003", "20106"},
                {"NS_4551-1", "20108"},
                {"SEN_850200_B", "20107"},
                { "_autodetect", "50932"} ,
                { "_autodetect_kr", "50949"} ,
                { "big5", "950"} ,
                { "csISO2022JP", "50221"} ,
                { "euc-kr", "51949"} ,
                { "gb2312", "936"} ,
                { "hz-gb-2312", "52936"} ,
                { "ibm852", "852"} ,
                { "ibm866", "866"} ,
                { "irv", "20105"} ,
                { "iso-2022-jp", "50222"} ,
                { "iso-2022-jp", "50220"} ,
                { "iso-2022-kr", "50225"} ,
                { "euc-kr", "51949"} ,
                { "iso-8859-1", "28591"} ,
                { "iso-8859-2", "28592"} ,
                { "iso-8859-3", "28593"} ,
                { "iso-8859-4", "28594"} ,
                { "iso-8859-5", "28595"} ,
                { "iso-8859-6", "28596"} ,
                { "iso-8859-7", "28597"} ,
                { "iso-8859-8", "28598"} ,
                { "iso-8859-9", "28599"} ,
                { "iso-8859-15", "28605"} ,
                { "koi8-r", "20866"} ,
                { "ks_c_5601", "949"} ,
                { "ks_c_5601-1987", "949"} ,
                { "shift-jis", "932"} ,
                { "unicode", "1200"} ,
                { "unicodeFEFF", "1201"} ,
                { "utf-7", "65000"} ,
                { "utf-8", "65001"} ,
                { "windows-1250", "1250"} ,
                { "windows-1251", "1251"} ,
                { "windows-1252", "1252"} ,
                { "windows-1253", "1253"} ,
                { "windows-1254", "1254"} ,
                { "windows-1255", "1255"} ,
                { "windows-1256", "1256"} ,
                { "windows-1257", "1257"} ,
                { "windows-1258", "1258"} ,
                { "windows-874", "874"} ,
                { "GB18030", "54936"}    ,
                { "hz-gb-2312", "52936" },
                { "x-euc", "51932" }
            };
    }


}
