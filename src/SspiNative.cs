/*
 * Declares the constants, structure layouts and entry points needed to drive the Windows SSPI from
 * managed code. In the usual sequence, a caller gets a credential handle with
 * AcquireCredentialsHandleW and calls InitializeSecurityContextW in a loop while it returns
 * SEC_I_CONTINUE_NEEDED, exchanging tokens with the server. It then queries StreamSizes and wraps
 * and unwraps traffic with EncryptMessage and DecryptMessage. Strings and structures are passed as
 * IntPtr, so callers marshal and free that memory themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace EAGetMail
{
    /// <summary>
    /// P/Invoke declarations of the Windows security support provider interface (secur32.dll),
    /// used for SSL/TLS (Schannel) and NTLM.
    /// </summary>
    internal sealed class SspiNative
    {
        private const string Library = "secur32.dll";

        public const int SEC_E_OK = 0;
        /// <summary>
        /// Informational codes are positive and mean the call succeeded but more steps remain;
        /// error codes have the high bit set and so read as negative ints.
        /// </summary>
        public const int SEC_I_CONTINUE_NEEDED = 0x00090312;
        public const int SEC_I_COMPLETE_NEEDED = 0x00090313;
        public const int SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;
        public const int SEC_I_INCOMPLETE_CREDENTIALS = 0x00090320;
        /// <summary>
        /// unchecked is required because the value exceeds int.MaxValue; this status means more
        /// received bytes are needed before the call can go on.
        /// </summary>
        public const int SEC_E_INCOMPLETE_MESSAGE = unchecked((int)0x80090318);

        /// <summary>
        /// These are OR-ed into contextRequest; with ISC_REQ_ALLOCATE_MEMORY the package allocates
        /// output tokens, which must be released with FreeContextBuffer.
        /// </summary>
        public const uint ISC_REQ_REPLAY_DETECT = 0x00000004;
        public const uint ISC_REQ_SEQUENCE_DETECT = 0x00000008;
        public const uint ISC_REQ_CONFIDENTIALITY = 0x00000010;
        public const uint ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
        public const uint ISC_REQ_EXTENDED_ERROR = 0x00004000;
        public const uint ISC_REQ_STREAM = 0x00008000;

        public const uint SECBUFFER_VERSION = 0;
        /// <summary>
        /// For DecryptMessage on a stream context, one DATA buffer holds the received bytes and
        /// three EMPTY buffers take the results; an EXTRA buffer afterwards marks bytes of the next
        /// record, which must be kept for the next call.
        /// </summary>
        public const uint SECBUFFER_EMPTY = 0;
        public const uint SECBUFFER_DATA = 1;
        public const uint SECBUFFER_TOKEN = 2;
        public const uint SECBUFFER_EXTRA = 5;
        public const uint SECBUFFER_STREAM_TRAILER = 6;
        public const uint SECBUFFER_STREAM_HEADER = 7;

        public const uint SECPKG_CRED_OUTBOUND = 2;
        public const uint SECURITY_NATIVE_DREP = 0x10;
        public const uint SECPKG_ATTR_STREAM_SIZES = 4;
        public const uint SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

        public const uint SCHANNEL_CRED_VERSION = 4;
        public const uint SP_PROT_TLS1_CLIENT = 0x00000080;
        public const uint SCH_CRED_NO_DEFAULT_CREDS = 0x00000010;
        public const uint SCH_CRED_AUTO_CRED_VALIDATION = 0x00000020;
        public const uint CALG_RSA_KEYX = 0x0000a400;
        public const string UNISP_NAME = "Microsoft Unified Security Protocol Provider";

        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityHandle
        {
            /// <summary>
            /// Two pointer-sized words, so the layout matches the native handle in both 32-bit and
            /// 64-bit processes.
            /// </summary>
            public IntPtr Lower;
            public IntPtr Upper;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityBuffer
        {
            /// <summary>
            /// Size is in bytes, and the field order matches the native entry, so an array of these
            /// in unmanaged memory can be referenced by SecurityBufferDescriptor.Buffers.
            /// </summary>
            public uint Size;
            public uint Type;
            public IntPtr Pointer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityBufferDescriptor
        {
            public uint Version;
            public uint Count;
            public IntPtr Buffers;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityPackageInfo
        {
            public uint Capabilities;
            public ushort Version;
            public ushort RpcId;
            /// <summary>
            /// MaxToken is the largest token the package produces, which sets the size of output
            /// token buffers; the structure returned by QuerySecurityPackageInfoW is released with
            /// FreeContextBuffer.
            /// </summary>
            public uint MaxToken;
            public IntPtr Name;
            public IntPtr Comment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct StreamSizes
        {
            public uint Header;
            public uint Trailer;
            /// <summary>
            /// An encrypted record is Header bytes, at most MaximumMessage data bytes and Trailer
            /// bytes, so EncryptMessage takes STREAM_HEADER, DATA and STREAM_TRAILER buffers of
            /// those sizes; longer data must be split.
            /// </summary>
            public uint MaximumMessage;
            public uint Buffers;
            public uint BlockSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct AuthIdentity
        {
            public IntPtr User;
            /// <summary>
            /// Lengths count characters without the terminator; with Flags set to
            /// SEC_WINNT_AUTH_IDENTITY_UNICODE, the three pointers are read as UTF-16.
            /// </summary>
            public uint UserLength;
            public IntPtr Domain;
            public uint DomainLength;
            public IntPtr Password;
            public uint PasswordLength;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SchannelCredential
        {
            public uint Version;
            public uint CredentialCount;
            public IntPtr Credentials;
            public IntPtr RootStore;
            public uint MapperCount;
            public IntPtr Mappers;
            /// <summary>
            /// SupportedAlgs points to SupportedAlgCount algorithm identifiers such as
            /// CALG_RSA_KEYX; EnabledProtocols takes SP_PROT values, Flags takes SCH_CRED values,
            /// and Version is SCHANNEL_CRED_VERSION.
            /// </summary>
            public uint SupportedAlgCount;
            public IntPtr SupportedAlgs;
            public uint EnabledProtocols;
            public uint MinimumCipherStrength;
            public uint MaximumCipherStrength;
            public uint SessionLifespan;
            public uint Flags;
            public uint CredentialFormat;
        }

        public struct CredentialContext
        {
            public SecurityHandle Credentials;
            public SecurityHandle Context;
            public bool Initialized;
            public bool HasCredentials;
            public bool HasContext;
        }

        [DllImport(Library, EntryPoint = "AcquireCredentialsHandleW")]
        public static extern int AcquireCredentialsHandleW(IntPtr principal, IntPtr package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecurityHandle credential, IntPtr expiry);

        [DllImport(Library, EntryPoint = "AcquireCredentialsHandleW")]
        public static extern int AcquireCredentialsHandleFNW(IntPtr principal, IntPtr package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecurityHandle credential, IntPtr expiry);

        /// <summary>
        /// context is IntPtr.Zero on the first call and a pointer to the returned handle
        /// afterwards; input carries the server's token, both reserved arguments are 0, and
        /// targetDataRep is SECURITY_NATIVE_DREP.
        /// </summary>
        [DllImport(Library, EntryPoint = "InitializeSecurityContextW")]
        public static extern int InitializeSecurityContextW(ref SecurityHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport(Library, EntryPoint = "InitializeSecurityContextW")]
        public static extern int InitializeSecurityContextFNW(ref SecurityHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        /// <summary>
        /// Called when InitializeSecurityContextW returns SEC_I_COMPLETE_NEEDED or
        /// SEC_I_COMPLETE_AND_CONTINUE, before the token is sent.
        /// </summary>
        [DllImport(Library, EntryPoint = "CompleteAuthToken")]
        public static extern int CompleteAuthToken(ref SecurityHandle context, IntPtr token);

        [DllImport(Library, EntryPoint = "CompleteAuthToken")]
        public static extern int CompleteAuthTokenFN(ref SecurityHandle context, IntPtr token);

        [DllImport(Library, EntryPoint = "QuerySecurityPackageInfoW")]
        public static extern int QuerySecurityPackageInfoW(IntPtr packageName, ref IntPtr packageInfo);

        /// <summary>
        /// With SECPKG_ATTR_STREAM_SIZES, buffer must point to unmanaged memory the size of
        /// StreamSizes, which the call fills.
        /// </summary>
        [DllImport(Library, EntryPoint = "QueryContextAttributesW")]
        public static extern int QueryContextAttributes(ref SecurityHandle context, uint attribute, IntPtr buffer);

        [DllImport(Library, EntryPoint = "EncryptMessage")]
        public static extern int EncryptMessage(ref SecurityHandle context, uint quality, ref SecurityBufferDescriptor message, uint sequence);

        [DllImport(Library, EntryPoint = "EncryptMessage")]
        public static extern int EncryptMessageDefault(ref SecurityHandle context, uint quality, ref SecurityBufferDescriptor message, uint sequence);

        [DllImport(Library, EntryPoint = "DecryptMessage")]
        public static extern int DecryptMessage(ref SecurityHandle context, ref SecurityBufferDescriptor message, uint sequence, ref uint quality);

        [DllImport(Library, EntryPoint = "DecryptMessage")]
        public static extern int DecryptMessageDefault(ref SecurityHandle context, ref SecurityBufferDescriptor message, uint sequence, ref uint quality);

        [DllImport(Library, EntryPoint = "FreeContextBuffer")]
        public static extern int FreeContextBuffer(IntPtr buffer);

        /// <summary>
        /// Delete the context before freeing the credentials it was created from.
        /// </summary>
        [DllImport(Library, EntryPoint = "DeleteSecurityContext")]
        public static extern int DeleteSecurityContext(ref SecurityHandle context);

        [DllImport(Library, EntryPoint = "FreeCredentialsHandle")]
        public static extern int FreeCredentialsHandle(ref SecurityHandle credential);
    }
}
