/*
 * Reads TNEF data and turns what it finds into Attachment objects: file attachments with names,
 * content types and content IDs, RTF and HTML message bodies, and, through ParseCalendarInvite, a
 * base64 text/calendar part built from meeting properties. Parse and ParseCalendarInvite each
 * reset the result list, point the m_DATA cursor at the input, skip to the signature and a 2-byte
 * key, then loop on a one-byte level marker that routes each attribute to a message-level or
 * attachment-level reader. Those readers take a 4-byte attribute id and a 4-byte length, act on
 * the payload or skip it, and step over a 2-byte checksum, so each must leave m_DATA on the next
 * attribute boundary. Property streams inside attribute payloads are walked by separate routines
 * that work on their own MailBuffer positions rather than on m_DATA. Instance fields carry state
 * between attributes, so the code page and the message class and content type seen at message
 * level change how later attachments are decoded and labelled.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Runtime.InteropServices;

namespace EAGetMail
{
	/// <summary>
	/// Parser for TNEF(winmail.dat) format
	/// </summary>
	internal class TnefParser
	{
		/// <summary>
		/// Compared with values built by ParseMAPIInt, which is little-endian, so the data holds
		/// this signature as the bytes 78 9F 3E 22; both TNEF_FindSignature and the
		/// embedded-message scan look for it in 4-byte strides.
		/// </summary>
		private const int TNEF_SIGNATURE = 0x223e9f78;

		//TNEF OBJECT ATTACHMENT LEVEL
		private const int LVL_MESSAGE = 0x01;
		/// <summary>
		/// Level bytes read by the main loops in Parse and ParseCalendarInvite; any byte other than
		/// this and LVL_MESSAGE makes those loops throw.
		/// </summary>
		private const int LVL_ATTACHMENT = 0x02;

		// MAPI property types
		private const int MAPI_UNSPECIFIED = 0x0000;
		private const int MAPI_NULL = 0x0001;
		private const int MAPI_SHORT = 0x0002;
		private const int MAPI_INT = 0x0003;
		private const int MAPI_FLOAT = 0x0004;
		private const int MAPI_DOUBLE = 0x0005;
		private const int MAPI_CURRENCY = 0x0006;
		private const int MAPI_APPTIME = 0x0007;
		private const int MAPI_ERROR = 0x000a;
		private const int MAPI_BOOLEAN = 0x000b;
		private const int MAPI_OBJECT = 0x000d;
		private const int MAPI_LONG = 0x0014;
		private const int MAPI_STRING8 = 0x001e;
		private const int MAPI_UNICODE = 0x001f;
		private const int MAPI_SYSTIME = 0x0040;
		private const int MAPI_CLSID = 0x0048;
		private const int MAPI_BINARY = 0x0102;
		/// <summary>
		/// Bit in a property type marking a multi-valued property; the parsers subtract it so the
		/// base type drives value skipping, e.g. 0x101E becomes 0x001E.
		/// </summary>
		private const int MV_FLAG = 0x1000;

		// MAPI property ids
		private const uint PROP_ID_MESSAGE_CLASS = 0x001A;
		private const uint PROP_ID_RTF_COMPRESSED = 0x1009;
		private const uint PROP_ID_BODY_HTML = 0x1013;
		private const uint PROP_ID_DISPLAY_NAME = 0x3001;
		private const uint PROP_ID_ATTACH_DATA_BIN = 0x3701;
		private const uint PROP_ID_ATTACH_FILENAME = 0x3704;
		private const uint PROP_ID_ATTACH_METHOD = 0x3705;
		private const uint PROP_ID_ATTACH_LONG_FILENAME = 0x3707;
		private const uint PROP_ID_ATTACH_MIME_TAG = 0x370E;
		private const uint PROP_ID_ATTACH_CONTENT_ID = 0x3712;
		/// <summary>
		/// Matches a named property that has a string name: its 16-bit id is read by ParseMapiShort
		/// and cast to uint, which sign-extends, so the bytes 00 80 give -32768 and then
		/// 0xFFFF8000.
		/// </summary>
		private const uint PROP_ID_CONTENT_TYPE = 0xFFFF8000;

		// attachment methods
		private const uint ATTACH_BY_VALUE = 1;
		/// <summary>
		/// Also the starting value of the attach method in ParseTNEFMAPIProps(byte[], Attachment),
		/// so an attachment without a method property is treated like this one.
		/// </summary>
		private const uint ATTACH_BY_REF_ONLY = 4;
		private const uint ATTACH_EMBEDDED_MSG = 5;

		// TNEF attributes
		private const int attMSGCLASS = 0x8008;
		/// <summary>
		/// These attribute ids are compared with only the low 16 bits of each 4-byte id read from
		/// the data, e.g. 0x00069003 matches attMAPIPROPS.
		/// </summary>
		private const int attBODY = 0x800c;
		private const int attATTACHDATA = 0x800f;
		private const int attATTACHTITLE = 0x8010;
		private const int attATTACHRENDDATA = 0x9002;
		private const int attMAPIPROPS = 0x9003;
		private const int attATTACHMENT = 0x9005;
		private const int attOEMCODEPAGE = 0x9007;

		// compressed RTF signatures
		private const uint RTF_UNCOMPRESSED = 0x414C454D;
		/// <summary>
		/// Compared with the third 4-byte field of the compressed-RTF header; any other value makes
		/// ParseCompressedRTF produce nothing.
		/// </summary>
		private const uint RTF_COMPRESSED = 0x75465A4C;

		//TNEF Calendar data type
		private const int MTG_UNKNOWN = 0;
		private const int MTG_REQUEST = 1;
		private const int MTG_FULL_UPDATE = 2;
		private const int MTG_INFO = 3;
		private const int MTG_NREQ = 4;
		private const int MTG_NFULL_UPDATE = 5;
		private const int MTG_NINFO = 6;
		private const int MTG_RESPC = 7;
		private const int MTG_RESPD = 8;
		private const int MTG_RESPT = 9;

		//TNEF RecurType 
		private const int recurDaily = 0x000A;
		/// <summary>
		/// Frequency codes compared with byte 4 of the recurrence pattern in BuildRecurrenceRule.
		/// </summary>
		private const int recurWeekly = 0x000B;
		private const int recurMonthly = 0x000C;
		private const int recurYearly = 0x000D;

		// TNEF Days 
		private const int dowSunday = 0x01;
		/// <summary>
		/// Day bits tested by GetDayList, combined in one byte, e.g. 0x22 is Monday plus Friday.
		/// </summary>
		private const int dowMonday = 0x02;
		private const int dowTuesday = 0x04;
		private const int dowWednesday = 0x08;
		private const int dowThursday = 0x10;
		private const int dowFriday = 0x20;
		private const int dowSaturday = 0x40;

		/// <summary>
		/// Read cursor over the input; ReadBuffer, TNEF_FindSignature and the level readers advance
		/// it, and Parse and ParseCalendarInvite reset it to the start of new data.
		/// </summary>
		private MailBuffer m_DATA;
		/// <summary>
		/// Attachment opened by attATTACHRENDDATA and filled by later title, data and property
		/// attributes until attATTACHMENT adds it to m_attachments and sets this back to null.
		/// </summary>
		private Attachment m_cAttachment = null;
		/// <summary>
		/// Shared counter for RTF and HTML body names; Parse resets it, ParseCalendarInvite does
		/// not.
		/// </summary>
		private int m_bodyCount = 0;
		/// <summary>
		/// File name from the last attATTACHTITLE attribute, after NUL removal.
		/// </summary>
		private string m_attachmentFileName = "";
		/// <summary>
		/// Results in the order added; Parse copies all of them out, ParseCalendarInvite returns
		/// only the first.
		/// </summary>
		private System.Collections.ArrayList m_attachments = new System.Collections.ArrayList();
		/// <summary>
		/// When false, ParseMessageLevel skips the whole message-level property block, which is
		/// where bodies, message class and content type come from.
		/// </summary>
		bool m_bIncludeRTFBody = true;
		/// <summary>
		/// Decodes non-UTF-16 strings and names the charset in generated headers; set by
		/// attOEMCODEPAGE and not reset between calls.
		/// </summary>
		private Encoding m_encoding = Encoding.Default;
		/// <summary>
		/// Folded description text inserted into the VEVENT exactly as stored.
		/// </summary>
		string m_calendarDescription = "";
		/// <summary>
		/// Attendee text inserted into the VEVENT as given, without folding.
		/// </summary>
		string m_calendarAttendees = "";
		/// <summary>
		/// Message class from the message-level property block, used to decide how an smime.p7m
		/// attachment is relabelled.
		/// </summary>
		string m_expectedMessageClass = "";
		/// <summary>
		/// Lowercased content type from the message-level property block, searched for signed-data
		/// or enveloped-data when an smime.p7m attachment is found.
		/// </summary>
		string m_expectedContentType = "";

		public TnefParser()
		{
		}

		/// <summary>
		/// Assembles a little-endian 32-bit int from the first four bytes, e.g. 78 9F 3E 22 gives
		/// 0x223E9F78; a top byte of 0x80 or more gives a negative value, so FF FF FF FF gives -1.
		/// Arrays shorter than four bytes throw IndexOutOfRangeException.
		/// </summary>
		private static int ParseMAPIInt(byte[] buffer)
		{
			return buffer[0] + (buffer[1] << 8) + (buffer[2] << 16) + (buffer[3] << 24);
		}

		/// <summary>
		/// Same little-endian assembly over eight bytes, used for FILETIME values; callers check
		/// for at least eight bytes first because a shorter array throws.
		/// </summary>
		private static long ParseMAPIInt64(byte[] buffer)
		{
			return ((long)buffer[0] + ((long)buffer[1] << 8) + ((long)buffer[2] << 16) + ((long)buffer[3] << 24) + ((long)buffer[4] << 32) + ((long)buffer[5] << 40) + ((long)buffer[6] << 48) + ((long)buffer[7] << 56));
		}

		/// <summary>
		/// Drops every NUL character anywhere in the string, not only at the end, e.g. a, NUL, b,
		/// NUL becomes ab; used after decoding bytes that carry terminators and padding.
		/// </summary>
		private static string RemoveNullChar(string sVal)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			int iSize = sVal.Length;

			for (int k = 0; k < iSize; k++)
			{
				if (sVal[k] != '\x0000')
				{
					sb.Append(sVal[k]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Little-endian signed 16-bit read, so ids of 0x8000 and above come back negative and
		/// sign-extend when callers cast them to uint.
		/// </summary>
		private static short ParseMapiShort(byte[] buffer)
		{
			return (short)(buffer[0] + (buffer[1] << 8));
		}


		/// <summary>
		/// Copies ireadlen bytes from the m_DATA cursor into buffer and moves m_DATA past them;
		/// when fewer remain it returns false without copying or moving, which is how the level
		/// loops detect the end of input.
		/// </summary>
		private bool ReadBuffer(byte[] buffer, int ireadlen)
		{
			if (this.m_DATA.Length < ireadlen)
			{
				return false;
			}

			Buffer.BlockCopy(
				this.m_DATA.Buffer,
				this.m_DATA.Index,
				buffer,
				0,
				ireadlen
				);


			this.m_DATA = MailBuffer.Advance(this.m_DATA, ireadlen);

			return true;
		}

		/// <summary>
		/// Copies ireadlen bytes from the position pptrDAT marks into buffer, returning false and
		/// copying nothing when fewer than ireadlen remain.
		/// </summary>
		private static bool ReadBytesFromptrDAT(MailBuffer pptrDAT, byte[] buffer, int ireadlen)
		{
			if (pptrDAT.Length < ireadlen)
			{
				return false;
			}

			System.Buffer.BlockCopy(
				pptrDAT.Buffer,
				pptrDAT.Index,
				buffer,
				0,
				ireadlen
				);


			pptrDAT = MailBuffer.Advance(pptrDAT, ireadlen);

			return true;

		}

		/// <summary>
		/// Returns the value after charset= in the first meta tag that has one, else
		/// defaultCharset; e.g. content="text/html; charset=utf-8" gives utf-8 and &lt;meta
		/// charset="iso-8859-1"&gt; gives iso-8859-1, as the capture stops at a quote, space, angle
		/// bracket or line break.
		/// </summary>
		private static string GetMetaCharset(string html, string defaultCharset)
		{
			// the character-set of the meta tag, else the default
			string charset = defaultCharset;

			// Any regex failure is swallowed, leaving the default charset as the result.
			try
			{
				Regex obj = new Regex("<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

				if (obj.IsMatch(html))
				{
					Match m = obj.Match(html);
					charset = m.Groups[1].Value;
				}
			}
			catch (Exception)
			{
			}

			return charset;
		}


		/// <summary>
		/// Decompresses LZ-style compressed RTF into ilen output bytes and stores them as a
		/// BODYnnn.RTF attachment. Output is written after a preloaded dictionary string in pBuf so
		/// back-references can point into that text; only the bytes after the prefix are kept.
		/// </summary>
		private void ParseTNEFRTF(MailBuffer ptrDAT, uint ilen)
		{
			// RTF decompression algorithm.
			byte[] myRTF = System.Text.Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

			// outlen is both the dictionary length and the index where decompressed output begins.
			int outlen = myRTF.Length;
			int cValid = 0;
			int curInPos = 0;

			byte[] pBuf = new byte[outlen + ilen];
			System.Buffer.BlockCopy(myRTF, 0, pBuf, 0, outlen);

			int i = outlen;
			while (i < ilen + outlen)
			{
				// Every eighth step reads a fresh control byte whose bits, lowest first, say
				// whether each of the next eight items is a literal byte or a 2-byte
				// back-reference; the other steps shift the next bit down.
				if (cValid++ % 8 == 0)
				{
					curInPos = ptrDAT.Current;
					ptrDAT = MailBuffer.Next(ptrDAT);
				}
				else
				{
					curInPos >>= 1;
				}

				// A set bit means a back-reference: two bytes giving a 12-bit offset and a 4-bit
				// length.
				if ((curInPos & 1) == 1)
				{
					int b1, b2;
					int dwIndex, offset, len;
					b1 = ptrDAT.Current;
					ptrDAT = MailBuffer.Next(ptrDAT);
					b2 = ptrDAT.Current;
					ptrDAT = MailBuffer.Next(ptrDAT);

					dwIndex = 0;

					/* Highest 12 bits give the offset, lowest 4 bits the length */
					offset = (b1 << 4) | (b2 >> 4);
					// Example: b1=0x12 and b2=0x34 give offset 0x123 (291) and len 4+2=6, so a
					// reference copies between 2 and 17 bytes.
					len = (b2 & 0xf) + 2;

					/* Add the desired origin as offset to the current base index */
					dwIndex = (i / 4096) * 4096;
					offset = dwIndex + offset;
					if (offset >= i)
					{
						/* Adjust the base from which reference to be made */
						offset -= 4096;
					}
					/* Length is the len of the string to be copied */
					int len2 = offset + len;
					// Copies one byte at a time, so a source range that overlaps the bytes being
					// written repeats them.
					while (offset < len2)
					{
						pBuf[i++] = pBuf[offset++];
					}
				}
				else
				{
					// A clear bit means the next input byte is copied as it stands.
					pBuf[i++] = ptrDAT.Current;
					ptrDAT = MailBuffer.Next(ptrDAT);

				}
			}

			// The counter is shared with the HTML body path, so names follow the order bodies are
			// found, e.g. BODY001.RTF then BODY002.htm.
			this.m_bodyCount++;
			Attachment rtfAttachment = new Attachment();
			string strAttachmentName = string.Format("{0}{1}.{2}", "BODY", m_bodyCount.ToString("d3"), "RTF");
			rtfAttachment.m_noheader = true;
			rtfAttachment.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"", MimeHelper.GetCharsetName(m_encoding.CodePage), strAttachmentName));
			// A NUL as the last decompressed byte is left out of both m_len and the copied data.
			if (pBuf[pBuf.Length - 1] == 0)
			{
				// with \0 on the end
				ilen = ilen - 1;
			}
			rtfAttachment.m_startIndex = 0;
			rtfAttachment.m_len = (int)ilen;
			rtfAttachment.m_data = new byte[(long)ilen];
			// Copying from outlen leaves the preloaded dictionary out of the attachment.
			System.Buffer.BlockCopy(pBuf, outlen, rtfAttachment.m_data, 0, (int)ilen);
			m_attachments.Add(rtfAttachment);
		}

		/// <summary>
		/// Reads the 16-byte compressed-RTF header and acts on its signature: uncompressed RTF is
		/// copied straight into a BODYnnn.RTF attachment, compressed data goes to ParseTNEFRTF with
		/// RawSize as the output length, and any other signature produces nothing.
		/// </summary>
		private void ParseCompressedRTF(MailBuffer ptrDAT)
		{
			// Compressed RTF header
			/*
				-- CompressedSize(4 bytes)
				-- RawSize(4 bytes)
				-- Signature(4 bytes)
				-- CRC(4 bytes)
			*/

			if (ptrDAT.Length < 16)
			{
				// Too short to hold the header, so no body is produced.
				return;
			}

			uint signature = 0;
			uint payload_length = 0;
			byte[] buffer = new byte[4];

			// CompressedSize
			ReadBytesFromptrDAT(
				ptrDAT,
				buffer,
				4
				);
			ParseMAPIInt(buffer);

			// RawSize
			ReadBytesFromptrDAT(
				ptrDAT,
				buffer,
				4
				);
			// RawSize is the decompressed length and also the byte count copied in the
			// uncompressed case.
			payload_length = (uint)ParseMAPIInt(buffer);

			// Signature
			ReadBytesFromptrDAT(
				ptrDAT,
				buffer,
				4
				);
			signature = (uint)ParseMAPIInt(buffer);

			// CRC
			ReadBytesFromptrDAT(
				ptrDAT,
				buffer,
				4
				);

			switch (signature)
			{
				case RTF_UNCOMPRESSED:
					{
						this.m_bodyCount++;
						Attachment hAttachment = new Attachment();
						string strAttachmentName = string.Format("{0}{1}.{2}", "BODY", m_bodyCount.ToString("d3"), "RTF");
						hAttachment.m_noheader = true;
						hAttachment.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"", MimeHelper.GetCharsetName(m_encoding.CodePage), strAttachmentName));
						hAttachment.m_startIndex = 0;
						hAttachment.m_len = (int)payload_length;

						hAttachment.m_data = new byte[(long)payload_length];

						System.Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, hAttachment.m_data, 0, (int)payload_length);

						// Don't include Tail "\0";
						if (hAttachment.m_data[hAttachment.m_data.Length - 1] == 0)
						{
							// Only m_len shrinks, so a trailing NUL stays in m_data but falls
							// outside the m_len range.
							hAttachment.m_len--;
						}

						m_attachments.Add(hAttachment);
					}
					return;
				case RTF_COMPRESSED:
					ParseTNEFRTF(ptrDAT, payload_length);
					return;
			}
		}

		/// <summary>
		/// combine a property type and a property id to a property tag
		/// </summary>
		/// <param name="uVal"></param>
		/// <param name="sPropVal"></param>
		/// <returns></returns>
		private static uint WordToDWord(uint uVal, uint sPropVal)
		{
			// Example: uVal 0x001E and sPropVal 0x3001 give 0x3001001E, with the type in the low
			// word and the id in the high word.
			return (sPropVal << 16) | (uVal);
		}

		/// <summary>
		/// Parse the MAPIPROPS data into text string
		/// </summary>
		/// <param name="ptrDAT"></param>
		/// <param name="attPropType"></param>
		/// <returns></returns>
		private static string TNEF_ParseMAPIPropsForString(MailBuffer ptrDAT, uint attPropType)
		{
			// Reads a 4-byte value count, then only the first value's length, rounds it up to a
			// multiple of 4 and decodes that many bytes, as UTF-16 for MAPI_UNICODE and as UTF-8
			// for any other type; a count of zero gives an empty string.
			byte[] cbvalue = new byte[4];

			if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
			{
				throw new Exception("Failed to parse MAPIPROPS data.");
			}

			string sSubject = "";

			int attCount = ParseMAPIInt(cbvalue);

			for (int i = 0; i < attCount; i++)
			{
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}

				// read where next value is at
				int cbread = ParseMAPIInt(cbvalue);

				// align the data
				cbread = (cbread + 3) & ~3;

				// After rounding up to a multiple of 4 (5 becomes 8, 8 stays 8), only a zero
				// length ends here with an empty string.
				if (cbread == 0)
				{
					return sSubject;
				}

				// read the data referenced by this valtype
				byte[] buffer = new byte[cbread];

				Buffer.BlockCopy(
					ptrDAT.Buffer,
					ptrDAT.Index,
					buffer,
					0,
					buffer.Length
					);

				if (attPropType == MAPI_UNICODE)
				{
					sSubject = System.Text.Encoding.Unicode.GetString(buffer, 0, buffer.Length);
				}
				else
				{
					sSubject = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
				}

				// Strips trailing NUL characters left by the terminator and padding, e.g. UTF-16
				// Hi with its terminator is 6 bytes, padded to 8, decodes to Hi plus two NULs and
				// ends as Hi; an all-NUL value becomes empty.
				for (int ii = sSubject.Length - 1; ii >= 0; ii--)
				{
					if (sSubject[ii] != 0x00)
					{
						sSubject = sSubject.Substring(0, ii + 1);
						break;
					}
					else
					{
						if (ii == 0)
						{
							sSubject = "";
						}
					}
				}

				// Only the first value of a multi-valued string is returned.
				break;
			}
			return sSubject;
		}

		private static byte[] TNEF_ParseMAPIProps(MailBuffer ptrDAT, uint attPropType)
		{
			// Parse the value of one property.

			byte[] cbvalue = new byte[4];
			byte[] mbuffer = new byte[8];

			// Returns one value's raw bytes by type: 2 bytes inside a 4-byte array for MAPI_SHORT,
			// 4 for the 32-bit types, 8 for the 64-bit ones, the first value of a counted list
			// padded to a multiple of 4, and an empty array for null, CLSID and unknown types. For
			// fixed-size types, if too few bytes remain the new array comes back still
			// zero-filled.
			switch (attPropType)
			{
				case MAPI_NULL:
					return new byte[0];
				case MAPI_SHORT:
					ReadBytesFromptrDAT(
						ptrDAT,
						cbvalue,
						2
					);
					// The two bytes read sit at the front of a zero-filled 4-byte array, so either
					// ParseMapiShort or ParseMAPIInt can read it.
					return cbvalue;
				case MAPI_INT:
				case MAPI_FLOAT:
				case MAPI_ERROR:
				case MAPI_BOOLEAN:
					ReadBytesFromptrDAT(
						ptrDAT,
						cbvalue,
						4
					);
					return cbvalue;
				case MAPI_DOUBLE:
				case MAPI_CURRENCY:
				case MAPI_APPTIME:
				case MAPI_LONG:
				case MAPI_SYSTIME:
					ReadBytesFromptrDAT(
						ptrDAT,
						mbuffer,
						8
					);
					return mbuffer;
				case MAPI_UNSPECIFIED:
				case MAPI_OBJECT:
				case MAPI_STRING8:
				case MAPI_UNICODE:
				case MAPI_BINARY:

					if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					int attCount = ParseMAPIInt(cbvalue);

					if (attCount > 0)
					{
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						// read where next value is at
						int cbread = ParseMAPIInt(cbvalue);

						// align the data
						cbread = (cbread + 3) & ~3;

						// read the data referenced by this valtype
						byte[] buffer = new byte[cbread];

						// Read
						ReadBytesFromptrDAT(
							ptrDAT,
							buffer,
							buffer.Length
							);

						return buffer;
					}
					// A count of zero gives an empty array, which the callers' length checks treat
					// as no value.
					return new byte[0];

				case MAPI_CLSID:
					byte[] clsIDvalue = new byte[Marshal.SizeOf(typeof(Guid))];

					// Read
					ReadBytesFromptrDAT(
						ptrDAT,
						clsIDvalue,
						clsIDvalue.Length
						);

					return new byte[0];

				default:
					return new byte[0];
			}
		}

		/// <summary>
		/// Fold a vCalendar line to lines of at most 76 bytes
		/// </summary>
		/// <param name="sText"></param>
		/// <returns></returns>
		public static string FoldVCalText(string sText)
		{
			// Empty input comes back empty, without the CRLF every other result ends with, so
			// appending it to the calendar adds nothing.
			if (sText.Length == 0)
			{
				return sText;
			}

			// Line breaks become a literal backslash-n and commas gain a backslash before
			// counting, so the escapes count toward the line length.
			sText = sText.Replace("\r\n", "\\n");
			sText = sText.Replace(",", "\\,");

			int lineLen = 0;
			string sFolded = "";
			int start = 0;

			for (int i = 0; i < sText.Length; i++)
			{
				char ch = sText[i];
				uint code = Convert.ToUInt32(ch);
				// Characters below 254 count as one unit and all others as two.
				if (code < 254)
				{
					lineLen++;
				}
				else
				{
					lineLen += 2;
				}

				// Example with 100 ASCII characters: lineLen reaches 76 at i=75, so characters 0
				// to 74 are emitted followed by CRLF and a space, and the next line starts with
				// character 75 while lineLen restarts at 0; the last 25 are appended when i
				// reaches 99.
				if (lineLen == 76)
				{
					sFolded += sText.Substring(start, i - start);
					sFolded += "\r\n ";
					lineLen = 0;
					start = i;
				}
				else if (lineLen == 75 && i < sText.Length - 1)
				{
					// At 75 units, if the next character counts as two the break happens now,
					// since adding it would jump from 75 to 77 and never equal 76.
					ch = sText[i + 1];
					code = Convert.ToUInt32(ch);
					if (code >= 254)
					{
						sFolded += sText.Substring(start, i - start);
						sFolded += "\r\n ";
						lineLen = 0;
						start = i;
					}
				}

				if (i == sText.Length - 1)
				{
					sFolded += sText.Substring(start, sText.Length - start);
				}
			}

			// Trim affects only the two ends of the whole result; a single CRLF then ends the
			// folded line.
			sFolded = sFolded.Trim(" \t\r\n".ToCharArray());
			sFolded += "\r\n";
			return sFolded;
		}

		/// <summary>
		/// Builds a 16-bit value from hi and lo; BuildRecurrenceRule passes the higher-indexed byte
		/// as hi, so pairs such as bytes 26 and 27 are read little-endian.
		/// </summary>
		private static short MakeShort(byte hi, byte lo)
		{
			return (short)(hi << 8 | lo);
		}

		/// <summary>
		/// Maps the specific byte pairs listed, taken from pattern bytes 10 and 11, to months 1 to
		/// 12; any other pair gives 0, which then appears as BYMONTH=0.
		/// </summary>
		private static int GetMonthFromPattern(byte hi, byte lo)
		{
			switch (hi)
			{
				case 0:
					if (lo == 0) return 1;
					if (lo == 163) return 5;
					if (lo == 174) return 11;
					break;
				case 96:
					if (lo == 81) return 6;
					if (lo == 174) return 2;
					break;
				case 224:
					if (lo == 75) return 3;
					if (lo == 86) return 9;
					break;
				case 64:
					if (lo == 250) return 4;
					break;
				case 32:
					if (lo == 250) return 7;
					break;
				case 128:
					if (lo == 168) return 8;
					break;
				case 160:
					if (lo == 255) return 10;
					break;
				case 192:
					if (lo == 86) return 12;
					break;
			}
			return 0;
		}

		/// <summary>
		/// Turns the day bit mask into a comma-separated day list in Sunday-first order, e.g. 0x41
		/// gives SU,SA and 0 gives an empty string.
		/// </summary>
		private static string GetDayList(byte days)
		{
			string sDays = "";
			if ((days & dowSunday) == dowSunday) sDays += "SU,";
			if ((days & dowMonday) == dowMonday) sDays += "MO,";
			if ((days & dowTuesday) == dowTuesday) sDays += "TU,";
			if ((days & dowWednesday) == dowWednesday) sDays += "WE,";
			if ((days & dowThursday) == dowThursday) sDays += "TH,";
			if ((days & dowFriday) == dowFriday) sDays += "FR,";
			if ((days & dowSaturday) == dowSaturday) sDays += "SA,";
			sDays = sDays.TrimEnd(",".ToCharArray());
			return sDays;
		}

		/// <summary>
		/// Builds one folded RRULE line from the recurrence pattern bytes, taking the frequency
		/// from byte 4 and the interval, days, month and count from fixed offsets that differ by
		/// frequency; a pattern under 31 bytes or an unknown frequency gives an empty string.
		/// </summary>
		private static string BuildRecurrenceRule(byte[] pattern, byte[] interval)
		{
			string sRule = "";
			if (pattern.Length < 31)
			{
				return sRule;
			}

			switch (pattern[4])
			{
				case recurDaily:
					sRule = "RRULE:FREQ=DAILY";
					// Byte 22 selects the daily variant: for the three values tested here an
					// interval and, for two of them, a count are added, while 62 writes a
					// weekday-only rule whose count fields sit 4 bytes further on.
					if (pattern[22] == 35 || pattern[22] == 34 || pattern[22] == 33)
					{
						if (interval != null)
						{
							// interval is the separate interval property, read as a little-endian
							// short; it is null when that property is absent or shorter than 2
							// bytes, and INTERVAL is then left out.
							sRule += string.Format(";INTERVAL={0}", ParseMapiShort(interval));
						}
						if (pattern[22] == 34 || pattern[22] == 33)
						{
							// Example: byte 26 = 0x0A and byte 27 = 0x00 give COUNT=10.
							sRule += string.Format(";COUNT={0}", MakeShort(pattern[27], pattern[26]));
						}
					}
					else if (pattern[22] == 62)
					{
						sRule += ";BYDAY=MO,TU,WE,TH,FR";
						if (pattern[26] == 34 || pattern[26] == 33)
						{
							sRule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
						}
					}
					break;
				case recurWeekly:
					// The weekly interval is the single byte 14 and the days come from the mask in
					// byte 22, e.g. 1 and 0x22 give INTERVAL=1;BYDAY=MO,FR.
					sRule = string.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", (int)pattern[14], GetDayList(pattern[22]));
					if (pattern[26] == 34 || pattern[26] == 33)
					{
						sRule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
					}
					break;
				case recurMonthly:
					sRule = "RRULE:FREQ=MONTHLY";
					// Byte 6 chooses between a day-of-month rule (2) and a weekday-position rule
					// (3); any other value leaves just FREQ=MONTHLY.
					if (pattern[6] == 2)
					{
						sRule += string.Format(";INTERVAL={0};BYMONTHDAY={1}", (int)pattern[14], (int)pattern[22]);
						if (pattern[26] == 34 || pattern[26] == 33)
						{
							sRule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
						}
					}
					else if (pattern[6] == 3)
					{
						// A position byte of 5 is written as -1 and any other value as it stands,
						// e.g. 2 gives BYSETPOS=2.
						int setPos = (pattern[26] != 5) ? pattern[26] : -1;
						sRule += string.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}", GetDayList(pattern[22]), setPos, (int)pattern[14]);
						if (pattern[30] == 34 || pattern[30] == 33)
						{
							sRule += string.Format(";COUNT={0}", MakeShort(pattern[35], pattern[34]));
						}
					}
					break;
				case recurYearly:
					// The yearly rule always carries BYMONTH from bytes 10 and 11, with the same
					// day-of-month or weekday-position choice on byte 6 as the monthly rule.
					sRule = string.Format("RRULE:FREQ=YEARLY;BYMONTH={0}", GetMonthFromPattern(pattern[10], pattern[11]));
					if (pattern[6] == 2)
					{
						sRule += string.Format(";BYMONTHDAY={0}", (int)pattern[22]);
					}
					else if (pattern[6] == 3)
					{
						int setPos = (pattern[26] != 5) ? pattern[26] : -1;
						sRule += string.Format(";BYDAY={0};BYSETPOS={1}", GetDayList(pattern[22]), setPos);
					}
					if (pattern[30] == 34 || pattern[30] == 33)
					{
						sRule += string.Format(";COUNT={0}", MakeShort(pattern[35], pattern[34]));
					}
					break;
				default:
					return sRule;
			}

			// Folding also appends the CRLF that ends the RRULE line in the calendar text.
			return FoldVCalText(sRule);
		}

		/// <summary>
		/// Builds a VCALENDAR with one VEVENT from a message-level property stream and adds it,
		/// base64-encoded, as a text/calendar attachment. Returns false and adds nothing if the
		/// message class is missing or not a string, or the sender, UID or sequence property cannot
		/// be found. Each lookup starts from a fresh copy of ptrDAT because FindMAPIProp moves the
		/// copy it is given.
		/// </summary>
		private bool ParseMeetingRequest(MailBuffer ptrDAT)
		{
			string sCal = "BEGIN:VCALENDAR\r\n";
			string sVal = "";
			MailBuffer ptrProp = ptrDAT.Copy();
			uint propType = 0;

			if (!FindMAPIProp(ref ptrProp, PROP_ID_MESSAGE_CLASS, ref propType, false))
			{
				return false;
			}

			if (propType != MAPI_STRING8 && propType != MAPI_UNICODE)
			{
				return false;
			}

			sVal = TNEF_ParseMAPIPropsForString(ptrProp, propType);
			// Only the last dot-separated part of the class counts: a.b.Request (any case) gives
			// METHOD:REQUEST, and any other ending gives METHOD:CANCEL with a matching content
			// type.
			int index = sVal.LastIndexOf(".");
			if (index != -1)
			{
				sVal = sVal.Substring(index + 1);
			}

			string contentType = "text/calendar; charset=\"utf-8\"; method=REQUEST";
			if (string.Compare(sVal, "Request", true) == 0)
			{
				sCal += "METHOD:REQUEST\r\n";
			}
			else
			{
				sCal += "METHOD:CANCEL\r\n";
				contentType = "text/calendar; charset=\"utf-8\"; method=CANCEL";
			}

			sCal += "PRODID:NorvoTra VCAL Convertor 2007\r\n";
			sCal += "VERSION:2.0\r\n";
			sCal += "BEGIN:VEVENT\r\n";

			ptrProp = ptrDAT.Copy();
			// When the name property is absent the property also used for the address is read
			// instead, so the CN can equal the address.
			if (!FindMAPIProp(ref ptrProp, 0x0C1A, ref propType, false))
			{
				ptrProp = ptrDAT.Copy();
				if (!FindMAPIProp(ref ptrProp, 0x0C1F, ref propType, false))
				{
					return false;
				}
			}
			string senderName = TNEF_ParseMAPIPropsForString(ptrProp, propType);

			ptrProp = ptrDAT.Copy();
			if (!FindMAPIProp(ref ptrProp, 0x0C1F, ref propType, false))
			{
				return false;
			}
			string senderAddress = TNEF_ParseMAPIPropsForString(ptrProp, propType);

			// Attendee text is added as given, with no folding here, while the description was
			// folded once in ParseCalendarInvite.
			sCal += FoldVCalText(string.Format("ORGANIZER;CN={0}:MAILTO:{1}", senderName, senderAddress));
			sCal += m_calendarAttendees;
			sCal += m_calendarDescription;

			ptrProp = ptrDAT.Copy();
			// The UID comes from a named property tried under two ids and is written as uppercase
			// hex of its raw bytes, padding included, e.g. bytes 04 00 A0 give 0400A0.
			if (!FindMAPIProp(ref ptrProp, 0x0003, ref propType, true))
			{
				ptrProp = ptrDAT.Copy();
				if (!FindMAPIProp(ref ptrProp, 0x0023, ref propType, true))
				{
					return false;
				}
			}

			byte[] propData = TNEF_ParseMAPIProps(ptrProp, propType);
			sVal = "UID:";
			for (int i = 0; i < propData.Length; i++)
			{
				sVal += propData[i].ToString("X2");
			}
			sVal = FoldVCalText(sVal);
			sCal += sVal;

			ptrProp = ptrDAT.Copy();
			if (!FindMAPIProp(ref ptrProp, 0x8201, ref propType, true))
			{
				return false;
			}
			propData = TNEF_ParseMAPIProps(ptrProp, propType);
			// SEQUENCE reads propData as a 4-byte int, the size TNEF_ParseMAPIProps returns for
			// 32-bit types.
			sCal += string.Format("SEQUENCE:{0}\r\n", ParseMAPIInt(propData));

			ptrProp = ptrDAT.Copy();
			if (FindMAPIProp(ref ptrProp, 0x0070, ref propType, false))
			{
				sVal = TNEF_ParseMAPIPropsForString(ptrProp, propType);
				sCal += FoldVCalText(string.Format("SUMMARY:{0}", sVal));
			}

			ptrProp = ptrDAT.Copy();
			bool bFound = false;
			// LOCATION is written even when neither id is found, with an empty value.
			if (!FindMAPIProp(ref ptrProp, 0x0002, ref propType, true))
			{
				ptrProp = ptrDAT.Copy();
				bFound = FindMAPIProp(ref ptrProp, 0x8208, ref propType, true);
			}
			else
			{
				bFound = true;
			}

			sVal = "";
			if (bFound)
			{
				sVal = TNEF_ParseMAPIPropsForString(ptrProp, propType);
			}
			sCal += FoldVCalText(string.Format("LOCATION:{0}", sVal));

			ptrProp = ptrDAT.Copy();
			bFound = false;
			// The start time is tried first as an unnamed id, then as a named one; a value shorter
			// than 8 bytes writes no DTSTART.
			if (!FindMAPIProp(ref ptrProp, 0x820D, ref propType, false))
			{
				ptrProp = ptrDAT.Copy();
				bFound = FindMAPIProp(ref ptrProp, 0x8516, ref propType, true);
			}
			else
			{
				bFound = true;
			}

			if (bFound)
			{
				propData = TNEF_ParseMAPIProps(ptrProp, propType);
				if (propData.Length >= 8)
				{
					long fileTime = ParseMAPIInt64(propData);
					DateTime dtStart = DateTime.UtcNow;
					// A FILETIME that DateTime cannot represent leaves dtStart at the current UTC
					// time.
					try
					{
						dtStart = DateTime.FromFileTimeUtc(fileTime);
					}
					catch (Exception)
					{
					}

					// A time with nonzero seconds is moved forward 7 minutes and then up to the
					// next whole minute, e.g. 10:00:30 becomes 10:07:30 and then 10:08:00; times
					// on a whole minute are kept.
					if (dtStart.Second != 0)
					{
						dtStart = dtStart.AddMinutes(7);
						dtStart = dtStart.AddSeconds(60 - dtStart.Second);
					}

					// Written in basic UTC form, four-digit year then two digits each for month,
					// day, hour, minute and second, ending in Z.
					sCal += string.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n",
						dtStart.Year.ToString("d4"),
						dtStart.Month.ToString("d2"),
						dtStart.Day.ToString("d2"),
						dtStart.Hour.ToString("d2"),
						dtStart.Minute.ToString("d2"),
						dtStart.Second.ToString("d2"));
				}
			}

			ptrProp = ptrDAT.Copy();
			bFound = false;
			if (!FindMAPIProp(ref ptrProp, 0x820E, ref propType, false))
			{
				ptrProp = ptrDAT.Copy();
				bFound = FindMAPIProp(ref ptrProp, 0x8517, ref propType, true);
			}
			else
			{
				bFound = true;
			}

			if (bFound)
			{
				propData = TNEF_ParseMAPIProps(ptrProp, propType);
				if (propData.Length >= 8)
				{
					long fileTime = ParseMAPIInt64(propData);
					DateTime dtEnd = DateTime.UtcNow;
					try
					{
						dtEnd = DateTime.FromFileTimeUtc(fileTime);
					}
					catch (Exception)
					{
					}

					// Same minute rounding as DTSTART.
					if (dtEnd.Second != 0)
					{
						dtEnd = dtEnd.AddMinutes(7);
						dtEnd = dtEnd.AddSeconds(60 - dtEnd.Second);
					}

					sCal += string.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n",
						dtEnd.Year.ToString("d4"),
						dtEnd.Month.ToString("d2"),
						dtEnd.Day.ToString("d2"),
						dtEnd.Hour.ToString("d2"),
						dtEnd.Minute.ToString("d2"),
						dtEnd.Second.ToString("d2"));
				}
			}

			ptrProp = ptrDAT.Copy();
			// DTSTAMP uses the stored time as it is, with no rounding.
			if (FindMAPIProp(ref ptrProp, 0x0039, ref propType, false))
			{
				propData = TNEF_ParseMAPIProps(ptrProp, propType);
				if (propData.Length >= 8)
				{
					long fileTime = ParseMAPIInt64(propData);
					DateTime dtStamp = DateTime.UtcNow;
					try
					{
						dtStamp = DateTime.FromFileTimeUtc(fileTime);
					}
					catch (Exception)
					{
					}

					sCal += string.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n",
						dtStamp.Year.ToString("d4"),
						dtStamp.Month.ToString("d2"),
						dtStamp.Day.ToString("d2"),
						dtStamp.Hour.ToString("d2"),
						dtStamp.Minute.ToString("d2"),
						dtStamp.Second.ToString("d2"));
				}
			}

			ptrProp = ptrDAT.Copy();
			if (FindMAPIProp(ref ptrProp, 0x8506, ref propType, true))
			{
				propData = TNEF_ParseMAPIProps(ptrProp, propType);
				if (propData.Length >= 4)
				{
					// A zero value gives CLASS:PUBLIC and any other value CLASS:PRIVATE.
					sCal += (ParseMAPIInt(propData) == 0) ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n";
				}
			}

			ptrProp = ptrDAT.Copy();
			// The recurrence pattern and the separate interval property feed BuildRecurrenceRule;
			// without the pattern no RRULE is written.
			if (FindMAPIProp(ref ptrProp, 0x8216, ref propType, true))
			{
				propData = TNEF_ParseMAPIProps(ptrProp, propType);
				ptrProp = ptrDAT.Copy();
				byte[] interval = null;
				if (FindMAPIProp(ref ptrProp, 0x0011, ref propType, true))
				{
					interval = TNEF_ParseMAPIProps(ptrProp, propType);
					if (interval.Length < 2)
					{
						interval = null;
					}
				}
				sCal += BuildRecurrenceRule(propData, interval);
			}

			sCal += "END:VEVENT\r\n";
			sCal += "END:VCALENDAR\r\n";

			// The calendar text is encoded as UTF-8, matching the charset named in contentType.
			byte[] calData = System.Text.Encoding.UTF8.GetBytes(sCal);
			byte[] encoded = null;
			int encodedLen = 0;
			// encodedLen from the first call sizes the array that the second call fills, with 76
			// and CRLF as line length and separator.
			MimeHelper.EncodeBase64(calData, 76, "\r\n", ref encoded, ref encodedLen);
			encoded = new byte[encodedLen];
			MimeHelper.EncodeBase64(calData, 76, "\r\n", ref encoded, ref encodedLen);

			Attachment calendarAttachment = new Attachment();
			calendarAttachment.m_data = encoded;
			calendarAttachment.m_startIndex = 0;
			calendarAttachment.m_len = encoded.Length;
			// Headers are added as name and value here, unlike the body attachments whose whole
			// Content-Type line is one string with m_noheader set.
			calendarAttachment.Headers.Add("Content-Type", contentType);
			calendarAttachment.Headers.Add("Content-Transfer-Encoding", "base64");
			m_attachments.Add(calendarAttachment);
			return true;
		}

		/// <summary>
		/// Walks a property stream entry by entry until it finds propID, returning true with
		/// propType set to that entry's base type and ptrDAT where the search stopped, which
		/// callers hand to the value readers; returns false after attCount entries without a match.
		/// isNamed picks the id space: named entries (id 0x8000 or above) match only when it is
		/// true, and the others only when it is false.
		/// </summary>
		private static bool FindMAPIProp(ref MailBuffer ptrDAT, uint propID, ref uint propType, bool isNamed)
		{
			byte[] cbvalue = new byte[4];

			if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
			{
				throw new Exception("Failed to parse MAPIPROPS data.");
			}

			int attCount = ParseMAPIInt(cbvalue);

			for (int i = 0; i < attCount; i++)
			{
				bool bNamed = false;

				// Read PropType
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}
				propType = (uint)ParseMapiShort(cbvalue);

				// Read PropID
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}
				uint attPropID = (uint)ParseMapiShort(cbvalue);
				WordToDWord(propType, attPropID);

				// Multi-valued types lose the flag so the skip logic below handles them by base
				// type.
				if ((propType & MV_FLAG) != 0)
				{
					propType = propType - MV_FLAG;
				}

				// named property
				if (attPropID >= 0x8000)
				{
					// Named entries carry a 16-byte GUID and a 4-byte field: a positive value is
					// treated as a count of length-prefixed strings to skip, and zero or less
					// means a 4-byte numeric id follows and replaces attPropID. Ids from
					// ParseMapiShort are sign-extended, so 0x8001 arrives as 0xFFFF8001 and still
					// passes the 0x8000 test.
					bNamed = true;
					byte[] guidData = new byte[Marshal.SizeOf(typeof(Guid))];

					if (!ReadBytesFromptrDAT(ptrDAT, guidData, guidData.Length))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					// read the name length
					int iguid = ParseMAPIInt(cbvalue);

					if (iguid > 0)
					{
						for (int j = 0; j < iguid; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the name length
							int cblen = ParseMAPIInt(cbvalue);

							// align the data
							cblen = (cblen + 3) & ~3;

							// skip the data
							if (ptrDAT.Length < cblen)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen);
						}
					}
					else
					{
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						attPropID = (uint)ParseMAPIInt(cbvalue);
						WordToDWord(propType, attPropID);
					}
				}

				if (bNamed)
				{
					// A named entry with string names keeps its sign-extended 16-bit id, so it can
					// only match a propID of that form.
					if (isNamed && attPropID == propID)
					{
						return true;
					}
				}
				else if (!isNamed && attPropID == propID)
				{
					return true;
				}

				switch (propType)
				{
					// MAPI_SHORT values are skipped as 4 bytes, the same as the 32-bit types.
					case MAPI_SHORT:
						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_INT:
					case MAPI_FLOAT:
					case MAPI_ERROR:
					case MAPI_BOOLEAN:
						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_DOUBLE:
					case MAPI_CURRENCY:
					case MAPI_APPTIME:
					case MAPI_LONG:
					case MAPI_SYSTIME:
						if (ptrDAT.Length < 8)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 8);
						break;
					case MAPI_CLSID:
						if (ptrDAT.Length < Marshal.SizeOf(typeof(Guid)))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, Marshal.SizeOf(typeof(Guid)));
						break;
					// Variable-length types are a count followed by that many length-prefixed
					// values, each padded to a multiple of 4, e.g. values of 5 and 8 bytes consume
					// 4+8 and 4+8 bytes after the count.
					case MAPI_UNSPECIFIED:
					case MAPI_OBJECT:
					case MAPI_STRING8:
					case MAPI_UNICODE:
					case MAPI_BINARY:
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						// read the number of values
						int cbvalue1 = ParseMAPIInt(cbvalue);

						for (int j = 0; j < cbvalue1; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the value lens
							int cblen = ParseMAPIInt(cbvalue);

							// align the data
							cblen = (cblen + 3) & ~3;

							// skip the data
							if (ptrDAT.Length < cblen)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen);
						}
						break;
					// Unknown types skip nothing, so the next entry is read from the bytes that
					// follow.
					default:
						break;
				}
			}
			return false;
		}

		/// <summary>
		/// Walks the message-level property stream with the same entry layout as FindMAPIProp and
		/// acts on four properties held in variable-length values: compressed RTF goes to
		/// ParseCompressedRTF, the HTML body becomes a BODYnnn.htm attachment, and the message
		/// class and content type are stored for the attachment parser's smime.p7m handling. All
		/// other entries are skipped by type.
		/// </summary>
		private void ParseTNEFMAPIProps(byte[] data)
		{
			// Parse MAPIPROPS data stream.		
			MailBuffer ptrDAT = (MailBuffer)data;
			byte[] cbvalue = new byte[4];

			if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
			{
				throw new Exception("Failed to parse MAPIPROPS data.");
			}

			// The stream opens with a 4-byte count of entries; each entry starts with a 2-byte
			// type and a 2-byte id.
			int attCount = ParseMAPIInt(cbvalue);

			for (int i = 0; i < attCount; i++)
			{
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}

				// Read PropType
				int attPropTypeValue = ParseMapiShort(cbvalue);

				// Read PropID
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}

				uint attPropID = (uint)ParseMapiShort(cbvalue);

				if ((attPropTypeValue & MV_FLAG) != 0)
				{
					attPropTypeValue -= MV_FLAG;
				}

				// named property
				if (attPropID >= 0x8000)
				{
					byte[] guidData = new byte[Marshal.SizeOf(typeof(Guid))];

					if (!ReadBytesFromptrDAT(ptrDAT, guidData, guidData.Length))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					// read the name length
					int iguid = ParseMAPIInt(cbvalue);

					if (iguid > 0)
					{
						for (int j = 0; j < iguid; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the name length
							int cblen = ParseMAPIInt(cbvalue);

							// align the data
							cblen = (cblen + 3) & ~3;

							// skip the data
							if (ptrDAT.Length < cblen)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen);

						}
					}
					else
					{
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						// Named entries with a numeric id are compared by that id; those with
						// string names keep the sign-extended 16-bit id, which is how
						// PROP_ID_CONTENT_TYPE can match.
						attPropID = (uint)ParseMAPIInt(cbvalue);
					}
				}

				switch (attPropTypeValue)
				{
					case MAPI_SHORT:
						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_INT:
					case MAPI_FLOAT:
					case MAPI_ERROR:
					case MAPI_BOOLEAN:
						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_DOUBLE:
					case MAPI_CURRENCY:
					case MAPI_APPTIME:
					case MAPI_LONG:
					case MAPI_SYSTIME:
						if (ptrDAT.Length < 8)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 8);
						break;

					case MAPI_CLSID:

						if (ptrDAT.Length < Marshal.SizeOf(typeof(Guid)))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						ptrDAT = MailBuffer.Advance(ptrDAT, Marshal.SizeOf(typeof(Guid)));
						break;

					case MAPI_UNSPECIFIED:
					case MAPI_OBJECT:
					case MAPI_STRING8:
					case MAPI_UNICODE:
					case MAPI_BINARY:
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						// read the number of values
						int attCount2 = ParseMAPIInt(cbvalue);

						for (int j = 0; j < attCount2; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the value length
							int attCount4 = ParseMAPIInt(cbvalue);

							// align the data
							int cblen2 = (attCount4 + 3) & ~3;

							if (PROP_ID_RTF_COMPRESSED == attPropID)
							{
								if (ptrDAT.Length < cblen2)
								{
									throw new Exception("Failed to parse MAPIPROPS data.");
								}

								// The position is saved before and restored after
								// ParseCompressedRTF so the common skip below steps over exactly
								// cblen2 bytes.
								MailBuffer pTbyBuffer = ptrDAT.Copy();

								ParseCompressedRTF(ptrDAT);

								ptrDAT = pTbyBuffer.Copy();
							}
							else if (PROP_ID_BODY_HTML == attPropID)
							{
								if (ptrDAT.Length < cblen2)
								{
									throw new Exception("Failed to parse MAPIPROPS data.");
								}

								m_bodyCount++;

								Attachment htmlAttachment = new Attachment();

								string strAttachmentName = string.Format("{0}{1}.{2}", "BODY", m_bodyCount.ToString("d3"), "htm");
								htmlAttachment.m_noheader = true;
								htmlAttachment.m_startIndex = 0;
								// m_len starts at the padded length and drops by one for each zero
								// byte found scanning back from the end, e.g. 10 HTML bytes padded
								// to 12 end with m_len 10; the first byte is never examined.
								htmlAttachment.m_len = cblen2;

								// skip the tail \0
								MailBuffer pTbyBuffer = ptrDAT.Copy();

								pTbyBuffer = MailBuffer.Advance(pTbyBuffer, cblen2 - 1);

								for (; MailBuffer.IsGreaterThan(pTbyBuffer, ptrDAT); pTbyBuffer = MailBuffer.Previous(pTbyBuffer))
								{
									if (pTbyBuffer.Current != 0)
									{
										break;
									}
									htmlAttachment.m_len--;
								}

								htmlAttachment.m_data = new byte[htmlAttachment.m_len];

								System.Buffer.BlockCopy(
									ptrDAT.Buffer,
									ptrDAT.Index,
									htmlAttachment.m_data,
									0,
									htmlAttachment.m_len
									);

								string s = "";

								// Only up to the first 2048 bytes are decoded to look for a meta
								// charset; the fallback is the charset name of m_encoding.
								if (cblen2 < 2048)
								{
									s = System.Text.Encoding.Default.GetString(htmlAttachment.m_data, 0, htmlAttachment.m_len);
								}
								else
								{
									s = System.Text.Encoding.Default.GetString(htmlAttachment.m_data, 0, 2048);
								}

								string charset = GetMetaCharset(s, MimeHelper.GetCharsetName(m_encoding.CodePage));
								htmlAttachment.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"", charset, strAttachmentName));
								m_attachments.Add(htmlAttachment);
							}
							else if (attPropID == PROP_ID_MESSAGE_CLASS)
							{
								byte[] mb = new byte[cblen2];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, mb, 0, cblen2);
								bool bUnicode2 = true;
								// The encoding is guessed from the padded bytes: a zero
								// second-to-last byte means UTF-16, otherwise m_encoding, e.g.
								// UTF-16 ab with terminator is 61 00 62 00 00 00, padded to 8, and
								// decodes as UTF-16.
								if (mb.Length > 1 && mb[mb.Length - 2] != 0x00) bUnicode2 = false;
								if (bUnicode2) m_expectedMessageClass = RemoveNullChar(System.Text.Encoding.Unicode.GetString(mb, 0, mb.Length));
								else m_expectedMessageClass = RemoveNullChar(m_encoding.GetString(mb, 0, mb.Length));
							}
							else if (attPropID == PROP_ID_CONTENT_TYPE)
							{
								byte[] attBin = new byte[cblen2];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, attBin, 0, cblen2);
								bool bUnicode3 = true;

								if (attBin.Length > 1 && attBin[attBin.Length - 2] != 0x00)
								{
									bUnicode3 = false;
								}
								if (bUnicode3)
								{
									m_expectedContentType = RemoveNullChar(System.Text.Encoding.Unicode.GetString(attBin, 0, attBin.Length));
								}
								else
								{
									m_expectedContentType = RemoveNullChar(m_encoding.GetString(attBin, 0, attBin.Length));
								}

								// Lowercased so the later lowercase IndexOf checks for signed-data
								// and enveloped-data match whatever case the data used.
								m_expectedContentType = m_expectedContentType.ToLower();
							}

							// Each value, acted on or not, is stepped over by its padded length.
							if (ptrDAT.Length < cblen2)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen2);
						}
						break;

					default:
						break;
				}
			}

		}

		/// <summary>
		/// Walks one attachment's property stream, collecting its name, content ID, raw data, MIME
		/// tag and attach method, then rewrites att: by-value and by-reference attachments gain a
		/// name parameter, embedded messages become application/ms-tnef data starting at their
		/// inner signature, smime.p7m parts become message/rfc822 parts based on the stored message
		/// class and content type, and a content ID becomes a Content-ID header.
		/// </summary>
		private void ParseTNEFMAPIProps(byte[] data, Attachment att)
		{
			// Parse MAPIPROPS data stream.		
			string attName = "";
			string contentId = "";

			MailBuffer ptrDAT = (MailBuffer)data;
			// Starting from by-reference means an attachment without a method property still gets
			// its name applied below.
			uint mvalue = ATTACH_BY_REF_ONLY;
			byte[] attBin = null;

			byte[] cbvalue = new byte[4];
			if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
			{
				throw new Exception("Failed to parse MAPIPROPS data.");
			}

			int attCount = ParseMAPIInt(cbvalue);

			for (int i = 0; i < attCount; i++)
			{
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}

				// Read PropType
				int attPropTypeValue = ParseMapiShort(cbvalue);

				// Read PropID
				if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 2))
				{
					throw new Exception("Failed to parse MAPIPROPS data.");
				}
				uint attPropID = (uint)ParseMapiShort(cbvalue);

				if ((attPropTypeValue & MV_FLAG) != 0)
				{
					attPropTypeValue -= MV_FLAG;
				}

				// named property
				if (attPropID >= 0x8000)
				{
					byte[] guidData = new byte[Marshal.SizeOf(typeof(Guid))];

					if (!ReadBytesFromptrDAT(ptrDAT, guidData, guidData.Length))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
					{
						throw new Exception("Failed to parse MAPIPROPS data.");
					}

					// read the name length
					int iguid = ParseMAPIInt(cbvalue);

					if (iguid > 0)
					{
						for (int j = 0; j < iguid; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the name length
							int cblen = ParseMAPIInt(cbvalue);

							// align the data
							cblen = (cblen + 3) & ~3;

							// skip the data
							if (ptrDAT.Length < cblen)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen);

						}
					}
					else
					{
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						attPropID = (uint)ParseMAPIInt(cbvalue);
					}
				}

				switch (attPropTypeValue)
				{
					case MAPI_SHORT:
						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_INT:
					case MAPI_FLOAT:
					case MAPI_ERROR:
					case MAPI_BOOLEAN:
						// The attach method is the one 32-bit value that is read into a variable
						// instead of skipped.
						if (attPropID == PROP_ID_ATTACH_METHOD)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}
							mvalue = (uint)ParseMAPIInt(cbvalue);
							break;
						}

						if (ptrDAT.Length < 4)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 4);
						break;
					case MAPI_DOUBLE:
					case MAPI_CURRENCY:
					case MAPI_APPTIME:
					case MAPI_LONG:
					case MAPI_SYSTIME:
						if (ptrDAT.Length < 8)
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}
						ptrDAT = MailBuffer.Advance(ptrDAT, 8);
						break;

					case MAPI_CLSID:

						if (ptrDAT.Length < Marshal.SizeOf(typeof(Guid)))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						ptrDAT = MailBuffer.Advance(ptrDAT, Marshal.SizeOf(typeof(Guid)));
						break;

					case MAPI_UNSPECIFIED:
					case MAPI_OBJECT:
					case MAPI_STRING8:
					case MAPI_UNICODE:
					case MAPI_BINARY:
						if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
						{
							throw new Exception("Failed to parse MAPIPROPS data.");
						}

						// read the number of values
						int attCount2 = ParseMAPIInt(cbvalue);

						for (int j = 0; j < attCount2; ++j)
						{
							if (!ReadBytesFromptrDAT(ptrDAT, cbvalue, 4))
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							// read the value length
							int attCount4 = ParseMAPIInt(cbvalue);

							// align the data
							int cblen2 = (attCount4 + 3) & ~3;

							// Display name, short file name and long file name all write attName
							// in stream order, so the last one seen wins unless it holds a path.
							if (attPropID == PROP_ID_DISPLAY_NAME ||
								attPropID == PROP_ID_ATTACH_FILENAME ||
								attPropID == PROP_ID_ATTACH_LONG_FILENAME)
							{
								byte[] cb = new byte[attCount4];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, cb, 0, cb.Length);
								bool bUnicode = true;
								// These buffers use the unpadded length, e.g. a.txt with its NUL
								// is 6 bytes whose byte 4 is t, so it decodes with m_encoding.
								if (cb.Length > 1 && cb[cb.Length - 2] != 0x00) bUnicode = false;
								string filename = attName;
								if (bUnicode)
								{
									attName = RemoveNullChar(System.Text.Encoding.Unicode.GetString(cb, 0, cb.Length));
								}
								else
								{
									attName = RemoveNullChar(m_encoding.GetString(cb, 0, cb.Length));
								}

								// A name containing a backslash or slash keeps the earlier name if
								// there is one, and otherwise is cut to its last segment, e.g.
								// C:\docs\a.txt gives a.txt.
								int index = attName.LastIndexOfAny(@"\/".ToCharArray());

								if (index != -1)
								{
									if (filename.Length > 0)
									{
										attName = filename;
									}
									else
									{
										attName = attName.Substring(index + 1);
									}

								}
							}
							else if (attPropID == PROP_ID_ATTACH_CONTENT_ID)
							{
								byte[] fmtBuffer = new byte[attCount4];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, fmtBuffer, 0, fmtBuffer.Length);
								// The content ID is decoded with m_encoding, never as UTF-16.
								contentId = RemoveNullChar(m_encoding.GetString(fmtBuffer, 0, fmtBuffer.Length));
							}
							else if (attPropID == PROP_ID_ATTACH_DATA_BIN)
							{
								// Raw bytes of the data property, used below only for embedded
								// messages.
								attBin = new byte[attCount4];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, attBin, 0, attBin.Length);
							}
							else if (attPropID == PROP_ID_ATTACH_MIME_TAG)
							{
								byte[] cb3 = new byte[attCount4];
								Buffer.BlockCopy(ptrDAT.Buffer, ptrDAT.Index, cb3, 0, cb3.Length);
								bool bUnicode3 = true;
								if (cb3.Length > 1 && cb3[cb3.Length - 2] != 0x00) bUnicode3 = false;
								if (bUnicode3) att.m_tag = RemoveNullChar(System.Text.Encoding.Unicode.GetString(cb3, 0, cb3.Length));
								else att.m_tag = RemoveNullChar(m_encoding.GetString(cb3, 0, cb3.Length));
							}

							if (ptrDAT.Length < cblen2)
							{
								throw new Exception("Failed to parse MAPIPROPS data.");
							}

							ptrDAT = MailBuffer.Advance(ptrDAT, cblen2);
						}

						break;

					default:
						break;
				}
			}

			if (attName.Length > 0)
			{
				// The name is applied only for by-value and by-reference methods, encoded with the
				// UTF-8 charset (code page 65001) and appended to the current Content-Type.
				if (mvalue == ATTACH_BY_REF_ONLY || mvalue == ATTACH_BY_VALUE)
				{
					string originalContentType = att.ContentType;

					att.Headers.ReplaceHeader(
						"Content-Type",
						string.Format("{0};\r\n\tname=\"{1}\"",
						originalContentType,
						MimeHelper.EncodeFileName(attName, MimeHelper.GetCharsetName(65001), HeaderEncodingType.EncodingAuto))
						);

					att.m_name = attName;
				}
			}

			// Embedded messages take their data from the data property; scanning it in 4-byte
			// steps for TNEF_SIGNATURE sets m_startIndex to where the nested stream begins, or
			// leaves 0 when none is found, and m_len covers the rest.
			if (mvalue == ATTACH_EMBEDDED_MSG && attBin != null)
			{
				att.Headers.ReplaceHeader("Content-Type",
					string.Format("{0};\r\n\tname=\"{1}\"",
					"application/ms-tnef",
					MimeHelper.EncodeFileName("Untitled Attachment", MimeHelper.GetCharsetName(65001), HeaderEncodingType.EncodingAuto))
					);

				if (att.Name.Length == 0)
				{
					att.m_name = "Untitled Attachment";
				}

				MailBuffer ptrbyte = (MailBuffer)attBin;
				byte[] signatureBytes = new byte[4];
				int tnefStart = 0;

				for (; ptrbyte.Length >= sizeof(int); ptrbyte = MailBuffer.Advance(ptrbyte, sizeof(int)))
				{
					System.Buffer.BlockCopy(
						ptrbyte.Buffer,
						ptrbyte.Index,
						signatureBytes,
						0,
						sizeof(int)
						);

					int sig = ParseMAPIInt(signatureBytes);

					if (sig == TNEF_SIGNATURE)
					{
						tnefStart = ptrbyte.Index;
						break;
					}
				}

				att.m_data = attBin;
				att.m_startIndex = tnefStart;
				att.m_len = attBin.Length - tnefStart;
			}

			// A multipart-signed message class only relabels the part; otherwise the stored
			// content type decides, and for signed-data or enveloped-data the data is
			// base64-encoded under a short MIME header so the part holds a whole message. If
			// neither matches, the part is left unchanged.
			if (0 == string.Compare(attName, "smime.p7m", true))
			{
				if (0 == string.Compare(m_expectedMessageClass, "IPM.Note.SMIME.MultipartSigned", true))
				{
					att.Headers.ReplaceHeader("Content-Type",
					string.Format("{0};\r\n\tname=\"{1}\"",
					"message/rfc822",
					MimeHelper.EncodeFileName("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto))
					);

					att.m_name = "smimemapi.eml";
				}
				else
				{
					if (m_expectedContentType.IndexOf("signed-data") != -1)
					{
						att.Headers.ReplaceHeader("Content-Type",
							string.Format("{0};\r\n\tname=\"{1}\"",
							"message/rfc822",
							MimeHelper.EncodeFileName("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto))
							);
						string hdr = "MIME-Version: 1.0;\r\nContent-Type: application/x-pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
						hdr += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
						hdr += "Content-Transfer-Encoding: base64\r\n\r\n";

						byte[] headerBuffer = Encoding.Default.GetBytes(hdr);
						// Encodes the whole m_data array from index 0, using 76 and CRLF as line
						// length and separator.
						byte[] bodyBuffer = MimeHelper.EncodeBase64(att.m_data, 76, "\r\n");

						att.m_data = new byte[headerBuffer.Length + bodyBuffer.Length];
						att.m_len = headerBuffer.Length + bodyBuffer.Length;
						System.Buffer.BlockCopy(headerBuffer, 0, att.m_data, 0, headerBuffer.Length);
						System.Buffer.BlockCopy(bodyBuffer, 0, att.m_data, headerBuffer.Length, bodyBuffer.Length);
						att.m_name = "smimemapi.eml";
					}
					else if (m_expectedContentType.IndexOf("enveloped-data") != -1)
					{
						att.Headers.ReplaceHeader("Content-Type",
							string.Format("{0};\r\n\tname=\"{1}\"",
							"message/rfc822",
							MimeHelper.EncodeFileName("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto)));
						string hdr = "MIME-Version: 1.0;\r\nContent-Type: application/x-pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
						hdr += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
						hdr += "Content-Transfer-Encoding: base64\r\n\r\n";

						byte[] headerBuffer = Encoding.Default.GetBytes(hdr);
						byte[] bodyBuffer = MimeHelper.EncodeBase64(att.m_data, 76, "\r\n");
						att.m_data = new byte[headerBuffer.Length + bodyBuffer.Length];
						att.m_len = headerBuffer.Length + bodyBuffer.Length;
						System.Buffer.BlockCopy(headerBuffer, 0, att.m_data, 0, headerBuffer.Length);
						System.Buffer.BlockCopy(bodyBuffer, 0, att.m_data, headerBuffer.Length, bodyBuffer.Length);
						att.m_name = "smimemapi.eml";
					}
				}
			}

			// The header gets angle brackets while m_cid keeps the bare ID.
			if (contentId.Length > 0)
			{
				att.Headers.Add(
					"Content-ID",
					string.Format("<{0}>", contentId)
					);

				att.m_cid = contentId;
			}
		}


		/// <summary>
		/// Reads one message-level attribute from m_DATA for the calendar path: attMAPIPROPS is
		/// used to build the calendar and every other attribute is skipped. Throws when the id,
		/// length, payload or 2-byte checksum runs past the data, and returns null in every other
		/// case.
		/// </summary>
		private Attachment ParseCalendarMessageLevel()
		{
			byte[] buffer = null;

			int m_Value = 0;

			byte[] cbvalue = new byte[4];

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			m_Value = ParseMAPIInt(cbvalue);

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			m_Value = 0x0000FFFF & m_Value;

			int iReadLen = ParseMAPIInt(cbvalue);
			switch (m_Value)
			{
				case attMAPIPROPS:
					{
						if (this.m_DATA.Length < iReadLen)
						{
							throw new Exception("Failed to parse TNEF data.");
						}

						buffer = new byte[iReadLen];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							buffer,
							0,
							buffer.Length
							);

						// The result is ignored; a meeting with missing properties just adds no
						// attachment, while malformed property data throws.
						ParseMeetingRequest((MailBuffer)buffer);

						this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);
						break;
					}
				default:
					if (this.m_DATA.Length < iReadLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);
					break;
			}

			if (this.m_DATA.Length < 2)
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			// Skip Check sum now			
			this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);

			return null;
		}


		/// <summary>
		/// Reads one message-level attribute for Parse: the OEM code page sets m_encoding, the MAPI
		/// property block is parsed when m_bIncludeRTFBody is set, and everything else, including
		/// the plain body and message class attributes, is skipped. The 2-byte checksum after the
		/// payload is skipped too, and the result is null in every case.
		/// </summary>
		private Attachment ParseMessageLevel()
		{
			byte[] buffer = null;

			int m_Value = 0;
			byte[] cbvalue = new byte[4];

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			m_Value = ParseMAPIInt(cbvalue);

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			m_Value = 0x0000FFFF & m_Value;
			int iReadLen = ParseMAPIInt(cbvalue);

			int cpid = 0;
			switch (m_Value)
			{
				case attOEMCODEPAGE:
					{
						if (this.m_DATA.Length < iReadLen)
						{
							throw new Exception("Failed to parse TNEF data.");
						}

						buffer = new byte[iReadLen];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							buffer,
							0,
							buffer.Length
							);

						// The code page is the first 4 bytes of the payload, e.g. 1252 is stored
						// as EC 04 00 00; an unknown code page falls back to Encoding.Default. It
						// affects only text decoded after this attribute.
						cpid = ParseMAPIInt(buffer);
						try
						{
							m_encoding = Encoding.GetEncoding(cpid);
						}
						catch (Exception)
						{
							m_encoding = Encoding.Default;
						}

						this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);

					}
					break;
				case attBODY:
					if (this.m_DATA.Length < iReadLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);
					break;
				case attMSGCLASS:
					if (this.m_DATA.Length < iReadLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);
					break;
				case attMAPIPROPS:

					if (this.m_DATA.Length < iReadLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// When false the block is skipped whole, so no RTF or HTML body is made and
					// the stored message class and content type are not updated.
					if (m_bIncludeRTFBody)
					{
						buffer = new byte[iReadLen];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							buffer,
							0,
							buffer.Length
							);

						ParseTNEFMAPIProps(buffer);
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);
					break;
				default:
					{
						if (this.m_DATA.Length < iReadLen)
						{
							throw new Exception("Failed to parse TNEF data.");
						}

						this.m_DATA = MailBuffer.Advance(this.m_DATA, iReadLen);

						break;
					}
			}

			if (this.m_DATA.Length < 2)
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
			return null;
		}

		/// <summary>
		/// Reads one attribute after an attachment-level marker and drives m_cAttachment:
		/// attATTACHRENDDATA opens a new attachment, attATTACHTITLE adds a Content-Type from the
		/// title's file name, attATTACHDATA sets its data and attATTACHMENT parses its properties
		/// and adds it to the results. Any other id is handed to ParseMessageLevel, and the result
		/// is null in every case.
		/// </summary>
		private Attachment ParseAttachmentLevel()
		{
			// Parse TNEF raw data to attachment

			int m_Value = 0;
			byte[] cbvalue = new byte[4];

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			m_Value = ParseMAPIInt(cbvalue);
			int iLen = 0;

			m_Value = 0x0000FFFF & m_Value;

			switch (m_Value)
			{
				case attATTACHTITLE:
					{
						if (!this.ReadBuffer(cbvalue, 4))
						{
							throw new Exception("Failed to parse TNEF data.");
						}

						iLen = ParseMAPIInt(cbvalue);

						if (this.m_DATA.Length < iLen)
						{
							throw new Exception("Failed to parse TNEF data.");
						}

						// The last byte of the title is not copied; RemoveNullChar then drops any
						// other NULs.
						byte[] title = new byte[iLen - 1];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							title,
							0,
							title.Length
							);

						m_attachmentFileName = m_encoding.GetString(title, 0, title.Length);
						m_attachmentFileName = RemoveNullChar(m_attachmentFileName);

						// A title that comes before any attATTACHRENDDATA finds no open
						// attachment, so only m_attachmentFileName changes.
						if (m_cAttachment != null)
						{
							m_cAttachment.Headers.Add(string.Format("Content-Type:{0};\r\n\tname=\"{1}\"",
								MimeHelper.GetContentTypebyFileName(m_attachmentFileName),
								MimeHelper.EncodeFileName(m_attachmentFileName, MimeHelper.GetCharsetName(m_encoding.CodePage), HeaderEncodingType.EncodingAuto)));
							m_cAttachment.m_noheader = true;
						}

						// Skips the payload and then the 2-byte checksum.
						this.m_DATA = MailBuffer.Advance(this.m_DATA, iLen);
						this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
					}
					break;

				case attATTACHRENDDATA:
					if (!this.ReadBuffer(cbvalue, 4))
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					iLen = ParseMAPIInt(cbvalue);

					if (this.m_DATA.Length < iLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// Opens a fresh attachment; one left open without an attATTACHMENT attribute
					// is replaced here and never reaches m_attachments.
					m_cAttachment = new Attachment();
					m_cAttachment.m_noheader = true;

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iLen);
					this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
					break;

				case attATTACHDATA:
					if (!this.ReadBuffer(cbvalue, 4))
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					iLen = ParseMAPIInt(cbvalue);

					if (this.m_DATA.Length < iLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					if (m_cAttachment != null)
					{
						byte[] data = new byte[iLen];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							data,
							0,
							data.Length
							);

						m_cAttachment.m_data = data;
						m_cAttachment.m_startIndex = 0;
						m_cAttachment.m_len = m_cAttachment.m_data.Length;
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iLen);
					this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
					break;

				case attATTACHMENT:
					if (!this.ReadBuffer(cbvalue, 4))
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					iLen = ParseMAPIInt(cbvalue);

					if (this.m_DATA.Length < iLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					if (m_cAttachment != null)
					{
						byte[] props = new byte[iLen];

						Buffer.BlockCopy(
							this.m_DATA.Buffer,
							this.m_DATA.Index,
							props,
							0,
							props.Length
							);

						ParseTNEFMAPIProps(props, m_cAttachment);

						// An attachment with no data gets a bare CRLF as its body.
						if (m_cAttachment.m_data == null)
						{
							m_cAttachment.m_data = new byte[2];
							m_cAttachment.m_data[0] = 13;
							m_cAttachment.m_data[1] = 10;
							m_cAttachment.m_startIndex = 0;
							m_cAttachment.m_len = 2;
						}

						m_attachments.Add(m_cAttachment);
						// Cleared so later title or data attributes cannot change an attachment
						// already in the results.
						m_cAttachment = null;
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iLen);
					this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
					break;

				default:
					// Steps back over the 4-byte id so ParseMessageLevel reads it again as a
					// message-level attribute with its own length and checksum.
					this.m_DATA = MailBuffer.Advance(this.m_DATA, -4);
					ParseMessageLevel();
					break;
			}
			return null;
		}


		/// <summary>
		/// Skips attachment attributes on the calendar path; attATTACHRENDDATA is not in the list,
		/// so like any other id it is rewound and read by ParseCalendarMessageLevel, which skips it
		/// through its default case.
		/// </summary>
		private Attachment ParseCalendarAttachmentLevel()
		{
			// Skip the attachments of a calendar message
			int m_Value = 0;
			byte[] cbvalue = new byte[4];

			if (!this.ReadBuffer(cbvalue, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}
			m_Value = ParseMAPIInt(cbvalue);

			int iLen = 0;
			m_Value = 0x0000FFFF & m_Value;

			switch (m_Value)
			{
				case attATTACHTITLE:
				case attATTACHDATA:
				case attATTACHMENT:
					if (!this.ReadBuffer(cbvalue, 4))
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					iLen = ParseMAPIInt(cbvalue);

					if (this.m_DATA.Length < iLen)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					this.m_DATA = MailBuffer.Advance(this.m_DATA, iLen);
					this.m_DATA = MailBuffer.Advance(this.m_DATA, 2);
					break;
				default:
					this.m_DATA = MailBuffer.Advance(this.m_DATA, -4);
					ParseCalendarMessageLevel();
					break;
			}

			return null;
		}

		/// <summary>
		/// Parse TNEF(winmail.dat) format data and convert the meeting request to a vCalendar attachment
		/// </summary>
		/// <param name="data"></param>
		/// <param name="attendees"></param>
		/// <param name="description"></param>
		/// <returns></returns>
		public Attachment ParseCalendarInvite(
			byte[] data,
			string attendees,
			string description)
		{
			// Unlike Parse, m_bodyCount and m_bIncludeRTFBody are left as they are; the calendar
			// path does not use them.
			this.m_attachments.Clear();
			this.m_DATA = (MailBuffer)data;
			// Attendees are inserted unchanged, while the description is folded once here.
			m_calendarAttendees = attendees;
			m_calendarDescription = FoldVCalText(description);

			if (!this.TNEF_FindSignature())
			{
				throw new Exception("Failed to find the TNEF signature.");
			}

			// skip key
			byte[] cbvalue = new byte[4];

			// The 2-byte key after the signature is read and not used.
			if (!this.ReadBuffer(cbvalue, 2))
			{
				throw new Exception("Failed to get the TNEF key.");
			}
			ParseMapiShort(cbvalue);
			int attLevel = 0;

			// Each pass reads one level byte; the loop ends only when no bytes remain, and any
			// level other than message or attachment throws.
			while (this.ReadBuffer(cbvalue, 1))
			{
				attLevel = cbvalue[0];
				switch (attLevel)
				{
					case LVL_MESSAGE:
						ParseCalendarMessageLevel();
						break;
					case LVL_ATTACHMENT:
						ParseCalendarAttachmentLevel();
						break;
					default:
						throw new Exception("Failed to parse TNEF data.");
				}
			}

			int count = this.m_attachments.Count;
			// Only the first calendar attachment is returned, or null when no attMAPIPROPS
			// attribute produced one.
			if (count > 0)
			{
				return this.m_attachments[0] as Attachment;
			}

			return null;
		}

		/// <summary>
		/// Parse TNEF(winmail.dat) format data
		/// </summary>
		/// <param name="data"></param>
		/// <param name="includeRTFBody"></param>
		/// <returns></returns>
		public Attachment[] Parse(byte[] data, bool includeRTFBody)
		{
			// Resets the flag, counter, results and cursor; m_encoding and the stored message
			// class and content type are not reset and keep values from earlier use of this
			// instance until overwritten.
			m_bIncludeRTFBody = includeRTFBody;
			this.m_bodyCount = 0;
			this.m_attachments.Clear();
			this.m_DATA = (MailBuffer)data;

			if (!this.TNEF_FindSignature())
			{
				throw new Exception("Failed to find the TNEF signature.");
			}


			// skip key
			byte[] cbvalue = new byte[4];

			if (!this.ReadBuffer(cbvalue, 2))
			{
				throw new Exception("Failed to get the TNEF key.");
			}
			ParseMapiShort(cbvalue);

			int attLevel = 0;

			while (this.ReadBuffer(cbvalue, 1))
			{
				attLevel = cbvalue[0];

				switch (attLevel)
				{
					case LVL_MESSAGE:
						ParseMessageLevel();
						break;
					case LVL_ATTACHMENT:
						ParseAttachmentLevel();
						break;
					default:
						throw new Exception("Failed to parse TNEF data.");
				}
			}

			// Results keep the order they were added: bodies when the message-level property block
			// is parsed and file attachments when their attATTACHMENT attribute is reached.
			int size = this.m_attachments.Count;
			Attachment[] sAtts = new Attachment[size];
			for (int i = 0; i < size; i++)
			{
				sAtts[i] = this.m_attachments[i] as Attachment;
			}

			return sAtts;
		}

		/// <summary>
		/// find the tnef signature
		/// </summary>
		/// <returns></returns>
		private bool TNEF_FindSignature()
		{
			// Tests 4 bytes at the cursor and advances in steps of 4, so a signature is found only
			// at a multiple of 4 from where m_DATA started; on success m_DATA is left just past
			// it, e.g. data beginning 78 9F 3E 22 leaves the cursor at offset 4.
			byte[] tnef_signature = new byte[4];
			while (this.m_DATA.Length >= 4)
			{
				System.Buffer.BlockCopy(
						this.m_DATA.Buffer,
						this.m_DATA.Index,
						tnef_signature,
						0,
						4
						);

				int val = ParseMAPIInt(tnef_signature);

				if (TNEF_SIGNATURE == val)
				{
					this.m_DATA = MailBuffer.Advance(this.m_DATA, 4);
					return true;
				}

				this.m_DATA = MailBuffer.Advance(this.m_DATA, 4);
			}
			// Fewer than 4 bytes remain and no signature was found.
			return false;
		}
	}
}
