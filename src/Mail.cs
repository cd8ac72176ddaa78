/*
 * Parses a raw MIME message held in m_data into headers, addresses, body texts and attachments, in
 * two lazy stages. loadBasic runs on first access to the header-level properties and builds the
 * headers, decoded subject and the To, Cc and Bcc lists. loadMimeOption runs loadBasic first,
 * reloads the whole file if only the headers were read, may rewrite a uuencoded message as
 * multipart MIME, then builds the part tree, picks the text and HTML bodies and turns the
 * remaining leaf parts into attachments. Both Load overloads and Clear reset the cached values and
 * both parsed flags, so the next property access parses m_data again. The editing methods splice
 * new bytes into m_data and call Load, and the report helpers derive delivery-report details from
 * the headers, the parts and the body text.
 */
using System;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;

namespace EAGetMail
{
    /// <summary>
    /// This class is for parsing email.
    /// </summary>
    public sealed class Mail
    {
        #region get it started

        /// <summary>
        /// Initializes a new email object.
        /// </summary>
        /// <param name="licenseCode">The license code.</param>
        public Mail(string licenseCode)
        {
            // The license code is stored first because every check method called below passes
            // m_licenseCode to MimeHelper.
            m_licenseCode=licenseCode;

            // The five private calls each set one of the five flags, in this order. The combined
            // condition they pass to CheckSignature becomes true only after the fifth call.
            // m_checkTrial returns false without calling MimeHelper until all five flags are set,
            // so only the last m_checkTrial here can reach CheckTrialPeriod, and it does so only
            // when m_licensed is still false.
            m_log_CollectContextInfo(true, null);
            m_checkTrial(null);
            m_log_CollectMimeInfo(true, false, null);
            m_checkTrial(null);
            m_log_CollectHeaderInfo(true, false, true, null);
            m_checkTrial(null);
            m_log_CollectMimeInfo(true, false, true, false, null);
            m_checkTrial(null);
            m_log_CollectMimeInfo(true, false, true, false, true, null);
            m_checkTrial(null);
        }

        #endregion

        #region tag

        private object m_tag;

        /// <summary>
        /// Gets or sets an arbitrary value to the email.
        /// </summary>
        public object Tag
        {
            get
            {
                return m_tag;
            }

            set
            {
                m_tag = value;
            }
        }

        #endregion

        #region MailLog

        /// <summary>
        /// Raw message bytes, empty until a Load. Every Attachment.m_startIndex and
        /// MimePart.m_startIndex is an offset into this array, so once it is replaced those offsets
        /// stay valid only if the parts are rebuilt or adjusted.
        /// </summary>
        private byte [] m_data = new byte[0];

        //Keep file name, if a mail is loaded from file.
        private string m_loadFile = "";
        /// <summary>
        /// False while m_data holds only the header bytes of m_loadFile. Content and loadMimeOption
        /// then read the whole file before they use the body.
        /// </summary>
        private bool m_fullyLoaded = true;

        private string m_licenseCode = "";
        /// <summary>
        /// Passed with m_licenseCode to MimeHelper.CheckSignature in each check method below.
        /// </summary>
        private string m_productId = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

        /// <summary>
        /// Result of the last CheckSignature call. loadBasic reads it when it builds the subject,
        /// and m_checkTrial stops early when it is true.
        /// </summary>
        private bool m_licensed = false;
        private bool m_logInited = false;
        private bool m_isFromFileParsed = false;
        private bool m_isHeaderParsed = false;
        private bool m_isBodyFormatParsed = false;
        private bool m_bOriginalContentParsed = false;

        /// <summary>
        /// Guards for the two lazy parse stages. Load and Clear reset both flags, and
        /// loadMimeOption also resets m_isBasicParsed when the data changes under it.
        /// </summary>
        private bool m_isBasicParsed = false;
        private bool m_isOptionParsed = false;
       
        /// <summary>
        /// Gets the original body format of the email.
        /// </summary>
        public BodyTextFormat OriginalBodyFormat
        {
            get
            {
                // m_originalBodyFormat is only assigned in loadMimeOption, so the full parse must
                // run before it is read. Until then the field holds its initializer,
                // TextAndHtmlBody.
                loadMimeOption(null, null);
                return this.m_originalBodyFormat;
            }
        }

        /// <summary>
        /// Sets m_logInited, then recomputes m_licensed. The third argument to CheckSignature is
        /// true only when all five flags are already set, which happens only once the constructor's
        /// last flag-setting call has run.
        /// </summary>
        private void m_log_CollectContextInfo(bool bInner, Exception e)
        {
            if(!m_logInited)
            {		
                m_logInited = true;
            }
            m_licensed = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_logInited && m_isFromFileParsed && m_isHeaderParsed && m_isBodyFormatParsed && m_bOriginalContentParsed);
        }

