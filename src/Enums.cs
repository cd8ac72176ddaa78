/*
 * Public value sets for mail options: priority, body parts, secure connection mode, header
 * encoding, authentication, retrieval protocol, proxy protocol and report kind.
 */
namespace EAGetMail
{
    public enum MailPriority
    {
        Normal, High, Low
    }

    public enum BodyTextFormat
    {
        NoBodyText    = 0,
        TextBodyOnly  = 1,
        HtmlBodyOnly  = 2,
        /// <summary>
        /// Equals TextBodyOnly | HtmlBodyOnly (1 | 2), though the enum is not marked as flags.
        /// </summary>
        TextAndHtmlBody = 3
    }
    
    public enum SSLConnectType
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of 0 matches no named member.
        /// </summary>
        ConnectSSLAuto = 1, ConnectSSL = 2, ConnectTLS = 3
    }

    public enum HeaderEncodingType
    {        
        EncodingAuto = 0, EncodingQuotedPrintable = 1, EncodingBase64 = 2, EncodingNone = 3
    }

    public enum ServerAuthType
    {
        AuthLogin, AuthCRAM5, AuthNTLM
    }

    public enum ServerProtocol
    {
        Pop3, Imap4
    }

    public enum SocksProxyProtocol
    {
        Socks4, Socks5, Http
    }

    public enum DeliveryReportType
    {
        FailureReport, DeliveryReceipt, ReadReceipt
    }    
}
