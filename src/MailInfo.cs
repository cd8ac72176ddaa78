/*
 * Carries one message's index, size and UIDL, which any caller can read and set. The IMAP4 flags
 * default to "()" and can be set only from within the assembly or derived classes.
 */
using System;

namespace EAGetMail
{
	/// <summary>
	/// MailInfo object, defines the basical information of email
	/// </summary>
	public class MailInfo
	{
		private int m_index = 0;
		private int m_size = 0;
		private string m_uidl = "";
		protected internal string m_imap4flags = "()";

		public MailInfo()
		{
		}

		public string UIDL
		{
			get
			{
				return m_uidl;
			}
			set
			{
				m_uidl = value;
			}
		}

		public int Index{
			get{
				return m_index;
			}
			set{
				m_index = value;
			}
		}

		public int Size{
			get{
				return m_size;
			}
			set{
				m_size = value;
			}
		}

        public string IMAP4MailFlags
        {
            get
            {
                return m_imap4flags;
            }
        }        
	}
}
