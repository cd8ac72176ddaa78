/*
 * Holds the fields of a delivery report. Code inside the assembly fills them through the protected
 * internal fields, and callers read them through read-only properties. A field that is never set
 * keeps its default value.
 */
using System;

namespace EAGetMail
{
    /// <summary>
    /// A delivery report (bounce, delivery or read receipt), as Mail.GetReport reads it.
    /// </summary>
    public class MailReport
    {
        /// <summary>
        /// If these defaults are never overwritten, the report reads as a failure report with
        /// status "500".
        /// </summary>
        protected internal DeliveryReportType m_reportType = DeliveryReportType.FailureReport;
        protected internal string m_status = "500";
        protected internal HeaderCollection m_originalHeaders = new HeaderCollection();
        protected internal string m_originalSubject = "";
        protected internal string m_originalSender = "";
        protected internal string m_originalRecipient = "";
        protected internal string m_messageId = "";
        /// <summary>
        /// The ReportMTA property returns this field.
        /// </summary>
        protected internal string m_smtpServerAddress = "";
        /// <summary>
        /// The Response property returns this text; it stays "" unless it is set.
        /// </summary>
        protected internal string m_response = "";

        public DeliveryReportType ReportType
        {
            get { return m_reportType; }
        }

        public string Status
        {
            get { return m_status; }
        }

        public HeaderCollection OriginalHeaders
        {
            get { return m_originalHeaders; }
        }

        public string OriginalSubject
        {
            get { return m_originalSubject; }
        }

        public string OriginalSender
        {
            get { return m_originalSender; }
        }

        public string OriginalRecipient
        {
            get { return m_originalRecipient; }
        }

        public string OriginalMessageID
        {
            get { return m_messageId; }
        }

        public string ReportMTA
        {
            get { return m_smtpServerAddress; }
        }

        public string Response
        {
            get { return m_response; }
        }
    }
}
