/*
 * Declares the native crypto entry points in crypt32.dll and advapi32.dll, the sequential-layout
 * structs they are called with, and a small set of mail signature operations built on them. Only
 * VerifyDetachedSignature does real work. It copies the signed body of a Mail and its last
 * attachment into unmanaged memory, passes both to CryptVerifyDetachedMessageSignature, and wraps
 * the returned signer context in a Certificate. The signing, encryption, decryption and
 * signer-lookup entry points all throw NotSupportedException. The instance fields form a fill
 * buffer that OnStreamOutput appends to, in the shape of the ReadCallback delegate.
 */
namespace EAGetMail
{
	using System;
	using System.Net.Sockets;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Security.Cryptography;

	internal class CryptoInterop 
	{

		/// <summary>
		/// Destination for chunks written by OnStreamOutput; bufferSize is its usable capacity and
		/// bufferOffset is the next free index, which only grows.
		/// </summary>
		private byte[] buffer;
		private uint bufferSize = 0;
		private uint bufferOffset = 0;


        /// <summary>
        /// Encoding-type flag values passed as plain UInt32 arguments or struct fields to the
        /// crypt32 calls below.
        /// </summary>
        public static readonly UInt32 AsnEncodingType = 0x00000001;
        public static readonly UInt32 Pkcs7EncodingType = 0x00000002;

        public static readonly UInt32 CRYPT_MACHINE_KEYSET = 0x00000020;
        public static readonly UInt32 CRYPT_USER_KEYSET = 0x00001000;

        public static readonly UInt32 CertStoreFlagOne = 0x0000001;
        public static readonly UInt32 CertStoreFlagTwo = 0x0000002;

        /// <summary>
        /// Field order and widths must stay as declared, because the struct is marshaled by
        /// position into native memory; StructSize is filled from Marshal.SizeOf just before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DetachedVerifyParams
        {
            public UInt32 StructSize;
            public UInt32 Flags;
            public IntPtr CertificatesPointer;
            public IntPtr ExtraPointer;
            public IntPtr AuxiliaryPointer;
        }

		[StructLayout(LayoutKind.Sequential)]
		public struct ContextInfo
		{
			public UInt32 ByteCount;
			public IntPtr DataPointer;
			public UInt32 EncodingType;
			public UInt32 Reserved;
		}

		/// <summary>
		/// VerifyDetachedSignature ORs this flag with SilentFlag into DetachedVerifyParams.Flags.
		/// </summary>
		public static readonly UInt32 ProviderFlag = 0x00000001;

		public static readonly UInt32 SilentFlag = 0x00010000;

		public static string Md5Oid = "1.2.840.113549.2.5";

		public static readonly UInt32 NotFoundErrorCode = 0x80092004;
		public static readonly UInt32 BadFormatErrorCode = 0x8009200c;

		public static readonly UInt32 KeyProviderPropertyId = 0x00000011;
        public static readonly UInt32 KeyProviderInfoId = 0x00000013;
        public static readonly UInt32 AlgorithmParamsFlag = 0x00000002;


		/// <summary>
		/// Name is marshaled as an ANSI string pointer even though CharSet is Auto, because the
		/// explicit MarshalAs on the field takes precedence.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct NamedSetting
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string Name;
			public bool IsEnabled;
			public DataBlob BlobValue;
		}


		/// <summary>
		/// Every import sets SetLastError, so after a failed call Marshal.GetLastWin32Error, and
		/// thus GetLastError and Win32Exception, can read the native failure code. The parameter
		/// names carry no meaning of their own; the native signature fixes what each position
		/// expects.
		/// </summary>
		[DllImport("crypt32.dll", CharSet = CharSet.Auto , SetLastError = true )]
		public static extern bool CertGetCertificateContextProperty(IntPtr p0, uint p1, IntPtr p2, ref UInt32 p3); 

