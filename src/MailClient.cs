/*
 * Implements a POP3 and IMAP4 client over a raw socket. Connect opens the socket directly or
 * through a SOCKS4, SOCKS5 or HTTP proxy, optionally runs a TLS handshake through Windows SSPI
 * (before the greeting, or after STLS/STARTTLS), reads the greeting, logs in, and for IMAP learns
 * the hierarchy delimiter. Commands go out through Send, which encrypts once m_secured is set;
 * replies come back through Receive, ReadUntil and ReadResponse, which decrypt, write the
 * transcript and log file, and raise events. m_server's protocol picks POP3 or tagged IMAP syntax
 * everywhere, and folder and message lists are cached in fields that Close, Expunge and
 * SelectFolder invalidate.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EAGetMail
{
    /// <summary>
    /// Each instance drives one connection at a time. Every method reads and writes the shared
    /// socket, TLS handles, tag counter and caches held in the fields below, so a command and its
    /// reply must finish before the next call starts.
    /// </summary>
    public sealed class MailClient
    {
        /// <summary>
        /// Every event passes cancel by reference. A handler that sets it to true makes the raising
        /// method throw ClientTerminatedException, which aborts the current operation and reaches
        /// the caller.
        /// </summary>
        public event OnConnectedEventHandler OnConnected;
        public event OnSendCommandEventHandler OnSendCommand;
        public event OnReceiveResponseEventHandler OnReceiveResponse;
        /// <summary>
        /// Raised while SocketReceive, PeekUntil and the connect loops wait on the socket, on every
        /// eleventh chunk in SocketSend, and while RetrieveMail waits for trailing data, so a
        /// handler can cancel long waits.
        /// </summary>
        public event OnIdleEventHandler OnIdle;
        /// <summary>
        /// Reports upload progress as sent and total byte counts, but only while m_sendingData is
        /// set around an APPEND literal.
        /// </summary>
        public event OnSendingDataStreamEventHandler OnSendingDataStream;
        public event OnAuthorizedEventHandler OnAuthorized;
        public event OnSecuringEventHandler OnSecuring;
        public event OnQuitEventHandler OnQuit;
        /// <summary>
        /// Reports download progress of a message body in RetrieveMail; header-only fetches never
        /// raise it.
        /// </summary>
        public event OnReceivingDataStreamEventHandler OnReceivingDataStream;

        /// <summary>
        /// Upper bound on the bytes handed to one Socket.Send call in SocketSend; longer buffers go
        /// out over several calls.
        /// </summary>
        private const int BufferSize = 8194;

        /// <summary>
        /// Timeout in seconds for connects and reads. Elapsed time is truncated to whole seconds
        /// and must exceed this value, so with 60 a wait fails only after 61 full seconds.
        /// </summary>
        private int m_timeout = 60;
        /// <summary>
        /// Session transcript. ConnectSocket clears it; sends append unless m_sendingData is set,
        /// and receives append unless m_receivingData is set.
        /// </summary>
        private System.Text.StringBuilder m_conversation = new System.Text.StringBuilder();
        private string m_logFileName = "";
        private Socket m_socket;
        /// <summary>
        /// Copy of the server passed to Connect. Its Protocol decides POP3 or IMAP syntax in every
        /// command and parser; the initial value is an empty POP3 placeholder.
        /// </summary>
        private MailServer m_server = new MailServer("", "", "", ServerProtocol.Pop3);
        /// <summary>
        /// Text of the last command built, assigned just before it is sent and exposed through
        /// PreviousCommand. Only the transcript is masked for hidden commands; this field holds the
        /// full text.
        /// </summary>
        private string m_previousCommand = "";
        /// <summary>
        /// While true, Receive neither appends to the transcript nor raises OnReceiveResponse.
        /// RetrieveMail sets it so message bodies are reported as data-stream parts and not logged
        /// whole.
        /// </summary>
        private bool m_receivingData;
        /// <summary>
        /// While true, outgoing bytes stay out of the transcript and are counted for
        /// OnSendingDataStream; the Append methods set it around the literal only.
        /// </summary>
        private bool m_sendingData;
        /// <summary>
        /// Running count of literal bytes sent, reset to zero by each Append call; m_totalBytes
        /// holds the literal's full length for the same event.
        /// </summary>
        private int m_sentBytes;
        private int m_totalBytes;
        /// <summary>
        /// Source of IMAP tags. NextTag returns 2 on its first call and cycles through 1 to 998, so
        /// tags run from A0001 to A0998.
        /// </summary>
        private int m_tagCounter = 1;
        /// <summary>
        /// Flat list of every folder from the last LIST, in server order. BuildFolderTree reads it
        /// to fill m_rootFolders and each folder's m_subFolders.
        /// </summary>
        private ArrayList m_allFolders = new ArrayList();
        private ArrayList m_rootFolders = new ArrayList();
        /// <summary>
        /// Set once m_mailInfos holds the current folder's list. For IMAP that load included a
        /// SELECT, which is why the SELECT guards test this flag together with m_folderSelected.
        /// </summary>
        private bool m_mailInfosLoaded;
        /// <summary>
        /// Set after LoadFolders fills both folder lists; RenameFolder and Close clear it so the
        /// next access reloads from the server.
        /// </summary>
        private bool m_foldersLoaded;
        /// <summary>
        /// Decoded display path and server path of the folder that later commands SELECT. Both
        /// start as INBOX and change only in SelectFolder.
        /// </summary>
        private string m_selectedFolder = "INBOX";
        private string m_selectedServerPath = "INBOX";
        /// <summary>
        /// Set after a SELECT issued by a copy, flag, delete or fetch command so later ones skip
        /// reselecting. SelectFolder, Expunge and Close clear it.
        /// </summary>
        private bool m_folderSelected;
        /// <summary>
        /// When true, LoadMailInfos fetches only UIDs and SearchMail returns UIDs without a
        /// follow-up FETCH, so size and flags are not filled in.
        /// </summary>
        private bool m_uidOnly;
        /// <summary>
        /// Hierarchy delimiter used to split and build folder paths. '/' is the default until
        /// QueryDelimiter reads the server's own.
        /// </summary>
        private char m_delimiter = '/';
        /// <summary>
        /// Bytes already received that belong to the next TLS record, left over by the handshake or
        /// by DecryptData. Receive processes them before reading the socket again.
        /// </summary>
        private byte[] m_extraData = new byte[0];
        /// <summary>
        /// Cached MailInfo list of the current folder or POP3 mailbox, in server order.
        /// </summary>
        private ArrayList m_mailInfos = new ArrayList();
        /// <summary>
        /// Tell Close whether the Schannel credential handle and security context exist and must be
        /// released. AcquireSslCredentials resets both before a new handshake.
        /// </summary>
        private bool m_credentialsAcquired;
        private bool m_contextCreated;
        /// <summary>
        /// Routes SendRaw through EncryptAndSend and makes Receive decrypt. Connect sets it only
        /// after the handshake finishes, because the handshake's own bytes must travel unencrypted.
        /// </summary>
        private bool m_secured;
        /// <summary>
        /// Client certificate offered to Schannel when its Context pointer is non-zero.
        /// </summary>
        private Certificate m_clientCertificate = new Certificate();
        private object m_tag;
        /// <summary>
        /// Result of the latest CheckSignature call in the validation stages. CheckTrial consults
        /// the trial period only when this is false.
        /// </summary>
        private bool m_signatureValid;
        /// <summary>
        /// Endpoint of the last connect attempt, either the mail server or the proxy.
        /// </summary>
        private IPEndPoint m_endPoint;
        /// <summary>
        /// Schannel credential description passed to AcquireCredentialsHandleW. Its Credentials and
        /// SupportedAlgs fields point to unmanaged memory allocated in AcquireSslCredentials and
        /// freed in Close.
        /// </summary>
        private SspiNative.SchannelCredential m_schannelCredential = default(SspiNative.SchannelCredential);
        /// <summary>
        /// SSPI credential and context handles of the TLS session, shared by the handshake,
        /// EncryptAndSend and DecryptData.
        /// </summary>
        private SspiNative.SecurityHandle m_credentialHandle = default(SspiNative.SecurityHandle);
        private SspiNative.SecurityHandle m_contextHandle = default(SspiNative.SecurityHandle);
        /// <summary>
        /// License code given to the constructor. It is checked with m_productId here and passed to
        /// each Mail that GetMail creates.
        /// </summary>
        private string m_licenseCode = "";
        private string m_productId = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";
        /// <summary>
        /// Record which validation stages have run. CheckSignature receives true as its last
        /// argument only once all five are set.
        /// </summary>
        private bool m_stage1;
        private bool m_stage2;
        private bool m_stage3;
        private bool m_stage4;
        private bool m_stage5;
        /// <summary>
        /// Once a default SSPI entry point throws, this turns true and every later SSPI call on
        /// this instance uses the FN or alternate variant; it is never reset.
        /// </summary>
        private bool m_useFallbackSspi;
        /// <summary>
        /// Default for CRLFAfterAppendCommand: send an extra CRLF after each APPEND literal.
        /// </summary>
        private bool m_crlfAfterAppend = true;
        /// <summary>
        /// While true, SocketSend and EncryptAndSend write a placeholder to the transcript and log
        /// instead of the bytes; only SendHidden sets it.
        /// </summary>
        private bool m_hideSecret;
        /// <summary>
        /// First server line read by ReadGreeting. LoginCramMd5 takes the APOP timestamp from it.
        /// </summary>
        private string m_greeting = "";

        /// <summary>
        /// Stores the license code, then runs five validation stages, each followed by CheckTrial.
        /// Every stage sets its own flag and recomputes m_signatureValid, so only the fifth
        /// CheckSignature call sees all flags true, and CheckTrial returns false until that last
        /// stage has run.
        /// </summary>
        public MailClient(string licenseCode)
        {
            m_licenseCode = licenseCode;
            ValidateStage1();
            CheckTrial();
            ValidateStage2();
            CheckTrial();
            ValidateStage3();
            CheckTrial();
            ValidateStage4();
            CheckTrial();
            ValidateStage5();
            CheckTrial();
        }

        /// <summary>
        /// Marks stage one done and recomputes m_signatureValid from the license code and product
        /// id; stages two to five repeat this for their own flag.
        /// </summary>
        private void ValidateStage1()
        {
            m_stage1 = true;
            m_signatureValid = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_stage1 && m_stage2 && m_stage3 && m_stage4 && m_stage5);
        }

        private void ValidateStage2()
        {
            m_stage2 = true;
            m_signatureValid = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_stage1 && m_stage2 && m_stage3 && m_stage4 && m_stage5);
        }

        private void ValidateStage3()
        {
            m_stage3 = true;
            m_signatureValid = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_stage1 && m_stage2 && m_stage3 && m_stage4 && m_stage5);
        }

        private void ValidateStage4()
        {
            m_stage4 = true;
            m_signatureValid = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_stage1 && m_stage2 && m_stage3 && m_stage4 && m_stage5);
        }

        private void ValidateStage5()
        {
            m_stage5 = true;
            m_signatureValid = MimeHelper.CheckSignature(m_licenseCode, m_productId, m_stage1 && m_stage2 && m_stage3 && m_stage4 && m_stage5);
        }

        /// <summary>
        /// Returns false unless all five stages have run and the signature is not valid. Only then
        /// does it ask MimeHelper.CheckTrialPeriod about the license code.
        /// </summary>
        private bool CheckTrial()
        {
            if (!m_stage1 || !m_stage2 || !m_stage3 || !m_stage4 || !m_stage5 || m_signatureValid)
            {
                return false;
            }
            // The runtime type, MailClient, is what the trial check receives.
            return MimeHelper.CheckTrialPeriod(m_licenseCode, this.GetType());
        }

        public Certificate ClientCertificate
        {
            get { return m_clientCertificate; }
        }

        /// <summary>
        /// Returns a snapshot of the transcript since the last ConnectSocket; commands sent through
        /// SendHidden appear as a placeholder line.
        /// </summary>
        public string Conversation
        {
            get { return m_conversation.ToString(); }
        }

        public object Tag
        {
            get { return m_tag; }
            set { m_tag = value; }
        }

        /// <summary>
        /// When true, Append and both AppendEx overloads send an extra CRLF after the literal bytes
        /// and before reading the tagged reply.
        /// </summary>
        public bool CRLFAfterAppendCommand
        {
            get { return m_crlfAfterAppend; }
            set { m_crlfAfterAppend = value; }
        }

        /// <summary>
        /// Decoded path of the folder chosen by SelectFolder, INBOX by default; later SELECT
        /// commands use the matching server path.
        /// </summary>
        public string SelectedFolder
        {
            get { return m_selectedFolder; }
        }

        /// <summary>
        /// Path of the log file that WriteLog appends to; null or empty turns logging off.
        /// </summary>
        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }

        public bool _IMAP4UIDOnly
        {
            get { return m_uidOnly; }
            set { m_uidOnly = value; }
        }

        /// <summary>
        /// Adds flag to a parenthesised IMAP flag list unless HasFlag already finds it. Example:
        /// "(\Seen)" plus "\Deleted" is trimmed to "\Seen", extended to "\Seen \Deleted" and
        /// rewrapped as "(\Seen \Deleted)". An empty flag returns the input unchanged.
        /// </summary>
        private static string AddFlag(string flags, string flag)
        {
            if (HasFlag(flags, flag))
            {
                return flags;
            }
            string result = flags.Trim("() ".ToCharArray());
            if (flag.Length == 0)
            {
                return flags;
            }
            if (result.Length > 0)
            {
                result += " ";
            }
            result += flag;
            result = string.Format("({0})", result);
            return result;
        }

        /// <summary>
        /// Removes the first occurrence of flag from a parenthesised list and rewraps it; if there
        /// is no match, the input comes back unchanged. Example: "(\Seen \Deleted)" minus
        /// "\Deleted" skips the candidate "\Seen", matches at the second backslash, joins "(\Seen"
        /// with ")", and trims and rewraps to "(\Seen)".
        /// </summary>
        private static string RemoveFlag(string flags, string flag)
        {
            string result = flags;
            if (flag.Length == 0)
            {
                return result;
            }
            string firstChars = "";
            char first = flag[0];
            firstChars += first;
            char lower;
            if (first >= 'A' && first <= 'Z')
            {
                lower = (char)(first + 32);
                firstChars += lower;
            }
            int pos = 0;
            char[] ends = firstChars.ToCharArray();
            while ((pos = flags.IndexOfAny(ends, pos)) != -1)
            {
                if (pos >= flags.Length - 1)
                {
                    break;
                }
                if (string.Compare(flags, pos, flag, 0, flag.Length) == 0)
                {
                    // Joins the text before the match, minus its trailing spaces, with everything
                    // after the flag, then strips and restores the outer parentheses.
                    string head = flags.Substring(0, pos);
                    result = head.TrimEnd(new[] { ' ' });
                    result += flags.Substring(pos + flag.Length);
                    result = result.Trim("() ".ToCharArray());
                    result = string.Format("({0})", result);
                    return result;
                }
                pos++;
            }
            return result;
        }

        /// <summary>
        /// Reports whether flag occurs in flags. The search jumps between characters equal to
        /// flag's first character (or its lowercase form), compares flag.Length characters at each
        /// one, and returns true on the first equal slice. A candidate on the very last character
        /// is never compared, and an empty flag is never found.
        /// </summary>
        private static bool HasFlag(string flags, string flag)
        {
            if (flag.Length == 0)
            {
                return false;
            }
            string firstChars = "";
            char first = flag[0];
            firstChars += first;
            char lower;
            if (first >= 'A' && first <= 'Z')
            {
                lower = (char)(first + 32);
                firstChars += lower;
            }
            int pos = 0;
            char[] ends = firstChars.ToCharArray();
            while ((pos = flags.IndexOfAny(ends, pos)) != -1)
            {
                if (pos >= flags.Length - 1)
                {
                    break;
                }
                if (string.Compare(flags, pos, flag, 0, flag.Length) == 0)
                {
                    return true;
                }
                pos++;
            }
            return false;
        }

        /// <summary>
        /// Returns text unchanged when every character is in the plain set. Otherwise the whole
        /// string is UTF-7 encoded with Encoding.UTF7 and turned into IMAP modified UTF-7. A name
        /// such as "Entwürfe" takes the encoding path because 'ü' is not in the set.
        /// </summary>
        private static string EncodeModifiedUtf7(string text)
        {
            int length = text.Length;
            bool needEncode = false;
            // Any character outside this set forces the whole name through UTF-7, including '&',
            // '/', backslash, quotes and every non-ASCII letter.
            string plainChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 \t#$%^{}()!@.,;-_?*<>:[]|+=`~";
            int i;
            char ch;
            for (i = 0; i < length; i++)
            {
                ch = text[i];
                if (plainChars.IndexOf(ch) == -1)
                {
                    needEncode = true;
                    break;
                }
            }
            if (!needEncode)
            {
                return text;
            }
            // Encoding.UTF7 starts shifted runs with '+'. Mapping '+' to '&' and every '/' to ','
            // gives the mailbox-name form that DecodeFolderName reverses.
            byte[] bytes = Encoding.UTF7.GetBytes(text);
            length = bytes.Length;
            for (int j = 0; j < length; j++)
            {
                if (bytes[j] == '/')
                {
                    bytes[j] = (byte)',';
                }
                else if (bytes[j] == '+')
                {
                    bytes[j] = (byte)'&';
                }
            }
            return Encoding.ASCII.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Encodes a folder path one segment at a time so delimiters are never encoded. Each
        /// '&amp;' becomes the escape "&amp;-", and the text around it goes through
        /// EncodeModifiedUtf7. Example with '/': "A&amp;B/C" gives "A", "&amp;-", "B", then '/',
        /// then "C", which is "A&amp;-B/C". Empty segments and a trailing delimiter are kept, so
        /// "a//b/" stays "a//b/".
        /// </summary>
        private static string EncodeFolderName(string name, char delimiter)
        {
            StringBuilder result = new StringBuilder();
            int start = 0;
            int pos = 0;
            while ((pos = name.IndexOf(delimiter, start)) != -1)
            {
                string part = name.Substring(start, pos - start);
                if (part.Length > 0)
                {
                    int amp = 0;
                    int partStart = 0;
                    while ((amp = part.IndexOf('&', partStart)) != -1)
                    {
                        string piece = part.Substring(partStart, amp - partStart);
                        result.Append(EncodeModifiedUtf7(piece));
                        // A literal '&' is written as the escape "&-" instead of being passed to
                        // the encoder, which would otherwise treat it as text to shift.
                        result.Append("&-");
                        amp++;
                        partStart = amp;
                        if (partStart >= part.Length)
                        {
                            break;
                        }
                    }
                    if (partStart < part.Length)
                    {
                        string rest = part.Substring(partStart);
                        result.Append(EncodeModifiedUtf7(rest));
                    }
                }
                // The delimiter is copied as is after each segment, including after empty
                // segments, so the path structure survives encoding.
                result.Append(delimiter);
                pos++;
                start = pos;
                if (start >= name.Length)
                {
                    break;
                }
            }
            // Text after the last delimiter is encoded the same way; when the name ends with a
            // delimiter there is nothing left to do here.
            if (start < name.Length)
            {
                string last = name.Substring(start);
                if (last.Length > 0)
                {
                    int amp = 0;
                    int lastStart = 0;
                    while ((amp = last.IndexOf('&', lastStart)) != -1)
                    {
                        string piece = last.Substring(lastStart, amp - lastStart);
                        result.Append(EncodeModifiedUtf7(piece));
                        result.Append("&-");
                        amp++;
                        lastStart = amp;
                    }
                    if (lastStart < last.Length)
                    {
                        string rest = last.Substring(lastStart);
                        result.Append(EncodeModifiedUtf7(rest));
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Reverses EncodeFolderName. Text before each '&amp;' is copied; "&amp;-" becomes a
        /// literal '&amp;'; any other run from '&amp;' through the next '-' is decoded as UTF-7
        /// after restoring '+' and '/'. Example: "A&amp;-B" gives "A", then "&amp;", then "B". Null
        /// or empty input returns "".
        /// </summary>
        private static string DecodeFolderName(string name)
        {
            StringBuilder result = new StringBuilder();
            if (name == null)
            {
                return result.ToString();
            }
            if (name.Length == 0)
            {
                return result.ToString();
            }
            MailBuffer pos = (MailBuffer)name;
            MailBuffer rest = pos.Copy();
            while ((pos = rest.IndexOf('&')) != null)
            {
                result.Append(rest.ToString(MailBuffer.Distance(pos, rest)));
                // The '&' is overwritten with '+' (ASCII 43) so the run copied below is standard
                // UTF-7 for Encoding.UTF7; for the "&-" escape this byte is never read again.
                pos.SetByte(43);
                pos = MailBuffer.Next(pos);
                // 45 is '-': "&-" produces a literal '&' and scanning resumes after the '-'.
                if (pos.Current == 45)
                {
                    pos = MailBuffer.Next(pos);
                    rest = pos.Copy();
                    result.Append("&");
                }
                else
                {
                    pos = MailBuffer.Previous(pos);
                    // The encoded run ends at the next '-', which is included in the bytes handed
                    // to the decoder. When no '-' follows, the loop stops and the code after it
                    // appends whatever rest still holds.
                    MailBuffer end = pos.IndexOf('-');
                    if (end == null)
                    {
                        break;
                    }
                    end = MailBuffer.Next(end);
                    int length = MailBuffer.Distance(end, pos);
                    byte[] encoded = new byte[length];
                    Buffer.BlockCopy(pos.Buffer, pos.Index, encoded, 0, length);
                    // Undoes the ',' for '/' substitution that EncodeModifiedUtf7 applied.
                    for (int j = 0; j < length; j++)
                    {
                        if (encoded[j] == ',')
                        {
                            encoded[j] = (byte)'/';
                        }
                    }
                    string decoded = Encoding.UTF7.GetString(encoded, 0, encoded.Length);
                    result.Append(decoded);
                    rest = end.Copy();
                }
            }
            // Appends the text after the last '&' run; a Current of 0 is treated as the end of the
            // buffer.
            if (rest != null && rest.Current != 0)
            {
                result.Append(rest.ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Opens a session. It copies the server, opens the socket, applies TLS according to
        /// SSLConnection and SSLType, authenticates, raises OnAuthorized and, for IMAP, reads the
        /// delimiter. Any failure throws and leaves the socket as it stands; ReConnect or a new
        /// Connect begins again with Close.
        /// </summary>
        public void Connect(MailServer server)
        {
            // Stored before anything is read, because ReadGreeting, StartTls and every parser
            // branch on m_server.Protocol.
            m_server = server.Copy();
            m_receivingData = false;
            m_sendingData = false;
            ConnectSocket(server);
            if (server.SSLConnection)
            {
                bool directSsl = true;
                // ConnectTLS always reads the greeting in plain text and then upgrades with STLS
                // or STARTTLS.
                if (server.SSLType == SSLConnectType.ConnectTLS)
                {
                    directSsl = false;
                }
                else if (server.SSLType == SSLConnectType.ConnectSSLAuto)
                {
                    if ((server.Protocol == ServerProtocol.Pop3 && server.Port == 110) ||
                        (server.Protocol == ServerProtocol.Imap4 && server.Port == 143))
                    {
                        directSsl = false;
                    }
                }
                if (directSsl)
                {
                    // Direct TLS: the whole handshake runs before the greeting, and m_secured is
                    // set first so ReadGreeting decrypts the greeting.
                    AcquireSslCredentials();
                    m_secured = true;
                    ReadGreeting();
                }
                else
                {
                    // Upgrade path: the greeting and the upgrade command travel in plain text, and
                    // the handshake starts only after the server accepts the upgrade.
                    ReadGreeting();
                    StartTls();
                    AcquireSslCredentials();
                    m_secured = true;
                }
            }
            else
            {
                ReadGreeting();
            }
            // Login runs over whichever channel was set up above; OnAuthorized fires only after it
            // succeeds.
            Authenticate(server);
            if (OnAuthorized != null)
            {
                bool cancel = false;
                OnAuthorized(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
            // Runs after login, since IMAP accepts LIST only in the authenticated state; for POP3
            // the call returns at once.
            QueryDelimiter();
        }

        /// <summary>
        /// Sends LIST "" "" and takes the delimiter from the fourth token of the first reply line.
        /// Example: "* LIST (\Noselect) "/" """ splits into "*", "LIST", "(\Noselect)", "\"/\"" and
        /// "\"\"", so tokens[3] trimmed of quotes gives '/'. A non-OK status, fewer than four
        /// tokens or an empty delimiter throws MailServerException.
        /// </summary>
        private void QueryDelimiter()
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                return;
            }
            string status = "";
            string response = "";
            // Tags are "A" plus four digits, such as A0002; ReadResponse waits for the line that
            // starts with this tag.
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} LIST \"\" \"\"\r\n", tag);
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            MailBuffer cursor = (MailBuffer)response;
            string line = "";
            ReadLine(cursor, ref line);
            // SplitTokens keeps each quoted or parenthesised group whole, which is why the
            // delimiter is still quoted here and trimmed on the next lines.
            string[] tokens = SplitTokens(line);
            if (tokens.Length < 4)
            {
                throw new MailServerException("0", response);
            }
            string delimiter = tokens[3];
            delimiter = delimiter.Trim("\" \t".ToCharArray());
            if (delimiter.Length == 0)
            {
                throw new MailServerException("0", response);
            }
            m_delimiter = delimiter[0];
        }

        /// <summary>
        /// Copies the text from cursor through the next LF, the LF included, into line. It returns
        /// false when cursor is null or no LF remains. The cursor does not move; callers advance it
        /// by line.Length.
        /// </summary>
        private bool ReadLine(MailBuffer cursor, ref string line)
        {
            line = "";
            if (cursor == null)
            {
                return false;
            }
            MailBuffer end = cursor.IndexOf((byte)10);
            if (end == null)
            {
                return false;
            }
            end = MailBuffer.Next(end);
            line = cursor.ToString(MailBuffer.Distance(end, cursor));
            return true;
        }

        /// <summary>
        /// Returns the next tag number, wrapping from 998 back to 1, so the four-digit format
        /// always fits.
        /// </summary>
        private int NextTag()
        {
            if (m_tagCounter >= 998)
            {
                m_tagCounter = 1;
            }
            else
            {
                m_tagCounter++;
            }
            return m_tagCounter;
        }

        /// <summary>
        /// Picks the login method: AuthCRAM5 uses LoginCramMd5 (APOP for POP3), AuthNTLM uses
        /// LoginNtlm, and every other value uses LoginPlain.
        /// </summary>
        private void Authenticate(MailServer server)
        {
            switch (server.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    LoginCramMd5(server);
                    break;
                case ServerAuthType.AuthNTLM:
                    LoginNtlm(server);
                    break;
                default:
                    LoginPlain(server);
                    break;
            }
        }

        /// <summary>
        /// POP3 sends USER and then PASS, each of which must be answered with a line starting with
        /// '+'. IMAP sends one LOGIN with both values as quoted strings and needs a tagged OK. The
        /// password commands go through SendHidden so the transcript shows a placeholder.
        /// </summary>
        private void LoginPlain(MailServer server)
        {
            string status = "";
            string response = "";
            if (server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("USER {0}\r\n", server.User);
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                // POP3 replies start with "+OK" or "-ERR", and for POP3 ParseStatus returns the
                // whole line, so its first character decides.
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                m_previousCommand = string.Format("PASS {0}\r\n", server.Password);
                SendHidden(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
            }
            else
            {
                string tag = string.Format("A{0}", NextTag().ToString("d4"));
                // Backslashes are doubled first and then quotes escaped, so each value stays a
                // valid quoted string: a password a"b\c is sent as "a\"b\\c".
                m_previousCommand = string.Format("{0} LOGIN \"{1}\" \"{2}\"\r\n", tag, server.User.Replace("\\", "\\\\").Replace("\"", "\\\""), server.Password.Replace("\\", "\\\\").Replace("\"", "\\\""));
                SendHidden(m_previousCommand);
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", response);
                }
            }
        }

        /// <summary>
        /// Sends data with m_hideSecret set so the transcript and log show a placeholder. The flag
        /// is cleared in finally, so later traffic is logged normally even after a failed send.
        /// </summary>
        private void SendHidden(string data)
        {
            m_hideSecret = true;
            try
            {
                Send(data);
            }
            finally
            {
                m_hideSecret = false;
            }
        }

        /// <summary>
        /// POP3 uses APOP: MD5 of the greeting timestamp plus the password, as lowercase hex, after
        /// the user name. IMAP uses AUTHENTICATE CRAM-MD5: HMAC-MD5 of the server challenge keyed
        /// by the password, answered as base64 of "user hexdigest". Any reply that is not '+' or
        /// tagged OK throws.
        /// </summary>
        private void LoginCramMd5(MailServer server)
        {
            string status = "";
            string response = "";
            if (server.Protocol == ServerProtocol.Pop3)
            {
                // POP3 APOP: MD5 of the greeting's <timestamp> followed by the password
                int open = m_greeting.IndexOf('<');
                // The timestamp runs from '<' through the next '>' inclusive. A greeting "+OK
                // ready <12.34@host>" gives "<12.34@host>"; with no '<', the hash covers the
                // password alone.
                string timestamp = (open == -1) ? "" : m_greeting.Substring(open, m_greeting.IndexOf('>', open) - open + 1);
                MD5 md5 = new MD5CryptoServiceProvider();
                // Encoding.Default turns the text into bytes using the system code page, so
                // non-ASCII passwords hash as that code page encodes them.
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(timestamp + server.Password));
                md5.Clear();
                StringBuilder digest = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    byte value = hash[i];
                    // Two lowercase hex digits per byte make the 32-character digest the command
                    // carries.
                    digest.Append(value.ToString("x2"));
                }
                m_previousCommand = string.Format("APOP {0} {1}\r\n", server.User, digest.ToString());
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} AUTHENTICATE CRAM-MD5\r\n", tag);
            Send(m_previousCommand);
            // Passing "+" as the tag makes ReadResponse wait for the continuation line.
            // ParseStatus then returns that line's second token, the base64 challenge, in status.
            ReadResponse("+", ref status, ref response);
            if (response[0] != '+')
            {
                throw new MailServerException("0", response);
            }
            // The decoded challenge is the HMAC message and the password bytes are the key.
            byte[] challenge = Convert.FromBase64String(status);
            byte[] key = Encoding.Default.GetBytes(server.Password);
            byte[] mac = new byte[16];
            HmacMd5(challenge, key, mac);
            StringBuilder macText = new StringBuilder();
            for (int i = 0; i < mac.Length; i++)
            {
                byte value = mac[i];
                macText.Append(value.ToString("x2"));
            }
            string answer = string.Format("{0} {1}", server.User, macText.ToString());
            byte[] answerBytes = Encoding.Default.GetBytes(answer);
            m_previousCommand = string.Format("{0}\r\n", Convert.ToBase64String(answerBytes));
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Computes HMAC-MD5 over data with key into output using 64-byte pads. Inner hash =
        /// MD5(key XOR 0x36 pad, then data); outer hash = MD5(key XOR 0x5c pad, then inner hash).
        /// output.Length bytes of the outer hash are copied out, all 16 for the caller's buffer.
        /// </summary>
        private void HmacMd5(byte[] data, byte[] key, byte[] output)
        {
            byte[] innerPad = new byte[64];
            byte[] outerPad = new byte[64];
            byte[] keyBytes = new byte[key.Length];
            Buffer.BlockCopy(key, 0, keyBytes, 0, key.Length);
            int keyLength = key.Length;
            MD5 md5 = null;
            // Keys longer than the 64-byte MD5 block are replaced by their 16-byte MD5 hash;
            // shorter keys are left zero-padded by the freshly allocated pad arrays.
            if (keyLength > 64)
            {
                md5 = new MD5CryptoServiceProvider();
                keyBytes = md5.ComputeHash(key);
                md5.Clear();
                keyLength = 16;
            }
            Buffer.BlockCopy(keyBytes, 0, innerPad, 0, keyLength);
            Buffer.BlockCopy(keyBytes, 0, outerPad, 0, keyLength);
            int i;
            // The XOR runs over all 64 bytes, zero padding included, to form the inner and outer
            // pads.
            for (i = 0; i < 64; i++)
            {
                innerPad[i] ^= 0x36;
                outerPad[i] ^= 0x5c;
            }
            md5 = new MD5CryptoServiceProvider();
            // The pad goes through TransformBlock and the message through TransformFinalBlock, so
            // the hash covers both in that order.
            md5.TransformBlock(innerPad, 0, innerPad.Length, innerPad, 0);
            md5.TransformFinalBlock(data, 0, data.Length);
            byte[] innerHash = md5.Hash;
            md5.Clear();
            md5 = new MD5CryptoServiceProvider();
            md5.TransformBlock(outerPad, 0, outerPad.Length, outerPad, 0);
            md5.TransformFinalBlock(innerHash, 0, innerHash.Length);
            byte[] outerHash = md5.Hash;
            Buffer.BlockCopy(outerHash, 0, output, 0, output.Length);
            md5.Clear();
        }

        /// <summary>
        /// Runs a three-leg NTLM exchange through SSPI. First it gets the server's go-ahead, then
        /// sends the negotiate token, decodes the server challenge, and sends the authenticate
        /// token. Unmanaged strings, token buffers and SSPI handles are released after the try
        /// block whether or not a step failed, and the first error is rethrown afterwards.
        /// </summary>
        private void LoginNtlm(MailServer server)
        {
            // NTLM authentication using SSPI.
            IntPtr package = Marshal.StringToBSTR("NTLM");
            IntPtr tokenBuffer = IntPtr.Zero;
            IntPtr domainPtr = IntPtr.Zero;
            IntPtr userPtr = IntPtr.Zero;
            IntPtr challengePtr = IntPtr.Zero;
            IntPtr passwordPtr = IntPtr.Zero;
            SspiNative.CredentialContext context = default(SspiNative.CredentialContext);
            context.Initialized = false;
            context.HasCredentials = false;
            context.HasContext = false;
            Exception error = null;
            string status = "";
            string response = "";
            try
            {
                // A tag is taken even for POP3, where it is never sent; IMAP checks the final
                // tagged reply against it.
                string tag = string.Format("A{0}", NextTag().ToString("d4"));
                if (server.Protocol == ServerProtocol.Pop3)
                {
                    // POP3 first sends a bare AUTH. Its reply is a mechanism list ending in
                    // ".\r\n", which is drained before AUTH NTLM is sent.
                    m_previousCommand = string.Format("AUTH\r\n");
                }
                else
                {
                    m_previousCommand = string.Format("{0} AUTHENTICATE NTLM\r\n", tag);
                }
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                if (server.Protocol == ServerProtocol.Pop3)
                {
                    // ReadUntil starts from the first reply text already read and keeps receiving
                    // until the buffered text ends with the terminator.
                    ReadUntil(".\r\n", response);
                    m_previousCommand = string.Format("AUTH NTLM\r\n");
                    Send(m_previousCommand);
                    ReadResponse("", ref status, ref response);
                    if (status[0] != '+')
                    {
                        throw new MailServerException("0", response);
                    }
                }
                IntPtr infoPtr = IntPtr.Zero;
                // MaxToken from the package info sizes the single buffer that both outgoing tokens
                // reuse.
                if (SspiNative.QuerySecurityPackageInfoW(package, ref infoPtr) != SspiNative.SEC_E_OK)
                {
                    throw new Win32Exception();
                }
                SspiNative.SecurityPackageInfo info = (SspiNative.SecurityPackageInfo)Marshal.PtrToStructure(infoPtr, typeof(SspiNative.SecurityPackageInfo));
                uint maxToken = info.MaxToken;
                tokenBuffer = Marshal.AllocHGlobal((int)maxToken);
                SspiNative.FreeContextBuffer(infoPtr);
                SspiNative.AuthIdentity identity = default(SspiNative.AuthIdentity);
                identity.Flags = SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;
                string user = server.User;
                string password = server.Password;
                string userName = user;
                string domain = "";
                // The user name is split into domain and account: "corp\alice" or "corp/alice"
                // give domain corp and user alice; "alice@corp" gives user alice and domain corp;
                // a plain name has no domain.
                int pos = user.IndexOfAny("\\/".ToCharArray());
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    userName = user.Substring(pos + 1);
                }
                else
                {
                    pos = user.IndexOf("@");
                    if (pos != -1)
                    {
                        userName = user.Substring(0, pos);
                        domain = user.Substring(pos + 1);
                    }
                }
                userPtr = Marshal.StringToBSTR(userName);
                // With no domain, the identity gets a zero pointer and a zero length.
                domainPtr = (domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
                passwordPtr = Marshal.StringToBSTR(password);
                identity.User = userPtr;
                // Lengths are character counts, matching the Unicode flag set on the identity.
                identity.UserLength = (uint)userName.Length;
                identity.Domain = domainPtr;
                identity.DomainLength = (uint)domain.Length;
                identity.Password = passwordPtr;
                identity.PasswordLength = (uint)password.Length;
                bool done = false;
                uint tokenSize = maxToken;
                // First step: no input token; produces the negotiate token, which is sent
                // base64-encoded on its own line.
                NtlmStep(ref context, ref identity, IntPtr.Zero, 0, tokenBuffer, ref tokenSize, ref done, package);
                byte[] token = new byte[(long)tokenSize];
                Marshal.Copy(tokenBuffer, token, 0, (int)tokenSize);
                m_previousCommand = string.Format("{0}\r\n", Convert.ToBase64String(token));
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                // The challenge is the text after the first space of the "+ ..." line, with spaces
                // and line ends trimmed, then base64-decoded into unmanaged memory.
                pos = response.IndexOf(' ');
                if (pos == -1)
                {
                    throw new MailServerException("0", response);
                }
                string challengeText = response.Substring(pos + 1).Trim(new[] { ' ', '\r', '\n' });
                byte[] challenge = Convert.FromBase64String(challengeText);
                challengePtr = Marshal.AllocHGlobal(challenge.Length);
                Marshal.Copy(challenge, 0, challengePtr, challenge.Length);
                tokenSize = maxToken;
                // Second step: tokenSize is reset to the buffer's capacity, the challenge is fed
                // in, and the authenticate token comes back in the same buffer.
                NtlmStep(ref context, ref identity, challengePtr, (uint)challenge.Length, tokenBuffer, ref tokenSize, ref done, package);
                token = new byte[(long)tokenSize];
                Marshal.Copy(tokenBuffer, token, 0, (int)tokenSize);
                m_previousCommand = string.Format("{0}\r\n", Convert.ToBase64String(token));
                Send(m_previousCommand);
                // The verdict is a '+' line for POP3 and a tagged OK for IMAP.
                if (server.Protocol == ServerProtocol.Pop3)
                {
                    ReadResponse("", ref status, ref response);
                    if (status[0] != '+')
                    {
                        throw new MailServerException("0", response);
                    }
                }
                else
                {
                    ReadResponse(tag, ref status, ref response);
                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", response);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are held until every unmanaged allocation and SSPI handle below is
                // released, then rethrown.
                error = ex;
            }
            if (challengePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(challengePtr);
                challengePtr = IntPtr.Zero;
            }
            if (userPtr != IntPtr.Zero)
            {
                Marshal.FreeBSTR(userPtr);
                userPtr = IntPtr.Zero;
            }
            if (domainPtr != IntPtr.Zero)
            {
                Marshal.FreeBSTR(domainPtr);
                domainPtr = IntPtr.Zero;
            }
            if (passwordPtr != IntPtr.Zero)
            {
                Marshal.FreeBSTR(passwordPtr);
                passwordPtr = IntPtr.Zero;
            }
            if (tokenBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(tokenBuffer);
                tokenBuffer = IntPtr.Zero;
            }
            if (context.HasContext)
            {
                SspiNative.DeleteSecurityContext(ref context.Context);
                context.HasContext = false;
            }
            if (context.HasCredentials)
            {
                SspiNative.FreeCredentialsHandle(ref context.Credentials);
                context.HasCredentials = false;
            }
            if (package != IntPtr.Zero)
            {
                Marshal.FreeBSTR(package);
                package = IntPtr.Zero;
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Performs one InitializeSecurityContext round for a client-side SSPI package. The first
        /// call acquires outbound credentials from identity; later calls pass the existing context
        /// and the server token in input. The produced token is written to output, outputSize
        /// returns its length, and done becomes true when the package expects no more server
        /// tokens. Descriptor memory is freed before any error is rethrown.
        /// </summary>
        private void NtlmStep(ref SspiNative.CredentialContext context, ref SspiNative.AuthIdentity identity, IntPtr input, uint inputSize, IntPtr output, ref uint outputSize, ref bool done, IntPtr package)
        {
            IntPtr outBufferPtr = IntPtr.Zero;
            IntPtr outDescPtr = IntPtr.Zero;
            IntPtr inBufferPtr = IntPtr.Zero;
            IntPtr inDescPtr = IntPtr.Zero;
            bool deleteOld = false;
            int result = 0;
            // Scratch memory that the SSPI calls write the expiry time into; freed at the end.
            IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
            Exception error = null;
            try
            {
                // Only the first step acquires credentials; later steps reuse context.Credentials.
                if (!context.Initialized)
                {
                    IntPtr identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
                    Marshal.StructureToPtr(identity, identityPtr, deleteOld);
                    try
                    {
                        result = m_useFallbackSspi
                            ? SspiNative.AcquireCredentialsHandleFNW(IntPtr.Zero, package, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, identityPtr, IntPtr.Zero, IntPtr.Zero, ref context.Credentials, expiry)
                            : SspiNative.AcquireCredentialsHandleW(IntPtr.Zero, package, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, identityPtr, IntPtr.Zero, IntPtr.Zero, ref context.Credentials, expiry);
                    }
                    catch (Exception ex)
                    {
                        // If the default entry point throws, m_useFallbackSspi switches to the FN
                        // variant for good and the call is retried once; a throw from the fallback
                        // itself propagates.
                        if (m_useFallbackSspi) throw ex;
                        m_useFallbackSspi = true;
                        result = SspiNative.AcquireCredentialsHandleFNW(IntPtr.Zero, package, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, identityPtr, IntPtr.Zero, IntPtr.Zero, ref context.Credentials, expiry);
                    }
                    identity = (SspiNative.AuthIdentity)Marshal.PtrToStructure(identityPtr, typeof(SspiNative.AuthIdentity));
                    Marshal.FreeHGlobal(identityPtr);
                    if (result < 0)
                    {
                        throw new Win32Exception(result);
                    }
                    context.HasCredentials = true;
                }
                SspiNative.SecurityBufferDescriptor outDesc = default(SspiNative.SecurityBufferDescriptor);
                SspiNative.SecurityBuffer outBuffer = default(SspiNative.SecurityBuffer);
                SspiNative.SecurityBufferDescriptor inDesc = default(SspiNative.SecurityBufferDescriptor);
                SspiNative.SecurityBuffer inBuffer = default(SspiNative.SecurityBuffer);
                uint attributes = 0;
                outBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBuffer)));
                inBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBuffer)));
                outBuffer.Size = outputSize;
                outBuffer.Type = SspiNative.SECBUFFER_TOKEN;
                outBuffer.Pointer = output;
                Marshal.StructureToPtr(outBuffer, outBufferPtr, deleteOld);
                outDesc.Version = SspiNative.SECBUFFER_VERSION;
                outDesc.Count = 1;
                outDesc.Buffers = outBufferPtr;
                // Only continuation steps fill in an input token; on the first step a null pointer
                // is passed instead of inDescPtr.
                if (context.Initialized)
                {
                    inBuffer.Size = inputSize;
                    inBuffer.Type = SspiNative.SECBUFFER_TOKEN;
                    inBuffer.Pointer = input;
                    Marshal.StructureToPtr(inBuffer, inBufferPtr, deleteOld);
                    inDesc.Version = SspiNative.SECBUFFER_VERSION;
                    inDesc.Count = 1;
                    inDesc.Buffers = inBufferPtr;
                }
                inDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
                Marshal.StructureToPtr(inDesc, inDescPtr, deleteOld);
                outDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
                Marshal.StructureToPtr(outDesc, outDescPtr, deleteOld);
                uint flags = 0;
                IntPtr contextPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
                // A continuation passes the existing context by pointer; the first step passes
                // null so SSPI creates one in newContext.
                if (context.Initialized)
                {
                    Marshal.StructureToPtr(context.Context, contextPtr, deleteOld);
                    context.Context = (SspiNative.SecurityHandle)Marshal.PtrToStructure(contextPtr, typeof(SspiNative.SecurityHandle));
                }
                SspiNative.SecurityHandle newContext = default(SspiNative.SecurityHandle);
                try
                {
                    result = m_useFallbackSspi
                        ? SspiNative.InitializeSecurityContextFNW(ref context.Credentials, context.Initialized ? contextPtr : IntPtr.Zero, IntPtr.Zero, flags, 0, SspiNative.SECURITY_NATIVE_DREP, context.Initialized ? inDescPtr : IntPtr.Zero, 0, ref newContext, outDescPtr, ref attributes, expiry)
                        : SspiNative.InitializeSecurityContextW(ref context.Credentials, context.Initialized ? contextPtr : IntPtr.Zero, IntPtr.Zero, flags, 0, SspiNative.SECURITY_NATIVE_DREP, context.Initialized ? inDescPtr : IntPtr.Zero, 0, ref newContext, outDescPtr, ref attributes, expiry);
                }
                catch (Exception ex)
                {
                    if (m_useFallbackSspi) throw ex;
                    m_useFallbackSspi = true;
                    result = SspiNative.InitializeSecurityContextFNW(ref context.Credentials, context.Initialized ? contextPtr : IntPtr.Zero, IntPtr.Zero, flags, 0, SspiNative.SECURITY_NATIVE_DREP, context.Initialized ? inDescPtr : IntPtr.Zero, 0, ref newContext, outDescPtr, ref attributes, expiry);
                }
                context.Context = newContext;
                Marshal.FreeHGlobal(contextPtr);
                if (result < 0)
                {
                    throw new Win32Exception(result);
                }
                context.HasContext = true;
                // Some packages require CompleteAuthToken before the token can be sent; a failure
                // there throws as well.
                if (result == SspiNative.SEC_I_COMPLETE_NEEDED || result == SspiNative.SEC_I_COMPLETE_AND_CONTINUE)
                {
                    try
                    {
                        result = m_useFallbackSspi
                            ? SspiNative.CompleteAuthTokenFN(ref context.Context, outDescPtr)
                            : SspiNative.CompleteAuthToken(ref context.Context, outDescPtr);
                    }
                    catch (Exception ex)
                    {
                        if (m_useFallbackSspi) throw ex;
                        m_useFallbackSspi = true;
                        result = SspiNative.CompleteAuthTokenFN(ref context.Context, outDescPtr);
                    }
                    if (result < 0)
                    {
                        throw new Win32Exception(result);
                    }
                }
                // The output buffer is read back because SSPI rewrites its Size to the token's
                // real length, which goes to the caller through outputSize.
                outDesc = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(outDescPtr, typeof(SspiNative.SecurityBufferDescriptor));
                outBuffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(outDesc.Buffers, typeof(SspiNative.SecurityBuffer));
                outputSize = outBuffer.Size;
                if (!context.Initialized)
                {
                    context.Initialized = true;
                }
                // done stays false while the package still expects another server token.
                done = result != SspiNative.SEC_I_CONTINUE_NEEDED && result != SspiNative.SEC_I_COMPLETE_AND_CONTINUE;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (inBufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inBufferPtr);
                inBufferPtr = IntPtr.Zero;
            }
            if (inDescPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inDescPtr);
                inDescPtr = IntPtr.Zero;
            }
            if (outBufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outBufferPtr);
                outBufferPtr = IntPtr.Zero;
            }
            if (outDescPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outDescPtr);
                outDescPtr = IntPtr.Zero;
            }
            if (expiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiry);
                expiry = IntPtr.Zero;
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Returns initial plus received text, reading until the accumulated text ends with
        /// terminator. The first pass appends nothing, so when initial already ends with the
        /// terminator the socket is not touched.
        /// </summary>
        private string ReadUntil(string terminator, string initial)
        {
            StringBuilder result = new StringBuilder();
            result.Append(initial);
            bool readMore = false;
            while (true)
            {
                string text = "";
                if (readMore)
                {
                    byte[] data = Receive();
                    // ASCII decoding maps each byte to one character, and bytes above 127 become
                    // '?'.
                    text = Encoding.ASCII.GetString(data, 0, data.Length);
                }
                readMore = true;
                result.Append(text);
                // Only the end of the accumulated text is compared, so a chunk that holds the
                // terminator followed by more bytes keeps the loop reading.
                if (result.Length >= terminator.Length)
                {
                    string tail = result.ToString(result.Length - terminator.Length, terminator.Length);
                    if (string.Compare(tail, terminator) == 0)
                    {
                        break;
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Same as the overload above without seed text: it always receives at least once and stops
        /// when the text ends with terminator.
        /// </summary>
        private string ReadUntil(string terminator)
        {
            StringBuilder result = new StringBuilder();
            while (true)
            {
                byte[] data = Receive();
                string text = Encoding.ASCII.GetString(data, 0, data.Length);
                result.Append(text);
                if (result.Length >= terminator.Length)
                {
                    string tail = result.ToString(result.Length - terminator.Length, terminator.Length);
                    if (string.Compare(tail, terminator) == 0)
                    {
                        break;
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Reads the first server line and stores it in m_greeting. POP3 needs a line starting with
        /// '+', IMAP an OK status; anything else throws MailServerException.
        /// </summary>
        private void ReadGreeting()
        {
            string status = "";
            string response = "";
            // With tag "*", an IMAP greeting such as "* OK ready" parses to status OK; for POP3
            // the whole line is the status.
            ReadResponse("*", ref status, ref response);
            m_greeting = response;
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
            }
            else if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Default tokenizer: groups enclosed in quotes, parentheses, brackets, braces or angle
        /// brackets stay whole, and space or tab separate tokens.
        /// </summary>
        private string[] SplitTokens(string text)
        {
            return SplitTokens(text, "\"([{<", "\")]}>", " \t");
        }

        /// <summary>
        /// Splits text at separators outside groups and returns the tokens with their quotes or
        /// brackets kept. Example: "* LIST (\HasNoChildren) "/" "INBOX"" gives "*", "LIST",
        /// "(\HasNoChildren)", "\"/\"" and "\"INBOX\"". Null or empty text gives an empty array.
        /// </summary>
        private string[] SplitTokens(string text, string openChars, string closeChars, string separators)
        {
            string[] result = new string[0];
            if (text == null)
            {
                return result;
            }
            if (text.Length == 0)
            {
                return result;
            }
            ArrayList tokens = new ArrayList();
            MailBuffer start = (MailBuffer)text;
            MailBuffer pos = start.Copy();
            int depth = 0;
            // Outside a group the scanner stops at separators and opening characters; inside a
            // group it stops only at that group's opening or closing character.
            string delimiters = string.Format("{0}{1}", separators, openChars);
            MailBuffer opens = (MailBuffer)openChars;
            MailBuffer seps = (MailBuffer)separators;
            byte openChar = 0;
            byte closeChar = 0;
            string pair = "";
            while ((pos = pos.IndexOfAny(delimiters)) != null)
            {
                MailBuffer open = opens.IndexOf(pos.Current);
                if (open != null && pair.Length == 0)
                {
                    openChar = pos.Current;
                    // The closing character sits at the same position in closeChars, so '(' pairs
                    // with ')', '[' with ']' and '"' with '"'.
                    closeChar = Convert.ToByte(closeChars[MailBuffer.Distance(open, opens)]);
                    delimiters = string.Format("{0}{1}", Convert.ToChar(openChar), Convert.ToChar(closeChar));
                    pair = delimiters;
                    pos = MailBuffer.Next(pos);
                    depth++;
                    continue;
                }
                // The close check comes first, so for quotes, where opening and closing are the
                // same character, the next quote ends the group.
                if (pos.Current == closeChar)
                {
                    depth--;
                    pos = MailBuffer.Next(pos);
                }
                else if (pos.Current == openChar)
                {
                    // A repeat of the opening character nests, so "(a (b) c)" stays one token.
                    depth++;
                    pos = MailBuffer.Next(pos);
                }
                if (depth <= 0)
                {
                    // A token ends at a separator or at the end of text only when no group is
                    // open; its text is trimmed of blanks and line ends.
                    if (pos.Current == 0 || seps.IndexOf(pos.Current) != null)
                    {
                        pair = "";
                        delimiters = string.Format("{0}{1}", separators, openChars);
                        string token = start.ToString(MailBuffer.Distance(pos, start)).Trim(" \r\n\t".ToCharArray());
                        token = token.Trim(separators.ToCharArray());
                        if (token.Length > 0)
                        {
                            tokens.Add(token);
                        }
                        if (pos.Current == 0)
                        {
                            start = null;
                            break;
                        }
                        pos = MailBuffer.Next(pos);
                        start = pos.Copy();
                    }
                }
            }
            // Text after the last separator becomes the final token, including a group that never
            // closed.
            if (start != null)
            {
                string last = start.ToString().Trim(" \r\n\t".ToCharArray());
                last = last.Trim(separators.ToCharArray());
                if (last.Length > 0)
                {
                    tokens.Add(last);
                }
            }
            int count = tokens.Count;
            result = new string[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = tokens[i] as string;
            }
            return result;
        }

        /// <summary>
        /// Sends STLS for POP3, which must be answered with '+', or a tagged STARTTLS for IMAP,
        /// which must be answered with OK. The TLS handshake itself is started by the caller
        /// afterwards.
        /// </summary>
        private void StartTls()
        {
            string status = "";
            string response = "";
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("STLS\r\n");
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} STARTTLS\r\n", tag);
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Extracts the status word. Empty input gives "-ERR" for POP3 and "BAD" for IMAP. POP3
        /// returns the whole line. IMAP with an empty tag returns the first word, otherwise the
        /// second word. Example: "A0003 OK done" gives "OK" and "* OK ready" with tag "*" gives
        /// "OK". A line with no whitespace, or a missing second word, gives "BAD".
        /// </summary>
        private string ParseStatus(string tag, string line)
        {
            if (line.Length == 0)
            {
                if (m_server.Protocol != ServerProtocol.Pop3)
                {
                    return "BAD";
                }
                return "-ERR";
            }
            int pos = 0;
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                return line;
            }
            pos = line.IndexOfAny(" \t\r\n".ToCharArray());
            if (pos == -1)
            {
                return "BAD";
            }
            string status = "";
            if (tag.Length == 0)
            {
                status = line.Substring(0, pos).TrimEnd(" \t\r\n".ToCharArray());
                if (status.Length == 0)
                {
                    status = line;
                }
                return status;
            }
            pos++;
            int start = pos;
            pos = line.IndexOfAny(" \t\r\n".ToCharArray(), start);
            if (pos == -1)
            {
                status = line.Substring(start).TrimEnd(" \t\r\n".ToCharArray());
            }
            else
            {
                status = line.Substring(start, pos - start).TrimEnd(" \t\r\n".ToCharArray());
            }
            if (status.Length == 0)
            {
                status = "BAD";
            }
            return status;
        }

        /// <summary>
        /// Reads a reply and sets status and text. POP3, or an empty tag, reads a single line.
        /// Tagged IMAP keeps reading LF-terminated chunks until the last line of one starts with
        /// the tag (ignoring case); text then holds every line read, untagged data included.
        /// </summary>
        private void ReadResponse(string tag, ref string status, ref string text)
        {
            StringBuilder response = new StringBuilder();
            status = "";
            text = "";
            if (tag.Length == 0 || m_server.Protocol == ServerProtocol.Pop3)
            {
                response.Append(ReadUntil("\n"));
                status = ParseStatus(tag, response.ToString());
                text = response.ToString();
                return;
            }
            while (true)
            {
                string chunk = ReadUntil("\n");
                response.Append(chunk);
                int length = chunk.Length;
                // Scans back from the character before the final LF to the previous LF, or to the
                // chunk start, to isolate the chunk's last line.
                for (int i = length - 2; i >= 0; i--)
                {
                    if (chunk[i] == '\n' || i == 0)
                    {
                        int lineStart = (i == 0) ? 0 : i + 1;
                        string line = chunk.Substring(lineStart, chunk.Length - lineStart);
                        // Only that last line is tested. Example: the chunk "* 3 EXISTS\r\nA0005
                        // OK done\r\n" isolates "A0005 OK done", which matches tag A0005 and
                        // yields status OK.
                        if (string.Compare(line, 0, tag, 0, tag.Length, true) != 0)
                        {
                            break;
                        }
                        status = ParseStatus(tag, line);
                        text = response.ToString();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Encodes as ASCII, so any non-ASCII character in a command, a password included, is sent
        /// as '?'.
        /// </summary>
        public void Send(string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            Send(bytes);
        }

        /// <summary>
        /// Raw bytes go through SendRaw, encrypted or not depending on m_secured.
        /// </summary>
        public void Send(byte[] data)
        {
            SendRaw(data);
        }

        /// <summary>
        /// Prepares the client side of TLS. It raises OnSecuring, builds an Schannel credential
        /// (optional client certificate, one protocol set, one algorithm, no default credentials,
        /// automatic server validation), acquires the handle, and runs the handshake through
        /// StartSslHandshake. The unmanaged arrays stay in m_schannelCredential until Close.
        /// </summary>
        private void AcquireSslCredentials()
        {
            if (OnSecuring != null)
            {
                bool cancel = false;
                OnSecuring(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
            int result = 0;
            IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
            Exception error = null;
            m_credentialsAcquired = false;
            m_contextCreated = false;
            bool deleteOld = false;
            try
            {
                // A client certificate is offered only when its context pointer is set; the
                // one-element array holds that pointer.
                if (m_clientCertificate.Context != IntPtr.Zero)
                {
                    m_schannelCredential.CredentialCount = 1;
                    m_schannelCredential.Credentials = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                    Marshal.WriteIntPtr(m_schannelCredential.Credentials, m_clientCertificate.Context);
                }
                m_schannelCredential.Version = SspiNative.SCHANNEL_CRED_VERSION;
                // Restricts the session to the protocol set named SP_PROT_TLS1_CLIENT and to the
                // single algorithm CALG_RSA_KEYX.
                m_schannelCredential.EnabledProtocols = SspiNative.SP_PROT_TLS1_CLIENT;
                m_schannelCredential.SupportedAlgCount = 1;
                m_schannelCredential.SupportedAlgs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                Marshal.WriteInt32(m_schannelCredential.SupportedAlgs, (int)SspiNative.CALG_RSA_KEYX);
                // NO_DEFAULT_CREDS stops Schannel from choosing a client certificate on its own;
                // AUTO_CRED_VALIDATION makes it validate the server certificate during the
                // handshake.
                m_schannelCredential.Flags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS | SspiNative.SCH_CRED_AUTO_CRED_VALIDATION;
                IntPtr credentialPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SchannelCredential)));
                Marshal.StructureToPtr(m_schannelCredential, credentialPtr, deleteOld);
                IntPtr packageName = Marshal.StringToBSTR(SspiNative.UNISP_NAME);
                result = SspiNative.AcquireCredentialsHandleW(IntPtr.Zero, packageName, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, credentialPtr, IntPtr.Zero, IntPtr.Zero, ref m_credentialHandle, expiry);
                Marshal.FreeBSTR(packageName);
                // The structure is read back before its unmanaged copy is freed, keeping the field
                // in step with what Schannel saw.
                m_schannelCredential = (SspiNative.SchannelCredential)Marshal.PtrToStructure(credentialPtr, typeof(SspiNative.SchannelCredential));
                Marshal.FreeHGlobal(credentialPtr);
                if (result != SspiNative.SEC_E_OK)
                {
                    throw new Win32Exception(result);
                }
                m_credentialsAcquired = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Marshal.FreeHGlobal(expiry);
            if (error != null)
            {
                throw error;
            }
            // The handshake begins only once the credential handle is held; an error above is
            // rethrown first.
            StartSslHandshake();
        }

        /// <summary>
        /// First handshake leg. It calls InitializeSecurityContextW with no input to create
        /// m_contextHandle and get the ClientHello, sends that token raw, then hands off to
        /// CompleteSslHandshake.
        /// </summary>
        private void StartSslHandshake()
        {
            uint flags = 0u;
            uint attributes = 0u;
            int result = 0;
            IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
            Exception error = null;
            bool deleteOld = false;
            try
            {
                IntPtr descPtr = IntPtr.Zero;
                IntPtr bufferPtr = IntPtr.Zero;
                SspiNative.SecurityBufferDescriptor desc = default(SspiNative.SecurityBufferDescriptor);
                SspiNative.SecurityBuffer buffer = default(SspiNative.SecurityBuffer);
                buffer.Size = 0u;
                buffer.Pointer = IntPtr.Zero;
                buffer.Type = SspiNative.SECBUFFER_TOKEN;
                bufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBuffer)));
                Marshal.StructureToPtr(buffer, bufferPtr, deleteOld);
                desc.Count = 1;
                desc.Version = SspiNative.SECBUFFER_VERSION;
                desc.Buffers = bufferPtr;
                descPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
                Marshal.StructureToPtr(desc, descPtr, deleteOld);
                // ALLOCATE_MEMORY makes SSPI allocate the output token, which is released with
                // FreeContextBuffer after copying; STREAM requests the stream-mode records that
                // EncryptAndSend and DecryptData handle.
                flags = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;
                IntPtr target = Marshal.StringToBSTR(m_server.Server);
                // The server host name is the target, which Schannel checks against the server
                // certificate.
                result = SspiNative.InitializeSecurityContextW(ref m_credentialHandle, IntPtr.Zero, target, flags, 0, SspiNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0, ref m_contextHandle, descPtr, ref attributes, expiry);
                Marshal.FreeBSTR(target);
                desc = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(descPtr, typeof(SspiNative.SecurityBufferDescriptor));
                buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(desc.Buffers, typeof(SspiNative.SecurityBuffer));
                Marshal.FreeHGlobal(descPtr);
                Marshal.FreeHGlobal(bufferPtr);
                descPtr = IntPtr.Zero;
                bufferPtr = IntPtr.Zero;
                // The first client step must ask to continue; any other code, success included,
                // throws.
                if (result != SspiNative.SEC_I_CONTINUE_NEEDED)
                {
                    throw new Win32Exception(result);
                }
                byte[] token = new byte[(long)buffer.Size];
                if (buffer.Pointer != IntPtr.Zero && buffer.Size != 0u)
                {
                    Marshal.Copy(buffer.Pointer, token, 0, (int)buffer.Size);
                    SspiNative.FreeContextBuffer(buffer.Pointer);
                    // The ClientHello goes out through SocketSend with log false, so it is neither
                    // encrypted nor logged.
                    SocketSend(token, false);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Marshal.FreeHGlobal(expiry);
            if (error != null)
            {
                throw error;
            }
            CompleteSslHandshake();
        }

        /// <summary>
        /// Plain sockets send bytes as they are; after the handshake every send is wrapped in TLS
        /// records.
        /// </summary>
        private void SendRaw(byte[] data)
        {
            if (!m_secured)
            {
                SocketSend(data, true);
                return;
            }
            EncryptAndSend(data);
        }

        /// <summary>
        /// Writes data to the socket in chunks of at most BufferSize bytes. When log is true it
        /// also writes the transcript and raises OnSendCommand with a copy of each chunk. Example:
        /// 20000 bytes fully accepted go out as 8194, 8194 and 3612.
        /// </summary>
        private void SocketSend(byte[] data, bool log)
        {
            int offset = 0;
            int remaining = data.Length;
            int maxChunk = BufferSize;
            int chunk = 0;
            int rounds = 0;
            while (remaining > 0)
            {
                if (remaining > maxChunk)
                {
                    chunk = maxChunk;
                }
                else
                {
                    chunk = remaining;
                }
                // Payload sent while m_sendingData is set stays out of the transcript; hidden
                // commands appear as a placeholder.
                if (!m_sendingData)
                {
                    if (log)
                    {
                        string text = m_hideSecret ? "[credentials hidden]\r\n" : Encoding.Default.GetString(data, offset, chunk);
                        m_conversation.Append(text);
                        WriteLog(text);
                    }
                }
                if (OnSendCommand != null)
                {
                    if (log)
                    {
                        byte[] part = new byte[chunk];
                        Buffer.BlockCopy(data, offset, part, 0, chunk);
                        bool cancel = false;
                        OnSendCommand(this, part, m_sendingData, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                }
                // Socket.Send may accept fewer bytes than offered. offset and remaining advance by
                // the amount actually sent, and the next round sends the rest.
                int sent = m_socket.Send(data, offset, chunk, SocketFlags.None);
                if (OnSendingDataStream != null && log && m_sendingData)
                {
                    m_sentBytes += sent;
                    bool cancel = false;
                    OnSendingDataStream(this, m_sentBytes, m_totalBytes, ref cancel);
                    if (cancel)
                    {
                        throw new ClientTerminatedException();
                    }
                }
                else if (OnSendingDataStream != null && m_sendingData && !log && OnIdle != null)
                {
                    bool cancel = false;
                    OnIdle(this, ref cancel);
                    if (cancel)
                    {
                        throw new ClientTerminatedException();
                    }
                }
                rounds++;
                // Every eleventh round raises OnIdle so long sends can still be cancelled.
                if (rounds > 10)
                {
                    if (OnIdle != null)
                    {
                        bool cancel = false;
                        OnIdle(this, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    rounds = 0;
                }
                offset += sent;
                remaining -= sent;
            }
        }

        /// <summary>
        /// Returns the next non-empty run of plaintext. Plain mode returns one socket read. TLS
        /// mode decrypts buffered bytes, reading more until a full record yields data, and leaves
        /// any bytes of the next record in m_extraData. Unless m_receivingData is set, the result
        /// is also logged and passed to OnReceiveResponse.
        /// </summary>
        private byte[] Receive()
        {
            int capacity = 131072;
            byte[] buffer = new byte[capacity + 1];
            int offset = 0;
            int received = 0;
            byte[] result = new byte[0];
            do
            {
                bool readSocket = true;
                // Leftover TLS bytes are processed before the socket is read, because they may
                // already hold a whole record.
                if (m_secured && m_extraData.Length > 0)
                {
                    offset = m_extraData.Length;
                    received = m_extraData.Length;
                    Buffer.BlockCopy(m_extraData, 0, buffer, 0, received);
                    m_extraData = new byte[0];
                    readSocket = false;
                }
                int count = 0;
                if (readSocket)
                {
                    // Each read appends after what is already buffered, limited to 131072 bytes in
                    // total so DecryptData's fixed-size copy always fits.
                    count = SocketReceive(buffer, offset, capacity - received);
                    offset += count;
                    received += count;
                }
                if (m_secured)
                {
                    // An incomplete record decrypts to nothing, which repeats the loop and appends
                    // more bytes after those already held.
                    result = DecryptData(buffer, received);
                }
                else
                {
                    // Plain mode returns exactly the bytes of this read; SocketReceive never
                    // returns zero, so one pass is enough.
                    result = new byte[count];
                    Buffer.BlockCopy(buffer, 0, result, 0, count);
                }
            } while (result.Length <= 0);
            // Message bodies read with m_receivingData set skip this step; RetrieveMail logs their
            // status lines itself.
            if (!m_receivingData)
            {
                string text = Encoding.Default.GetString(result, 0, result.Length);
                m_conversation.Append(text);
                WriteLog(text);
            }
            if (OnReceiveResponse != null && !m_receivingData)
            {
                bool cancel = false;
                OnReceiveResponse(this, result, m_receivingData, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
            return result;
        }

        /// <summary>
        /// Continues the TLS handshake until SSPI reports success. Each pass feeds the received
        /// bytes to InitializeSecurityContextW, sends any output token, and keeps unconsumed bytes
        /// for the next pass. On success, bytes that already belong to the session go to
        /// m_extraData. A negative status throws after the output token, if any, has been sent.
        /// </summary>
        private void CompleteSslHandshake()
        {
            bool deleteOld = false;
            int capacity = 131072;
            byte[] data = new byte[capacity + 1];
            uint flags = 0u;
            uint attributes = 0u;
            int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
            int result = 0;
            IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
            Exception error = null;
            IntPtr dataPtr = IntPtr.Zero;
            IntPtr inBuffersPtr = IntPtr.Zero;
            IntPtr inDescPtr = IntPtr.Zero;
            IntPtr outDescPtr = IntPtr.Zero;
            IntPtr outBufferPtr = IntPtr.Zero;
            flags = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;
            try
            {
                int received = 0;
                result = SspiNative.SEC_I_CONTINUE_NEEDED;
                while (result == SspiNative.SEC_I_CONTINUE_NEEDED || (result == SspiNative.SEC_E_INCOMPLETE_MESSAGE || result == SspiNative.SEC_I_INCOMPLETE_CREDENTIALS))
                {
                    // Reads from the socket when the buffer is empty or SSPI reported an
                    // incomplete message, appending to what is already held.
                    if (received == 0 || result == SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        int count = SocketReceive(data, received, capacity - received);
                        received += count;
                    }
                    if (dataPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(dataPtr);
                        dataPtr = IntPtr.Zero;
                    }
                    dataPtr = Marshal.AllocHGlobal(received);
                    Marshal.Copy(data, 0, dataPtr, received);
                    SspiNative.SecurityBuffer buffer = default(SspiNative.SecurityBuffer);
                    buffer.Type = SspiNative.SECBUFFER_TOKEN;
                    buffer.Pointer = dataPtr;
                    buffer.Size = (uint)received;
                    if (inBuffersPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inBuffersPtr);
                        inBuffersPtr = IntPtr.Zero;
                    }
                    // Two input buffers: the received bytes as a token, and an empty slot in which
                    // SSPI reports unconsumed bytes as EXTRA.
                    inBuffersPtr = Marshal.AllocHGlobal(2 * bufferSize);
                    Marshal.StructureToPtr(buffer, inBuffersPtr, deleteOld);
                    buffer = default(SspiNative.SecurityBuffer);
                    buffer.Type = SspiNative.SECBUFFER_EMPTY;
                    buffer.Pointer = IntPtr.Zero;
                    buffer.Size = 0u;
                    Marshal.StructureToPtr(buffer, OffsetPointer(inBuffersPtr, bufferSize), deleteOld);
                    SspiNative.SecurityBufferDescriptor inDesc = default(SspiNative.SecurityBufferDescriptor);
                    inDesc.Count = 2;
                    inDesc.Buffers = inBuffersPtr;
                    inDesc.Version = SspiNative.SECBUFFER_VERSION;
                    if (inDescPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inDescPtr);
                        inDescPtr = IntPtr.Zero;
                    }
                    inDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
                    Marshal.StructureToPtr(inDesc, inDescPtr, deleteOld);
                    SspiNative.SecurityBufferDescriptor outDesc = default(SspiNative.SecurityBufferDescriptor);
                    SspiNative.SecurityBuffer outBuffer = default(SspiNative.SecurityBuffer);
                    outBuffer.Size = 0u;
                    outBuffer.Pointer = IntPtr.Zero;
                    outBuffer.Type = SspiNative.SECBUFFER_TOKEN;
                    if (outBufferPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outBufferPtr);
                        outBufferPtr = IntPtr.Zero;
                    }
                    outBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBuffer)));
                    Marshal.StructureToPtr(outBuffer, outBufferPtr, deleteOld);
                    outDesc.Count = 1;
                    outDesc.Version = SspiNative.SECBUFFER_VERSION;
                    outDesc.Buffers = outBufferPtr;
                    if (outDescPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outDescPtr);
                        outDescPtr = IntPtr.Zero;
                    }
                    outDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
                    Marshal.StructureToPtr(outDesc, outDescPtr, deleteOld);
                    IntPtr contextPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
                    Marshal.StructureToPtr(m_contextHandle, contextPtr, deleteOld);
                    SspiNative.SecurityHandle newContext = default(SspiNative.SecurityHandle);
                    result = SspiNative.InitializeSecurityContextW(ref m_credentialHandle, contextPtr, IntPtr.Zero, flags, 0, SspiNative.SECURITY_NATIVE_DREP, inDescPtr, 0, ref newContext, outDescPtr, ref attributes, expiry);
                    m_contextHandle = (SspiNative.SecurityHandle)Marshal.PtrToStructure(contextPtr, typeof(SspiNative.SecurityHandle));
                    Marshal.FreeHGlobal(contextPtr);
                    // Output tokens are sent on success, on continue, and on failure when SSPI
                    // flags an extended error, so an alert reaches the server before the exception
                    // below.
                    if (result == SspiNative.SEC_E_OK || result == SspiNative.SEC_I_CONTINUE_NEEDED || (result < 0 && (attributes & SspiNative.ISC_REQ_EXTENDED_ERROR) > 0))
                    {
                        outDesc = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(outDescPtr, typeof(SspiNative.SecurityBufferDescriptor));
                        outBuffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(outDesc.Buffers, typeof(SspiNative.SecurityBuffer));
                        if (outBuffer.Size > 0u && outBuffer.Pointer != IntPtr.Zero)
                        {
                            byte[] token = new byte[(long)outBuffer.Size];
                            Marshal.Copy(outBuffer.Pointer, token, 0, (int)outBuffer.Size);
                            SspiNative.FreeContextBuffer(outBuffer.Pointer);
                            SocketSend(token, false);
                        }
                    }
                    if (result != SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        if (result == SspiNative.SEC_E_OK)
                        {
                            // Handshake complete. Any EXTRA bytes are already encrypted session
                            // data and are saved for Receive.
                            m_contextCreated = true;
                            inDesc = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(inDescPtr, typeof(SspiNative.SecurityBufferDescriptor));
                            inBuffersPtr = inDesc.Buffers;
                            buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(OffsetPointer(inBuffersPtr, bufferSize), typeof(SspiNative.SecurityBuffer));
                            if (buffer.Type == SspiNative.SECBUFFER_EXTRA && buffer.Size > 0u)
                            {
                                m_extraData = new byte[(long)buffer.Size];
                                // EXTRA bytes are the tail of the received data, so they are
                                // copied from received minus their size.
                                Buffer.BlockCopy(data, received - (int)buffer.Size, m_extraData, 0, (int)buffer.Size);
                                break;
                            }
                            m_extraData = new byte[0];
                            break;
                        }
                        if (result < 0)
                        {
                            throw new Win32Exception(result);
                        }
                        if (result == SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
                        {
                            // Incomplete credentials are handled by calling
                            // InitializeSecurityContextW again with the same input and
                            // credentials.
                            result = SspiNative.SEC_I_CONTINUE_NEEDED;
                        }
                        else
                        {
                            inDesc = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(inDescPtr, typeof(SspiNative.SecurityBufferDescriptor));
                            inBuffersPtr = inDesc.Buffers;
                            buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(OffsetPointer(inBuffersPtr, bufferSize), typeof(SspiNative.SecurityBuffer));
                            if (buffer.Type == SspiNative.SECBUFFER_EXTRA && buffer.Size > 0u)
                            {
                                m_extraData = new byte[(long)buffer.Size];
                                Buffer.BlockCopy(data, received - (int)buffer.Size, m_extraData, 0, (int)buffer.Size);
                                // Unconsumed bytes move to the front of data and are fed in on the
                                // next pass without a socket read. With no EXTRA, received becomes
                                // zero so the next pass reads fresh bytes.
                                received = (int)buffer.Size;
                                Buffer.BlockCopy(m_extraData, 0, data, 0, received);
                                m_extraData = new byte[0];
                            }
                            else
                            {
                                received = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (dataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(dataPtr);
                dataPtr = IntPtr.Zero;
            }
            if (inBuffersPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inBuffersPtr);
                inBuffersPtr = IntPtr.Zero;
            }
            if (inDescPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inDescPtr);
                inDescPtr = IntPtr.Zero;
            }
            if (outDescPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outDescPtr);
                outDescPtr = IntPtr.Zero;
            }
            if (outBufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outBufferPtr);
                outBufferPtr = IntPtr.Zero;
            }
            if (expiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiry);
                expiry = IntPtr.Zero;
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Seconds allowed for connects and for each wait on incoming data.
        /// </summary>
        public int Timeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        /// <summary>
        /// Decrypts the first TLS record in data[0..length). It returns the plaintext, or an empty
        /// array when the record is incomplete, and stores the bytes of any following record in
        /// m_extraData. Other SSPI errors throw Win32Exception.
        /// </summary>
        private byte[] DecryptData(byte[] data, int length)
        {
            int result = 0;
            int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
            Exception error = null;
            byte[] output = new byte[0];
            bool deleteOld = false;
            try
            {
                int capacity = 131072;
                SspiNative.SecurityBufferDescriptor desc = default(SspiNative.SecurityBufferDescriptor);
                // Four buffer slots: the ciphertext as DATA and three EMPTY slots that SSPI fills
                // with header, decrypted data and EXTRA.
                IntPtr buffersPtr = Marshal.AllocHGlobal(4 * bufferSize);
                // The copy area is fixed at 131072 bytes; Receive keeps length within that.
                IntPtr dataPtr = Marshal.AllocHGlobal(capacity);
                Marshal.Copy(data, 0, dataPtr, length);
                SspiNative.SecurityBuffer buffer = default(SspiNative.SecurityBuffer);
                buffer.Size = (uint)length;
                buffer.Pointer = dataPtr;
                buffer.Type = SspiNative.SECBUFFER_DATA;
                Marshal.StructureToPtr(buffer, buffersPtr, deleteOld);
                for (int i = 1; i <= 3; i++)
                {
                    buffer = default(SspiNative.SecurityBuffer);
                    buffer.Size = 0u;
                    buffer.Pointer = IntPtr.Zero;
                    buffer.Type = SspiNative.SECBUFFER_EMPTY;
                    Marshal.StructureToPtr(buffer, OffsetPointer(buffersPtr, i * bufferSize), deleteOld);
                }
                desc.Count = 4;
                desc.Buffers = buffersPtr;
                desc.Version = SspiNative.SECBUFFER_VERSION;
                uint quality = 0u;
                try
                {
                    result = m_useFallbackSspi ? SspiNative.DecryptMessage(ref m_contextHandle, ref desc, 0, ref quality) : SspiNative.DecryptMessageDefault(ref m_contextHandle, ref desc, 0, ref quality);
                }
                catch (Exception ex)
                {
                    if (m_useFallbackSspi) throw ex;
                    m_useFallbackSspi = true;
                    result = SspiNative.DecryptMessage(ref m_contextHandle, ref desc, 0, ref quality);
                }
                // An incomplete record returns an empty array; the caller still holds the bytes
                // and appends more before trying again.
                if (result == SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                {
                    Marshal.FreeHGlobal(buffersPtr);
                    Marshal.FreeHGlobal(dataPtr);
                    return output;
                }
                if (result < 0)
                {
                    Marshal.FreeHGlobal(buffersPtr);
                    Marshal.FreeHGlobal(dataPtr);
                    throw new Win32Exception(result);
                }
                // Decryption happens in place, so the DATA and EXTRA slots point inside dataPtr
                // and must be copied out before it is freed.
                for (int j = 0; j < 4; j++)
                {
                    buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(OffsetPointer(buffersPtr, j * bufferSize), typeof(SspiNative.SecurityBuffer));
                    if (buffer.Type == SspiNative.SECBUFFER_DATA)
                    {
                        output = new byte[(long)buffer.Size];
                        Marshal.Copy(buffer.Pointer, output, 0, (int)buffer.Size);
                    }
                    else if (buffer.Type == SspiNative.SECBUFFER_EXTRA)
                    {
                        m_extraData = new byte[(long)buffer.Size];
                        Marshal.Copy(buffer.Pointer, m_extraData, 0, (int)buffer.Size);
                    }
                }
                Marshal.FreeHGlobal(buffersPtr);
                Marshal.FreeHGlobal(dataPtr);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (error != null)
            {
                throw error;
            }
            return output;
        }

        /// <summary>
        /// Adds a byte offset to an unmanaged pointer, using 32-bit arithmetic when IntPtr is four
        /// bytes and 64-bit arithmetic otherwise.
        /// </summary>
        private static IntPtr OffsetPointer(IntPtr pointer, int offset)
        {
            int address;
            if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
            {
                address = pointer.ToInt32() + offset;
                return new IntPtr(address);
            }
            long longAddress = pointer.ToInt64() + offset;
            return new IntPtr(longAddress);
        }

        /// <summary>
        /// Encrypts data into TLS records and sends each one. Stream sizes from the context give
        /// header, maximum message and trailer lengths. Each chunk is copied between header and
        /// trailer space, encrypted in place and sent raw, with the transcript and OnSendCommand
        /// seeing the plaintext. It returns the last encrypted record.
        /// </summary>
        private byte[] EncryptAndSend(byte[] data)
        {
            int result = 0;
            int offset = 0;
            int length = data.Length;
            int remaining = length;
            int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
            Exception error = null;
            byte[] output = new byte[0];
            bool deleteOld = false;
            try
            {
                SspiNative.StreamSizes sizes = default(SspiNative.StreamSizes);
                IntPtr sizesPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.StreamSizes)));
                Marshal.StructureToPtr(sizes, sizesPtr, deleteOld);
                result = SspiNative.QueryContextAttributes(ref m_contextHandle, SspiNative.SECPKG_ATTR_STREAM_SIZES, sizesPtr);
                sizes = (SspiNative.StreamSizes)Marshal.PtrToStructure(sizesPtr, typeof(SspiNative.StreamSizes));
                Marshal.FreeHGlobal(sizesPtr);
                if (result < 0)
                {
                    throw new Win32Exception(result);
                }
                // One unmanaged block holds header, data and trailer back to back, so the finished
                // record can be copied out as one contiguous run.
                uint total = sizes.Header + sizes.MaximumMessage + sizes.Trailer;
                while (remaining > 0)
                {
                    IntPtr messagePtr = Marshal.AllocHGlobal((int)total);
                    IntPtr dataPtr = OffsetPointer(messagePtr, (int)sizes.Header);
                    int chunk = remaining;
                    // Chunks are limited to MaximumMessage - 1 bytes. Example: with MaximumMessage
                    // 16384, 40000 bytes go out as 16383, 16383 and 7234.
                    if (remaining > sizes.MaximumMessage - 1u)
                    {
                        chunk = (int)sizes.MaximumMessage - 1;
                    }
                    Marshal.Copy(data, offset, dataPtr, chunk);
                    // The transcript gets the plaintext chunk, or the placeholder while
                    // m_hideSecret is set, and nothing while an APPEND literal is streaming.
                    if (!m_sendingData)
                    {
                        string text = m_hideSecret ? "[credentials hidden]\r\n" : Encoding.Default.GetString(data, offset, chunk);
                        m_conversation.Append(text);
                        WriteLog(text);
                    }
                    if (OnSendCommand != null)
                    {
                        byte[] part = new byte[chunk];
                        Buffer.BlockCopy(data, offset, part, 0, chunk);
                        bool cancel = false;
                        OnSendCommand(this, part, m_sendingData, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    SspiNative.SecurityBufferDescriptor desc = default(SspiNative.SecurityBufferDescriptor);
                    SspiNative.SecurityBuffer buffer = default(SspiNative.SecurityBuffer);
                    IntPtr buffersPtr = Marshal.AllocHGlobal(4 * bufferSize);
                    int index = 0;
                    buffer.Size = sizes.Header;
                    buffer.Pointer = messagePtr;
                    buffer.Type = SspiNative.SECBUFFER_STREAM_HEADER;
                    Marshal.StructureToPtr(buffer, OffsetPointer(buffersPtr, index * bufferSize), deleteOld);
                    index++;
                    buffer.Size = (uint)chunk;
                    buffer.Pointer = dataPtr;
                    buffer.Type = SspiNative.SECBUFFER_DATA;
                    Marshal.StructureToPtr(buffer, OffsetPointer(buffersPtr, index * bufferSize), deleteOld);
                    index++;
                    buffer.Size = sizes.Trailer;
                    buffer.Pointer = OffsetPointer(dataPtr, chunk);
                    buffer.Type = SspiNative.SECBUFFER_STREAM_TRAILER;
                    Marshal.StructureToPtr(buffer, OffsetPointer(buffersPtr, index * bufferSize), deleteOld);
                    index++;
                    buffer.Size = 0u;
                    buffer.Pointer = IntPtr.Zero;
                    buffer.Type = SspiNative.SECBUFFER_EMPTY;
                    Marshal.StructureToPtr(buffer, OffsetPointer(buffersPtr, index * bufferSize), deleteOld);
                    index++;
                    desc.Count = 4;
                    desc.Buffers = buffersPtr;
                    desc.Version = SspiNative.SECBUFFER_VERSION;
                    try
                    {
                        result = m_useFallbackSspi ? SspiNative.EncryptMessage(ref m_contextHandle, 0, ref desc, 0) : SspiNative.EncryptMessageDefault(ref m_contextHandle, 0, ref desc, 0);
                    }
                    catch (Exception ex)
                    {
                        if (m_useFallbackSspi) throw ex;
                        m_useFallbackSspi = true;
                        result = SspiNative.EncryptMessage(ref m_contextHandle, 0, ref desc, 0);
                    }
                    if (result < 0)
                    {
                        Marshal.FreeHGlobal(messagePtr);
                        Marshal.FreeHGlobal(buffersPtr);
                        throw new Win32Exception(result);
                    }
                    int encryptedSize = 0;
                    index = 0;
                    // The record length is the sum of the first three slot sizes as SSPI left
                    // them, since SSPI may shorten the trailer it writes.
                    while (index < 3)
                    {
                        buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(OffsetPointer(buffersPtr, index * bufferSize), typeof(SspiNative.SecurityBuffer));
                        encryptedSize += (int)buffer.Size;
                        index++;
                    }
                    output = new byte[encryptedSize];
                    Marshal.Copy(messagePtr, output, 0, encryptedSize);
                    Marshal.FreeHGlobal(messagePtr);
                    Marshal.FreeHGlobal(buffersPtr);
                    // Sent with log false, so ciphertext stays out of the transcript and
                    // OnSendCommand.
                    SocketSend(output, false);
                    if (OnSendingDataStream != null && m_sendingData)
                    {
                        // Progress counts plaintext bytes, matching m_totalBytes set by the Append
                        // methods.
                        m_sentBytes += chunk;
                        bool cancel = false;
                        OnSendingDataStream(this, m_sentBytes, m_totalBytes, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    offset += chunk;
                    remaining -= chunk;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (error != null)
            {
                throw error;
            }
            return output;
        }

        /// <summary>
        /// Waits until the unread socket data contains terminator and returns that data as ASCII
        /// text without consuming it. It polls every 5 ms with OnIdle while nothing is readable.
        /// The timeout runs from the start of the call, and a closed connection throws.
        /// </summary>
        private string PeekUntil(string terminator)
        {
            DateTime start = DateTime.Now;
            int received = 0;
            int size = 256;
            int lastReceived = 0;
            while (true)
            {
                DateTime now = DateTime.Now;
                long seconds = (now.Ticks - start.Ticks) / 10000000L;
                if (seconds > m_timeout)
                {
                    throw new SocketException(10060);
                }
                if (!m_socket.Poll(0, SelectMode.SelectRead))
                {
                    if (OnIdle != null)
                    {
                        bool cancel = false;
                        OnIdle(this, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    System.Threading.Thread.Sleep(5);
                    continue;
                }
                byte[] buffer = new byte[size];
                // Peek leaves the bytes in the socket; ReadHttpResponse later consumes exactly the
                // header bytes with ReadBytes.
                received = m_socket.Receive(buffer, 0, size, SocketFlags.Peek);
                if (received == 0)
                {
                    throw new SocketException(10064);
                }
                string text = Encoding.ASCII.GetString(buffer, 0, received);
                if (text.IndexOf(terminator) != -1)
                {
                    return text;
                }
                // The window grows by 256 bytes each time a peek returns a new count. Example: a
                // full 256-byte peek without the terminator widens the next peek to 512.
                if (lastReceived != received)
                {
                    lastReceived = received;
                    size += 256;
                }
            }
        }

        /// <summary>
        /// Waits until the socket is readable, polling every 5 ms and raising OnIdle, then performs
        /// one read into buffer at offset. The wait throws SocketException 10060 after the timeout.
        /// The read may return fewer bytes than size and never returns zero.
        /// </summary>
        private int SocketReceive(byte[] buffer, int offset, int size)
        {
            DateTime start = DateTime.Now;
            int received = 0;
            while (true)
            {
                DateTime now = DateTime.Now;
                long seconds = (now.Ticks - start.Ticks) / 10000000L;
                if (seconds > m_timeout)
                {
                    throw new SocketException(10060);
                }
                if (m_socket.Poll(0, SelectMode.SelectRead))
                {
                    break;
                }
                if (OnIdle != null)
                {
                    bool cancel = false;
                    OnIdle(this, ref cancel);
                    if (cancel)
                    {
                        throw new ClientTerminatedException();
                    }
                }
                System.Threading.Thread.Sleep(5);
            }
            received = m_socket.Receive(buffer, offset, size, SocketFlags.None);
            if (received == 0)
            {
                // Zero bytes after a readable poll means the peer closed the connection.
                throw new SocketException(10064);
            }
            return received;
        }

        /// <summary>
        /// Returns the copy stored by Connect, not the caller's original object.
        /// </summary>
        public MailServer CurrentMailServer
        {
            get { return m_server; }
        }

        /// <summary>
        /// Appends text to the log file when LogFileName is set, using the system code page.
        /// </summary>
        public void WriteLog(string text)
        {
            if (m_logFileName == null)
            {
                return;
            }
            if (m_logFileName.Length == 0)
            {
                return;
            }
            // Any failure to open or write the log is swallowed so logging never interrupts the
            // mail session.
            try
            {
                using FileStream stream = new FileStream(m_logFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                byte[] bytes = Encoding.Default.GetBytes(text);
                // OpenOrCreate with a seek to the end appends without truncating an existing log.
                stream.Seek(0L, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a TCP connection to the SOCKS or HTTP proxy. It parses an IP literal or resolves
        /// the name, then tries each address in order with a polled, cancellable connect. Failures
        /// move on to the next address, and the last one is rethrown.
        /// </summary>
        private void ConnectProxy(MailServer server)
        {
            m_conversation.Append("Resolving proxy ...\r\n");
            m_conversation.Append(m_server.ToConversationString());
            m_conversation.Append("\r\n");
            WriteLog(m_conversation.ToString());
            IPHostEntry entry = null;
            IPAddress address = null;
            try
            {
                // An IP literal is used directly; the name is resolved through DNS only when
                // parsing fails.
                address = IPAddress.Parse(server.SocksProxyServer);
            }
            catch (Exception)
            {
                address = null;
            }
            if (address == null)
            {
                entry = Dns.GetHostEntry(server.SocksProxyServer);
            }
            int i = 0;
            int count = 1;
            if (entry != null)
            {
                count = entry.AddressList.Length;
            }
            i = 0;
            while (i < count)
            {
                if (entry != null)
                {
                    address = entry.AddressList[i];
                }
                try
                {
                    string text = string.Format("Create socket {0},{1},{2} ...\r\n", address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    m_conversation.Append(text);
                    WriteLog(text);
                    m_socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                catch (Exception ex)
                {
                    string message = string.Format("{0}\r\n", ex.Message);
                    m_conversation.Append(message);
                    WriteLog(message);
                    // A socket that cannot be created on the last address rethrows; earlier
                    // failures are logged and the next address is tried.
                    if (i == count - 1)
                    {
                        throw ex;
                    }
                    i++;
                    continue;
                }
                try
                {
                    m_conversation.Append("Start to connecting ... \r\n");
                    WriteLog("Start to connecting ... \r\n");
                    string target = string.Format("{0}, {1}\r\n", address.ToString(), server.SocksProxyPort);
                    m_conversation.Append(target);
                    WriteLog(target);
                    m_endPoint = new IPEndPoint(address, server.SocksProxyPort);
                    IAsyncResult asyncResult = m_socket.BeginConnect(m_endPoint, null, m_socket);
                    DateTime start = DateTime.Now;
                    // BeginConnect is waited on in 100 ms slices so the timeout and OnIdle
                    // cancellation can interrupt it; both paths close the socket before throwing.
                    while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
                    {
                        DateTime now = DateTime.Now;
                        long seconds = (now.Ticks - start.Ticks) / 10000000L;
                        if (seconds > m_timeout)
                        {
                            try { Close(); } catch (Exception) { }
                            throw new SocketException(10060);
                        }
                        if (OnIdle != null)
                        {
                            bool cancel = false;
                            OnIdle(this, ref cancel);
                            if (cancel)
                            {
                                try { Close(); } catch (Exception) { }
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    m_socket.EndConnect(asyncResult);
                    m_conversation.Append("Connected\r\n\r\n");
                    WriteLog("Connected\r\n\r\n");
                }
                catch (ClientTerminatedException ex)
                {
                    // Cancellation is rethrown at once and not treated as a failed address.
                    throw ex;
                }
                catch (Exception ex)
                {
                    if (i == count - 1)
                    {
                        throw ex;
                    }
                    Close();
                    i++;
                    continue;
                }
                break;
            }
            m_conversation.Append("Start to send request to proxy server...\r\n");
            WriteLog("Start to send request to proxy server...\r\n");
        }

        /// <summary>
        /// Connects to the proxy, asks it to open a tunnel to server.Server:server.Port using the
        /// chosen protocol, then raises OnConnected. After this, all traffic including TLS flows
        /// through the tunnel as if connected directly.
        /// </summary>
        private void ConnectThroughProxy(MailServer server, SocksProxyProtocol protocol)
        {
            ConnectProxy(server);
            switch (protocol)
            {
                case SocksProxyProtocol.Socks4:
                {
                    // SOCKS4 carries only an IPv4 address, so the destination is resolved locally
                    // and its first address must be IPv4.
                    IPHostEntry entry = Dns.GetHostEntry(server.Server);
                    if (entry.AddressList.Length == 0)
                    {
                        throw new Exception("No IP address for dest server found!");
                    }
                    IPAddress address = entry.AddressList[0];
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        throw new Exception("Socks4 Proxy does not support IPv6 Address");
                    }
                    // Packet layout: version 4, command 1, two port bytes, four address bytes, the
                    // user id, and a terminating zero, so 9 + user length bytes. Example: user
                    // "bob" gives 12 bytes.
                    int length = 9 + server.SocksProxyUser.Length;
                    MailBuffer packet = (MailBuffer)new byte[length];
                    packet.SetByte(4);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(1);
                    packet = MailBuffer.Next(packet);
                    // BitConverter returns host byte order; writing the bytes in reverse puts the
                    // high byte first on a little-endian machine, as the protocol requires.
                    byte[] port = BitConverter.GetBytes((ushort)server.Port);
                    for (int i = port.Length - 1; i >= 0; i--)
                    {
                        packet.SetByte(port[i]);
                        packet = MailBuffer.Next(packet);
                    }
                    Buffer.BlockCopy(address.GetAddressBytes(), 0, packet.Buffer, packet.Index, 4);
                    packet = MailBuffer.Advance(packet, 4);
                    if (server.SocksProxyUser.Length > 0)
                    {
                        byte[] user = Encoding.ASCII.GetBytes(server.SocksProxyUser);
                        Buffer.BlockCopy(user, 0, packet.Buffer, packet.Index, user.Length);
                        packet = MailBuffer.Advance(packet, user.Length);
                    }
                    packet.SetByte(0);
                    packet = MailBuffer.Next(packet);
                    SocketSend(packet.Buffer, false);
                    // The second byte of the 8-byte reply is the status: 90 grants the request,
                    // and 91 to 93 are the protocol's rejection codes.
                    byte[] reply = ReadBytes(8);
                    byte code = reply[1];
                    if (code != 90)
                    {
                        switch (code)
                        {
                            case 91:
                                throw new ProxyServerException(code, "Request rejected or failed.");
                            case 92:
                                throw new ProxyServerException(code, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
                            case 93:
                                throw new ProxyServerException(code, "Request rejected because the client program and identd report different user-ids.");
                            default:
                                throw new ProxyServerException(code, "Unknown error with socks4 proxy server.");
                        }
                    }
                    break;
                }
                case SocksProxyProtocol.Socks5:
                    Socks5Connect(server);
                    break;
                case SocksProxyProtocol.Http:
                    HttpProxyConnect(server);
                    break;
            }
            // OnConnected fires only once the tunnel is ready, so handlers see the same state as
            // after a direct connect.
            if (OnConnected != null)
            {
                bool cancel = false;
                OnConnected(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
            m_conversation.Append("Proxy server responds OK.\r\n\r\n");
            WriteLog("Proxy server responds OK.\r\n\r\n");
        }

        /// <summary>
        /// Parses header lines from data starting at offset into a HeaderCollection. At most 0x5000
        /// bytes are examined, cut at the end position FindEndOfHeader reports when it finds one.
        /// Lines without a ':' are skipped.
        /// </summary>
        private HeaderCollection ParseHeaders(byte[] data, int offset)
        {
            HeaderCollection headers = new HeaderCollection();
            MailBuffer cursor = (MailBuffer)data;
            cursor = MailBuffer.Advance(cursor, offset);
            MailBuffer end = cursor.FindEndOfHeader();
            byte[] bytes = null;
            int limit = 0x5000;
            int length;
            if (end != null)
            {
                length = MailBuffer.Distance(end, cursor);
                if (length >= limit)
                {
                    length = limit;
                }
                bytes = new byte[length];
                Buffer.BlockCopy(data, cursor.Index, bytes, 0, length);
                cursor = (MailBuffer)bytes;
            }
            if (cursor.Length > limit)
            {
                bytes = new byte[limit];
                Buffer.BlockCopy(cursor.Buffer, cursor.Index, bytes, 0, limit);
                cursor = (MailBuffer)bytes;
            }
            MailBuffer lineStart = cursor.Copy();
            end = lineStart.Copy();
            while ((end = end.NextLine()) != null)
            {
                // A line that starts with space or tab continues the previous header, so the
                // pending line is extended instead of being flushed.
                if (end.Current != 32 && end.Current != 9)
                {
                    string line = lineStart.ToString(MailBuffer.Distance(end, lineStart)).Trim("\r\n \t".ToCharArray());
                    if (line.Length > 0 && line.IndexOf(":") != -1)
                    {
                        HeaderItem item = new HeaderItem(line);
                        headers.Add(item);
                    }
                    lineStart = end;
                }
            }
            if (lineStart != null)
            {
                string last = lineStart.ToString().Trim("\r\n \t".ToCharArray());
                if (last.Length > 0 && last.IndexOf(":") != -1)
                {
                    HeaderItem lastItem = new HeaderItem(last);
                    headers.Add(lastItem);
                }
            }
            return headers;
        }

        /// <summary>
        /// Reads exactly count bytes from the socket, looping over SocketReceive. It bypasses TLS,
        /// so it is used only for proxy exchanges.
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            int remaining = buffer.Length;
            do
            {
                int received = SocketReceive(buffer, offset, remaining);
                remaining -= received;
                offset += received;
            } while (remaining > 0);
            return buffer;
        }

        /// <summary>
        /// Reads one HTTP response from the proxy. It peeks up to the blank line, parses the
        /// headers, consumes exactly the header bytes, and takes the status code from the first
        /// line, 500 when it cannot be read. With readBody, a Content-Length body is consumed too,
        /// so the socket is left at the start of the next response.
        /// </summary>
        private HeaderCollection ReadHttpResponse(ref int statusCode, ref string headerText, bool readBody)
        {
            headerText = "";
            statusCode = 500;
            string peeked = PeekUntil("\r\n\r\n");
            int pos = peeked.IndexOf("\r\n\r\n");
            headerText = peeked.Substring(0, pos);
            pos += "\r\n\r\n".Length;
            byte[] headerBytes = Encoding.ASCII.GetBytes(headerText);
            HeaderCollection headers = ParseHeaders(headerBytes, 0);
            // PeekUntil decoded ASCII, one byte to one character, so the character index of the
            // blank line also counts the bytes to consume.
            ReadBytes(pos);
            pos = peeked.IndexOf(" ");
            if (pos == -1)
            {
                throw new ProxyServerException(500, headerText);
            }
            pos++;
            int end = peeked.IndexOfAny(" \r\n".ToCharArray(), pos);
            if (end == -1)
            {
                throw new ProxyServerException(500, headerText);
            }
            string codeText = peeked.Substring(pos, end - pos);
            try
            {
                // An unparsable code leaves the default of 500. Example: "HTTP/1.1 200 Connection
                // established" gives 200.
                statusCode = int.Parse(codeText);
            }
            catch (Exception)
            {
            }
            // Consuming the body keeps the tunnel aligned: bytes the proxy attached to a 407 would
            // otherwise be read as the mail server's greeting.
            if (readBody)
            {
                pos = headers.SearchKey("Content-Length");
                if (pos >= 0)
                {
                    int contentLength = 0;
                    try
                    {
                        contentLength = int.Parse(headers[pos].HeaderValue);
                    }
                    catch (Exception)
                    {
                        throw new ProxyServerException(statusCode, headerText);
                    }
                    if (contentLength > 0)
                    {
                        ReadBytes(contentLength);
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// Requests a tunnel with HTTP CONNECT. A 200 finishes at once. Otherwise, with proxy
        /// credentials and a 4xx status, it retries with Basic or, failing that, NTLM
        /// authentication taken from the Proxy-Authenticate headers; every other outcome throws
        /// ProxyServerException.
        /// </summary>
        private void HttpProxyConnect(MailServer server)
        {
            StringBuilder request = new StringBuilder();
            request.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
            request.Append("User-Agent: EAGetMail Client\r\n");
            request.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            request.Append("Content-Length: 0\r\n");
            request.Append("Proxy-Connection: Keep-Alive\r\n");
            // baseRequest stops before the blank line so an authorization header can be added on
            // the retries.
            string baseRequest = request.ToString();
            request.Append("\r\n");
            Send(request.ToString());
            int statusCode = 0;
            string headerText = "";
            HeaderCollection headers = ReadHttpResponse(ref statusCode, ref headerText, true);
            m_conversation.Append(headerText);
            WriteLog(headerText);
            if (statusCode == 200)
            {
                return;
            }
            // Without both user and password, or for a status outside 400 to 499, the first
            // response is final and becomes an exception.
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(statusCode, headerText);
            }
            if (statusCode < 400 || statusCode >= 500)
            {
                throw new ProxyServerException(statusCode, headerText);
            }
            int count = headers.Count;
            bool found = false;
            string methods = "";
            int i;
            HeaderItem item;
            for (i = 0; i < count; i++)
            {
                item = headers[i];
                if (string.Compare("Proxy-Authenticate", item.HeaderKey, true) == 0)
                {
                    // All Proxy-Authenticate values are joined, each followed by a space, so the
                    // "NTLM " test below also matches a bare NTLM scheme.
                    methods += item.HeaderValue;
                    methods += " ";
                    found = true;
                }
            }
            if (!found)
            {
                throw new ProxyServerException(statusCode, headerText);
            }
            methods = methods.ToUpper();
            int pos = headers.SearchKey("Proxy-Connection");
            if (pos != -1)
            {
                string connection = headers[pos].HeaderValue.Trim(" \t\r\n;:".ToCharArray());
                // A proxy that announces it will close is reconnected before the credentials are
                // sent.
                if (string.Compare(connection, "Close", true) == 0)
                {
                    Close();
                    ConnectProxy(server);
                }
            }
            // Basic is preferred when offered. The header carries base64 of "user:password" in
            // ASCII; example: "u:p" gives "dTpw".
            if (methods.IndexOf("BASIC ") >= 0)
            {
                byte[] credentials = new byte[server.SocksProxyUser.Length + server.SocksProxyPassword.Length + 1];
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyUser), 0, credentials, 0, server.SocksProxyUser.Length);
                credentials[server.SocksProxyUser.Length] = (byte)':';
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyPassword), 0, credentials, server.SocksProxyUser.Length + 1, server.SocksProxyPassword.Length);
                request = new StringBuilder();
                request.Append(baseRequest);
                request.Append(string.Format("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(credentials)));
                request.Append("\r\n");
                m_previousCommand = request.ToString();
                SendHidden(m_previousCommand);
                headers = ReadHttpResponse(ref statusCode, ref headerText, true);
                m_conversation.Append(headerText);
                WriteLog(headerText);
                if (statusCode != 200)
                {
                    throw new ProxyServerException(statusCode, headerText);
                }
            }
            else if (methods.IndexOf("NTLM ") >= 0)
            {
                // NTLM through the proxy follows the same three legs as LoginNtlm, carried in
                // Proxy-Authorization headers of repeated CONNECT requests on the same connection,
                // with the same deferred cleanup and rethrow.
                IntPtr package = Marshal.StringToBSTR("NTLM");
                IntPtr tokenBuffer = IntPtr.Zero;
                IntPtr domainPtr = IntPtr.Zero;
                IntPtr userPtr = IntPtr.Zero;
                IntPtr challengePtr = IntPtr.Zero;
                IntPtr passwordPtr = IntPtr.Zero;
                SspiNative.CredentialContext context = default(SspiNative.CredentialContext);
                context.Initialized = false;
                context.HasCredentials = false;
                context.HasContext = false;
                Exception error = null;
                try
                {
                    IntPtr infoPtr = IntPtr.Zero;
                    if (SspiNative.QuerySecurityPackageInfoW(package, ref infoPtr) != SspiNative.SEC_E_OK)
                    {
                        throw new Win32Exception();
                    }
                    SspiNative.SecurityPackageInfo info = (SspiNative.SecurityPackageInfo)Marshal.PtrToStructure(infoPtr, typeof(SspiNative.SecurityPackageInfo));
                    uint maxToken = info.MaxToken;
                    tokenBuffer = Marshal.AllocHGlobal((int)maxToken);
                    SspiNative.FreeContextBuffer(infoPtr);
                    SspiNative.AuthIdentity identity = default(SspiNative.AuthIdentity);
                    identity.Flags = SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;
                    string user = server.SocksProxyUser;
                    string password = server.SocksProxyPassword;
                    string userName = user;
                    string domain = "";
                    pos = user.IndexOfAny("\\/".ToCharArray());
                    if (pos != -1)
                    {
                        domain = user.Substring(0, pos);
                        userName = user.Substring(pos + 1);
                    }
                    else
                    {
                        pos = user.IndexOf("@");
                        if (pos != -1)
                        {
                            userName = user.Substring(0, pos);
                            domain = user.Substring(pos + 1);
                        }
                    }
                    userPtr = Marshal.StringToBSTR(userName);
                    domainPtr = domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain);
                    passwordPtr = Marshal.StringToBSTR(password);
                    identity.User = userPtr;
                    identity.UserLength = (uint)userName.Length;
                    identity.Domain = domainPtr;
                    identity.DomainLength = (uint)domain.Length;
                    identity.Password = passwordPtr;
                    identity.PasswordLength = (uint)password.Length;
                    bool done = false;
                    uint tokenSize = maxToken;
                    NtlmStep(ref context, ref identity, IntPtr.Zero, 0, tokenBuffer, ref tokenSize, ref done, package);
                    byte[] token = new byte[(long)tokenSize];
                    Marshal.Copy(tokenBuffer, token, 0, (int)tokenSize);
                    request = new StringBuilder();
                    request.Append(baseRequest);
                    request.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n", Convert.ToBase64String(token)));
                    request.Append("\r\n");
                    m_previousCommand = request.ToString();
                    Send(m_previousCommand);
                    headers = ReadHttpResponse(ref statusCode, ref headerText, true);
                    // The first leg must be answered with a 4xx whose Proxy-Authenticate holds the
                    // challenge, optionally prefixed by "NTLM".
                    if (statusCode < 400 || statusCode >= 500)
                    {
                        throw new ProxyServerException(statusCode, headerText);
                    }
                    pos = headers.SearchKey("Proxy-Authenticate");
                    if (pos < 0)
                    {
                        throw new ProxyServerException(statusCode, headerText);
                    }
                    string challengeText = headers[pos].HeaderValue.Trim("\r\n \t".ToCharArray());
                    if (string.Compare(challengeText, 0, "NTLM", 0, "NTLM".Length, true) == 0)
                    {
                        challengeText = challengeText.Substring("NTLM".Length).Trim("\r\n \t".ToCharArray());
                    }
                    byte[] challenge = Convert.FromBase64String(challengeText);
                    challengePtr = Marshal.AllocHGlobal(challenge.Length);
                    Marshal.Copy(challenge, 0, challengePtr, challenge.Length);
                    tokenSize = maxToken;
                    NtlmStep(ref context, ref identity, challengePtr, (uint)challenge.Length, tokenBuffer, ref tokenSize, ref done, package);
                    token = new byte[(long)tokenSize];
                    Marshal.Copy(tokenBuffer, token, 0, (int)tokenSize);
                    request = new StringBuilder();
                    request.Append(baseRequest);
                    request.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n", Convert.ToBase64String(token)));
                    request.Append("\r\n");
                    m_previousCommand = request.ToString();
                    Send(m_previousCommand);
                    headers = ReadHttpResponse(ref statusCode, ref headerText, true);
                    // The tunnel is open only if the third leg returns 200.
                    if (statusCode != 200)
                    {
                        throw new ProxyServerException(statusCode, headerText);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (challengePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(challengePtr);
                    challengePtr = IntPtr.Zero;
                }
                if (userPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(userPtr);
                    userPtr = IntPtr.Zero;
                }
                if (domainPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(domainPtr);
                    domainPtr = IntPtr.Zero;
                }
                if (passwordPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(passwordPtr);
                    passwordPtr = IntPtr.Zero;
                }
                if (tokenBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenBuffer);
                    tokenBuffer = IntPtr.Zero;
                }
                if (context.HasContext)
                {
                    SspiNative.DeleteSecurityContext(ref context.Context);
                    context.HasContext = false;
                }
                if (context.HasCredentials)
                {
                    SspiNative.FreeCredentialsHandle(ref context.Credentials);
                    context.HasCredentials = false;
                }
                if (package != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(package);
                    package = IntPtr.Zero;
                }
                if (error != null)
                {
                    throw error;
                }
            }
            else
            {
                throw new ProxyServerException(statusCode, headerText);
            }
        }

        /// <summary>
        /// Negotiates a SOCKS5 tunnel. It offers the authentication methods, authenticates with
        /// username and password if the proxy picks that, then sends CONNECT for the destination as
        /// IPv4, IPv6 or host name. It checks the reply status and reads the whole variable-length
        /// reply so the next byte is the mail server's.
        /// </summary>
        private void Socks5Connect(MailServer server)
        {
            IPAddress address = null;
            try
            {
                address = IPAddress.Parse(server.Server);
            }
            catch (Exception)
            {
            }
            // Offers method 0 (no authentication) alone, or together with method 2 (username and
            // password) when both credentials are set.
            int length = (server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0) ? 4 : 3;
            MailBuffer packet = (MailBuffer)new byte[length];
            packet.SetByte(5);
            packet = MailBuffer.Next(packet);
            packet.SetByte((byte)(length == 4 ? 2 : 1));
            packet = MailBuffer.Next(packet);
            packet.SetByte(0);
            packet = MailBuffer.Next(packet);
            if (length == 4)
            {
                packet.SetByte(2);
                packet = MailBuffer.Next(packet);
            }
            SocketSend(packet.Buffer, false);
            byte[] reply = ReadBytes(2);
            // 255 means the proxy accepted none of the offered methods.
            if (reply[1] == 255)
            {
                throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
            }
            if (reply[1] == 2)
            {
                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
                }
                // Username and password subnegotiation: version 1, length-prefixed user,
                // length-prefixed password; the reply's second byte must be 0.
                length = server.SocksProxyUser.Length + server.SocksProxyPassword.Length + 3;
                packet = (MailBuffer)new byte[length];
                packet.SetByte(1);
                packet = MailBuffer.Next(packet);
                packet.SetByte((byte)server.SocksProxyUser.Length);
                packet = MailBuffer.Next(packet);
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyUser), 0, packet.Buffer, packet.Index, server.SocksProxyUser.Length);
                packet = MailBuffer.Advance(packet, server.SocksProxyUser.Length);
                packet.SetByte((byte)server.SocksProxyPassword.Length);
                packet = MailBuffer.Next(packet);
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyPassword), 0, packet.Buffer, packet.Index, server.SocksProxyPassword.Length);
                packet = MailBuffer.Advance(packet, server.SocksProxyPassword.Length);
                SocketSend(packet.Buffer, false);
                reply = ReadBytes(2);
                if (reply[1] != 0)
                {
                    throw new ProxyServerException(reply[1], "Socks5 Proxy Bad Username/Password.");
                }
            }
            byte[] port = BitConverter.GetBytes((ushort)server.Port);
            // A destination written as an IP literal is sent as address type 1 (IPv4) or 4 (IPv6);
            // a host name goes as type 3 for the proxy to resolve.
            if (address != null)
            {
                byte[] addressBytes = address.GetAddressBytes();
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    packet = (MailBuffer)new byte[6 + addressBytes.Length];
                    packet.SetByte(5);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(1);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(0);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(1);
                    packet = MailBuffer.Next(packet);
                    Buffer.BlockCopy(addressBytes, 0, packet.Buffer, packet.Index, addressBytes.Length);
                    packet = MailBuffer.Advance(packet, addressBytes.Length);
                    for (int i = port.Length - 1; i >= 0; i--)
                    {
                        packet.SetByte(port[i]);
                        packet = MailBuffer.Next(packet);
                    }
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    packet = (MailBuffer)new byte[6 + addressBytes.Length];
                    packet.SetByte(5);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(1);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(0);
                    packet = MailBuffer.Next(packet);
                    packet.SetByte(4);
                    packet = MailBuffer.Next(packet);
                    Buffer.BlockCopy(addressBytes, 0, packet.Buffer, packet.Index, addressBytes.Length);
                    packet = MailBuffer.Advance(packet, addressBytes.Length);
                    for (int i = port.Length - 1; i >= 0; i--)
                    {
                        packet.SetByte(port[i]);
                        packet = MailBuffer.Next(packet);
                    }
                }
                else
                {
                    throw new Exception("Unknown dest AddressFamily.");
                }
            }
            else
            {
                // Packet: version, command, reserved, type 3, name length, the name, two port
                // bytes. Example: "imap.host" (9 characters) gives 16 bytes.
                length = 7 + server.Server.Length;
                packet = (MailBuffer)new byte[length];
                packet.SetByte(5);
                packet = MailBuffer.Next(packet);
                packet.SetByte(1);
                packet = MailBuffer.Next(packet);
                packet.SetByte(0);
                packet = MailBuffer.Next(packet);
                packet.SetByte(3);
                packet = MailBuffer.Next(packet);
                packet.SetByte((byte)server.Server.Length);
                packet = MailBuffer.Next(packet);
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.Server), 0, packet.Buffer, packet.Index, server.Server.Length);
                packet = MailBuffer.Advance(packet, server.Server.Length);
                for (int i = port.Length - 1; i >= 0; i--)
                {
                    packet.SetByte(port[i]);
                    packet = MailBuffer.Next(packet);
                }
            }
            SocketSend(packet.Buffer, false);
            // The first five reply bytes hold the status, the address type and the first address
            // byte; the rest is read according to that type.
            reply = ReadBytes(5);
            int errorCode = reply[1];
            if (errorCode != 0)
            {
                switch (errorCode)
                {
                    case 1:
                        throw new ProxyServerException(errorCode, "General SOCKS server failure.");
                    case 2:
                        throw new ProxyServerException(errorCode, "Connection not allowed by ruleset.");
                    case 3:
                        throw new ProxyServerException(errorCode, "Network unreachable.");
                    case 4:
                        throw new ProxyServerException(errorCode, "Host unreachable.");
                    case 5:
                        throw new ProxyServerException(errorCode, "Connection refused.");
                    case 6:
                        throw new ProxyServerException(errorCode, "TTL expired.");
                    case 7:
                        throw new ProxyServerException(errorCode, "Command not supported.");
                    case 8:
                        throw new ProxyServerException(errorCode, "Address type not supported.");
                    default:
                        throw new ProxyServerException(errorCode, "Unknown error with socks5 proxy server.");
                }
            }
            // Remaining bytes after the first five: IPv4 has 3 address bytes plus 2 port bytes, so
            // 5; IPv6 has 15 plus 2, so 17; a name has reply[4] bytes plus 2 port bytes.
            if (reply[3] == 1)
            {
                length = 5;
            }
            else if (reply[3] == 4)
            {
                length = 17;
            }
            else
            {
                length = reply[4] + 2;
            }
            reply = ReadBytes(length);
        }

        /// <summary>
        /// Resets the session and opens the TCP connection. It closes any earlier socket and TLS
        /// state, clears the transcript, and either tunnels through the configured proxy or
        /// connects directly, trying each resolved address like ConnectProxy. OnConnected fires
        /// after a direct connect succeeds.
        /// </summary>
        private void ConnectSocket(MailServer server)
        {
            // Close runs first, so a reused instance starts with no TLS context and m_secured
            // false.
            Close();
            m_receivingData = false;
            m_conversation.Remove(0, m_conversation.Length);
            m_previousCommand = "";
            // A non-empty SocksProxyServer routes the whole connection through the proxy, and that
            // path raises OnConnected itself.
            if (server.SocksProxyServer.Length > 0)
            {
                ConnectThroughProxy(server, server.ProxyProtocol);
                return;
            }
            m_conversation.Append("Resolving server ...\r\n");
            m_conversation.Append(m_server.ToConversationString());
            m_conversation.Append("\r\n");
            WriteLog(m_conversation.ToString());
            IPHostEntry entry = null;
            IPAddress address = null;
            try
            {
                address = IPAddress.Parse(server.Server);
            }
            catch (Exception)
            {
                address = null;
            }
            if (address == null)
            {
                entry = Dns.GetHostEntry(server.Server);
            }
            int i = 0;
            int count = 1;
            if (entry != null)
            {
                count = entry.AddressList.Length;
            }
            i = 0;
            while (i < count)
            {
                if (entry != null)
                {
                    address = entry.AddressList[i];
                }
                try
                {
                    string text = string.Format("Create socket {0},{1},{2} ...\r\n", address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    m_conversation.Append(text);
                    WriteLog(text);
                    m_socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                catch (Exception ex)
                {
                    string message = string.Format("{0}\r\n", ex.Message);
                    m_conversation.Append(message);
                    WriteLog(message);
                    if (i == count - 1)
                    {
                        throw ex;
                    }
                    i++;
                    continue;
                }
                try
                {
                    m_conversation.Append("Start to connecting ... \r\n");
                    WriteLog("Start to connecting ... \r\n");
                    string target = string.Format("{0}, {1}\r\n", address.ToString(), server.Port);
                    m_conversation.Append(target);
                    WriteLog(target);
                    m_endPoint = new IPEndPoint(address, server.Port);
                    IAsyncResult asyncResult = m_socket.BeginConnect(m_endPoint, null, m_socket);
                    DateTime start = DateTime.Now;
                    while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
                    {
                        DateTime now = DateTime.Now;
                        long seconds = (now.Ticks - start.Ticks) / 10000000L;
                        if (seconds > m_timeout)
                        {
                            try { Close(); } catch (Exception) { }
                            throw new SocketException(10060);
                        }
                        if (OnIdle != null)
                        {
                            bool cancel = false;
                            OnIdle(this, ref cancel);
                            if (cancel)
                            {
                                try { Close(); } catch (Exception) { }
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    m_socket.EndConnect(asyncResult);
                    m_conversation.Append("Connected\r\n\r\n");
                    WriteLog("Connected\r\n\r\n");
                }
                catch (ClientTerminatedException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    if (i == count - 1)
                    {
                        throw ex;
                    }
                    Close();
                    i++;
                    continue;
                }
                break;
            }
            if (OnConnected != null)
            {
                bool cancel = false;
                OnConnected(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
        }

        /// <summary>
        /// Reflects Socket.Connected, which describes the socket as of its last operation and is
        /// not a live check of the peer.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (m_socket == null)
                {
                    return false;
                }
                return m_socket.Connected;
            }
        }

        /// <summary>
        /// Releases the session: it clears folder and message cache flags, frees the Schannel
        /// arrays, deletes the TLS context and credential handle when their flags say they exist,
        /// and shuts down and closes the socket. Each release is guarded by its flag or pointer,
        /// and all exceptions are swallowed, so it can be called when nothing is open.
        /// </summary>
        public void Close()
        {
            try
            {
                m_foldersLoaded = false;
                m_mailInfosLoaded = false;
                m_folderSelected = false;
                if (m_schannelCredential.Credentials != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_schannelCredential.Credentials);
                    m_schannelCredential.Credentials = IntPtr.Zero;
                    m_schannelCredential.CredentialCount = 0u;
                }
                if (m_schannelCredential.SupportedAlgs != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_schannelCredential.SupportedAlgs);
                    m_schannelCredential.SupportedAlgs = IntPtr.Zero;
                    m_schannelCredential.SupportedAlgCount = 0u;
                }
                if (m_contextCreated)
                {
                    SspiNative.DeleteSecurityContext(ref m_contextHandle);
                    m_contextHandle.Lower = IntPtr.Zero;
                    m_contextHandle.Upper = IntPtr.Zero;
                }
                m_contextCreated = false;
                if (m_credentialsAcquired)
                {
                    SspiNative.FreeCredentialsHandle(ref m_credentialHandle);
                    m_credentialHandle.Lower = IntPtr.Zero;
                    m_credentialHandle.Upper = IntPtr.Zero;
                }
                m_credentialsAcquired = false;
                // Cleared so the next connection runs in plain text until its own handshake.
                m_secured = false;
                if (m_socket != null)
                {
                    try { m_socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    m_socket.Close();
                    m_socket = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the folder tree once per load. LIST "" "*" fills m_allFolders with server path,
        /// decoded path, name and flags; LSUB marks the subscribed ones; BuildFolderTree links them
        /// into m_rootFolders. POP3 throws, and a cached load returns at once.
        /// </summary>
        private void LoadFolders()
        {
            if (m_foldersLoaded)
            {
                return;
            }
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            m_allFolders.Clear();
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} LIST \"\" \"*\"\r\n", tag);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            string listText = response;
            string[] lines = listText.Split('\n');
            int lineCount = lines.Length;
            // Splitting on LF leaves the tagged status line and an empty string at the end, so the
            // loop stops two elements short.
            for (int i = 0; i < lineCount - 2; i++)
            {
                string line = lines[i];
                string[] tokens = SplitTokens(line);
                if (tokens.Length >= 5)
                {
                    // tokens[4] is the mailbox name. Example: "* LIST (\HasNoChildren) "/"
                    // "INBOX/Sent"" gives server path INBOX/Sent, decoded full path INBOX/Sent and
                    // flags "(\HasNoChildren)".
                    string fullPath = DecodeFolderName(tokens[4].Trim("\"".ToCharArray()));
                    if (fullPath.Length != 0)
                    {
                        string serverPath = tokens[4];
                        if (serverPath.Length > 0 && serverPath[0] == '"')
                        {
                            serverPath = serverPath.Trim("\"".ToCharArray());
                        }
                        // The name is the text after the last delimiter, "Sent" in that example; a
                        // path ending in the delimiter keeps its full text as the name.
                        int pos = fullPath.LastIndexOf(m_delimiter);
                        string name = fullPath;
                        if (pos != -1 && pos != fullPath.Length - 1)
                        {
                            name = fullPath.Substring(pos + 1);
                        }
                        Imap4Folder folder = new Imap4Folder();
                        folder.m_serverpath = serverPath;
                        folder.m_delimiter = m_delimiter;
                        folder.m_imap4flags = tokens[2];
                        folder.m_fullpath = fullPath;
                        folder.m_name = name;
                        m_allFolders.Add(folder);
                    }
                }
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} LSUB \"\" \"*\"\r\n", tag);
            Send(m_previousCommand);
            status = "";
            response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            string lsubText = response;
            lines = lsubText.Split('\n');
            lineCount = lines.Length;
            int folderCount = m_allFolders.Count;
            for (int i = 0; i < lineCount - 2; i++)
            {
                string[] lsubTokens = SplitTokens(lines[i]);
                if (lsubTokens.Length >= 5)
                {
                    string subscribedPath = DecodeFolderName(lsubTokens[4].Trim("\"".ToCharArray()));
                    for (int j = 0; j < folderCount; j++)
                    {
                        Imap4Folder existing = m_allFolders[j] as Imap4Folder;
                        // LSUB entries are matched to LIST entries by decoded path, ignoring case;
                        // unmatched entries are ignored.
                        if (string.Compare(existing.FullPath, subscribedPath, true) == 0)
                        {
                            existing.m_subscribed = true;
                            break;
                        }
                    }
                }
            }
            BuildFolderTree(m_allFolders, m_rootFolders, "");
            m_foldersLoaded = true;
        }

        /// <summary>
        /// Fills children with the folders directly under parentPath and recurses into each one.
        /// Example with '/' and folders INBOX, INBOX/Sent and Work: the root level takes INBOX and
        /// Work, and INBOX then takes INBOX/Sent, because its path starts with "INBOX" followed by
        /// '/' and has no further delimiter.
        /// </summary>
        private void BuildFolderTree(ArrayList allFolders, ArrayList children, string parentPath)
        {
            children.Clear();
            for (int count = allFolders.Count, i = 0; i < count; i++)
            {
                Imap4Folder folder = allFolders[i] as Imap4Folder;
                string path = folder.FullPath;
                if (path.Length > parentPath.Length)
                {
                    if (parentPath.Length == 0 || (string.Compare(path, 0, parentPath, 0, parentPath.Length, true) == 0 && (path.Length <= parentPath.Length || path[parentPath.Length] == m_delimiter)))
                    {
                        // The next delimiter is searched from one past the parent prefix; none, or
                        // only a trailing one, makes the folder a direct child.
                        int pos = path.IndexOf(m_delimiter, parentPath.Length + 1);
                        if (pos == -1 || pos == path.Length - 1)
                        {
                            children.Add(folder);
                            if (pos == path.Length - 1)
                            {
                                path = path.Substring(0, path.Length - 1);
                            }
                            // The recursion clears and refills each child's m_subFolders, using
                            // the child's path without a trailing delimiter as the new parent.
                            BuildFolderTree(allFolders, folder.m_subFolders, path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the tree if needed and returns a new array of the top-level folders; the folder
        /// objects themselves are shared with the cache.
        /// </summary>
        public Imap4Folder[] Imap4Folders
        {
            get
            {
                LoadFolders();
                int count = m_rootFolders.Count;
                Imap4Folder[] folders = new Imap4Folder[count];
                for (int i = 0; i < count; i++)
                {
                    folders[i] = m_rootFolders[i] as Imap4Folder;
                }
                return folders;
            }
        }

        /// <summary>
        /// Searches folders depth first for the one whose full path equals root, ignoring case, and
        /// returns its subfolders. A miss inside a branch throws and is caught so siblings are
        /// still searched; no match at all throws "No folders found!".
        /// </summary>
        public Imap4Folder[] GetImap4FoldersByRoot(string root, Imap4Folder[] folders)
        {
            int count = folders.Length;
            for (int i = 0; i < count; i++)
            {
                Imap4Folder folder = folders[i];
                if (string.Compare(folder.FullPath, root, true) == 0)
                {
                    return folder.SubFolders;
                }
                if (folder.SubFolders.Length > 0)
                {
                    try
                    {
                        return GetImap4FoldersByRoot(root, folder.SubFolders);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            throw new Exception("No folders found!");
        }

        /// <summary>
        /// Sends LIST for the folder's server path and reports whether any untagged line came back.
        /// POP3 throws.
        /// </summary>
        public bool ExistFolder(Imap4Folder folder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            // A matching folder produces "* LIST ..." before the tagged line, so the reply starts
            // with '*'; an unknown folder yields only the tagged line.
            return response[0] == '*';
        }

        /// <summary>
        /// Does not send SELECT. It checks the folder with LIST, records its paths, and clears the
        /// message cache and selection flags so the next message operation SELECTs the new folder.
        /// </summary>
        public void SelectFolder(Imap4Folder folder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            m_mailInfosLoaded = false;
            m_folderSelected = false;
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            m_selectedFolder = folder.FullPath;
            m_selectedServerPath = folder.ServerPath;
        }

        /// <summary>
        /// Uploads a message as an IMAP literal. It sends APPEND with the byte count, waits for the
        /// '+' continuation, streams the bytes with m_sendingData set, optionally sends CRLF, and
        /// then requires a tagged OK.
        /// </summary>
        public void Append(Imap4Folder folder, byte[] data)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            // The literal is announced by byte count in braces, for example A0009 APPEND "INBOX"
            // {1024}.
            m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, path, data.Length);
            Send(m_previousCommand);
            string reply = ReadUntil("\n");
            // The server must answer with a '+' continuation before the literal is sent; any other
            // first byte aborts the upload.
            if (reply[0] != '+')
            {
                throw new MailServerException("0", reply);
            }
            // While set, the data stays out of the transcript and progress goes to
            // OnSendingDataStream.
            m_sendingData = true;
            m_sentBytes = 0;
            m_totalBytes = data.Length;
            Send(data);
            m_sendingData = false;
            if (CRLFAfterAppendCommand)
            {
                Send("\r\n");
            }
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Same as Append, but with a flag list and an internal date. Flags are stripped of
        /// parentheses and spaces, then rewrapped; an empty string still sends "()". The date uses
        /// the IMAP format dd-MMM-yyyy HH:mm:ss with a numeric zone.
        /// </summary>
        public void AppendEx(Imap4Folder folder, byte[] data, string flags, DateTime dt)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            string trimmedFlags = flags.Trim("() \t".ToCharArray());
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
            string date = dt.ToString("dd-MMM-yyyy HH:mm:ss zzz", culture);
            // Removes the colon from the zone, turning "+02:00" into "+0200".
            date = date.Remove(date.Length - 3, 1);
            m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, path, trimmedFlags, date, data.Length);
            Send(m_previousCommand);
            string reply = ReadUntil("\n");
            if (reply[0] != '+')
            {
                throw new MailServerException("0", reply);
            }
            m_sendingData = true;
            m_sentBytes = 0;
            m_totalBytes = data.Length;
            Send(data);
            if (CRLFAfterAppendCommand)
            {
                Send("\r\n");
            }
            m_sendingData = false;
            string status = "", response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Same as Append with a flag list. The parenthesised list is left out entirely when the
        /// trimmed flags are empty.
        /// </summary>
        public void AppendEx(Imap4Folder folder, byte[] data, string flags)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            string trimmedFlags = flags.Trim("() \t".ToCharArray());
            if (trimmedFlags.Length > 0)
            {
                m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, path, trimmedFlags, data.Length);
            }
            else
            {
                m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, path, data.Length);
            }
            Send(m_previousCommand);
            string reply = ReadUntil("\n");
            if (reply[0] != '+')
            {
                throw new MailServerException("0", reply);
            }
            m_sendingData = true;
            m_sentBytes = 0;
            m_totalBytes = data.Length;
            Send(data);
            if (CRLFAfterAppendCommand)
            {
                Send("\r\n");
            }
            m_sendingData = false;
            string status = "", response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Copies the message, marks the original \Deleted, then expunges. Expunge removes every
        /// message marked \Deleted in the selected folder, not only this one, and clears the
        /// caches.
        /// </summary>
        public void Move(MailInfo info, Imap4Folder destFolder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            Copy(info, destFolder);
            Delete(info);
            Expunge();
        }

        /// <summary>
        /// Copies the message by UID into destFolder, selecting the current folder first when no
        /// selection is recorded. Only BAD or NO replies throw.
        /// </summary>
        public void Copy(MailInfo info, Imap4Folder destFolder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string status = "";
            string response = "";
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path;
            // Both flags false means no SELECT has followed the last SelectFolder or Expunge, so
            // one is sent; a tag is used up either way.
            if (!m_mailInfosLoaded && !m_folderSelected)
            {
                path = m_selectedServerPath;
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
                Send(m_previousCommand);
                status = "";
                response = "";
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", response);
                }
                m_folderSelected = true;
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            string destPath = destFolder.ServerPath;
            m_previousCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, info.UIDL, destPath);
            Send(m_previousCommand);
            status = "";
            response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "BAD", 0, "BAD".Length, true) == 0)
            {
                throw new MailServerException("0", response);
            }
            if (string.Compare(status, 0, "NO", 0, "NO".Length, true) == 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Renames a folder while keeping its parent. The new server path is the old one up to and
        /// including the last delimiter, plus the encoded new name; example: INBOX/Old renamed to
        /// New becomes INBOX/New. After OK, the folder object is updated in place and the cache is
        /// marked for reload.
        /// </summary>
        public void RenameFolder(Imap4Folder folder, string newName)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string oldPath = folder.ServerPath;
            string newPath = "";
            int pos = oldPath.LastIndexOf(m_delimiter);
            if (pos != -1)
            {
                newPath = oldPath.Substring(0, pos + 1);
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            newPath += EncodeFolderName(newName, m_delimiter);
            m_previousCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, oldPath, newPath);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            string fullPath = "";
            pos = folder.m_fullpath.LastIndexOf(m_delimiter);
            if (pos != -1)
            {
                fullPath += folder.m_fullpath.Substring(0, pos + 1);
            }
            fullPath += newName;
            folder.m_fullpath = fullPath;
            folder.m_name = newName;
            folder.m_serverpath = newPath;
            m_foldersLoaded = false;
        }

        /// <summary>
        /// Creates a folder under root, or at the top level when root is null. Example: root INBOX
        /// with '/' and name Reports gives INBOX/Reports, with only the new segment encoded. After
        /// OK, the new folder is added to the local tree and flat list without reloading.
        /// </summary>
        public Imap4Folder CreateFolder(Imap4Folder root, string folderName)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string fullPath = "";
            string serverPath = "";
            if (root != null)
            {
                serverPath = root.ServerPath;
                fullPath = root.FullPath;
                serverPath += m_delimiter;
                fullPath += m_delimiter;
                serverPath += EncodeFolderName(folderName, m_delimiter);
                fullPath += folderName;
            }
            else
            {
                serverPath = EncodeFolderName(folderName, m_delimiter);
                fullPath = folderName;
            }
            string path = serverPath;
            m_previousCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            Imap4Folder folder = new Imap4Folder();
            folder.m_serverpath = serverPath;
            folder.m_delimiter = m_delimiter;
            folder.m_fullpath = fullPath;
            folder.m_name = folderName;
            if (root != null)
            {
                root.m_subFolders.Add(folder);
            }
            else
            {
                m_rootFolders.Add(folder);
            }
            m_allFolders.Add(folder);
            return folder;
        }

        /// <summary>
        /// Deletes the folder on the server, then removes it from m_allFolders and from its
        /// parent's subfolders. The parent is found by the path before the last delimiter; the root
        /// list is used when there is no delimiter or no such parent.
        /// </summary>
        public void DeleteFolder(Imap4Folder folder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            m_previousCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            int count = m_allFolders.Count;
            for (int i = 0; i < count; i++)
            {
                Imap4Folder existing = m_allFolders[i] as Imap4Folder;
                if (string.Compare(existing.FullPath, folder.FullPath, true) == 0)
                {
                    m_allFolders.RemoveAt(i);
                    break;
                }
            }
            int parentPos = folder.FullPath.LastIndexOf(m_delimiter);
            ArrayList siblings = m_rootFolders;
            if (parentPos != -1)
            {
                string parentPath = folder.FullPath.Substring(0, parentPos);
                count = m_allFolders.Count;
                for (int i = 0; i < count; i++)
                {
                    Imap4Folder parent = m_allFolders[i] as Imap4Folder;
                    if (string.Compare(parent.FullPath, parentPath, true) == 0)
                    {
                        siblings = parent.m_subFolders;
                        break;
                    }
                }
            }
            count = siblings.Count;
            for (int i = 0; i < count; i++)
            {
                Imap4Folder child = siblings[i] as Imap4Folder;
                if (string.Compare(child.FullPath, folder.FullPath, true) == 0)
                {
                    siblings.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Sends SUBSCRIBE unless the folder is already marked subscribed locally, and sets the
        /// mark after an OK.
        /// </summary>
        public void SubscribeFolder(Imap4Folder folder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (folder.Subscribed)
            {
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            m_previousCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            folder.m_subscribed = true;
        }

        /// <summary>
        /// Sends UNSUBSCRIBE unless the folder is not marked subscribed locally, and clears the
        /// mark after an OK.
        /// </summary>
        public void UnsubscribeFolder(Imap4Folder folder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (!folder.Subscribed)
            {
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = folder.ServerPath;
            m_previousCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            folder.m_subscribed = false;
        }

        /// <summary>
        /// SELECTs the current folder, runs UID SEARCH with condition as given, and gathers the
        /// UIDs. In UID-only mode it returns them directly; otherwise it fetches UID, size and
        /// flags in batches and returns one MailInfo per FETCH line.
        /// </summary>
        public MailInfo[] SearchMail(string condition)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = m_selectedServerPath;
            m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} UID SEARCH {1}\r\n", tag, condition);
            Send(m_previousCommand);
            status = "";
            response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            MailBuffer cursor = (MailBuffer)response;
            string line = "";
            int index = 1;
            string uids = "";
            // Collects the text after "SEARCH " on each untagged line, found in an uppercased copy
            // and skipping spaces, tabs and '('. Example: "* SEARCH 4 7 9" adds "4 7 9".
            while (ReadLine(cursor, ref line))
            {
                if (string.Compare(line, 0, tag, 0, tag.Length, true) == 0)
                {
                    break;
                }
                MailBuffer search = (MailBuffer)line.ToUpper();
                search = MailBuffer.IndexOf(search, "SEARCH ");
                if (search == null)
                {
                    cursor = MailBuffer.Advance(cursor, line.Length);
                }
                else
                {
                    search = MailBuffer.Advance(search, "SEARCH ".Length);
                    while (search.Current == 32 || search.Current == 9 || search.Current == 40)
                    {
                        search = MailBuffer.Next(search);
                    }
                    uids += search.ToString();
                    cursor = MailBuffer.Advance(cursor, line.Length);
                }
            }
            ArrayList results = new ArrayList();
            if (m_uidOnly)
            {
                // UID-only results carry just UIDL and a position counted from 0.
                string[] parts = uids.Split(" \r\n".ToCharArray());
                int position = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    string uid = parts[i].Trim();
                    if (uid.Length > 0)
                    {
                        MailInfo info = new MailInfo();
                        info.UIDL = uid;
                        info.Index = position;
                        position++;
                        results.Add(info);
                    }
                }
                int count = results.Count;
                MailInfo[] array = new MailInfo[count];
                for (int j = 0; j < count; j++)
                {
                    array[j] = results[j] as MailInfo;
                }
                return array;
            }
            uids = uids.Trim("\r\n() \t".ToCharArray());
            ArrayList chunks = new ArrayList();
            int chunkSize = 4096;
            // Long UID lists are cut at the first space at or after 4096 characters so each FETCH
            // command stays a manageable length.
            while (uids.Length > chunkSize)
            {
                int pos = uids.IndexOf(" ", chunkSize);
                if (pos < 0)
                {
                    break;
                }
                string part = uids.Substring(0, pos).Trim();
                uids = uids.Substring(pos + 1).Trim();
                if (part.Length > 0)
                {
                    chunks.Add(part);
                }
            }
            chunks.Add(uids);
            for (int k = 0; k < chunks.Count; k++)
            {
                string chunk = chunks[k] as string;
                if (chunk.Length > 0)
                {
                    // Space-separated UIDs become a comma-separated UID set, for example "4,7,9".
                    chunk = chunk.Replace(" ", ",");
                    tag = string.Format("A{0}", NextTag().ToString("d4"));
                    m_previousCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", tag, chunk);
                    Send(m_previousCommand);
                    ReadResponse(tag, ref status, ref response);
                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", response);
                    }
                    cursor = (MailBuffer)response;
                    line = "";
                    index = 1;
                    while (ReadLine(cursor, ref line))
                    {
                        if (string.Compare(line, 0, tag, 0, tag.Length, true) == 0)
                        {
                            break;
                        }
                        // The item names are found in an uppercased copy. Example: "* 3 FETCH (UID
                        // 57 RFC822.SIZE 1200 FLAGS (\Seen))" gives UIDL 57, size 1200 and flags
                        // "(\Seen)".
                        MailBuffer fetch = (MailBuffer)line.ToUpper();
                        fetch = MailBuffer.IndexOf(fetch, "FETCH ");
                        if (fetch == null)
                        {
                            cursor = MailBuffer.Advance(cursor, line.Length);
                        }
                        else
                        {
                            fetch = MailBuffer.Advance(fetch, "FETCH ".Length);
                            while (fetch.Current == 32 || fetch.Current == 9 || fetch.Current == 40)
                            {
                                fetch = MailBuffer.Next(fetch);
                            }
                            MailInfo mailInfo = new MailInfo();
                            MailBuffer item = MailBuffer.IndexOf(fetch, "UID ");
                            if (item != null)
                            {
                                item = MailBuffer.Advance(item, "UID ".Length);
                                MailBuffer end = item.IndexOfAny(" )");
                                string uidText = (end == null) ? item.ToString() : item.ToString(MailBuffer.Distance(end, item));
                                uidText = uidText.Trim(" )\t".ToCharArray());
                                mailInfo.UIDL = uidText;
                            }
                            item = MailBuffer.IndexOf(fetch, "RFC822.SIZE ");
                            if (item != null)
                            {
                                item = MailBuffer.Advance(item, "RFC822.SIZE ".Length);
                                MailBuffer sizeEnd = item.IndexOfAny(" )");
                                string sizeText = (sizeEnd == null) ? item.ToString() : item.ToString(MailBuffer.Distance(sizeEnd, item));
                                sizeText = sizeText.Trim(" )\t".ToCharArray());
                                try
                                {
                                    mailInfo.Size = int.Parse(sizeText);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            item = MailBuffer.IndexOf(fetch, "FLAGS ");
                            if (item != null)
                            {
                                item = MailBuffer.Advance(item, "FLAGS ".Length);
                                MailBuffer flagsEnd = item.IndexOf(')');
                                if (flagsEnd != null)
                                {
                                    // The flags are cut from the original line at the uppercased
                                    // copy's positions, which line up for ASCII text, so their
                                    // case is kept.
                                    string flags = line.Substring(item.Index, MailBuffer.Distance(flagsEnd, item)).Trim("()".ToCharArray());
                                    mailInfo.m_imap4flags = string.Format("({0})", flags);
                                }
                            }
                            mailInfo.Index = index;
                            index++;
                            results.Add(mailInfo);
                            cursor = MailBuffer.Advance(cursor, line.Length);
                        }
                    }
                }
            }
            int total = results.Count;
            MailInfo[] infos = new MailInfo[total];
            for (int k = 0; k < total; k++)
            {
                infos[k] = results[k] as MailInfo;
            }
            return infos;
        }

        /// <summary>
        /// Loads the message list if needed and returns a new array holding the cached MailInfo
        /// objects.
        /// </summary>
        public MailInfo[] GetMailInfos()
        {
            LoadMailInfos();
            int count = m_mailInfos.Count;
            MailInfo[] infos = new MailInfo[count];
            for (int i = 0; i < count; i++)
            {
                infos[i] = m_mailInfos[i] as MailInfo;
            }
            return infos;
        }

        /// <summary>
        /// SELECTs oFolder and stores its UIDVALIDITY value in m_uid; example: "[UIDVALIDITY
        /// 3857529045]" gives "3857529045". If no value is found it returns without changes.
        /// m_selectedServerPath and the selection flags are not touched.
        /// </summary>
        public void RefreshFolderUID(Imap4Folder oFolder)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path = oFolder.ServerPath;
            m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            string upper = response.ToUpper();
            int pos = upper.IndexOf("UIDVALIDITY ");
            if (pos == -1)
            {
                return;
            }
            upper = upper.Substring(pos + "UIDVALIDITY ".Length).Trim();
            pos = upper.IndexOfAny(" ])\r\n\t".ToCharArray());
            if (pos == -1)
            {
                return;
            }
            upper = upper.Substring(0, pos);
            oFolder.m_uid = upper;
        }

        /// <summary>
        /// Fills m_mailInfos once per selection. POP3 pairs LIST sizes with UIDL values by
        /// position. IMAP SELECTs the current folder and parses FETCH 1:* for UID, size and flags,
        /// or only UID in UID-only mode, with an empty folder ending early.
        /// </summary>
        private void LoadMailInfos()
        {
            if (m_mailInfosLoaded)
            {
                return;
            }
            m_mailInfos.Clear();
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = "LIST\r\n";
                Send(m_previousCommand);
                string reply = ReadUntil("\n");
                if (reply[0] != '+')
                {
                    throw new MailServerException("0", reply);
                }
                // ReadUntil("\n") may already hold lines after the status line; they seed the
                // multi-line read so no bytes are lost.
                int newLine = reply.IndexOf('\n');
                string rest = "";
                if (newLine != -1 && newLine != reply.Length - 1)
                {
                    rest = reply.Substring(newLine + 1);
                }
                reply = ReadUntil(".\r\n", rest);
                string[] lines = reply.Split('\n');
                int lineCount = lines.Length;
                // Example: "1 1200\r\n2 560\r\n.\r\n" splits into "1 1200", "2 560", "." and "",
                // so two entries are made before the dot line ends the loop.
                for (int i = 0; i < lineCount - 1; i++)
                {
                    string line = lines[i];
                    if (line.Length != 0)
                    {
                        if (line[0] == '.')
                        {
                            break;
                        }
                        int space = line.IndexOfAny(" \t".ToCharArray());
                        if (space == -1)
                        {
                            throw new MailServerException("", reply);
                        }
                        string sizeText = line.Substring(space + 1).Trim(" \t\r\n".ToCharArray());
                        int size = 0;
                        try
                        {
                            size = int.Parse(sizeText);
                        }
                        catch (Exception)
                        {
                            throw new MailServerException("", reply);
                        }
                        MailInfo info = new MailInfo();
                        info.Size = size;
                        // Index is the line's position counted from 1, not the number written at
                        // the start of the line.
                        info.Index = i + 1;
                        m_mailInfos.Add(info);
                    }
                }
                m_previousCommand = "UIDL\r\n";
                Send(m_previousCommand);
                reply = ReadUntil("\n");
                if (reply[0] != '+')
                {
                    throw new MailServerException("0", reply);
                }
                newLine = reply.IndexOf('\n');
                rest = "";
                if (newLine != -1 && newLine != reply.Length - 1)
                {
                    rest = reply.Substring(newLine + 1);
                }
                reply = ReadUntil(".\r\n", rest);
                string[] uidLines = reply.Split('\n');
                lineCount = uidLines.Length;
                int infoCount = m_mailInfos.Count;
                for (int j = 0; j < lineCount - 1; j++)
                {
                    string uidLine = uidLines[j];
                    if (uidLine.Length != 0)
                    {
                        if (uidLine[0] == '.')
                        {
                            break;
                        }
                        // UIDL lines pair with LIST entries by position; more UIDL lines than LIST
                        // entries throws.
                        if (j >= infoCount)
                        {
                            throw new MailServerException("0", reply);
                        }
                        int uidSpace = uidLine.IndexOfAny(" \t".ToCharArray());
                        if (uidSpace == -1)
                        {
                            throw new MailServerException("", reply);
                        }
                        string uid = uidLine.Substring(uidSpace + 1).Trim(" \t\r\n".ToCharArray());
                        MailInfo uidInfo = m_mailInfos[j] as MailInfo;
                        uidInfo.UIDL = uid;
                    }
                }
                m_mailInfosLoaded = true;
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string folderPath = m_selectedServerPath;
            m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folderPath);
            Send(m_previousCommand);
            string status = "";
            string response = "";
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            string upperResponse = response.ToUpper();
            // A SELECT reply reporting " 0 EXISTS" means an empty folder, so no FETCH is sent.
            if (upperResponse.IndexOf(" 0 EXISTS\r\n") != -1)
            {
                m_mailInfosLoaded = true;
                return;
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            // Sequence range 1:* covers every message; Index follows response order from 1.
            m_previousCommand = string.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", tag);
            if (m_uidOnly)
            {
                m_previousCommand = string.Format("{0} FETCH 1:* (UID)\r\n", tag);
            }
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", response);
            }
            MailBuffer cursor = (MailBuffer)response;
            string fetchLine = "";
            int index = 1;
            while (ReadLine(cursor, ref fetchLine))
            {
                if (string.Compare(fetchLine, 0, tag, 0, tag.Length, true) == 0)
                {
                    break;
                }
                MailBuffer fetch = (MailBuffer)fetchLine.ToUpper();
                fetch = MailBuffer.IndexOf(fetch, "FETCH ");
                if (fetch == null)
                {
                    cursor = MailBuffer.Advance(cursor, fetchLine.Length);
                }
                else
                {
                    fetch = MailBuffer.Advance(fetch, "FETCH ".Length);
                    while (fetch.Current == 32 || fetch.Current == 9 || fetch.Current == 40)
                    {
                        fetch = MailBuffer.Next(fetch);
                    }
                    MailInfo mailInfo = new MailInfo();
                    MailBuffer item = MailBuffer.IndexOf(fetch, "UID ");
                    if (item != null)
                    {
                        item = MailBuffer.Advance(item, "UID ".Length);
                        MailBuffer end = item.IndexOfAny(" )");
                        string uidText = (end == null) ? item.ToString() : item.ToString(MailBuffer.Distance(end, item));
                        uidText = uidText.Trim(" )\t".ToCharArray());
                        mailInfo.UIDL = uidText;
                    }
                    item = MailBuffer.IndexOf(fetch, "RFC822.SIZE ");
                    if (item != null)
                    {
                        item = MailBuffer.Advance(item, "RFC822.SIZE ".Length);
                        MailBuffer sizeEnd = item.IndexOfAny(" )");
                        string sizeText = (sizeEnd == null) ? item.ToString() : item.ToString(MailBuffer.Distance(sizeEnd, item));
                        sizeText = sizeText.Trim(" )\t".ToCharArray());
                        try
                        {
                            mailInfo.Size = int.Parse(sizeText);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    item = MailBuffer.IndexOf(fetch, "FLAGS ");
                    if (item != null)
                    {
                        item = MailBuffer.Advance(item, "FLAGS ".Length);
                        MailBuffer flagsEnd = item.IndexOf(')');
                        if (flagsEnd != null)
                        {
                            string flags = fetchLine.Substring(item.Index, MailBuffer.Distance(flagsEnd, item)).Trim("()".ToCharArray());
                            mailInfo.m_imap4flags = string.Format("({0})", flags);
                        }
                    }
                    mailInfo.Index = index;
                    index++;
                    m_mailInfos.Add(mailInfo);
                    cursor = MailBuffer.Advance(cursor, fetchLine.Length);
                }
            }
            m_mailInfosLoaded = true;
        }

        /// <summary>
        /// Sends IMAP LOGOUT, requires a tagged OK and raises OnQuit; the socket stays open until
        /// Close. POP3 throws.
        /// </summary>
        public void Logout()
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string status = "";
            string response = "";
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} LOGOUT\r\n", tag);
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", response);
            }
            if (OnQuit != null)
            {
                bool cancel = false;
                OnQuit(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
        }

        /// <summary>
        /// Replaces all flags of the message with UID STORE FLAGS.SILENT, selecting the folder
        /// first when needed, and updates the cached flags after an OK.
        /// </summary>
        public void ChangeMailFlags(MailInfo info, string flags)
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            string status = "";
            string response = "";
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path;
            if (!m_mailInfosLoaded && !m_folderSelected)
            {
                path = m_selectedServerPath;
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
                Send(m_previousCommand);
                status = "";
                response = "";
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", response);
                }
                m_folderSelected = true;
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", tag, info.UIDL, flags.Trim("() \t".ToCharArray()));
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", response);
            }
            // The cached flags are stored without the parentheses that other paths add.
            info.m_imap4flags = flags.Trim("() \t".ToCharArray());
        }

        /// <summary>
        /// Permanently removes messages marked \Deleted in the selected folder. The caches are
        /// invalidated before sending, so the next access reloads and reselects.
        /// </summary>
        public void Expunge()
        {
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            m_mailInfosLoaded = false;
            m_folderSelected = false;
            string status = "";
            string response = "";
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            m_previousCommand = string.Format("{0} EXPUNGE\r\n", tag);
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", response);
            }
        }

        /// <summary>
        /// Ends the session and closes the socket. POP3 sends QUIT, where the server applies DELE
        /// marks. IMAP expunges if messages were listed or a folder selected, then logs out. OnQuit
        /// fires before Close.
        /// </summary>
        public void Quit()
        {
            string status = "";
            string response = "";
            string tag;
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("QUIT\r\n");
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
            }
            else
            {
                // Messages marked \Deleted are expunged before LOGOUT whenever a list was loaded
                // or a folder selected.
                if (m_mailInfos.Count > 0 || m_folderSelected)
                {
                    Expunge();
                }
                tag = string.Format("A{0}", NextTag().ToString("d4"));
                m_previousCommand = string.Format("{0} LOGOUT\r\n", tag);
                Send(m_previousCommand);
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
                {
                    throw new MailServerException("0", response);
                }
            }
            if (OnQuit != null)
            {
                bool cancel = false;
                OnQuit(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
            Close();
        }

        /// <summary>
        /// POP3 sends RSET, which unmarks all deletions. IMAP does nothing when no messages are
        /// cached; otherwise it clears \Deleted on every message in the selected folder and updates
        /// the cached flags.
        /// </summary>
        public void Reset()
        {
            string status = "";
            string response = "";
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("RSET\r\n");
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
                return;
            }
            if (m_mailInfos.Count == 0)
            {
                return;
            }
            string tag = string.Format("A{0}", NextTag().ToString("d4"));
            string path;
            if (!m_mailInfosLoaded && !m_folderSelected)
            {
                path = m_selectedServerPath;
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
                Send(m_previousCommand);
                status = "";
                response = "";
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", response);
                }
                m_folderSelected = true;
            }
            tag = string.Format("A{0}", NextTag().ToString("d4"));
            // STORE 1:* -FLAGS.SILENT (\Deleted) undoes every pending delete in the selected
            // folder.
            m_previousCommand = string.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", tag);
            Send(m_previousCommand);
            ReadResponse(tag, ref status, ref response);
            if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", response);
            }
            int count, i;
            MailInfo info;
            for (count = m_mailInfos.Count, i = 0; i < count; i++)
            {
                info = m_mailInfos[i] as MailInfo;
                info.m_imap4flags = RemoveFlag(info.m_imap4flags, "\\Deleted");
            }
        }

        /// <summary>
        /// Closes and connects again with the stored server copy, replaying TLS and login.
        /// </summary>
        public void ReConnect()
        {
            Close();
            Connect(m_server);
        }

        /// <summary>
        /// Marks a message deleted. POP3 sends DELE with the message's LIST position. IMAP selects
        /// if needed, adds \Deleted by UID and updates the cached flags. Nothing is removed until
        /// Expunge or Quit.
        /// </summary>
        private void DeleteMail(MailInfo info)
        {
            string status = "";
            string response = "";
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("DELE {0}\r\n", info.Index);
                Send(m_previousCommand);
                ReadResponse("", ref status, ref response);
                if (status[0] != '+')
                {
                    throw new MailServerException("0", response);
                }
            }
            else
            {
                string tag = string.Format("A{0}", NextTag().ToString("d4"));
                if (!m_mailInfosLoaded && !m_folderSelected)
                {
                    string path = m_selectedServerPath;
                    m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
                    Send(m_previousCommand);
                    status = "";
                    response = "";
                    ReadResponse(tag, ref status, ref response);
                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", response);
                    }
                    m_folderSelected = true;
                }
                tag = string.Format("A{0}", NextTag().ToString("d4"));
                m_previousCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", tag, info.UIDL);
                Send(m_previousCommand);
                ReadResponse(tag, ref status, ref response);
                if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
                {
                    throw new MailServerException("0", response);
                }
                info.m_imap4flags = AddFlag(info.m_imap4flags, "\\Deleted");
            }
        }

        public void Delete(MailInfo info)
        {
            DeleteMail(info);
        }

        /// <summary>
        /// Returns the offset of the first LF (10) in the first length bytes of buffer, or -1.
        /// </summary>
        private int IndexOfNewLine(IntPtr buffer, int length)
        {
            int result = -1;
            for (int i = 0; i < length; i++)
            {
                byte value = Marshal.ReadByte(buffer, i);
                if (value == 10)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the offset of the last LF in the first length bytes, scanning backward from
        /// length - 1, or -1.
        /// </summary>
        private int LastIndexOfNewLine(IntPtr buffer, int length)
        {
            int result = -1;
            for (int i = length - 1; i >= 0; i--)
            {
                byte value = Marshal.ReadByte(buffer, i);
                if (value == 10)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Downloads a message, or only its header, into a growing unmanaged buffer and returns the
        /// message bytes. POP3 reads RETR or TOP until CRLF.CRLF, strips the terminator and removes
        /// dot-stuffing. IMAP fetches BODY.PEEK, reads the literal size from the first line, and
        /// reads until the tagged line. Along the way it reports progress and data-stream parts
        /// through the events.
        /// </summary>
        private byte[] RetrieveMail(MailInfo info, bool headerOnly)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int received = 0;
                int total = info.Size;
                if (m_server.Protocol == ServerProtocol.Pop3)
                {
                    // TOP n 0 returns only the header; RETR returns the whole message. n is the
                    // LIST position.
                    m_previousCommand = headerOnly ? string.Format("TOP {0} 0\r\n", info.Index) : string.Format("RETR {0}\r\n", info.Index);
                    // The buffer starts at the listed size plus 8192 bytes; header-only reads of
                    // messages over 262144 bytes start at 262144.
                    int capacity = info.Size + 8192;
                    if (headerOnly && info.Size > 262144)
                    {
                        capacity = 262144;
                    }
                    buffer = Marshal.AllocHGlobal(capacity);
                    int length = 0;
                    Send(m_previousCommand);
                    m_receivingData = true;
                    // m_receivingData is set before the first Receive so message bytes bypass the
                    // transcript; the status line is logged by hand below.
                    byte[] chunk = Receive();
                    // 43 is '+': anything else is an error reply, which is logged, passed to
                    // OnReceiveResponse and thrown.
                    if (chunk[0] != 43)
                    {
                        string text = Encoding.ASCII.GetString(chunk, 0, chunk.Length);
                        m_conversation.Append(text);
                        WriteLog(text);
                        m_receivingData = false;
                        if (OnReceiveResponse != null)
                        {
                            bool cancel = false;
                            OnReceiveResponse(this, chunk, false, ref cancel);
                            if (cancel)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                        throw new MailServerException("0", Encoding.Default.GetString(chunk, 0, chunk.Length));
                    }
                    bool reading = true;
                    int headerEnd = -1;
                    while (reading)
                    {
                        int dataStart = 0;
                        // The buffer grows by 524288 bytes, or more if that is still too small.
                        // Example: capacity 10000 with 9000 held and a 2000-byte chunk grows to
                        // 534288.
                        if (length + chunk.Length >= capacity)
                        {
                            capacity += 524288;
                            if (capacity <= length + chunk.Length)
                            {
                                capacity = length + chunk.Length + 1024;
                            }
                            buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(capacity));
                        }
                        Marshal.Copy(chunk, 0, OffsetPointer(buffer, length), chunk.Length);
                        length += chunk.Length;
                        if (headerEnd == -1)
                        {
                            // The first LF ends the status line; the message bytes start after it.
                            headerEnd = IndexOfNewLine(buffer, length);
                            if (headerEnd != -1)
                            {
                                dataStart = headerEnd + 1;
                                if (OnReceiveResponse != null)
                                {
                                    byte[] header = new byte[headerEnd + 1];
                                    Marshal.Copy(buffer, header, 0, headerEnd + 1);
                                    string headerText = Encoding.ASCII.GetString(header, 0, header.Length);
                                    m_conversation.Append(headerText);
                                    WriteLog(headerText);
                                    bool cancel = false;
                                    OnReceiveResponse(this, header, false, ref cancel);
                                    if (cancel)
                                    {
                                        throw new ClientTerminatedException();
                                    }
                                }
                            }
                        }
                        // The read is complete once at least five bytes follow the status line and
                        // the buffer ends with CRLF, dot, CRLF.
                        if (length - headerEnd - 1 >= 5 && headerEnd != -1 && Marshal.ReadByte(buffer, length - 1) == 10)
                        {
                            byte[] tail = new byte[5];
                            Marshal.Copy(OffsetPointer(buffer, length - 5), tail, 0, 5);
                            if (tail[0] == 13 && tail[1] == 10 && tail[2] == 46 && tail[3] == 13 && tail[4] == 10)
                            {
                                reading = false;
                            }
                        }
                        if (OnReceivingDataStream != null && !headerOnly && headerEnd != -1)
                        {
                            int dataSize = chunk.Length;
                            if (dataStart != 0)
                            {
                                dataSize = length - dataStart;
                            }
                            // The 5-byte terminator is excluded from progress counts and
                            // data-stream parts.
                            if (!reading)
                            {
                                dataSize -= 5;
                            }
                            if (dataSize > 0)
                            {
                                received += dataSize;
                                if (total < received)
                                {
                                    total = received;
                                }
                                bool cancel = false;
                                OnReceivingDataStream(this, info, received, total, ref cancel);
                                if (cancel)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                        if (OnReceiveResponse != null && headerEnd != -1)
                        {
                            int partSize = chunk.Length;
                            if (dataStart != 0)
                            {
                                partSize = length - dataStart;
                            }
                            if (!reading)
                            {
                                partSize -= 5;
                            }
                            if (partSize > 0)
                            {
                                byte[] part = new byte[partSize];
                                if (dataStart != 0)
                                {
                                    Marshal.Copy(OffsetPointer(buffer, dataStart), part, 0, partSize);
                                }
                                else
                                {
                                    Marshal.Copy(OffsetPointer(buffer, length - chunk.Length), part, 0, partSize);
                                }
                                bool cancel = false;
                                OnReceiveResponse(this, part, true, ref cancel);
                                if (cancel)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                            // The transcript records only the body length, not its bytes.
                            if (!reading)
                            {
                                m_conversation.Append(string.Format("[Data Stream {0}]\r\n.\r\n", length - headerEnd - 1 - 5));
                                WriteLog(string.Format("[Data Stream {0}]\r\n.\r\n", length - headerEnd - 1 - 5));
                                byte[] terminator = Encoding.ASCII.GetBytes("\r\n.\r\n");
                                bool cancel = false;
                                OnReceiveResponse(this, terminator, false, ref cancel);
                                if (cancel)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                        if (!reading)
                        {
                            if (OnReceiveResponse != null)
                            {
                                break;
                            }
                            m_conversation.Append(string.Format("[Data Stream {0}]\r\n.\r\n", length - headerEnd - 1 - 5));
                            WriteLog(string.Format("[Data Stream {0}]\r\n.\r\n", length - headerEnd - 1 - 5));
                            break;
                        }
                        // Once the listed size has arrived, the loop waits up to about ten seconds
                        // (101 sleeps of 100 ms) for more bytes and stops reading if none come.
                        if (length - (headerEnd + 1) >= info.Size)
                        {
                            int waitCount = 0;
                            while (m_socket.Available <= 0 && m_extraData.Length <= 0)
                            {
                                if (OnIdle != null)
                                {
                                    bool cancel = false;
                                    OnIdle(this, ref cancel);
                                    if (cancel)
                                    {
                                        throw new ClientTerminatedException();
                                    }
                                }
                                System.Threading.Thread.Sleep(100);
                                waitCount++;
                                if (waitCount > 100)
                                {
                                    reading = false;
                                    break;
                                }
                            }
                        }
                        if (!reading)
                        {
                            break;
                        }
                        chunk = Receive();
                    }
                    int bodySize = length - (headerEnd + 1);
                    if (bodySize < 0)
                    {
                        bodySize = 0;
                    }
                    // Trailing bytes are compared with CRLF.CRLF from the end, and each matching
                    // byte is removed until the first one that differs.
                    if (bodySize >= 5)
                    {
                        byte[] ending = new byte[5];
                        ending[0] = 13;
                        ending[1] = 10;
                        ending[2] = 46;
                        ending[3] = 13;
                        ending[4] = 10;
                        for (int i = 0; i < 5; i++)
                        {
                            byte value = Marshal.ReadByte(buffer, length - i - 1);
                            if (value != ending[4 - i])
                            {
                                break;
                            }
                            bodySize--;
                        }
                    }
                    byte[] body = new byte[bodySize];
                    Marshal.Copy(OffsetPointer(buffer, headerEnd + 1), body, 0, body.Length);
                    // a line that starts with "." came byte-stuffed with one more "."
                    int stuffed = 0;
                    // previous starts as LF so a '.' at the very start of the body is also
                    // unstuffed. Example: "a\r\n..b" becomes "a\r\n.b", since only the dot right
                    // after the LF is dropped.
                    byte previous = 10;
                    for (int i = 0; i < body.Length; i++)
                    {
                        byte value = body[i];
                        if (value != 46 || previous != 10)
                        {
                            body[i - stuffed] = value;
                        }
                        else
                        {
                            stuffed++;
                        }
                        previous = value;
                    }
                    // Compaction happened in place; the array is trimmed by the number of dots
                    // removed.
                    Array.Resize(ref body, body.Length - stuffed);
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    m_receivingData = false;
                    return body;
                }
                string tag = string.Format("A{0}", NextTag().ToString("d4"));
                string status = "";
                string response = "";
                if (!m_mailInfosLoaded && !m_folderSelected)
                {
                    string path = m_selectedServerPath;
                    m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, path);
                    Send(m_previousCommand);
                    status = "";
                    response = "";
                    ReadResponse(tag, ref status, ref response);
                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", response);
                    }
                    m_folderSelected = true;
                }
                // With an unknown size, the message's flags are fetched first and stored on info
                // before the body is fetched.
                if (!headerOnly && info.Size == 0)
                {
                    tag = string.Format("A{0}", NextTag().ToString("d4"));
                    m_previousCommand = string.Format("{0} UID FETCH {1} (FLAGS)\r\n", tag, info.UIDL);
                    Send(m_previousCommand);
                    ReadResponse(tag, ref status, ref response);
                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", response);
                    }
                    MailBuffer cursor = (MailBuffer)response;
                    string line = "";
                    while (ReadLine(cursor, ref line))
                    {
                        if (string.Compare(line, 0, tag, 0, tag.Length, true) == 0)
                        {
                            break;
                        }
                        MailBuffer fetch = (MailBuffer)line.ToUpper();
                        fetch = MailBuffer.IndexOf(fetch, "FETCH ");
                        if (fetch == null)
                        {
                            cursor = MailBuffer.Advance(cursor, line.Length);
                        }
                        else
                        {
                            fetch = MailBuffer.Advance(fetch, "FETCH ".Length);
                            while (fetch.Current == 32 || fetch.Current == 9 || fetch.Current == 40)
                            {
                                fetch = MailBuffer.Next(fetch);
                            }
                            MailBuffer flagsPos = MailBuffer.IndexOf(fetch, "FLAGS ");
                            if (flagsPos == null)
                            {
                                break;
                            }
                            flagsPos = MailBuffer.Advance(flagsPos, "FLAGS ".Length);
                            MailBuffer closePos = flagsPos.IndexOf(')');
                            if (closePos == null)
                            {
                                break;
                            }
                            string flags = line.Substring(flagsPos.Index, MailBuffer.Distance(closePos, flagsPos)).Trim("()".ToCharArray());
                            info.m_imap4flags = string.Format("({0})", flags);
                            break;
                        }
                    }
                }
                tag = string.Format("A{0}", NextTag().ToString("d4"));
                if (headerOnly)
                {
                    // BODY.PEEK fetches without setting \Seen on the server.
                    m_previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n", tag, info.UIDL);
                }
                else
                {
                    m_previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", tag, info.UIDL);
                }
                int bufferSize = info.Size + 8192;
                if (headerOnly && info.Size > 262144)
                {
                    bufferSize = 262144;
                }
                buffer = Marshal.AllocHGlobal(bufferSize);
                int used = 0;
                Send(m_previousCommand);
                m_receivingData = true;
                byte[] data = Receive();
                // 42 is '*': the fetch must open with an untagged FETCH line; anything else means
                // the UID matched no message.
                if (data[0] != 42)
                {
                    string text = Encoding.ASCII.GetString(data, 0, data.Length);
                    m_conversation.Append(text);
                    WriteLog(text);
                    m_receivingData = false;
                    if (OnReceiveResponse != null)
                    {
                        bool cancel = false;
                        OnReceiveResponse(this, data, false, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    string message = "NO The specified message uid is invalid; ";
                    message += Encoding.Default.GetString(data, 0, data.Length);
                    throw new MailServerException("0", message);
                }
                int literalSize = info.Size;
                bool pending = true;
                int lineEnd = -1;
                while (pending)
                {
                    if (used + data.Length >= bufferSize)
                    {
                        bufferSize += 524288;
                        if (bufferSize <= used + data.Length)
                        {
                            bufferSize = used + data.Length + 1024;
                        }
                        buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(bufferSize));
                    }
                    int dataStart = 0;
                    Marshal.Copy(data, 0, OffsetPointer(buffer, used), data.Length);
                    used += data.Length;
                    if (lineEnd == -1)
                    {
                        lineEnd = IndexOfNewLine(buffer, used);
                        if (lineEnd != -1)
                        {
                            byte[] headerBytes = new byte[lineEnd + 1];
                            Marshal.Copy(buffer, headerBytes, 0, headerBytes.Length);
                            MailBuffer cursor = (MailBuffer)headerBytes;
                            // The literal size comes from the braces in the first line. Example:
                            // "* 1 FETCH (UID 9 BODY[] {120}" gives 120; if it cannot be parsed,
                            // info.Size is used.
                            MailBuffer brace = cursor.IndexOf('{');
                            if (brace != null)
                            {
                                brace = MailBuffer.Next(brace);
                                cursor = brace.Copy();
                                brace = cursor.IndexOf('}');
                                if (brace != null)
                                {
                                    string sizeText = cursor.ToString(MailBuffer.Distance(brace, cursor)).Trim();
                                    try
                                    {
                                        literalSize = int.Parse(sizeText);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            dataStart = lineEnd + 1;
                            if (OnReceiveResponse != null)
                            {
                                byte[] header = new byte[lineEnd + 1];
                                Marshal.Copy(buffer, header, 0, lineEnd + 1);
                                string headerText = Encoding.ASCII.GetString(header, 0, header.Length);
                                m_conversation.Append(headerText);
                                WriteLog(headerText);
                                bool cancel = false;
                                OnReceiveResponse(this, header, false, ref cancel);
                                if (cancel)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                    }
                    // The read is complete when the buffer ends with LF and its last line starts
                    // with the tag.
                    if (used - lineEnd - 1 >= 1 && lineEnd != -1 && Marshal.ReadByte(buffer, used - 1) == 10)
                    {
                        int lastLine = LastIndexOfNewLine(buffer, used - 1);
                        if (lastLine != -1)
                        {
                            byte[] lineBytes = new byte[used - lastLine - 1];
                            Marshal.Copy(OffsetPointer(buffer, lastLine + 1), lineBytes, 0, lineBytes.Length);
                            string lineText = Encoding.ASCII.GetString(lineBytes, 0, lineBytes.Length);
                            if (string.Compare(lineText, 0, tag, 0, tag.Length, true) == 0)
                            {
                                pending = false;
                            }
                        }
                    }
                    if (OnReceivingDataStream != null && !headerOnly && lineEnd != -1)
                    {
                        int dataSize = data.Length;
                        if (dataStart != 0)
                        {
                            dataSize = used - dataStart;
                        }
                        // Bytes beyond the literal are the closing parenthesis and the tagged
                        // line; they are left out of progress counts and data-stream parts.
                        if (used - lineEnd - 1 > literalSize)
                        {
                            dataSize -= used - lineEnd - 1 - literalSize;
                        }
                        if (dataSize > 0)
                        {
                            received += dataSize;
                            if (total < received)
                            {
                                total = received;
                            }
                            bool cancel = false;
                            OnReceivingDataStream(this, info, received, total, ref cancel);
                            if (cancel)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    if (OnReceiveResponse != null && lineEnd != -1)
                    {
                        int partSize = data.Length;
                        if (dataStart != 0)
                        {
                            partSize = used - dataStart;
                        }
                        if (used - lineEnd - 1 > literalSize)
                        {
                            partSize -= used - lineEnd - 1 - literalSize;
                        }
                        if (partSize > 0)
                        {
                            byte[] part = new byte[partSize];
                            if (dataStart != 0)
                            {
                                Marshal.Copy(OffsetPointer(buffer, dataStart), part, 0, partSize);
                            }
                            else
                            {
                                Marshal.Copy(OffsetPointer(buffer, used - data.Length), part, 0, partSize);
                            }
                            bool cancel = false;
                            OnReceiveResponse(this, part, true, ref cancel);
                            if (cancel)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                        if (!pending)
                        {
                            // Those trailing bytes are logged and passed to OnReceiveResponse as
                            // an ordinary response, not as data-stream bytes.
                            partSize = used - lineEnd - 1 - literalSize;
                            m_conversation.Append(string.Format("[Data Stream {0}]\r\n", literalSize));
                            WriteLog(string.Format("[Data Stream {0}]\r\n", literalSize));
                            if (partSize > 0)
                            {
                                byte[] trailer = new byte[partSize];
                                Marshal.Copy(OffsetPointer(buffer, lineEnd + 1 + literalSize), trailer, 0, partSize);
                                bool cancel = false;
                                string trailerText = Encoding.ASCII.GetString(trailer, 0, trailer.Length);
                                m_conversation.Append(trailerText);
                                WriteLog(trailerText);
                                OnReceiveResponse(this, trailer, false, ref cancel);
                                if (cancel)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                    }
                    if (!pending)
                    {
                        break;
                    }
                    data = Receive();
                }
                int resultSize = used - (lineEnd + 1);
                if (resultSize < 0)
                {
                    resultSize = 0;
                }
                // The result is the bytes after the first line, capped at the literal size.
                // Example: 120 literal bytes followed by ")\r\nA0012 OK\r\n" return 120 bytes.
                if (resultSize > literalSize)
                {
                    resultSize = literalSize;
                }
                byte[] result = new byte[resultSize];
                Marshal.Copy(OffsetPointer(buffer, lineEnd + 1), result, 0, result.Length);
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
                m_receivingData = false;
                return result;
            }
            catch (Exception ex)
            {
                // On failure the buffer is freed and, when it was allocated, m_receivingData is
                // cleared, so later commands log normally before the exception is rethrown.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    m_receivingData = false;
                }
                throw ex;
            }
        }

        /// <summary>
        /// Downloads the full message, sets info.Size to the length actually received, and parses
        /// it into a Mail created with this client's license code.
        /// </summary>
        public Mail GetMail(MailInfo info)
        {
            Mail mail = new Mail(m_licenseCode);
            byte[] data = RetrieveMail(info, false);
            info.Size = data.Length;
            mail.Load(data);
            return mail;
        }

        /// <summary>
        /// Returns the raw header bytes from RetrieveMail without parsing them.
        /// </summary>
        public byte[] GetMailHeader(MailInfo info)
        {
            return RetrieveMail(info, true);
        }

        /// <summary>
        /// Last command text assigned before sending; each command method overwrites it.
        /// </summary>
        public string PreviousCommand
        {
            get { return m_previousCommand; }
            set { m_previousCommand = value; }
        }

        /// <summary>
        /// Every handler signature carries cancel by reference; setting it to true makes the
        /// raising method throw ClientTerminatedException.
        /// </summary>
        public delegate void OnAuthorizedEventHandler(object sender, ref bool cancel);
        public delegate void OnConnectedEventHandler(object sender, ref bool cancel);
        public delegate void OnIdleEventHandler(object sender, ref bool cancel);
        public delegate void OnQuitEventHandler(object sender, ref bool cancel);
        /// <summary>
        /// dataStream is true for pieces of a message body or an APPEND literal, and false for
        /// status lines, trailers and other responses.
        /// </summary>
        public delegate void OnReceiveResponseEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);
        public delegate void OnReceivingDataStreamEventHandler(object sender, MailInfo info, int received, int total, ref bool cancel);
        public delegate void OnSecuringEventHandler(object sender, ref bool cancel);
        public delegate void OnSendCommandEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);
        public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);
    }
}