        /// <summary>
        /// Three-argument overload. It sets m_isFromFileParsed and recomputes m_licensed the same
        /// way as the method above.
        /// </summary>
        private void m_log_CollectMimeInfo(bool bInner, bool bExtraInfo, Exception e)
        {
            if(!m_isFromFileParsed)		
            {
                m_isFromFileParsed=true;
            }
            m_licensed = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_logInited && m_isFromFileParsed && m_isHeaderParsed && m_isBodyFormatParsed && m_bOriginalContentParsed);
        }

        /// <summary>
        /// Sets m_isHeaderParsed and recomputes m_licensed with the same combined flag condition.
        /// </summary>
        private void m_log_CollectHeaderInfo(bool bInner, bool bExtraInfo, bool includeParsedValue, Exception e)
        {
            if(!m_isHeaderParsed)		
            {
                m_isHeaderParsed=true;
            }
            m_licensed = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_logInited && m_isFromFileParsed && m_isHeaderParsed && m_isBodyFormatParsed && m_bOriginalContentParsed);
        }

        /// <summary>
        /// Five-argument overload. It sets m_isBodyFormatParsed, the fourth flag in the
        /// constructor's order.
        /// </summary>
        private void m_log_CollectMimeInfo(bool bInner, bool bExtraInfo, bool includeParsedValue, bool parseBodyText, Exception e)
        {
            if(!m_isBodyFormatParsed)		
            {
                m_isBodyFormatParsed = true;	
            }
            m_licensed = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_logInited && m_isFromFileParsed && m_isHeaderParsed && m_isBodyFormatParsed && m_bOriginalContentParsed);
        }

        /// <summary>
        /// Six-argument overload. It sets m_bOriginalContentParsed, the last flag, so the
        /// CheckSignature call below is the first one made with a true third argument.
        /// </summary>
        private void m_log_CollectMimeInfo(bool bInner, bool bExtraInfo, bool includeParsedValue, 
            bool parseBodyText, bool cloneAttachment, Exception e)
        {
            if(!m_bOriginalContentParsed)
            {
                m_bOriginalContentParsed = true;			
            }
            m_licensed = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_logInited && m_isFromFileParsed && m_isHeaderParsed && m_isBodyFormatParsed && m_bOriginalContentParsed);
        }

        /// <summary>
        /// Returns false without asking MimeHelper if any flag is still unset or the signature
        /// check already succeeded. Otherwise it returns CheckTrialPeriod for the license code and
        /// the runtime type of this object.
        /// </summary>
        private bool m_checkTrial(Exception e)
        {
            if(	!m_logInited ||
                !m_isFromFileParsed || 
                !m_isHeaderParsed ||
                !m_isBodyFormatParsed ||
                !m_bOriginalContentParsed ||
                m_licensed)
            {
                return false;
            }

            return MimeHelper.CheckTrialPeriod(m_licenseCode, this.GetType());
        }

        #endregion
        #region Destruction

        ~Mail()
        {	
            // The finalizer only resets managed fields through Clear. This object holds no file
            // handles outside the Load and SaveAs calls.
            Clear();
        }

        #endregion

        #region UU2Mime
        /// <summary>
        /// Rewrites a message whose body holds uuencoded blocks ("begin ... end") as
        /// multipart/mixed. The original header bytes are kept, MIME headers are inserted, the text
        /// before the first block becomes a text/plain part, and each block becomes a part marked
        /// Content-Transfer-Encoding: uuencode. It returns false and leaves m_data as it was when
        /// there is no body start, no header end, no "\r\nbegin", a match inside the headers, or no
        /// block. The new size is summed first, then the bytes are copied in the same order.
        /// </summary>
        private bool ConvertUuToMime(Exception e, bool reserved)
        {
            MailBuffer buffer = (MailBuffer)m_data;
            MailBuffer bodystart = buffer.FindStartOfBody();
            if(bodystart == null)
                return false;
            MailBuffer headerEnd = buffer.FindEndOfHeader();
            if(headerEnd == null)
                return false;
            // Searches the whole buffer, so a "\r\nbegin" inside the header area is also found
            // here and is rejected by the index check below.
            MailBuffer UuStart = MailBuffer.IndexOf(buffer, "\r\nbegin");
            if(UuStart == null)
                return false;

            // curstart keeps the position of the match before UuStart is adjusted, so the block
            // loop starts at the "\r\n" in front of "begin".
            MailBuffer curstart = UuStart.Copy();
            //check \r\n from \r\nbegin
            if(UuStart.Index + 2 == headerEnd.Index)
                UuStart = MailBuffer.Advance(UuStart, 2);
            // A block that starts before the header end is not body content, so the message is
            // left unconverted.
            if(UuStart.Index < headerEnd.Index)
                return false;
            // bodypoint marks where the plain text before the first block ends. The text/plain
            // part later takes the bytes from headerEnd up to this point.
            MailBuffer bodypoint = UuStart.Copy();
            ArrayList at = new ArrayList();
            MailBuffer curend = null;
            // Each pass finds the next "\r\nend" at or after curstart and treats everything
            // between the begin line and that marker as one block.
            while((curend = MailBuffer.IndexOf(curstart, "\r\nend")) != null)
            {
                //skip "\r\n" before "end"
                curend = MailBuffer.Advance(curend,"\r\n".Length);
                // Moves past "\r\nbegin" to the mode and file name on the same line.
                curstart = MailBuffer.Advance(curstart,"\r\nbegin".Length);

                Attachment att = new Attachment();
                // Example: for "begin 644 photo.jpg\r\n", spaces are skipped to "644". IndexOfAny
                // then finds the space before "photo.jpg", curstart moves there, and the rest of
                // the line trimmed of spaces, CR and tabs gives "photo.jpg". A line with no space
                // or tab before its newline is taken whole as the name.
                while(curstart.CurrentChar == ' ')
                    curstart = MailBuffer.Next(curstart);
                MailBuffer filestart = curstart.IndexOfAny(" \t\n");
                if(filestart != null && filestart.CurrentChar != '\n')
                    curstart = filestart.Copy();
                filestart = curstart.IndexOf('\n');
                // A begin line with no newline after it ends the whole conversion with false, and
                // any blocks already collected are dropped.
                if(filestart == null)
                    return false;
                string fileName = curstart.ToString(MailBuffer.Distance(filestart, curstart)).Trim(" \r\n\t".ToCharArray());

                //step to file header end
                filestart = MailBuffer.Next(filestart);

                curstart = filestart.Copy();

                // curend was advanced past the "\r\n" in front of "end", so the range covers the
                // encoded lines and their last line break but not the "end" line. In the new
                // buffer only this range and the text before the first block are copied from the
                // body.
                att.m_startIndex = curstart.Index;
                att.m_len = MailBuffer.Distance(curend, curstart);	
												
                // The content type is guessed from the file name extension by MimeHelper. The same
                // name is used for both the name and filename parameters.
                att.Headers.Add(
                    "Content-Type: " + GetContentTypebyFileName(fileName) + ";\r\n" +
                    "\tname=" + '\"' + fileName + '\"');
					
                att.Headers.Add("Content-Transfer-Encoding: uuencode");

                att.Headers.Add(
                    "Content-Disposition: attachment;\r\n" +
                    "\tfilename=" + '\"' + fileName + '\"');

                at.Add(att);                

                // Stops when the data start has passed the found end marker, because the distance
                // would otherwise be negative.
                if(curstart.Index > curend.Index)
                    break;
                // Later blocks must match "\r\nbegin " with a trailing space, searched from the
                // previous end marker. The first search did not require the space.
                curstart = MailBuffer.IndexOf(curend, "\r\nbegin ");
                if(curstart == null)
                    break;
            }
            int countUu = at.Count;
            if(countUu == 0)
                return false;


            // bufferLen must equal exactly the bytes written in the copy pass below, term by term.
            // The string lengths are character counts while the writes use Encoding.Default bytes,
            // so the totals agree only when each character, file names included, encodes to a
            // single byte.
            int bufferLen = 0;

            
            // Fixed boundary string shared by the Content-Type parameter and every delimiter line
            // written below.
            string mimeid = "----=_NextMime_000_0009_02C3EE24.C3AC90B0";

            // The bytes before the body start, meaning the original headers, are copied unchanged.
            bufferLen += bodystart.Index;

            string strLocalMimeHeaders = "MIME-Version: 1.0\r\n" + 
                    "X-UUConvertor: EAGetMail UU-MIME Convertor\r\n" +
                    "Content-Type: multipart/mixed;\r\n" +
                    "\tboundary=" + '\"' + mimeid + '\"' + "\r\n\r\n";
            bufferLen += strLocalMimeHeaders.Length;
            string strLocalMimeHint = "This is a multi-part message in MIME format." + "\r\n";
            bufferLen += strLocalMimeHint.Length;		
            // Opens the first part, which holds the plain text found before the first uuencoded
            // block.
            string strBodyHeaders = "\r\n" + "--" + mimeid + "\r\n" + "Content-Type: text/plain" + "\r\n\r\n";
            bufferLen += strBodyHeaders.Length;
            // Length of the text from the header end up to the first block, matching the copy from
            // headerEnd.Index further down.
            bufferLen += MailBuffer.Distance(bodypoint, headerEnd);

            int nPos = 0;

            // Each block adds a delimiter line, its generated headers, a blank line and its data
            // bytes.
            for(nPos=0;nPos < countUu;nPos++)
            {
                bufferLen += "\r\n--".Length;
                bufferLen += mimeid.Length;
                bufferLen += "\r\n".Length;

                Attachment curAttach = (Attachment)at[nPos];

                bufferLen += curAttach.Headers.ToString().Length;
                bufferLen += "\r\n".Length;
                bufferLen += curAttach.m_len;
            }
            // Closing delimiter: "\r\n--", the boundary, then "--\r\n".
            bufferLen += "\r\n--".Length;
            bufferLen += mimeid.Length;
            bufferLen += "--\r\n".Length;

            byte[] newbuf = new byte[bufferLen];

            int copyIndex = 0;
            // The copy pass writes the pieces in the same order the length pass counted them, with
            // copyIndex tracking the write position.
            System.Buffer.BlockCopy(m_data, 0, newbuf, copyIndex, bodystart.Index);
            copyIndex += bodystart.Index;
            
            byte [] tmpbyte = System.Text.Encoding.Default.GetBytes(strLocalMimeHeaders);
            System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
            copyIndex+=tmpbyte.Length;

            tmpbyte = System.Text.Encoding.Default.GetBytes(strLocalMimeHint);
            System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
            copyIndex+=tmpbyte.Length;

            tmpbyte = System.Text.Encoding.Default.GetBytes(strBodyHeaders);
            System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
            copyIndex+=tmpbyte.Length;

            System.Buffer.BlockCopy(m_data, headerEnd.Index, newbuf, copyIndex, MailBuffer.Distance(bodypoint, headerEnd));
            copyIndex+=MailBuffer.Distance(bodypoint, headerEnd);

            for(int n= 0; n < countUu; n++)
            {
                tmpbyte = System.Text.Encoding.Default.GetBytes("\r\n--" + mimeid + "\r\n");
                System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
                copyIndex+=tmpbyte.Length;

                Attachment curAttach = (Attachment)at[n];
                tmpbyte = System.Text.Encoding.Default.GetBytes(curAttach.Headers.ToString());
                System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
                copyIndex+=tmpbyte.Length;
  
                tmpbyte = System.Text.Encoding.Default.GetBytes("\r\n");
                System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
                copyIndex+=tmpbyte.Length;

                System.Buffer.BlockCopy(m_data, curAttach.m_startIndex, newbuf, copyIndex, curAttach.m_len);
                copyIndex+=curAttach.m_len;
            }

            tmpbyte = System.Text.Encoding.Default.GetBytes("\r\n--" + mimeid + "--\r\n");
            System.Buffer.BlockCopy(tmpbyte, 0, newbuf, copyIndex, tmpbyte.Length);
            copyIndex+=tmpbyte.Length;
            
            // The converted bytes replace m_data. loadMimeOption resets m_isBasicParsed and runs
            // loadBasic after this, so the headers are parsed again from the new layout.
            m_data = newbuf;

            at.Clear();
            return true;
        }
        #endregion

        #region private DateTime DateStrToLocalTime(string datestr, ref int localtimeoffset, ref bool success)
        /// <summary>
        /// Parses an RFC 822 style date. It returns the current time with success left false when
        /// the text cannot be parsed. The text after the last ';' is used, so a Received header
        /// works too, and a weekday before a comma is skipped. A regex takes day, month name, year
        /// and h:m:s. A numeric zone is removed to get UTC and the result goes through ToLocalTime,
        /// while CDT and CST use fixed offsets. localtimeoffset receives the zone in minutes.
        /// </summary>
        private DateTime DateStrToLocalTime(string datestr, ref int localtimeoffset, ref bool success)
        {
            // DateTime.Now is the fallback. An exception raised before the DateTime is built
            // leaves this value, and one raised later keeps the parsed but unconverted time.
            DateTime sentDateTime = DateTime.Now;
            success = false;
            MailBuffer curstr = (MailBuffer)datestr;
            try
            {
                //03 Dec 2001 11:03:13 -0800 (PST)
                int day = sentDateTime.Day;
                int mon = sentDateTime.Month;
                int year = sentDateTime.Year;
                int hour = sentDateTime.Hour;
                int minute = sentDateTime.Minute;
                int second = sentDateTime.Second;

                //ignore text before the last ';'
                MailBuffer curpos = curstr.LastIndexOf(';');
                // Received values put the date after the last ';', and a Date header usually has
                // no ';', so in that case the whole string is used.
                if(curpos == null)
                    curpos = curstr.Copy();
                else
                    curpos = MailBuffer.Next(curpos);

                //ignore Day String
                MailBuffer helpStr = curpos.Copy();
                if((curpos = helpStr.IndexOf(',')) != null)
                    curpos = MailBuffer.Next(curpos);
                else
                    curpos = helpStr.Copy();
                while(curpos.CurrentChar == ' ')
                    curpos = MailBuffer.Next(curpos);

                //03-Dec-2001 11:03:13 -0800 (PST)
                Regex r = new Regex(@"([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t\r\n-]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\:([0-9]{1,2})\:([0-9]{1,2})", RegexOptions.IgnoreCase);
                // When the regex does not match, Groups[1].Value is empty, so Int32.Parse throws.
                // The catch below then returns DateTime.Now with success false.
                Match m = r.Match(curpos.ToString());//Day,Month,Year,Hour,Minute,Second
                GroupCollection gs = m.Groups;
                int nGroupPos=1;

                string strTemp="";
                strTemp = gs[nGroupPos].Value;
                ++nGroupPos;
                day = Int32.Parse(strTemp);
                
                strTemp = gs[nGroupPos].Value;
                ++nGroupPos;
                //Get mon, from Jan ~ Dec
                string[] months = {"Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"};
                int n;
                for(n = 1;n <= 12;n++)
                {
                    if(String.Compare(months[n-1],strTemp,true)==0)
                    {	
                        mon=n;
                        break;
                    }
                }

                strTemp = gs[nGroupPos].Value;
                ++nGroupPos;
                year = Int32.Parse(strTemp);
                //two-digit year
                if(strTemp.Length <= 2)
                {
                    if(year <= 90)
                        year += 2000;
                    else
                        year += 1900;
                }

                strTemp = gs[nGroupPos].Value;
                ++nGroupPos;
                hour = Int32.Parse(strTemp);
				
                strTemp = gs[nGroupPos].Value;
                ++nGroupPos;
                minute = Int32.Parse(strTemp);

                strTemp = gs[nGroupPos].Value;
                // Index just after the seconds group, relative to the string given to the regex.
                // It is used below to move curpos to the zone text.
                int timeposend = gs[nGroupPos].Index + gs[nGroupPos].Length;
                ++nGroupPos;
                second = Int32.Parse(strTemp);

                // Invalid combinations such as day 31 in a 30-day month make the constructor
                // throw, and that ends in the catch with the DateTime.Now fallback. The result has
                // an unspecified Kind, which ToLocalTime treats as UTC.
                sentDateTime = new DateTime(year, mon, day, hour, minute, second, new System.Globalization.GregorianCalendar());

                curpos = MailBuffer.Advance(curpos, timeposend);

                while(curpos.CurrentChar == ' ')
                    curpos = MailBuffer.Next(curpos);

                bool timeOffsetHint = true;
                // Worked case for "03 Dec 2001 11:03:13 +0800": n = 8 gives 03:03:13 UTC and adds
                // 480 to localtimeoffset, and the minutes "00" add nothing. A zone ahead of UTC is
                // subtracted, so the two branches move the time in opposite directions.
                if(curpos.CurrentChar == '+')
                {
                    //localtime offset defined in '+0800'
                    curpos = MailBuffer.Next(curpos);
                    // Both the hour and minute fields need at least two characters left. A short
                    // zone such as "+8" applies nothing and still counts as a zone hint.
                    if(curpos.Length >=2)
                    {
                        strTemp = curpos.ToString(2);
                        n = Int32.Parse(strTemp);
                        sentDateTime=sentDateTime.AddHours(-n);
                        localtimeoffset = localtimeoffset+n*60;
                        curpos = MailBuffer.Advance(curpos, 2);
                        if(curpos.Length >=2)
                        {
                            strTemp = curpos.ToString(2);
                            n = Int32.Parse(strTemp);
                            sentDateTime=sentDateTime.AddMinutes(-n);
                            localtimeoffset = localtimeoffset+n;
                        }		
                    }
                }
                else if(curpos.CurrentChar == '-')
                {
                    curpos = MailBuffer.Next(curpos);
                    if(curpos.Length >= 2)
                    {
                        strTemp = curpos.ToString(2);
                        n = Int32.Parse(strTemp);
                        sentDateTime=sentDateTime.AddHours(n);
                        localtimeoffset = localtimeoffset-n*60;
                        curpos = MailBuffer.Advance(curpos, 2);
                        if(curpos.Length >= 2)
                        {
                            strTemp = curpos.ToString(2);
                            n = Int32.Parse(strTemp);
                            sentDateTime=sentDateTime.AddMinutes(n);
                            localtimeoffset = localtimeoffset-n;
                        }
                    }
                }
                else if(MailBuffer.NeqCaseInsensitive(curpos, "CDT", "CDT".Length) == 0)
                {
                    sentDateTime=sentDateTime.AddHours(5);
                    localtimeoffset = (-5*60);
                }
                else if(MailBuffer.NeqCaseInsensitive(curpos, "CST", "CST".Length) == 0)
                {
                    sentDateTime=sentDateTime.AddHours(6);
                    localtimeoffset = (-6*60);
                }
                else
                {
                    // Any other zone text, such as "GMT" or a missing zone, leaves the parsed time
                    // unconverted, so it is returned as though it were already local.
                    timeOffsetHint = false;
                }
					
                //Convert from GMT time to Local time
                if(timeOffsetHint)
                {
                    sentDateTime = sentDateTime.ToLocalTime();
                }

                success = true;
            }
            catch(Exception)
            {
            }	
            return sentDateTime;
        }

        #endregion

        #region SentDate

        /// <summary>
        /// Gets the sent date of this mail, we can use this property to sort received mail.
        /// </summary>
        public DateTime SentDate
        {
            get
            {
                // The success flag is not checked, so a missing or unparsable Date header yields
                // the current time.
                string sentHeader = this.Headers.GetValueOfKey("Date");
                bool success = false;
                int localtimeoffset =0;
                return DateStrToLocalTime(sentHeader, ref localtimeoffset, ref success);
            }
        }

        /// <summary>
        /// Gets the offset of server time and local time.
        /// </summary>
        public int SentLocalTimeOffset
        {
            get
            {
                // The zone in minutes: "-0800" gives -480, "+0530" gives 330, CDT gives -300, and
                // 0 when the date has no recognized zone.
                string sentHeader = this.Headers.GetValueOfKey("Date");
                bool success = false;
                int localtimeoffset = 0;
                DateStrToLocalTime(sentHeader, ref localtimeoffset, ref success);
                return localtimeoffset;
            }
        }
        /// <summary>
        ///  Gets the received date of this mail
        /// </summary>
        public DateTime ReceivedDate
        {
            get
            {
                // Uses whichever Received value GetValueOfKey returns. When that value does not
                // parse, the sent date is returned instead.
                string receivedHeader = this.Headers.GetValueOfKey("Received");
                bool success = false;
                int localtimeoffset=0;
                DateTime recvTime = DateStrToLocalTime(receivedHeader, ref localtimeoffset, ref success);
                if(success)
                    return recvTime;
                else
                    return this.SentDate;
            }
        }
		
        #endregion

        #region Replace and remove attachment

        /// <summary>
        /// Replaces the attachment with a text part.
        /// </summary>
        public void _ReplaceAttachmentContent(Attachment att, string text, string filename, string charset)
        {
            // An m_index of -1 marks an attachment that was already removed, and such calls do
            // nothing. The replacement keeps only the part's first line, and only if it starts
            // with "--" (the boundary line). After it come new text/plain headers, a blank line,
            // the text and a CRLF, all encoded in charset or Encoding.Default, in place of the
            // bytes from m_startIndex for m_len.
            if(att.m_index == -1)
                return;

            //Old Header
            MailBuffer curbuffer = (MailBuffer)m_data;
            curbuffer = MailBuffer.Advance(curbuffer, att.m_startIndex);
            // NextLine points just past the first line of the part, so oldHeader includes that
            // line's line break.
            MailBuffer headerEnd = curbuffer.NextLine();
            string oldHeader = "";
            if(headerEnd!=null)
            {
                oldHeader = curbuffer.ToString(MailBuffer.Distance(headerEnd, curbuffer));
                if(String.Compare(oldHeader, 0, "--", 0, "--".Length, false) != 0)
                    oldHeader = "";
            }

            string strHeader = oldHeader;
            strHeader+="Content-Type: text/plain";
            // An empty charset adds no charset parameter and later selects Encoding.Default. A
            // name Encoding.GetEncoding does not know throws before m_data is changed.
            if(charset.Length > 0)
            {
                strHeader+=";\r\n\tcharset=" + '\"' + charset + '\"';
            }
            strHeader+="\r\n";

            // No file name gives an inline part, while a name gives an attachment disposition with
            // that filename.
            if(filename.Length == 0)
                strHeader+="Content-Disposition: inline\r\n\r\n";
            else
            {
                strHeader+="Content-Disposition: attachment;\r\n\t";
                strHeader+="filename=" + '\"' + filename + '\"' + "\r\n\r\n";
            }

            strHeader+=text;
            strHeader +="\r\n";

            Encoding currentEncoding = Encoding.Default;
            if(charset.Length > 0)
                currentEncoding = System.Text.Encoding.GetEncoding(charset);

            byte[] newHeader = currentEncoding.GetBytes(strHeader);
            // New size = old size - old part length + new part bytes. For example, a 10000-byte
            // message whose 3000-byte part is replaced by 500 bytes becomes 7500 bytes.
            int newbufferLen = m_data.Length;
            newbufferLen-=att.m_len;
            newbufferLen+=newHeader.Length;

            byte[] latestRawData = new byte[newbufferLen];

            //Copy from 0 ~ new Header insert point
            System.Buffer.BlockCopy(m_data, 0, latestRawData, 0, att.m_startIndex);

            //Skip the mail attatchment, we'll rewrite it
            int oldPoint = att.m_startIndex + att.m_len;
            int curPoint = att.m_startIndex;

            //Insert new header
            System.Buffer.BlockCopy(newHeader, 0, latestRawData, curPoint, newHeader.Length);
            curPoint+= newHeader.Length;

            //Copy the rest data
            System.Buffer.BlockCopy(m_data, oldPoint, latestRawData, curPoint, m_data.Length - oldPoint);

            // Load resets the parse state, so the next access rebuilds the attachments. Attachment
            // objects obtained earlier still refer to the old byte array.
            Load(latestRawData);
        }

        /// <summary>
        /// Replaces the content of the attachment.
        /// </summary>
        public void _ReplaceAttachmentContent(Attachment att, byte[] content)
        {
            // Keeps the part's original header bytes, up to the header end found from
            // m_startIndex, and puts new content after them. The content is base64-encoded with
            // MimeHelper's line length and break when the part's Content-Transfer-Encoding starts
            // with "base64". Any other encoding inserts the bytes as given. Nothing changes if no
            // header end is found.
            if(att.m_index == -1)
                return;
			
            MailBuffer curbuffer = (MailBuffer)m_data;
            curbuffer = MailBuffer.Advance(curbuffer, att.m_startIndex);
            MailBuffer oldheaderend = curbuffer.FindEndOfHeader();
			
            if(oldheaderend == null)
                return;
			
            //get old header of this attachment
            byte[] oldheader = new byte[MailBuffer.Distance(oldheaderend, curbuffer)];
            System.Buffer.BlockCopy(m_data, att.m_startIndex, oldheader, 0, oldheader.Length);
			
            byte[] tempOutbyte = null;
            string transferEncoding = att.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();
            if(String.Compare(transferEncoding, 0, "base64", 0, "base64".Length, true) == 0)
                tempOutbyte = MimeHelper.EncodeBase64(content, MimeHelper.LineLength, MimeHelper.LineBreak);
            else
                tempOutbyte = content;

            int newbufferLen = m_data.Length;
            newbufferLen-=att.m_len;
            newbufferLen+=tempOutbyte.Length;

            newbufferLen+=oldheader.Length;

            // The extra 2 bytes hold the CRLF written after the content, which separates it from
            // the next boundary line.
            byte[] latestRawData = new byte[newbufferLen+2];

            //Copy from 0 ~ new Header insert point
            System.Buffer.BlockCopy(m_data, 0, latestRawData, 0, att.m_startIndex);

            //Skip the mail attatchment, we'll rewrite it
            int oldPoint = att.m_startIndex + att.m_len;
            int curPoint = att.m_startIndex;

            //keep the old header of the attachment
            System.Buffer.BlockCopy(oldheader, 0, latestRawData, curPoint, oldheader.Length);
            curPoint+= oldheader.Length;

            //Insert attachment content
            System.Buffer.BlockCopy(tempOutbyte, 0, latestRawData, curPoint, tempOutbyte.Length);
            curPoint+= tempOutbyte.Length;

            //append '\r\n' after content
            latestRawData[curPoint] = (byte)'\r';
            curPoint++;
            latestRawData[curPoint] = (byte)'\n';
            curPoint++;

            //Copy the rest data
            System.Buffer.BlockCopy(m_data, oldPoint, latestRawData, curPoint, m_data.Length - oldPoint);

            Load(latestRawData);
        }

        /// <summary>
        /// Remove a attachment from this mail. Because of the efficiency, you should remove attachment from end to start order, like
        /// <code>for(int i = att.Length - 1; i >=0; i--)</code>
        /// </summary>
        /// <param name="att">The attachment to delete</param>
        public void RemoveAttachment(Attachment att)
        {
            // Two cases. A part that starts past offset 0 lies inside a multipart body: its bytes
            // are cut out and the other attachments are adjusted in place without reparsing. A
            // part at offset 0 is the whole single-part message, so its body and content headers
            // are removed and the message is reloaded.
            if(att.m_index == -1)
                return;

            byte[] curData = null;

            if(att.m_startIndex > 0)
            {
                curData = Remove(m_data, att.m_startIndex, att.m_len);

                //change the rest Attachment
                int n;
                Attachment tmpAtt;
                int removeIndex = -1;
                for(n = 0; n < m_attachments.Count; n++)
                {
                    tmpAtt = m_attachments[n] as Attachment;
                    // The list entry for the removed part is matched by start offset, not by
                    // reference, so a different Attachment object for the same part is also found.
                    if(tmpAtt.m_startIndex == att.m_startIndex)
                        removeIndex=n;

                    // Every remaining attachment is pointed at the new array, because each reads
                    // its bytes through m_data with its own offset.
                    tmpAtt.m_data = curData;
                    // Parts after the cut move back by the removed length. For example, removing a
                    // 200-byte part at 500 moves a part at 900 to 700, while parts before 500 keep
                    // their offsets.
                    if(tmpAtt.m_startIndex > att.m_startIndex)
                        tmpAtt.m_startIndex -= att.m_len;
                    if(tmpAtt.m_index > att.m_index)
                        tmpAtt.m_index--;
                }
                if(removeIndex != -1)
                    m_attachments.RemoveAt(removeIndex);
                att.m_index = -1;

                m_data = curData;

                return;
            }

            #region mail
            // Single-part case: the body bytes from the body start to the end are dropped first.
            MailBuffer curBuffer = (MailBuffer)m_data;
            MailBuffer mailbodystart = curBuffer.FindStartOfBody();
            if(mailbodystart != null)
                curData = Remove(m_data, mailbodystart.Index, mailbodystart.Length);

            // Removing these three fields leaves a message with no typed body. Each field is
            // searched again in the current bytes, because every removal shifts the later offsets.
            string[] mailheaders = {"Content-ID", "Content-Type", "Content-Transfer-Encoding"};
            string curvalue="";
            int startIndex=0;
            int endIndex=0;
            int i;
            for(i = 0; i < mailheaders.Length; i++)
            {
                MailBuffer tmpcurBuffer = (MailBuffer)curData;
                if(MimeHelper.FindHeaderField(tmpcurBuffer, mailheaders[i], ref curvalue, ref startIndex, ref endIndex))
                {
                    curData = Remove(curData, startIndex, endIndex-startIndex);
                }
            }
            #endregion

            att.m_index = -1;

            Load(curData);
        }

        /// <summary>
        /// Returns a new array without the bytes from startIndex for datalen. Edge cases: a zero
        /// length returns the same array, a length at least the array size returns an empty array,
        /// a negative start counts as 0, and a start past the end returns the input. Callers must
        /// keep startIndex + datalen within the array.
        /// </summary>
        private byte[] Remove(byte[] readData, int startIndex, int datalen)
        {
            if(datalen == 0)
                return readData;
            if(datalen >= readData.Length)
                return new byte [0];


            if(startIndex <= 0)
                startIndex = 0;
            if(startIndex >= readData.Length)
                return readData;
			
            byte[] newbuffer = new byte[readData.Length-datalen];
			
            if (startIndex > 0)
            {
                System.Buffer.BlockCopy(readData, 0, newbuffer, 0, startIndex);
            }
			
            if(startIndex + datalen < readData.Length)
            {
                System.Buffer.BlockCopy(readData, startIndex+datalen, newbuffer, startIndex, readData.Length-(startIndex+datalen));
            }
			
            return newbuffer;
        }
        /// <summary>
        /// Gets raw data of the mail.
        /// </summary>
        public byte[] Content
        {
            get
            {
                // After a header-only file load, reading Content loads the whole file, which also
                // resets every parsed value.
                if(!m_fullyLoaded && m_loadFile.Length > 0)
                {
                    //We have to load mail content, when access it.
                    Load(m_loadFile, false);
                }
                return  m_data;
            }
        }

        /// <summary>
        /// Saves the raw data to a file.
        /// </summary>
        public void SaveAs(string fileName, bool overwrite)
        {
            // With overwrite false, FileMode.CreateNew throws IOException when the file exists. A
            // failed write closes the stream and passes the exception on.
            m_checkTrial(null);
            FileStream fs = overwrite?new FileStream(fileName, FileMode.Create, FileAccess.Write):new FileStream(fileName,FileMode.CreateNew,FileAccess.Write);
            try
            {
                byte[] content = this.Content;
                fs.Write(content, 0, content.Length);
                fs.Close();
            }
            catch (Exception e)
            {
                fs.Close();
                throw e; 
            }
        }
        #endregion
        #region Basic Info: From, Subject

        string m_strSubject = "";

        /// <summary>
        /// Gets subject of the mail.
        /// </summary>
        public string Subject
        {
            get
            {
                // m_strSubject is decoded from encoded words in loadBasic and kept until the next
                // Load or Clear.
                loadBasic(null, null, null);
                return m_strSubject;
            }
        }

        MailAddress m_from=null;
        /// <summary>
        /// Gets the mail sender address.
        /// </summary>
        public MailAddress From
        {
            get
            {
                // Built on first use from the From header with its display name decoded, then
                // cached. Only Load and Clear reset it, not loadBasic.
                loadBasic(null, null, null);
                if(m_from == null)
                {
                    m_from = new MailAddress(Headers.GetValueOfKey("From"));
                    string localTempCharSet="";	

                    m_from.Name = MimeHelper.DecodeEncodedWords((MailBuffer)m_from.Name, "", ref localTempCharSet);                        
                }
                return m_from;
            }
        }

        /// <summary>
        /// Gets this mail's priority.
        /// </summary>
        public MailPriority Priority
        {
            get
            {
                loadBasic(null, null, null);
                // Only the first character of X-Priority is read. "1 (Highest)" gives High, "5"
                // gives Low, and a missing header gives Normal. A non-digit first character makes
                // Int32.Parse throw, and the catch keeps 3, which is Normal.
                int nPriority = 3;//Mail priority: high:1-2   Normal:3   Low:4-5
                try
                {
                    string strPriority=m_headerCollection.GetValueOfKey("X-Priority").Trim();
                    if(strPriority.Length == 0)
                        return MailPriority.Normal;
                    nPriority =Int32.Parse(strPriority.Substring(0,1));
                }
                catch (Exception){}
                if(nPriority < 3)
                    return MailPriority.High;
                else if(nPriority > 3)
                    return MailPriority.Low;
                else
                    return MailPriority.Normal;
            }
        }

        /// <summary>
        /// Gets this message's text-format body.
        /// </summary>
        public string TextBody
        {
            get
            {
                // When only one body kind exists, loadMimeOption derives the other one, so
                // TextBody may be text stripped from the HTML body.
                loadMimeOption(null, null);
                return m_textPart;				
            }
        }

        /// <summary>
        /// Gets this message's HTML-format body.
        /// </summary>
        public string HtmlBody
        {
            get
            {
                loadMimeOption(null, null);
                return m_htmlPart;
            }
        }

        MailAddress m_ReplyTo = null;

        /// <summary>
        /// Gets the reply address of this mail
        /// </summary>
        public MailAddress ReplyTo
        {
            get
            {
                // Built from Reply-To with its name decoded. When that header gives no address, a
                // copy of From is cached instead, so later changes to From are not reflected.
                if(m_ReplyTo == null)
                {
                    m_ReplyTo = new MailAddress(this.Headers.GetValueOfKey("Reply-To"));
                    if(m_ReplyTo.Address.Length > 0)
                    {            
                        string localTempCharSet="";	
                        m_ReplyTo.Name = MimeHelper.DecodeEncodedWords((MailBuffer)m_ReplyTo.Name, "", ref localTempCharSet);
                    }
                    else
                        m_ReplyTo = this.From.Copy();
                }
                return m_ReplyTo;
            }
        }

        ArrayList m_attachments = new ArrayList();

        /// <summary>
        /// Gets the attachment, contained in this mail.
        /// </summary>
        public Attachment[] Attachments
        {
            get
            {
                // Each call returns a new array. The Attachment objects in it are shared with
                // m_attachments and with RemoveAttachment's offset updates.
                loadMimeOption(null, null);

                Attachment[] collRet = new Attachment[m_attachments.Count];
                int nCount = m_attachments.Count;
                int n;

                for(n = 0;n < nCount;n++)
                {
                    collRet[n] = m_attachments[n] as Attachment;
                }
                return collRet;
            }
        }

        #endregion

        #region Load new (byte [])

        /// <summary>
        /// Parse Mail from byte data.
        /// </summary>
        /// <param name="data">The data to parser. data should be a correct MIME stream.</param>
        public void Load(byte [] data)
        {
            //Update all on demond variable
            m_from = null;
            // The caches are cleared and the parse flags reset, but nothing is parsed until a
            // property is read. The array is stored by reference, so later changes made by the
            // caller show up in parsing.
            m_ReplyTo = null;

            m_attachments.Clear();
            m_headerCollection.Clear();
            m_toCollection.Clear();
            m_ccCollection.Clear();
            m_bccCollection.Clear();

            m_strSubject = "";

            m_textPart="";
            m_htmlPart="";

            m_loadFile = "";
            m_fullyLoaded = true;

            m_isBasicParsed = false;
            m_isOptionParsed = false;

            m_data = data;

            m_checkTrial(null);
        }

        /// <summary>
        /// Parses TNEF data to attachments.
        /// </summary>
        /// <param name="data">Data to parse.</param>
        /// <param name="includeRTFBody">Wether to return rich format body on list.</param>
        public static Attachment[] ParseTNEF(byte[] data, bool includeRTFBody)
        {
            TnefParser tnefile = new TnefParser();
            return tnefile.Parse(data, includeRTFBody);
        }

        /// <summary>
        /// Encode non-ASCII file name to compatibleFileName
        /// </summary>
        /// <returns>Compatible FileName</returns>
        public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
        {
            return MimeHelper.EncodeFileName(fileName, charset, encodingType);
        }

        /// <summary>
        /// Encodes Base64 data
        /// </summary>
        public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
        {
            return MimeHelper.EncodeBase64(dataToEncode, numberToBreak, breaker);
        }

        /// <summary>
        /// Gets the file content type
        /// </summary>
        public static string GetContentTypebyFileName(string fileName)
        {
            return MimeHelper.GetContentTypebyFileName(fileName);
        }
        #endregion

        /// <summary>
        /// Create attachment from VCalendar data
        /// </summary>
        /// <param name="data">The VCalendar in TNEF</param>
        /// <param name="description">Mail description text</param>
        /// <returns>Return mail attachment object</returns>
        public Attachment ParseTNEFVCAL(byte[] data, string description)
        {
            // Builds one ATTENDEE line per recipient and folds each with FoldVCalText. The lines
            // are then passed with the TNEF data and description to ParseCalendarInvite. To and Cc
            // entries with no display name use their address as CN. Each this.To and this.Cc
            // access builds a new array.
            string attendees = "";
            int len = this.To.Length;
            string strTemp = "";
            string strName = "";
            int i = 0;
            for(i=0; i < len; i++)
            {
                strName = this.To[i].Name;
                if(strName.Length == 0)
                    strName = this.To[i].Address;
                strTemp = String.Format(
                    "ATTENDEE;" +
                    "ROLE=REQ-PARTICIPANT;" +
                    "PARTSTAT=NEEDS-ACTION;" +
                    "RSVP=TRUE;" +
                    "CN={0}:" +
                    "MAILTO:{1}",
                    strName,
                    this.To[i].Address);
                attendees +=TnefParser.FoldVCalText(strTemp);
            }
			
            len = this.Cc.Length;
            for(i=0; i < len; i++)
            {
                strName = this.Cc[i].Name;
                if(strName.Length == 0)
                    strName = this.Cc[i].Address;
                strTemp = String.Format(
                    "ATTENDEE;" +
                    "ROLE=REQ-PARTICIPANT;" +
                    "PARTSTAT=NEEDS-ACTION;" +
                    "RSVP=TRUE;" +
                    "CN={0}:" +
                    "MAILTO:{1}",
                    strName,
                    this.Cc[i].Address);
                attendees +=TnefParser.FoldVCalText(strTemp);
            }
			
            // Bcc is parsed from the raw header value, not from m_bccCollection. Its display name
            // is not replaced by the address, so CN may be empty.
            AddressList bccList = new AddressList(Headers.GetValueOfKey("Bcc"));
            len = bccList.Count;
            for(i=0; i < len; i++)
            {
                MailAddress bcc = bccList[i];
                strName = bcc.Name;
                strTemp = String.Format(
                    "ATTENDEE;" +
                    "ROLE=REQ-PARTICIPANT;" +
                    "PARTSTAT=NEEDS-ACTION;" +
                    "RSVP=TRUE;" +
                    "CN={0}:" +
                    "MAILTO:{1}",
                    strName,
                    bcc.Address);
                attendees +=TnefParser.FoldVCalText(strTemp);
            }
            TnefParser tnefile = new TnefParser();
            return tnefile.ParseCalendarInvite(data, attendees, description);
        }

        #region Load from file
        /// <summary>
        /// Parse Mail From a local file.
        /// </summary>
        /// <param name="fileName">The file path to MIME stream.</param>
        /// <param name="lateLoadBody">Indicate whether to load only the headers first and the body when it is accessed</param>
        public void Load(string fileName, bool lateLoadBody)
        {
            //Update all on demond variable
            m_from = null;
            // The cached values are reset before the file is opened. m_data is replaced only after
            // the read, so if opening throws, the previous bytes stay and are parsed again on the
            // next access.
            m_ReplyTo = null;
            m_attachments.Clear();
            m_headerCollection.Clear();
            m_toCollection.Clear();
            m_ccCollection.Clear();
            m_bccCollection.Clear();

            m_strSubject = "";

            m_textPart="";
            m_htmlPart="";

            m_loadFile = "";
            m_fullyLoaded = false;

            m_isBasicParsed = false;
            m_isOptionParsed = false;

            FileStream fs = new FileStream(fileName, FileMode.Open,FileAccess.Read, FileShare.Read);
            // Files under 4096 bytes are always read whole, even when late loading is requested.
            if(fs.Length < 4096)
                lateLoadBody = false;

            m_loadFile = fileName;
            m_fullyLoaded = !lateLoadBody;

            //Try to load the headers only
            if(lateLoadBody)
            {
                // Late loading reads the first 4096 bytes and looks for the header end. For files
                // over 1 MB it retries on the first 1 MB. A file between 4096 bytes and 1 MB whose
                // headers do not end in the first 4096 bytes is read whole.
                byte[] head = new byte[4096];
                fs.Seek(0,SeekOrigin.Begin);
                fs.Read(head, 0, 4096);
                MailBuffer curstr = (MailBuffer)head;
                curstr = curstr.FindEndOfHeader();
                if(curstr == null)
                {
                    if(fs.Length > 1048576)
                    {
                        head = new byte[1048576];
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.Read(head, 0, 1048576);
                        curstr = (MailBuffer)head;
                        curstr = curstr.FindEndOfHeader();
                    }
                }
                if(curstr != null)
                {
                    // Only the bytes up to the header end are kept, and m_loadFile stays set so
                    // that Content and loadMimeOption can read the full file later.
                    m_data = new byte[curstr.Index];
                    System.Buffer.BlockCopy(head, 0, m_data, 0, curstr.Index);
						
                    m_fullyLoaded = false;
                    fs.Close();
                    return;
                }
            }
            
            //Load whole mail
            byte [] data = new byte[fs.Length];
            fs.Seek(0, SeekOrigin.Begin);
            // The int cast limits this path to files below 2 GB. The loop handles reads shorter
            // than requested and stops when Read returns 0.
            int nTotalLeft = (int)fs.Length;
            int nRead = 0;
            int nThisRead = 0;
            do
            {
                nThisRead = 0;
                nThisRead = fs.Read(data,nRead,nTotalLeft);
                nRead+=nThisRead;
                nTotalLeft-=nThisRead;
            }			
            while(nThisRead > 0 && nTotalLeft > 0);
            fs.Close();

            m_data = data;

            // m_loadFile stays set after a full read, but m_fullyLoaded is true, so Content will
            // not read the file again.
            m_loadFile =fileName;

            m_fullyLoaded = true;
        }
        #endregion

        #region Load headers (HeaderCollection)
        HeaderCollection m_headerCollection = new HeaderCollection();

        /// <summary>
        /// Gets the headers collection.
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                // Reading Headers triggers the basic parse. Many members (ReplyTo, IsReport,
                // IsSigned, IsEncrypted) depend on it through this property.
                loadBasic(null, null, null);
                return m_headerCollection;
            }
        }

        /// <summary>
        /// Headers of the part chosen as the body text. checkContent or parseFilePart replace it
        /// with a copy of that part's headers.
        /// </summary>
        HeaderCollection m_bodyHeaders = new HeaderCollection();

        /// <summary>
        /// Finds the first line whose trimmed text starts with key, ignoring case, and returns what
        /// follows key plus one more character, trimmed. For "Reporting-MTA: dns; host" with key
        /// "Reporting-MTA" the ':' is skipped and "dns; host" is returned, and with key "Action:"
        /// the extra character skipped is the space. Folded continuation lines are not joined.
        /// </summary>
        static private string GetHeader(string key, string raw)
        {
            string[] lines = raw.Split('\n');
            foreach(string line in lines)
            {
                string inH=line.Trim(" \t\r\n".ToCharArray());
                if(inH.Length > 0 && String.Compare(inH, 0, key, 0, key.Length, true) == 0)
                    return inH.Substring(key.Length + 1).Trim(" \t\r\n".ToCharArray());
            }
            return "";
        }

        /// <summary>
        /// Gets the headers of the body part.
        /// </summary>
        public HeaderCollection BodyHeaders
        {
            get
            {
                loadMimeOption(null, null);
                return m_bodyHeaders;
            }
        }
        #endregion

        #region mail report methods

        /// <summary>
        /// Gets the delivery report of this mail.
        /// </summary>
        public MailReport GetReport()
        {
            // Throws for any message that IsReport rejects. Otherwise it fills a MailReport from
            // the report type, the original headers and subject, the first To address, an address
            // scraped from the body, and the fields of the first delivery-status or
            // disposition-notification part, with body text used as the fallback.
            if(!IsReport)
                throw new Exception("This email is not a delivery report!");
		
            MailReport report = new MailReport();
		
            //1.report type
            string ContentType = Headers.GetValueOfKey("Content-Type").ToLower();
            // Reading Attachments runs the full MIME parse, which also fills TextBody for the
            // fallbacks below.
            Attachment[] att = Attachments;

            if(ContentType.IndexOf("report") != -1)
            {
                // The value was lowercased above, so SubValue sees the report-type parameter in
                // lowercase.
                HeaderItem item = new HeaderItem("Content-Type", ContentType);
                string reportstr = item.SubValue("report-type");
                if(String.Compare(reportstr, "disposition-notification", true) == 0)
                {
                    report.m_reportType = DeliveryReportType.ReadReceipt;
                    report.m_status = "200";
                }
                else if(att.Length>0)
                {
                    // The Action field is read from the first attachment. Only "delivered",
                    // "relayed" or "expanded" mark a delivery receipt. Any other value leaves
                    // m_reportType as MailReport set it, which reaches the failure branch of the
                    // switch below.
                    string localContent= "";
                    byte[] contentbuffer = att[0].Content;
                    localContent = System.Text.Encoding.Default.GetString(contentbuffer, 0, contentbuffer.Length);
                    string targetStr = GetHeader("Action:", localContent);
                
                    if(String.Compare(targetStr, "delivered", true) == 0
                        ||String.Compare(targetStr, "relayed", true) == 0
                        ||String.Compare(targetStr, "expanded", true) == 0)
                    {
                        report.m_reportType = DeliveryReportType.DeliveryReceipt;
                        report.m_status = "200";
                    }
                }
            }

            //2. original mail
            report.m_originalHeaders = this.GetOriginalHeaders();
            
            string subject = report.OriginalHeaders.GetValueOfKey("Subject");
            // Encoded-word decoding runs only when the "?=" terminator is present, using
            // m_charset, which checkContent may have set from a body part.
            if(subject.IndexOf("?=") != -1)
            {
                string localCharSet = "";
                subject=MimeHelper.DecodeEncodedWords((MailBuffer)subject, m_charset, ref localCharSet);
            }
            report.m_originalSubject = subject;

            // The first To of the report itself is stored as the original sender, since the report
            // is addressed to whoever sent the original.
            if(m_toCollection.Count > 0)
            {
                MailAddress mailaddr = m_toCollection[0] as MailAddress;
                report.m_originalSender = mailaddr.Address;
            }
            
            // The first address found in the body text is only a fallback. An Original-Recipient
            // field in the status part replaces it below.
            report.m_originalRecipient = MailAddressFromBodyText(this.TextBody);

            //Get Report detail
            Attachment statusPart = null;
            int n;
            int cnt = att.Length;
            // The first part whose Content-Type starts with message/delivery-status or
            // message/disposition-notification becomes the status part, ignoring case.
            for(n = 0; n < cnt; n++)
            {
                ContentType = att[n].Headers.GetValueOfKey("Content-Type");
                if(String.Compare(ContentType, 0, "message/delivery-status", 0, 
                    "message/delivery-status".Length, true) == 0
                    ||String.Compare(ContentType, 0, "message/disposition-notification", 0,
                             "message/disposition-notification".Length, true) == 0)
                {
                    statusPart = att[n];
                    break;
                }
            }
            if(statusPart!=null)
            {
                byte[] statusContent = statusPart.Content;
                string tmpStr = System.Text.Encoding.Default.GetString(statusContent, 0, statusContent.Length);
                report.m_messageId = GetHeader("Original-Message-ID", tmpStr);
                if(report.m_messageId.Length == 0)
                    report.m_messageId = report.m_originalHeaders.GetValueOfKey("Message-ID");

                report.m_smtpServerAddress = GetHeader("Reporting-MTA", tmpStr);
                if(report.m_smtpServerAddress.Length == 0)
                    report.m_smtpServerAddress = GetHeader("Reporting-UA", tmpStr);

                // A value such as "rfc822; name" keeps the text after ';', trimmed of spaces and
                // angle brackets. With no ';', or with ';' as the last character, the value is
                // dropped and the body-derived recipient stays.
                string originalto = GetHeader("Original-Recipient", tmpStr);
                if(originalto.Length > 0)
                {
                    int k = originalto.IndexOf(";");
                    if(k != -1 && k < originalto.Length -1)
                        originalto = originalto.Substring(k + 1).Trim(" \t\r\n<>".ToCharArray());
                    else
                        originalto="";
                }
                if(originalto.Length > 0)
                    report.m_originalRecipient = originalto;

                    
                // Diagnostic-Code is preferred over Status as the server response text.
                originalto = GetHeader("Diagnostic-Code", tmpStr);
                if(originalto.Length == 0)
                    originalto = GetHeader("Status", tmpStr);
                if(originalto.Length > 0)
                    report.m_response = originalto;
            }
            else
            {
                if(report.m_messageId.Length == 0)
                    report.m_messageId = report.m_originalHeaders.GetValueOfKey("Message-ID");

                switch(report.m_reportType)
                {
                    case DeliveryReportType.ReadReceipt:
                        report.m_status = "200";
                        break;
                    case DeliveryReportType.DeliveryReceipt:
                        report.m_status = "200";
                        break;
                    // Failure reports with no status part get their response scraped from the body
                    // text and their status code taken from that response.
                    default:
                        report.m_response = FailedStatusText(this.TextBody);
                        report.m_status = FailedStatusCode(report.m_response);
                        break;
                }
            }
            return report;
        }

        private static string FailedStatusCode(string respstr)
        {
            // Returns the first 4xx or 5xx three-digit code that has a non-digit on both sides, or
            // "500" when none is found. A leading space is added when the text starts with 4 or 5
            // so that \D can match at the start. For "550 5.1.1 User unknown" the result is "550",
            // while a lone "550" has no trailing non-digit and gives "500".
            string ret = "500";
            if(respstr.Length == 0)
                return ret;
			
            if(respstr[0] == '4' || respstr[0] == '5')
                respstr = respstr.Insert(0, " ");
			
            Regex r = new Regex(@"\D([4-5]\d\d)\D",RegexOptions.IgnoreCase|RegexOptions.Multiline);
            Match m = r.Match(respstr);
            if(m.Success)
                ret = m.Groups[1].Value;

            return ret;
        }

        private static string FailedStatusText(string respstr)
        {
            // Skips to the line after the first '@'. It then gathers the following non-empty lines
            // until a blank line, or until more than 2048 characters are gathered. Finally it
            // trims the text to what follows the first marker found, trying "<<<", " said:", "
            // error:", " Error:" and " was:" in that order. Text with no '@', or no line after it,
            // gives "500 unknow error".
            string ret = "500 unknow error";
            int offset = 0;
            offset = respstr.IndexOf('@');
            if(offset == -1)
                return ret;
			
            respstr = respstr.Substring(offset + 1);
            offset = respstr.IndexOf('\n');
            if(offset == -1)
                return ret;
			
			
            respstr = respstr.Substring(offset + 1).Trim(" \t\r\n".ToCharArray());
			
            int localstart = 0; 

            // The added CRLF makes sure the last line ends with '\n' and is picked up by the loop.
            respstr = respstr + "\r\n";
            string curRet = "";
            string curstr;
            while((offset = respstr.IndexOf('\n', localstart)) != -1)
            {
		
                offset ++;
                curstr = respstr.Substring(localstart, offset-localstart).Trim(" \t\r\n".ToCharArray());
                localstart = offset;
                if(curstr.Length == 0)
                {
                    // A blank line ends the gathering, except when nothing is gathered yet or the
                    // last gathered text ends with ':', as in a heading followed by an empty line.
                    // Then blank lines are skipped.
                    if(curRet.Length > 0 && curRet[curRet.Length - 1] != ':')
                    {
                        curRet+="\r\n";
                        break;
                    }
                    else
                        continue;
                }
                curRet+="\r\n";
                curRet+=curstr;
		
                // Gathering stops once more than 2048 characters are collected.
                if(curRet.Length > 2048)
                    break;
            }

            respstr = curRet;

            int nPos = respstr.IndexOf("<<<");
            int nAdvSkip = "<<<".Length;
            if(nPos == -1)
            {
                nPos = respstr.IndexOf(" said:");
                nAdvSkip = " said:".Length;
            }
            if(nPos == -1)
            {
                nPos = respstr.IndexOf(" error:");
                nAdvSkip = " error:".Length;
            }
            if(nPos == -1)
            {
                nPos = respstr.IndexOf(" Error:");
                nAdvSkip = " Error:".Length;
            }
            if(nPos == -1)
            {
                nPos = respstr.IndexOf(" was:");
                nAdvSkip = " was:".Length;
            }
            // After a marker, the rest of the marker's own line is dropped when another line
            // follows, so the result starts on the next line. With no following line the rest of
            // the marker's line is kept.
            if(nPos != -1)
            {
                respstr = respstr.Substring(nPos + nAdvSkip).Trim(" \t\r\n".ToCharArray());
                nPos = respstr.IndexOf('\n');
                if(nPos != -1)
                    respstr = respstr.Substring(nPos+1);     
            }
            respstr = respstr.Trim(" \t\r\n".ToCharArray());

            if(respstr.Length == 0)
                respstr = "500 unknow error";
			
            return respstr;
        }

        private static string MailAddressFromBodyText(string respstr)
        {
            // Takes the first '@' and widens the match to the nearest delimiter before and after
            // it, then trims the delimiters off. It returns "" when there is no '@', no delimiter
            // after it, or no delimiter before it past index 0, so an address at the very start of
            // the text is not found.
            string ret = "";
            int offset = respstr.IndexOf('@');
            if(offset == -1)
                return "";
		
            int start = respstr.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), offset);
            int end = respstr.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), offset);
            if(start > 0 && end > 0)
            {
                ret = respstr.Substring(end, start - end).Trim("<> ;,:\r\n\t".ToCharArray());
            }
            return ret;
        }

        private HeaderCollection GetOriginalHeaders()
        {
            // Uses the first attachment whose Content-Type starts with message/rfc822 or whose
            // name has an extension starting with ".eml", parsed as a separate Mail. Otherwise it
            // looks in the body text for a run of header-like lines. Any non-report message gives
            // an empty collection.
            HeaderCollection headers = new HeaderCollection();
            if(!IsReport)
                return headers;

            //the original mail may be attached
            Attachment[] atts = Attachments;
            Attachment original = null;
            int n;
            for(n = 0; n < atts.Length; n++)
            {
                string contentType = atts[n].Headers.GetValueOfKey("Content-Type");
                string ext = atts[n].Name;
                // Only the text from the last dot is compared, as a prefix, so ".eml" also matches
                // longer extensions that start with it.
                int dot = ext.LastIndexOf('.');
                if(dot != -1)
                    ext = ext.Substring(dot);
                if(String.Compare(contentType, 0, "message/rfc822", 0, "message/rfc822".Length, true) == 0)
                {
                    original = atts[n];
                    break;
                }
                if(String.Compare(ext, 0, ".eml", 0, ".eml".Length, true) == 0)
                {
                    original = atts[n];
                    break;
                }
            }
            if(original != null)
            {
                // The nested Mail is built with the same license code, so its constructor runs the
                // same check sequence.
                Mail originalMail = new Mail(m_licenseCode);
                originalMail.Load(original.Content);
                headers = originalMail.Headers;
                return headers;
            }

            //otherwise look for the original headers in the body text
            string text = TextBody;
            text += "\r\n";
            int pos = 0;
            int next = 0;
            int lineStart = 0;
            // A line ends at a '\n' not followed by a space or tab, so folded header lines stay
            // together. The line that ends at the end of the text is never examined, because the
            // loop stops first.
            while((pos = text.IndexOf('\n', next)) != -1)
            {
                pos++;
                next = pos;
                if(pos >= text.Length)
                    break;
                if(text[pos] != ' ' && text[pos] != '\t')
                {
                    string line = text.Substring(lineStart, next - lineStart);
                    lineStart = next;
                    // Lines with a ':' after the first character are added as headers. A line
                    // without one ends the run when at least 4 headers are collected, and
                    // otherwise it discards them and starts a new run.
                    if(line.IndexOf(':') > 0)
                        headers.Add(line);
                    else
                    {
                        if(headers.Count >= 4)
                            break;
                        headers.Clear();
                    }
                }
            }
            // A run with neither Received nor From is not taken as the original headers.
            if(headers.GetValueOfKey("Received").Length == 0 && headers.GetValueOfKey("From").Length == 0)
                headers.Clear();
            return headers;
        }
        #endregion

        #region IsMailReport
        /// <summary>
        /// Indicates if this is a delivery report
        /// </summary>
        public bool IsReport
        {
            get
            {
                // Checks are case-insensitive through ToLower: a Content-Type containing "report"
                // (such as multipart/report), a subject containing "failure notice", or a subject
                // containing both "delivery" and "failure".
                string strContentType = Headers.GetValueOfKey("Content-Type").ToLower();
                if(strContentType.IndexOf("report") != -1)
                    return true;
		
                string strSubject = this.Subject.ToLower();
                if(strSubject.IndexOf("failure notice") != -1)
                    return true;

                if(strSubject.IndexOf("delivery") != -1 && strSubject.IndexOf("failure") != -1)
                    return true;

                return false;
            }
        }
        #endregion
        #region IsMailSigned
        /// <summary>
        /// Verify if this email is signed
        /// </summary>
        public bool IsSigned
        {
            get
            {
                // An encrypted message never counts as signed. The tests look for substrings
                // anywhere in the whole Content-Type value, parameters included, so a smime-type
                // or name parameter can also match.
                if(IsEncrypted)
                    return false;
                string strContentType = Headers.GetValueOfKey("Content-Type").ToLower();
                if(strContentType.IndexOf("multipart/signed") != -1)
                    return true;
                if(strContentType.IndexOf("signed-data") != -1)
                    return true;
                if(strContentType.IndexOf(".p7s") != -1)
                    return true;
                if(strContentType.IndexOf("pkcs7-signature") != -1)
                    return true;
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Clears the mail data.
        /// </summary>
        public void Clear()
        {
            // Resets the same state as Load, with an empty byte array and no pending file.
            m_data = new byte[0];
            m_from = null;
            m_ReplyTo = null;
            m_attachments.Clear();
            m_headerCollection.Clear();
            m_toCollection.Clear();
            m_ccCollection.Clear();
            m_bccCollection.Clear();

            m_strSubject = "";

            m_textPart="";
            m_htmlPart="";

            m_loadFile = "";
            m_fullyLoaded = true;
            m_isBasicParsed = false;
            m_isOptionParsed = false;
        }

        #region IsEncrypted

        /// <summary>
        /// Indicates if this email is encrypted.
        /// </summary>
        public bool IsEncrypted
        {
            get
            {
                // The order matters. multipart/signed and signed-data return false before the .p7m
                // and pkcs7-mime tests, so "application/pkcs7-mime; smime-type=signed-data" counts
                // as not encrypted, and IsSigned then reports it as signed.
                string strContentType = Headers.GetValueOfKey("Content-Type").ToLower();
		
                if(strContentType.IndexOf("multipart/encrypted") != -1)
                    return true;
                if(strContentType.IndexOf("enveloped-data") != -1)
                    return true;
                if(strContentType.IndexOf("multipart/signed") != -1)
                    return false;
                if(strContentType.IndexOf("signed-data") != -1)
                    return false;
                if(strContentType.IndexOf(".p7m") != -1)
                    return true;
                if(strContentType.IndexOf("pkcs7-mime") != -1)
                    return true;
                return false;
            }
        }
        #endregion

        #region To
        ArrayList m_toCollection = new ArrayList();

        /// <summary>
        /// Gets the To address of this message
        /// </summary>
        public MailAddress[] To
        {
            get
            {
                // Each call copies m_toCollection into a new array, and the same applies to Bcc
                // and Cc below.
                loadBasic(null, null, null);
                int nCount = m_toCollection.Count;
                MailAddress[] collRet = new MailAddress[nCount];
                int n;

                for(n = 0;n < nCount;n++)
                {
                    collRet[n] = m_toCollection[n] as MailAddress;
                }
                return collRet;
            }
        }

        #endregion

        #region Bcc
        ArrayList m_bccCollection = new ArrayList();

        /// <summary>
        /// Gets the BCC address of this message
        /// </summary>
        public MailAddress[] Bcc
        {
            get
            {
                loadBasic(null, null, null);
                int nCount = m_bccCollection.Count;
                MailAddress[] collRet = new MailAddress[nCount];
                int n;

                for(n = 0;n < nCount;n++)
                {
                    collRet[n] = m_bccCollection[n] as MailAddress;
                }
                return collRet;
            }
        }

        #endregion

        #region Cc
        ArrayList m_ccCollection = new ArrayList();

        /// <summary>
        /// Gets the CC address of this message
        /// </summary>
        public MailAddress[] Cc
        {
            get
            {
                loadBasic(null, null, null);
                int nCount = m_ccCollection.Count;
                MailAddress[] collRet = new MailAddress[nCount];
                int n;

                for(n = 0;n < nCount;n++)
                {
                    collRet[n] = m_ccCollection[n] as MailAddress;
                }
                return collRet;
            }
        }

        #endregion

        #region Update Mail Content
		
        /// <summary>
        /// Call it when change mail header data.
        /// </summary>
        public void UpdateHeader()
        {
            // Rebuilds the message from the serialized Headers followed by the old bytes from the
            // old header end onward. loadMimeOption runs first so that, after a header-only file
            // load, the full body is in m_data before it is copied.
            loadMimeOption(null, null);

            string header = this.Headers.ToString();
            byte[] headerbyte = System.Text.Encoding.Default.GetBytes(header);

            MailBuffer str = (MailBuffer)m_data;
            MailBuffer oldHeaderEnd = str.FindEndOfHeader();
            byte[] body;
            if(oldHeaderEnd != null)
            {
                // Size = serialized header bytes + 2 for the CRLF written after them + the bytes
                // from the old header end to the end of the message.
                int newpacketlen = headerbyte.Length + 2 + oldHeaderEnd.Length;
                body = new byte[newpacketlen];
                System.Buffer.BlockCopy(headerbyte, 0, body, 0, headerbyte.Length);
                body[headerbyte.Length] = (byte)'\r';
                body[headerbyte.Length+1] = (byte)'\n';
                System.Buffer.BlockCopy(oldHeaderEnd.Buffer, oldHeaderEnd.Index, body, 
                    headerbyte.Length + 2, oldHeaderEnd.Length);
                Load(body);
            }
            else
            {
                // Without a header end the message becomes the headers and a CRLF only, and the
                // old bytes are dropped.
                int newpacketlen = headerbyte.Length + 2;
                body = new byte[newpacketlen];
                System.Buffer.BlockCopy(headerbyte, 0, body, 0, headerbyte.Length);
                body[headerbyte.Length] = (byte)'\r';
                body[headerbyte.Length+1] = (byte)'\n';
                Load(body);
            }
        }
        #endregion

        #region Private Nested Variable, Method
        /// <summary>
        /// Parses the header block starting at headerStart into HeaderItems. The bytes up to the
        /// header end are copied, capped at 1 MB, and also capped at 1 MB when no header end is
        /// found. The block is split into logical lines, where a line starting with a space or tab
        /// continues the one before. A line is kept only when it has a ':' after its first
        /// character.
        /// </summary>
        private HeaderCollection getOriginalHeaderCollection(byte[] bytemsg, int headerStart)
        {
            HeaderCollection headers = new HeaderCollection();
            MailBuffer curbuffer = (MailBuffer)bytemsg;
            curbuffer = MailBuffer.Advance(curbuffer, headerStart);
		
            MailBuffer headerend = curbuffer.FindEndOfHeader();

            byte[] headersource = null;
            int maxheadersize = 1048576;

            int nextStart;

            if(headerend != null)
            {
                nextStart = MailBuffer.Distance(headerend, curbuffer);
                if(nextStart >= maxheadersize)
                    nextStart = maxheadersize;
			
                headersource = new byte[nextStart];

                System.Buffer.BlockCopy(bytemsg, curbuffer.Index, headersource, 0, nextStart);

                curbuffer = (MailBuffer)headersource;
            }
            if(curbuffer.Length > maxheadersize)
            {
                headersource = new byte[maxheadersize];
                System.Buffer.BlockCopy(curbuffer.Buffer, curbuffer.Index, headersource, 0, maxheadersize);

                curbuffer = (MailBuffer)headersource;
            }

            MailBuffer startOfHeader = curbuffer.Copy();
            MailBuffer endOfHeader=startOfHeader.Copy();
            while((endOfHeader = endOfHeader.NextLine()) != null)
            {
                // For a continuation line, startOfHeader stays put, so the next cut includes the
                // folded lines in one header.
                if(endOfHeader.CurrentChar == ' ' || endOfHeader.CurrentChar == '\t')
                    continue;
                string header = startOfHeader.ToString(MailBuffer.Distance(endOfHeader , startOfHeader)).Trim("\r\n \t".ToCharArray());

                if(header.Length > 0)
                {
                    int nPos = header.IndexOf(":");
                    if(nPos != -1 && nPos != 0)
                    {
                        HeaderItem curpair = new HeaderItem(header);
                        headers.Add(curpair);
                    }
                }
                startOfHeader = endOfHeader;
            }
            // Handles the text after the last line break, which the loop never cuts off as a line.
            if(startOfHeader!= null)
            {
                string header = startOfHeader.ToString().Trim("\r\n \t".ToCharArray());
                if(header.Length > 0)
                {
                    int nPos = header.IndexOf(":");
                    if(nPos != -1 && nPos != 0)
                    {
                        HeaderItem curpair = new HeaderItem(header);
                        headers.Add(curpair);
                    }
                }
            }
            return headers;
        }

        private static string removeScriptStyleObject(string html)
        {
            // Turns HTML into rough plain text. It starts at the first "<body" if any and removes
            // script, style and object elements whose content has no '<'. Row, line, paragraph,
            // div and pre endings become CRLF, all remaining tags are stripped, and "&nbsp;" is
            // dropped. Other entities are left as they are.
            string ret = html;
            int next = 0;
            while((next = html.IndexOf('<', next)) != -1)
            {
                // Stops when no more than five characters remain after '<', because a "<body" test
                // needs that much text.
                if(html.Length - next <= "<body".Length)
                    break;

                string tmp = html.Substring(next, "<body".Length);
                if(String.Compare(tmp, "<body", true) == 0)
                {
                    ret = html.Substring(next);
                    break;
                }
                else
                    next++;

                if(next == html.Length)
                    break;
            }
			
            // The backreference \1 requires the matching closing tag. An element whose content
            // contains '<' does not match and is later reduced by the plain tag strip.
            Regex r = new Regex(@"<(script|style|object)[^>]*>[^<]*</\1>", RegexOptions.Multiline|RegexOptions.IgnoreCase);
            ret = r.Replace(ret, "");

            r = new Regex("</tr>|<br[ \t/]*>|<hr[ \t/]*>|</p>|</div>|</pre>", RegexOptions.Multiline|RegexOptions.IgnoreCase);
            ret = r.Replace(ret, "\r\n");

            r = new Regex("<[^>]*>", RegexOptions.Multiline|RegexOptions.IgnoreCase);
            ret = r.Replace(ret, "");
		
            ret = ret.Replace("&nbsp;","");
            return ret;
        }

        /// <summary>
        /// Full parse. It ensures the basic parse, reads the whole file if needed, and tries the
        /// uuencode conversion. It then builds the part tree, lets parseFilePart pick and remove
        /// the body parts, sets the format and fills in the missing body kind. Every remaining leaf
        /// part becomes an Attachment indexed in order.
        /// </summary>
        private void loadMimeOption(System.Exception e, object t)
        {
            loadBasic(null, null, null);
            if(m_isOptionParsed)
                return;

            // Load(m_loadFile, false) resets the caches and flags again, and loadBasic then parses
            // the headers from the full bytes.
            if(!m_fullyLoaded && m_loadFile.Length > 0)
            {
                //the body is not loaded yet
                m_isBasicParsed = false;
                Load(m_loadFile, false);
                loadBasic(null, null, null);
            }

            //An email without MIME headers may be an uuencoded email.
            if(m_headerCollection.GetValueOfKey("MIME-Version").Trim().Length == 0 && ConvertUuToMime(null, false))
            {
                //the email has been converted, parse the headers again.
                m_isBasicParsed = false;
                loadBasic(null, null, null);
            }
            
            // The flag is set before the body parse, so an exception thrown below leaves the
            // partial state in place and later accesses return it.
            m_isOptionParsed = true;

            int nStart = 0;
            // The root part's SubParts are the top-level parts. For a message that is not
            // multipart, this is one part covering the whole buffer from offset 0.
            m_mailBody = m_parseMimeMsg((MailBuffer)m_data, ref nStart).SubParts;

            // The body flags are reset here and set only by parseFilePart and checkContent, which
            // also remove the chosen body parts from m_mailBody.
            m_hasTextBody = false;
            m_hasHtmlBody = false;
            firstPartStart = -1;
            parseFilePart(m_mailBody);
            if(m_hasTextBody && m_hasHtmlBody)
                m_originalBodyFormat = BodyTextFormat.TextAndHtmlBody;
            else if(m_hasTextBody && !m_hasHtmlBody)
                m_originalBodyFormat = BodyTextFormat.TextBodyOnly;
            else if(!m_hasTextBody && m_hasHtmlBody)
                m_originalBodyFormat = BodyTextFormat.HtmlBodyOnly;
            else
                m_originalBodyFormat = BodyTextFormat.NoBodyText;

            if(m_textPart.Length==0 && m_htmlPart.Length!=0)
            {
                m_textPart = removeScriptStyleObject(m_htmlPart);
            }
            else if(m_htmlPart.Length==0 && m_textPart.Length!=0)
            {
                // Plain text gets '>' and '<' escaped and a "<br>" after every '\n'. '&' is not
                // escaped.
                m_htmlPart = m_textPart.Replace(">","&gt;");
                m_htmlPart = m_htmlPart.Replace("<","&lt;");
                m_htmlPart = m_htmlPart.Replace("\n","\n<br>");
            }
            // Only parts left after the body parts were removed become attachments. Each shares
            // m_data and its part's header collection, and m_index is its position in this flat
            // list.
            MimePartList leafParts = new MimePartList();
            collectLeafParts(leafParts, m_mailBody);

            int count = leafParts.Count;
            int n;
            for(n = 0;n < count;n++)
            {
                MimePart curobj = leafParts[n] as MimePart;

                Attachment newatt = new Attachment();

                newatt.m_data = m_data;

                newatt.m_headerCollection = curobj.m_headerCollection;

                newatt.m_startIndex = curobj.m_startIndex;
                newatt.m_len = curobj.m_len;
                newatt.m_index = n;
                m_attachments.Add(newatt);
            }
            m_mailBody = leafParts;
        }

        private void loadBasic(System.Exception e1, System.Exception e2, System.Exception e3)
        {
            // Sets the flag first, then rebuilds the headers from offset 0, the decoded subject
            // and the three address lists. It also clears m_textPart and m_htmlPart, which
            // loadMimeOption fills again on its next run.
            if(m_isBasicParsed)
                return;
            m_isBasicParsed = true;

            m_toCollection.Clear();
            m_ccCollection.Clear();
            m_bccCollection.Clear();

            m_textPart="";
            m_htmlPart="";

            m_headerCollection = getOriginalHeaderCollection(m_data, 0);

            string str = m_headerCollection.GetValueOfKey("Subject");
            string tmpCharSet = "";
            str = MimeHelper.DecodeEncodedWords((MailBuffer)str, "", ref tmpCharSet);
            // When m_licensed is false, the result of MimeHelper.FromBase64 is appended to the
            // subject.
            if(!m_licensed)
                str += MimeHelper.FromBase64("");
            m_strSubject = str;

            parseAddr("To", ref m_toCollection);
            parseAddr("Cc", ref m_ccCollection);
            parseAddr("Bcc", ref m_bccCollection);
        }

        /// <summary>
        /// Flattens the part tree depth first in document order. A leaf whose Content-Type still
        /// starts with "multipart/", such as a multipart with no sub-parts, is left out.
        /// </summary>
        private void collectLeafParts(MimePartList result, MimePartList parts)
        {
            int count = parts.Count;
            int n;
            for(n = 0; n < count; n++)
            {
                MimePart part = parts[n] as MimePart;
                if(part.m_subParts.Count > 0)
                {
                    collectLeafParts(result, part.m_subParts);
                }
                else
                {
                    string mimeType = part.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
                    if(String.Compare(mimeType, 0, "multipart/", 0, "multipart/".Length, true) != 0)
                        result.Add(part);
                }
            }
        }

        /// <summary>
        /// The first not attachment body will be default text|html body, the other will be attachment content.
        /// </summary>
        private void checkContent(MimePartList emailArray)
        {
            // Walks the parts in order, skipping attachments. It takes the first text/plain-like
            // part as text and the first HTML part as HTML, stopping at the HTML part, at a second
            // text part or at any other non-attachment type. A multipart at index 0 is walked
            // recursively instead. The chosen parts are then removed from the list.
            int count = emailArray.Count;
            // The encoding itself is not used, but the call throws when the current m_charset is
            // unknown to Encoding.
            Encoding.GetEncoding(m_charset);
            bool isText = false;
            int removeText = -1;
            int removeHtml = -1;
            int n;
            for(n = 0; n < count; n++)
            {
                MimePart part = emailArray[n] as MimePart;
                MailBuffer curstr = (MailBuffer)m_data;
                curstr = MailBuffer.Advance(curstr, part.m_startIndex);
                if(!isAttachment(curstr))
                {
                    // Once an HTML body is found, in this call or an earlier one, no further part
                    // is examined.
                    if(m_hasHtmlBody)
                        break;
                    string tmp = part.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
                    // Only a multipart in the first position is walked recursively. It is removed
                    // when that walk leaves it with no sub-parts.
                    if(n == 0 && String.Compare(tmp, 0, "multipart", 
                        0, "multipart".Length, true) == 0)
                    {
                        checkContent(part.m_subParts);
                        if(part.m_subParts.Count == 0)
                            emailArray.RemoveAt(n);
                        break;
                    }
				
                    string charSet = "";
                    // A part's charset replaces m_charset only when Encoding.GetEncoding accepts
                    // it.
                    MimeHelper.GetParameterValue((MailBuffer)tmp, "charset", ref charSet);
                    if(charSet.Length > 0)
                    {
                        try
                        {
                            Encoding.GetEncoding(charSet);
                            m_charset = charSet;
                        }
                        catch(Exception){}
                    }
                    if(String.Compare(tmp, 0,  "text/htm", 0, "text/htm".Length, true) == 0)
                    {
                        m_htmlPart = part.GetText(m_data);
                        m_bodyHeaders = part.Headers.Copy();
                        removeHtml = n;
                        m_hasHtmlBody=true;
                        break;
                    }
                    else if(String.Compare(tmp, 0, "htm", 0, "htm".Length, true) == 0)
                    {
                        m_htmlPart = part.GetText(m_data);
                        m_bodyHeaders = part.Headers.Copy();
                        removeHtml = n;
                        m_hasHtmlBody=true;
                        break;
                    }
                    else if(isText)
                        break;
                    else if(String.Compare(tmp, 0, "text/plain", 0,
                             "text/plain".Length, true) == 0)
                    {
                        m_textPart = part.GetText(m_data);
                        m_bodyHeaders = part.Headers.Copy();
                        isText = true;
                        removeText = n;
                        m_hasTextBody=true;
                    }
                    else if(String.Compare(tmp, "text", true) == 0)
                    {
                        m_textPart = part.GetText(m_data);
                        m_bodyHeaders = part.Headers.Copy();
                        isText = true;
                        removeText = n;
                        m_hasTextBody=true;
                    }
                    else if(tmp.Length == 0)
                    {
                        m_textPart = part.GetText(m_data);
                        m_bodyHeaders = part.Headers.Copy();
                        isText = true;
                        removeText = n;
                        m_hasTextBody=true;
                    }
                    else
                        break;
                }
            }
            // The HTML break ends the loop, so when both are set the text index is lower. Removing
            // it first shifts the HTML part down by one. For example, text at 0 and HTML at 1
            // means RemoveAt(0) twice.
            if(removeText != -1)
            {
                emailArray.RemoveAt(removeText);
                if(removeHtml != -1)
                    emailArray.RemoveAt(removeHtml-1);
            }
            else if(removeHtml != -1)
                emailArray.RemoveAt(removeHtml);
        }

        /// <summary>
        /// Decides from the headers at the buffer position. A disposition starting with
        /// "attachment" means attachment, and so does a Content-Type with a name parameter.
        /// Otherwise text/plain and text/html are body text. Any other part with a Content-ID or
        /// Content-Location is an attachment. An inline image with a Content-ID therefore counts as
        /// an attachment, while a text/html part with a Content-ID does not.
        /// </summary>
        bool isAttachment(MailBuffer arg)
        {	
            string fieldValue = "";
            int nIn = 0;
            int endIndex = 0;
		
            //Content-Disposition
            if(MimeHelper.FindHeaderField(arg, "Content-Disposition", ref fieldValue, ref nIn, ref endIndex)
                && String.Compare(fieldValue, 0, "attachment", 0, "attachment".Length, true) == 0)
                return true;

            string str = "";
            if(MimeHelper.FindHeaderField(arg, "Content-Type", ref fieldValue, ref nIn, ref endIndex))
            {
                // str receives the main media type without parameters. It is compared below only
                // when no name parameter was found.
                MimeHelper.ParseHeaderValue((MailBuffer)fieldValue, ref str);
                //When "name" exist in "Content-Type:" of file part, Attachemnt
                if(MimeHelper.GetParameterValue((MailBuffer)fieldValue, "name", ref fieldValue))
                    return true;
            }
            if(String.Compare(str, "text/plain", true) == 0)
                return false;
            else if(String.Compare(str, "text/html", true) == 0)
                return false;

            if(MimeHelper.FindHeaderField(arg, "Content-ID", ref fieldValue, ref nIn, ref endIndex))
                 return true;

            if(MimeHelper.FindHeaderField(arg, "Content-Location", ref fieldValue, ref nIn, ref endIndex))
                return true;

            return false;
        }
		
        /// <summary>
        /// Chooses the body text from the first part of the list. An empty list sets firstPartStart
        /// to 0, and an attachment in first place means no body here. A multipart in first place is
        /// walked recursively and removed when it ends up empty. A leading text part followed by a
        /// multipart/alternative or multipart/related part gets special handling. Every other case
        /// goes to checkContent.
        /// </summary>
        private void parseFilePart(MimePartList emailArray)
        {
            if(emailArray.Count == 0)
            {
                if(firstPartStart == -1)
                    firstPartStart = 0;
                return;
            }

            MimePart firstPart = emailArray[0] as MimePart;
            // Only the first part reached, at the outermost level, sets firstPartStart.
            if(firstPartStart == -1)
                firstPartStart = firstPart.m_startIndex;
		
            MailBuffer curBuffer = (MailBuffer)m_data;
            curBuffer = MailBuffer.Advance(curBuffer, firstPart.m_startIndex);

            if(isAttachment(curBuffer))
                return;
			
            string mimeType = firstPart.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
			
            if(String.Compare(mimeType, 0, "multipart", 0, "multipart".Length, true) == 0 )
            {
                parseFilePart(firstPart.m_subParts);
                if(firstPart.m_subParts.Count == 0)
                    emailArray.RemoveAt(0);
                return;
            }

            m_textPart = "";
            if(String.Compare(mimeType, 0, "text/plain", 0, "text/plain".Length, true) == 0
                ||String.Compare(mimeType, "text", true) == 0)
            {
                if(emailArray.Count > 1)
                {
                    MimePart firstFilePart = emailArray[1] as MimePart;
                    mimeType = firstFilePart.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
                    if(String.Compare(mimeType, 0, "multipart/alternative", 0,
                        "multipart/alternative".Length, true) ==0 
                        || String.Compare(mimeType, 0, "multipart/related", 0,
                               "multipart/related".Length, true) ==0 )
                    {
                        // checkContent works on a copy of the second part's sub-parts, so its
                        // removals reach that part only in the branches that assign the copy back.
                        MimePartList pemailArray = new MimePartList();
				
                        MimePartList subParts = firstFilePart.m_subParts;
                        int subIndex;
                        for(subIndex = 0; subIndex < subParts.Count; subIndex++)
                        {
                            pemailArray.Add(subParts[subIndex] as MimePart);
                        }
			
                        checkContent(pemailArray);
                        // Both bodies were found inside the alternative part, so the leading text
                        // part stays in the list and later becomes an attachment.
                        if(m_hasHtmlBody && m_hasTextBody)
                        {
                            firstFilePart.SubParts = pemailArray;
                            return;
                        }
                        // The alternative part supplied only HTML, so the leading part becomes the
                        // text body and is removed from the list.
                        if(m_hasHtmlBody)
                        {
                            firstFilePart.SubParts = pemailArray;
                            m_textPart = firstPart.GetText(m_data);
                            m_hasTextBody = true;
                            emailArray.RemoveAt(0);
                            return;
                        }
                        // The alternative part supplied text only, which is then replaced by the
                        // leading part's text. The copy is not assigned back, so the alternative's
                        // text part stays and becomes an attachment.
                        if(m_hasTextBody)
                        {
                            m_textPart = firstPart.GetText(m_data);
                            m_bodyHeaders = firstPart.Headers.Copy();
                            m_hasTextBody = true;
                            emailArray.RemoveAt(0);
                            return;
                        }
                        // This happens when checkContent took nothing. An example is a first
                        // sub-part of type text/html that isAttachment counted as an attachment
                        // because of a name or attachment disposition. That HTML is still used as
                        // the body, and the sub-part remains in the tree.
                        if(!m_hasTextBody && !m_hasHtmlBody && pemailArray.Count > 0)
                        {
                            //If the subobj is text/html, we also accept it
                            MimePart firstSubPart = pemailArray[0] as MimePart;
                            mimeType = firstSubPart.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
                            if(String.Compare(mimeType, 0, "text/htm", 0,
                                    "text/htm".Length, true) == 0)
                            {
                                m_textPart = firstPart.GetText(m_data);
                                m_bodyHeaders = firstPart.Headers.Copy();
                                m_hasTextBody = true;
                                emailArray.RemoveAt(0);
                                m_hasHtmlBody = true;
                                m_htmlPart = firstSubPart.GetText(m_data);
                                return;
                            }
                        }
                    }
                }
            }
            checkContent(emailArray);
        }

        /// <summary>
        /// Stores in end the largest m_startIndex + m_len over the part and all its descendants.
        /// The caller starts from 0.
        /// </summary>
        private void getPartEnd(MimePart part, ref int end)
        {
            int partEnd = part.m_startIndex + part.m_len;
            if(end < partEnd)
                end = partEnd;
            int count = part.m_subParts.Count;
            int n;
            for(n = 0; n < count; n++)
            {
                MimePart subPart = part.m_subParts[n] as MimePart;
                getPartEnd(subPart, ref end);
            }
        }

        /// <summary>
        /// Recursive multipart parser working from the buffer position. A non-multipart type gives
        /// a wrapper holding one part that runs to the buffer end. For a multipart, lines starting
        /// with "--boundary" open and close parts, nested multiparts are parsed recursively and
        /// skipped, and "--boundary--" ends the scan. An unclosed last part runs to the buffer end.
        /// With no boundary line at all, the whole content becomes one text/plain part.
        /// </summary>
        private MimePart m_parseMimeMsg(MailBuffer buffer, ref int depth)
        {
            MimePart tmpobj = new MimePart();
            MailBuffer curbuffer = buffer.Copy();
            string contentType = "";
            string headerValue = "";
            int startIndex = 0;
            int endIndex = 0;

            MailBuffer scan = curbuffer.Copy();
            // The search is repeated from just after each found field. It stops when no more is
            // found or the position after the field is a CR or LF, and contentType keeps the last
            // value found.
            while(MimeHelper.FindHeaderField(scan, "Content-Type", ref headerValue, ref startIndex, ref endIndex))
            {
                scan = MailBuffer.Advance(scan, endIndex);
                contentType = headerValue;
                if(scan.CurrentChar == '\r' || scan.CurrentChar == '\n')
                    break;
            }

            if(String.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) != 0)
            {
                MimePart tmppart = new MimePart();
                tmppart.m_headerCollection = getOriginalHeaderCollection(curbuffer.Buffer, curbuffer.Index);
                tmppart.m_startIndex = curbuffer.Index;
                tmppart.m_len = curbuffer.Length;
                tmpobj.m_subParts.Add(tmppart);
                return tmpobj;
            }

            tmpobj.m_headerCollection = getOriginalHeaderCollection(curbuffer.Buffer, curbuffer.Index);
            tmpobj.m_startIndex = curbuffer.Index;

            string mimetypestr = "";
            MimeHelper.GetParameterValue((MailBuffer)contentType, "boundary", ref mimetypestr);
            tmpobj.m_boundary = mimetypestr;
            depth = depth + 1;

            // Delimiter lines start with "--" before the boundary. The text is cut to 1024
            // characters, so only that prefix is compared.
            mimetypestr = mimetypestr.Insert(0, "--");
            int mailMax = 1024;
            if(mimetypestr.Length > mailMax)
                mimetypestr = mimetypestr.Substring(0, mailMax);

            bool hasAttachment = false;

            MailBuffer pStart = curbuffer.Copy();
            MailBuffer curpos = null;
            while((pStart = pStart.NextLine()) != null)
            {
                // The comparison is by prefix and ignores case, so the closing "--boundary--" line
                // also matches here and is told apart below.
                if(MailBuffer.NeqCaseInsensitive(pStart, mimetypestr, mimetypestr.Length) == 0)
                {
                    hasAttachment = true;
                    if(null == curpos)
                    {
                        curpos = pStart.Copy();
                    }
                    else
                    {
                        MimeHelper.FindHeaderField(curpos, "Content-Type", ref contentType, ref startIndex, ref endIndex);
                        if(String.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) == 0)
                        {
                            // The nested multipart is parsed from its own boundary line.
                            MimePart tmppart = m_parseMimeMsg(curpos.Copy(), ref depth);
                            tmpobj.m_subParts.Add(tmppart);
						
                            //skip the parsed sub part
                            int endsubheaderStart = 0;
                            // Jumps past the furthest end of the nested tree, then past line
                            // breaks and one more line, so lines inside the nested part are not
                            // scanned again at this level.
                            getPartEnd(tmppart, ref endsubheaderStart);
                            if(endsubheaderStart > pStart.Index)
                            {
                                pStart = pStart.Skip(endsubheaderStart - pStart.Index);
                                while(pStart.CurrentChar == '\r' || pStart.CurrentChar == '\n')
                                    pStart = MailBuffer.Next(pStart);
                                MailBuffer subheaderend = pStart.NextLine();
                                if(subheaderend != null)
                                    pStart = subheaderend;
                            }
                        }
                        else
                        {
                            // A plain part runs from its boundary line to the next one. The
                            // boundary line has no ':' after its first character, so
                            // getOriginalHeaderCollection skips it.
                            MimePart tmppart = new MimePart();
                            tmppart.m_startIndex = curpos.Index;
                            tmppart.m_len = curpos.Length;
                            if(pStart != null)
                            {
                                tmppart.m_len = MailBuffer.Distance(pStart, curpos);
                            }
                            tmppart.m_headerCollection = getOriginalHeaderCollection(curpos.Buffer, curpos.Index);
                            tmpobj.m_subParts.Add(tmppart);
                        }
						
                        // The boundary line that closed one part also opens the next, unless it is
                        // the closing "--boundary--" delimiter.
                        curpos = null;
                        if(pStart.AtEnd)
                            break;

                        if(MailBuffer.NeqCaseInsensitive(pStart, mimetypestr, mimetypestr.Length) == 0)
                        {
                            if(MailBuffer.Neq(
                                MailBuffer.Advance(pStart.Copy(), mimetypestr.Length), "--", "--".Length) == 0)
                                break;
                            curpos = pStart.Copy();
                        }
                    }
                }
            }

            // A part left open when the lines run out takes the rest of the buffer. A multipart
            // type is rewritten to text/plain because collectLeafParts would drop a leaf that
            // still says multipart.
            if(curpos != null)
            {
                MimePart tmppart = new MimePart();
                tmppart.m_startIndex = curpos.Index;
                tmppart.m_len = curpos.Length;
                tmppart.m_headerCollection = getOriginalHeaderCollection(curpos.Buffer, curpos.Index);

                if(
                    String.Compare("multipart", 0, tmppart.m_headerCollection.GetValueOfKey("Content-Type"), 
                        0, "multipart".Length,	true) == 0)
                {
                    tmppart.m_headerCollection.ReplaceHeader("Content-Type","text/plain");
                }

                tmpobj.m_subParts.Add(tmppart);
            }
            else if(!hasAttachment)
            {
                MimePart tmppart = new MimePart();
                tmppart.m_headerCollection = tmpobj.Headers.Copy();
                tmppart.m_headerCollection.ReplaceHeader("Content-Type", "text/plain");
                tmppart.m_startIndex = tmpobj.m_startIndex;
                tmppart.m_len = curbuffer.Length;
                tmpobj.m_subParts.Add(tmppart);
            }
            return tmpobj;
        }

        /// <summary>
        /// Joins every header field with this name (ignoring case) into one comma-separated string.
        /// It splits on ',' and ';' outside double quotes, and each non-empty piece trimmed of
        /// quotes, angle brackets and whitespace becomes a MailAddress. The display names are then
        /// decoded. A quoted name with a comma inside stays in one piece because every '"' toggles
        /// quotationHint.
        /// </summary>
        private void parseAddr(string field, ref ArrayList to)
        {
            to.Clear();
            int nHeaders = m_headerCollection.Count;

            StringBuilder values = new StringBuilder();

            for(int n = 0; n < nHeaders; n++)
            {
                HeaderItem item = m_headerCollection[n];
                
                if(String.Compare(item.HeaderKey, field, true) == 0)
                {
                    values.Append(item.HeaderValue.Trim("\r\n \t,;".ToCharArray()));
                    values.Append(",");
                }
            }

            int nstart = 0;
            int nindex = 0;

            //Space cannot be split char
            string splitchars = ",;\"";
            // Only the ends of each piece are trimmed with these characters. Spaces inside a piece
            // stay, which keeps a display name and its bracketed address together.
            string escapechars = "\"<> \t\r\n";

            bool quotationHint = false;
            
            string addr;
            
            while(true)
            {
                nindex = values.ToString().IndexOfAny(splitchars.ToCharArray(), nindex);
                if(nindex == -1)
                {
                    addr = values.ToString().Substring(nstart);
                    addr = addr.Trim(escapechars.ToCharArray());
                    if(addr.Length > 0)
                    {
                        to.Add(new MailAddress(addr));
                    }
                    break;
                }
                char ch = values[nindex];

                if(ch == '\"')
                    quotationHint = !quotationHint;
                // A quote character only toggles the flag and never ends a piece. A ',' or ';'
                // ends a piece only outside quotes.
                if(!(quotationHint) && ch != '\"')
                {
                    addr = values.ToString().Substring(nstart, nindex - nstart);
                    addr = addr.Trim(escapechars.ToCharArray());
                    if(addr.Length > 0)
                    {
                        to.Add(new MailAddress(addr));
                    }
                    nindex++;
                    nstart = nindex;

                }
                else
                    ++nindex;
                
            }

            string localCharSet="";
            int nCount = to.Count;
            for(int i = 0; i < nCount; i++)
            {
                MailAddress temp = to[i] as MailAddress;
                temp.Name = MimeHelper.DecodeEncodedWords((MailBuffer)temp.Name, "", ref localCharSet);
            }
        }

        /// <summary>
        /// Offset of the first top-level part seen by parseFilePart, 0 for an empty part list, and
        /// -1 before the full parse.
        /// </summary>
        internal int firstPartStart = -1;

        /// <summary>
        /// Holds the top-level part tree during the full parse, then the flat list of attachment
        /// leaf parts.
        /// </summary>
        private MimePartList m_mailBody = new MimePartList();
        /// <summary>
        /// Starts from the system default code page. checkContent replaces it with the last usable
        /// charset of a body part, and GetReport uses it to decode the original subject.
        /// </summary>
        private string m_charset = MimeHelper.GetCharsetName(System.Text.Encoding.Default.CodePage);

        /// <summary>
        /// Set only during the full parse by parseFilePart and checkContent. They decide
        /// m_originalBodyFormat.
        /// </summary>
        private bool m_hasTextBody;
        private bool m_hasHtmlBody;

        private string m_textPart="";
        private string m_htmlPart="";

        /// <summary>
        /// Value before any full parse. loadMimeOption replaces it on each full parse.
        /// </summary>
        private BodyTextFormat m_originalBodyFormat = BodyTextFormat.TextAndHtmlBody;
        #endregion
    }
    
}