		[DllImport("crypt32.dll", CharSet = CharSet.Auto , SetLastError = true)]
		public static extern bool CertSetCertificateContextProperty(IntPtr p0 ,uint p1, uint p2, IntPtr p3);

		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr PFXImportCertStore(ref DataBlob p0, IntPtr password, UInt32 p2);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CertCloseStore(IntPtr p0, UInt32 p1);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CertCreateCertificateContext(UInt32 p0, IntPtr p1, UInt32 p2);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CertFindCertificateInStore(IntPtr p0, UInt32 p1, UInt32 p2, UInt32 p3, IntPtr p4, IntPtr p5);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CertFreeCertificateContext(IntPtr p0);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CertDuplicateCertificateContext(IntPtr p0);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CertOpenStore(IntPtr p0, UInt32 p1, IntPtr p2, UInt32 p3, IntPtr p4);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CertAddCertificateContextToStore( IntPtr p0, IntPtr p1, UInt32 p2, ref IntPtr p3);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptSignMessage(ref SignMessageParams p0, bool p1, UInt32 p2, IntPtr[] p3, UInt32[] p4, IntPtr p5, ref UInt32 p6);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptEncryptMessage(ref EncryptMessageParams p0, UInt32 p1, IntPtr[] p2, IntPtr p3, UInt32 p4, IntPtr p5, ref UInt32 p6);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptDecryptMessage(ref DecryptParams p0, IntPtr p1, UInt32 p2, IntPtr p3, ref UInt32 p4, IntPtr p5);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptVerifyMessageSignature(ref DetachedVerifyParams p0, UInt32 p1, IntPtr p2, UInt32 p3, IntPtr p4, ref UInt32 p5, ref IntPtr p6);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptVerifyDetachedMessageSignature(ref DetachedVerifyParams p0, UInt32 p1, IntPtr p2, UInt32 p3, UInt32 p4, IntPtr p5, IntPtr p6, ref IntPtr p7);
		
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireContextA(ref IntPtr p0, string p1, string p2, UInt32 p3, UInt32 p4);
		
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptReleaseContext(IntPtr p0, UInt32 p1);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptEncodeObject(uint p0, IntPtr p1, IntPtr p2, IntPtr p3, ref uint p4);
		
		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptDecodeObject(UInt32 p0, IntPtr p1, IntPtr p2, UInt32 p3, UInt32 p4, IntPtr p5, ref UInt32 p6);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CryptMsgOpenToDecode(uint p0, uint p1, uint p2, IntPtr p3, IntPtr p4, ref DecodeMessageParams p5);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgClose(IntPtr p0);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgUpdate(IntPtr p0, byte[] p1, uint p2, bool p3);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgGetParam(IntPtr p0, uint p1, uint p2, IntPtr p3, ref uint p4);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgControl( IntPtr p0, uint p1, uint p2, IntPtr p3 );
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireCertificatePrivateKey(IntPtr p0, uint p1, IntPtr p2, ref IntPtr p3, ref uint p4, ref bool p5);
		
