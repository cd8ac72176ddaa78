using System;

namespace EAGetMail
{
    /// <summary>
    /// The mail server refused a command; the message is the server's response.
    /// </summary>
    public class MailServerException : Exception
    {
        private string m_errorCode = "";

        public MailServerException(string errorCode, string message) : base(message)
        {
            m_errorCode = errorCode;
        }

        public string ErrorCode
        {
            get { return m_errorCode; }
        }
    }

    /// <summary>
    /// An event handler cancelled the session.
    /// </summary>
    public class ClientTerminatedException : Exception
    {
        public ClientTerminatedException() : base("Operation was terminated by the client.")
        {
        }
    }

    /// <summary>
    /// The proxy server refused the connection or the credentials.
    /// </summary>
    public class ProxyServerException : Exception
    {
        private int m_errorCode = 0;

        public ProxyServerException(int errorCode, string message) : base(message)
        {
            m_errorCode = errorCode;
        }

        public int ErrorCode
        {
            get { return m_errorCode; }
        }
    }
}
