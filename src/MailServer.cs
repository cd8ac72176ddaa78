/*
 * Holds the settings that a mail client reads to reach a POP3 or IMAP4 account: the host, the
 * credentials, the port, the SSL choice and mode, the login method and an optional SOCKS proxy.
 * The constructor sets the protocol through the Protocol setter, so each new instance starts on
 * that protocol's default port. Anything that changes Port must therefore run after the protocol
 * is set. Copy gives an independent snapshot, and ToConversationString gives a description for the
 * log.
 */
using System;

namespace EAGetMail
{
    /// <summary>
    /// The POP3 or IMAP4 server to connect to, with the account, the security and the proxy to use.
    /// </summary>
    public class MailServer
    {
        private string m_server = "";
        private string m_user = "";
        private string m_password = "";
        private ServerProtocol m_protocol = ServerProtocol.Pop3;
        /// <summary>
        /// 110 matches the initial Pop3 protocol; the constructor overwrites it through Protocol.
        /// </summary>
        private int m_port = 110;
        private bool m_sslConnection = false;
        private SSLConnectType m_sslType = SSLConnectType.ConnectSSLAuto;
        private ServerAuthType m_authType = ServerAuthType.AuthLogin;
        private string m_socksProxyServer = "";
        private int m_socksProxyPort = 1080;
        private string m_socksProxyUser = "";
        private string m_socksProxyPassword = "";
        private SocksProxyProtocol m_proxyProtocol = SocksProxyProtocol.Socks5;

        public MailServer(string server, string user, string password, ServerProtocol protocol)
        {
            m_server = server;
            m_user = user;
            m_password = password;
            // Assigned through the property rather than the field so that m_port follows the
            // protocol, e.g. Imap4 gives 143.
            Protocol = protocol;
        }

        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        public string User
        {
            get { return m_user; }
            set { m_user = value; }
        }

        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// Gets or sets the protocol; setting it sets Port to the protocol's port (110 or 143).
        /// </summary>
        public ServerProtocol Protocol
        {
            get { return m_protocol; }
            // A Port set before a protocol change is lost, so callers such as Program.Main set
            // Port after construction; the SSLConnection setter never touches the port, so an SSL
            // port has to be set explicitly.
            set
            {
                m_protocol = value;
                m_port = (value == ServerProtocol.Imap4) ? 143 : 110;
            }
        }

        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        public bool SSLConnection
        {
            get { return m_sslConnection; }
            set { m_sslConnection = value; }
        }

        public SSLConnectType SSLType
        {
            get { return m_sslType; }
            set { m_sslType = value; }
        }

        public ServerAuthType AuthType
        {
            get { return m_authType; }
            set { m_authType = value; }
        }

        /// <summary>
        /// Gets or sets the proxy server; empty: no proxy.
        /// </summary>
        public string SocksProxyServer
        {
            get { return m_socksProxyServer; }
            set { m_socksProxyServer = value; }
        }

        public int SocksProxyPort
        {
            get { return m_socksProxyPort; }
            set { m_socksProxyPort = value; }
        }

        public string SocksProxyUser
        {
            get { return m_socksProxyUser; }
            set { m_socksProxyUser = value; }
        }

        public string SocksProxyPassword
        {
            get { return m_socksProxyPassword; }
            set { m_socksProxyPassword = value; }
        }

        public SocksProxyProtocol ProxyProtocol
        {
            get { return m_proxyProtocol; }
            set { m_proxyProtocol = value; }
        }

        public MailServer Copy()
        {
            // A shallow clone that is still independent: every field is a string, int, bool or
            // enum, and strings are immutable, so changing the copy cannot alter this instance.
            return (MailServer)MemberwiseClone();
        }

        /// <summary>
        /// The server as the conversation log shows it, without the password.
        /// </summary>
        public string ToConversationString()
        {
            // For example, Pop3 on port 110 gives "Pop3 server: <host>, port: 110, user: <user>";
            // neither the password nor the proxy credentials are written.
            string text = String.Format("{0} server: {1}, port: {2}, user: {3}", m_protocol, m_server, m_port, m_user);
            // Proxy details are appended only when a proxy host is set, since an empty
            // SocksProxyServer means no proxy.
            if (m_socksProxyServer.Length > 0)
            {
                text += String.Format(", {0} proxy: {1}, port: {2}", m_proxyProtocol, m_socksProxyServer, m_socksProxyPort);
            }
            return text;
        }
    }
}
