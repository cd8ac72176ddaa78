namespace EAGetMail
{
	class ReservedHolder
	{
		public ReservedHolder()
		{
		}
	}

    enum TransferEncodingType
    {
        EncodingPlain = 0,
        EncodingUnset = 1,
        EncodingQuotedPrintable = 2,
        EncodingBase64 = 3
    }

    enum AuthState
    {
        Idle = 0,
        Pending = 1,
        Completed = 2
    }

    enum ProxyMode
    {
        ProxyNone = 0,
        ProxyManual = 1,
        ProxyAuto = 2
    }
}
