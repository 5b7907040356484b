/*
 * Declares the PC/SC smart card calls from winscard as P/Invoke imports, along with the status
 * codes, flags and structs they exchange. A caller first gets a context from
 * SCardEstablishContext. It passes that context to SCardListReaders, SCardGetStatusChange and
 * SCardConnect, uses the card handle from SCardConnect for SCardTransmit and SCardDisconnect, and
 * finally hands the context to SCardReleaseContext. Every import returns an int status that
 * callers compare against these constants.
 */
using System.Runtime.InteropServices;

namespace tallatro_service.Providers;

/// <summary>
/// The few calls of the Windows PC/SC API (winscard.dll) that the PCSC provider needs. Off Windows
/// "winscard" resolves to libwinscard.so beside the service, the stand-in from stubs/pcsc.
/// </summary>
internal static class WinSCard
{
    private const string Library = "winscard";

    public const int SCARD_S_SUCCESS = 0;
    /// <summary>
    /// The hex literals exceed int.MaxValue, so unchecked reinterprets their bits as negative ints
    /// that compare equal to the int returned by the imports.
    /// </summary>
    public const int SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009);
    public const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);
    public const int SCARD_E_READER_UNAVAILABLE = unchecked((int)0x80100017);
    public const int SCARD_E_NO_SERVICE = unchecked((int)0x8010001D);
    public const int SCARD_E_SERVICE_STOPPED = unchecked((int)0x8010001E);
    public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);

    public const uint SCARD_SCOPE_USER = 0;
    public const uint SCARD_SHARE_SHARED = 2;
    public const uint SCARD_PROTOCOL_T0 = 1;
    public const uint SCARD_PROTOCOL_T1 = 2;
    public const uint SCARD_LEAVE_CARD = 0;

    /// <summary>
    /// These are bit flags, and EventState can return several at once, so callers should test them
    /// with &amp; rather than ==.
    /// </summary>
    public const uint SCARD_STATE_UNAWARE = 0;
    public const uint SCARD_STATE_IGNORE = 0x1;
    public const uint SCARD_STATE_CHANGED = 0x2;
    public const uint SCARD_STATE_UNKNOWN = 0x4;
    public const uint SCARD_STATE_UNAVAILABLE = 0x8;
    public const uint SCARD_STATE_PRESENT = 0x20;

    /// <summary>SCARD_READERSTATEW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ReaderState
    {
        public string Reader;
        public IntPtr UserData;
        public uint CurrentState;
        public uint EventState;
        public uint AtrLength;
        /// <summary>
        /// The native struct holds the ATR inline, so SizeConst keeps the marshalled layout the
        /// same size; AtrLength tells how many of the 36 bytes are valid.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] Atr;
    }

    /// <summary>SCARD_IO_REQUEST.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IoRequest
    {
        /// <summary>
        /// Two uints make this header 8 bytes.
        /// </summary>
        public uint Protocol;
        public uint PciLength;
    }

    [DllImport(Library, ExactSpelling = true)]
    public static extern int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

    [DllImport(Library, ExactSpelling = true)]
    public static extern int SCardReleaseContext(IntPtr context);

    /// <summary>
    /// ExactSpelling disables suffix probing, so EntryPoint must name the W function, and
    /// CharSet.Unicode passes UTF-16 strings to match it.
    /// </summary>
    [DllImport(Library, EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int SCardListReaders(IntPtr context, string? groups, [Out] char[]? readers, ref uint length);

    [DllImport(Library, EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int SCardGetStatusChange(IntPtr context, uint timeoutMs, [In, Out] ReaderState[] states, uint count);

    [DllImport(Library, EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int SCardConnect(IntPtr context, string reader, uint shareMode, uint protocols, out IntPtr card, out uint activeProtocol);

    [DllImport(Library, ExactSpelling = true)]
    public static extern int SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, int sendLength, IntPtr receivePci, [Out] byte[] receive, ref int receiveLength);

    [DllImport(Library, ExactSpelling = true)]
    public static extern int SCardDisconnect(IntPtr card, uint disposition);
}
