/*
 * Internal value sets for transfer encoding, quoted-printable state and message-id style, plus a
 * class holding nothing beyond an empty constructor.
 */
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
        Encoding7Bit = 0,
        Encoding8Bit = 1,
        EncodingQuotedPrintable = 2,
        EncodingBase64 = 3
    }

    enum QuotedPrintableMode
    {
        Normal = 0,
        EncodingWord = 1,
        Completed = 2
    }

    enum MessageIdFormat
    {
        IDFormatNormal = 0,
        IDFormatExchange = 1,
        IDFormatOther = 2
    }
}