		[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CertGetSubjectCertificateFromStore( IntPtr p0, uint p1, IntPtr pCertId);

		/// <summary>
		/// DataBlob carries an unsigned size and ByteBlob a signed length; both pair a byte count
		/// with a pointer to unmanaged data and have the same layout on the native side.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DataBlob
		{
			public UInt32 Size;
			public IntPtr Data;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct ByteBlob
		{
			public Int32 Length;
			public IntPtr Data;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct AlgorithmInfo
		{
			public IntPtr ObjIdPointer;
			public UInt32 ParamCount;
			public IntPtr ParamsPointer;
		};

		/// <summary>
		/// Matches the shape of OnStreamOutput: a context pointer, a data pointer, a byte count and
		/// a final-chunk flag, returning whether to continue.
		/// </summary>
		public delegate bool ReadCallback(IntPtr p0, IntPtr p1, Int32 p2, bool p3);

		/// <summary>
		/// Callback is a managed delegate marshaled as a function pointer, so the delegate object
		/// must stay referenced for as long as native code may call it, or the garbage collector
		/// can reclaim it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DecodeMessageParams
		{
			public Int32 Version;
			public ReadCallback Callback;
			public IntPtr StreamInfo;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct AlgorithmIdentifier
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string Oid;
			public ByteBlob Parameters;
		};


		/// <summary>
		/// The embedded AlgorithmIdentifier structs are laid out inline, so adding, removing or
		/// reordering any field shifts every offset after it and breaks the native call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SignMessageParams
		{
			public UInt32 StructSize;
			public UInt32 EncodingType;
			public IntPtr SigningCertPointer;
			public AlgorithmIdentifier HashAlgorithm;
			public IntPtr HashAuxInfo;
			public UInt32 CertCount;
			public IntPtr CertsPointer;
			public UInt32 AuthAttrCount;
			public IntPtr AuthAttrsPointer;
			public UInt32 UnauthAttrCount;
			public IntPtr UnauthAttrsPointer;
			public UInt32 ExtraFlags;
			public IntPtr SignerArrayPointer;
			public UInt32 Reserved;
			public UInt32 Padding;
			public AlgorithmIdentifier AuthAlgorithm;
			public IntPtr AuthAlgorithmPointer;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct EncryptMessageParams
		{
			public UInt32 StructSize;
			public UInt32 EncodingType;
			public IntPtr CertsPointer;
			public AlgorithmIdentifier ContentAlgorithm;
			public IntPtr ContentAlgorithmParams;
			public UInt32 CertCount;
			public UInt32 Flags;
		};
		
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DecryptParams
		{
			public UInt32 StructSize;
			public UInt32 EncodingType;
			public UInt32 Flags;
			public IntPtr CertStorePointer;
			public UInt32 ResultIndex;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertStoreInfo
		{
			public IntPtr StorePointer;
			public IntPtr ProviderPointer;
			public UInt32 EncodingType;
			public UInt32 Flags;
			public UInt32 ContextCount;
			public IntPtr ContextPointer;
			public UInt32 ReservedFlags;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertNameValue
		{
			public Int32 ValueType;
			public IntPtr ValuePointer;
			public UInt32 ValueLength;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DateRange
		{
			public UInt32 DateLow;
			public UInt32 DateHigh;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertPair
		{
			public AlgorithmIdentifier Key;
			public CertNameValue Value;
		};


		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertProviderInfo
		{
			public UInt32 StructSize;
			public IntPtr ProviderName;
			public UInt32 ProviderType;
			public IntPtr ContainerName;
			public IntPtr ReservedPointer;
		};

		
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertificateInfo
		{
			public UInt32 Version;
			public ByteBlob SerialNumber;
			public AlgorithmIdentifier SignatureAlgorithm;
			public ByteBlob Issuer;
			public DateRange NotBefore;
			public DateRange NotAfter;
			public ByteBlob Subject;
			public CertPair PublicKeyInfo;
			public CertNameValue IssuerUniqueId;
			public CertNameValue SubjectUniqueId;
			public UInt32 ExtensionCount;
			public IntPtr ExtensionsPointer;
		}

        /// <summary>
        /// Reads the error saved by the runtime for the most recent P/Invoke that set SetLastError,
        /// not the live thread value, which other runtime work may already have overwritten.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

		/// <summary>
		/// Appends one chunk to buffer at bufferOffset and advances the offset. It returns true in
		/// every branch, so the caller is never asked to stop.
		/// </summary>
		private Boolean OnStreamOutput(IntPtr arg, IntPtr data, int length, Boolean final)
		{
			// A chunk is skipped, not split, when it would reach the last byte of the buffer. For
			// example, with bufferSize 100 and bufferOffset 90, a 9-byte chunk gives 99 >= 99 and
			// is dropped, while an 8-byte chunk is copied.
			if (bufferOffset + length >= bufferSize - 1)
			{
				return true;
			}

			// An empty chunk changes nothing, so it returns before the copy.
			if (length==0)
			{
				return true;
			}

			Marshal.Copy(data, buffer, (int)bufferOffset, length);

			bufferOffset += (uint)length;
			
			return true;
		}

		/// <summary>
		/// This and the other throwing members keep the same signatures as the working operations,
		/// so callers compile unchanged and fail only when called.
		/// </summary>
		protected internal static Certificate GetSignerCertificate(Mail mail)
		{
			throw new NotSupportedException("Message digital signature is not supported in .NET Compact Framework!");
		}

		/// <summary>
		/// Adds a byte offset to a pointer using 32-bit arithmetic when IntPtr is 4 bytes and
		/// 64-bit otherwise. For example, 0x1000 plus 16 gives 0x1010 on either path.
		/// </summary>
		private static IntPtr OffsetPointer(IntPtr pointer, int offset)
		{
			int address;
			if( Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(Int32)) )
			{
				address = pointer.ToInt32() + offset;
				return new IntPtr(address);
			}

			long longAddress;
			longAddress = pointer.ToInt64() + offset;
			return new IntPtr(longAddress);
		}

		/// <summary>
		/// Checks the signature of a message whose signature is carried as its final attachment,
		/// and returns the signer's certificate or throws.
		/// </summary>
		protected internal static Certificate VerifyDetachedSignature(Mail mail)
		{
			Attachment[] attachments = mail.Attachments;
			
			// A signed message needs at least one attachment to hold the signature, so an empty
			// list is rejected before indexing.
			if (attachments.Length == 0)
			{
				throw new Exception("Invalid message signature");
			}
			
			// The last attachment is taken as the signature blob, and its m_startIndex also marks
			// where the signed content ends.
			Attachment signature = attachments[attachments.Length-1];
			
			MailBuffer part = (MailBuffer)mail.Content;
			
			// The line at firstPartStart is skipped, and the signed content starts on the line
			// after it; if there is no next line, the content starts at that position itself.
			part = MailBuffer.Advance(part, mail.firstPartStart);
			
			int contentStart = part.Index;
			
			MailBuffer nextPart = part.NextLine();
			if (nextPart != null)
			{
				contentStart = nextPart.Index;
			}
			

			// Content runs from contentStart up to the signature part, minus two trailing bytes
			// when there are more than two. For example, contentStart 120 and m_startIndex 520
			// give 400 bytes, trimmed to 398.
			int contentLength = signature.m_startIndex - contentStart;
			
			if (contentLength > 2)
			{
				contentLength -= 2;
			}
			
			// The native call takes parallel arrays of content pointers and lengths. Room for two
			// entries is allocated, but only the first slot of each is filled, matching
			// contentCount of 1.
			IntPtr contentPointers = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr lengthPointers = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr contentData = Marshal.AllocHGlobal(contentLength);
			
			Marshal.Copy(mail.Content, contentStart, contentData, contentLength);
			
			Marshal.WriteIntPtr(contentPointers, contentData);
			// Lengths are written as 32-bit values, matching the native DWORD length array, even
			// though the slots are pointer-sized.
			Marshal.WriteInt32(lengthPointers, contentLength);
						
			byte[] signatureBytes = signature.Content;
			
			uint signatureLength = (uint)signatureBytes.Length;
			
			IntPtr signaturePointer = Marshal.AllocHGlobal(signatureBytes.Length);
			
			Marshal.Copy(signatureBytes, 0, signaturePointer, signatureBytes.Length);
				
			uint contentCount = 1;
			IntPtr signerCert = IntPtr.Zero;
			bool verified = false;
			
			DetachedVerifyParams verifyParams = new DetachedVerifyParams(); 
			verifyParams.StructSize = (uint)Marshal.SizeOf(verifyParams);
			// No certificate store or callback pointers are supplied, so the signer certificate
			// has to come from the signature blob itself.
			verifyParams.Flags = ProviderFlag | SilentFlag;
			verifyParams.CertificatesPointer = IntPtr.Zero;
			verifyParams.ExtraPointer = IntPtr.Zero;
			verifyParams.AuxiliaryPointer = IntPtr.Zero;
			
			// On success the API writes the signer's certificate context into signerCert; the
			// content bytes are read from the unmanaged copies made above.
			verified = CryptVerifyDetachedMessageSignature(ref verifyParams, 0, signaturePointer, 
				                                signatureLength,
				                                contentCount, contentPointers, lengthPointers, ref signerCert);
			
			// All four unmanaged blocks are released before the result is checked, so a
			// verification failure does not skip this cleanup.
			Marshal.FreeHGlobal(signaturePointer);
			Marshal.FreeHGlobal(contentPointers);
			Marshal.FreeHGlobal(lengthPointers);
			Marshal.FreeHGlobal(contentData);
			

			// Win32Exception built with no arguments takes its code from the last Win32 error.
			if (!verified)
			{
				throw new Win32Exception();
			}
			
			// The Certificate takes over the native context handle in m_hCertContext; this method
			// does not free it.
			Certificate certificate = new Certificate();
			certificate.m_hCertContext = signerCert;
			
			return certificate;
		}

		/// <summary>
		/// Instance-level counterpart of the static throwing members; it never reads its arguments.
		/// </summary>
		protected internal byte[] SignMessage(Mail mail, Certificate certificate, byte[] content)
		{
			throw new NotSupportedException("Message digital signature is not supported in .NET Compact Framework!");
		}

		protected internal static byte[] DecryptMessage(Mail mail, IntPtr certStore, byte[] content)
		{
			throw new NotSupportedException("Message digital signature is not supported in .NET Compact Framework!");
		}

		protected internal static byte[] EncryptMessage(IntPtr[] certificates, byte[] content, string algorithm)
		{
			throw new NotSupportedException("Message digital signature is not supported in .NET Compact Framework!");
		}

		public static byte[] EncryptData(IntPtr certificate, byte[] content, string algorithm)
		{
			throw new NotSupportedException("Message digital signature is not supported in .NET Compact Framework!");
		}

    }
}
