using System;

namespace EAGetMail
{
    /// <summary>
    /// A certificate context (PCCERT_CONTEXT); zero until one is set.
    /// </summary>
    public class Certificate
    {
        protected internal IntPtr m_hCertContext = IntPtr.Zero;

        public IntPtr Context
        {
            get { return m_hCertContext; }
        }
    }
}
