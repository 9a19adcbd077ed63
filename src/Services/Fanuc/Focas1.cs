/*
 * Declares the native FOCAS functions, the data layouts they fill and a helper for their
 * fixed-width text. Each function returns a short code that callers compare with EW_OK, treating
 * anything else as failure. The static constructor registers a resolver before any import first
 * runs, so the library loads from the program folder only. Layout classes are passed in and copied
 * back, so callers make a fresh instance per call and read its fields afterwards.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace TracerWPF.Services.Fanuc;

/// <summary>
/// Wrapper delle chiamate P/Invoke alla libreria FOCAS per controlli Fanuc (Fwlib32.dll).
/// </summary>
internal static class Focas1
{
    /// <summary>
    /// Every DllImport and the resolver share this constant, so the resolver intercepts exactly
    /// these imports.
    /// </summary>
    private const string Dll = "Fwlib32.dll";

    // ---------------------------------------------------------------- codici di ritorno
    public const short EW_OK = 0;

    // ---------------------------------------------------------------- funzioni P/Invoke

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern short cnc_allclibhndl3(string ipaddr, ushort port, int timeout, out ushort flibhndl);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_freelibhndl(ushort flibhndl);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_statinfo(ushort flibhndl, [In, Out] ODBST statinfo);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_rdprgnum(ushort flibhndl, [In, Out] ODBPRO prgnum);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_absolute2(ushort flibhndl, short axis, short length, [In, Out] ODBAXIS axisData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_relative2(ushort flibhndl, short axis, short length, [In, Out] ODBAXIS axisData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_machine(ushort flibhndl, short axis, short length, [In, Out] ODBAXIS axisData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_acts(ushort flibhndl, [In, Out] ODBACT actData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_actf(ushort flibhndl, [In, Out] ODBACT actData);

    /// <summary>
    /// The array is passed as a pointer to its elements, so the caller allocates what the library
    /// writes; ReadCncId passes four.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_rdcncid(ushort flibhndl, [Out] uint[] cncid);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_rdparam(ushort flibhndl, short number, short axis, short length, [In, Out] IODBPSD param);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern short cnc_sysinfo(ushort flibhndl, [In, Out] ODBSYS sysinfo);

    // ---------------------------------------------------------------- caricamento Fwlib32.dll

    /// <summary>
    /// Fwlib32.dll viene caricata solo da AppContext.BaseDirectory, la cartella da cui gira il
    /// programma, indipendentemente dalla cartella corrente da cui lo si lancia.
    /// </summary>
    static Focas1()
    {
        // Only one resolver can be set per assembly, and a second registration throws, so this is
        // the single hook for every import here.
        NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(), ResolveFocasDll);
    }

    private static IntPtr ResolveFocasDll(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Other library names get IntPtr.Zero, letting the runtime use its normal search.
        if (libraryName != Dll) return IntPtr.Zero;

        string dllPath = Path.Combine(AppContext.BaseDirectory, Dll);
        if (NativeLibrary.TryLoad(dllPath, out IntPtr handle))
            return handle;

        // FanucScanner's probe lets this type escape, so a missing library faults the scan instead
        // of looking like an empty subnet.
        throw new DllNotFoundException(
            $"Impossibile caricare {Dll} dal percorso atteso: {dllPath}. " +
            "Verifica che il file esista li' (ricompilando il progetto viene copiato automaticamente " +
            "in quella cartella, vedi TracerWPF.csproj) e che sia la versione a 32 bit, coerente con " +
            "<PlatformTarget>x86</PlatformTarget> nel file .csproj.");
    }

    // ---------------------------------------------------------------- metodi helper

    /// <summary>
    /// Converte una stringa ASCII a lunghezza fissa in stringa .NET (tronca al terminatore \0).
    /// </summary>
    public static string DecodeFixedAscii(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;
        string s = Encoding.ASCII.GetString(bytes);
        int nullIndex = s.IndexOf('\0');
        // Text after the first zero byte is dropped and spaces are trimmed, so bytes A, B, 0, 0
        // give "AB". Bytes above 127 become "?".
        if (nullIndex >= 0) s = s[..nullIndex];
        return s.Trim();
    }

    // ---------------------------------------------------------------- strutture dati FOCAS

    [StructLayout(LayoutKind.Sequential)]
    public class ODBST
    {
        /// <summary>
        /// Field order and sizes must match the native record. The readers use run, aut, motion,
        /// emergency, alarm and edit.
        /// </summary>
        public short hdck;
        public short tmmode;
        public short aut;
        public short run;
        public short motion;
        public short mstb;
        public short emergency;
        public short alarm;
        public short edit;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ODBPRO
    {
        public int dummy;
        public int data;
        public int mdata;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ODBAXIS
    {
        public short dummy;
        public short type;
        /// <summary>
        /// Preallocated to SizeConst; FormatAxisValue reads only slot 0.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public int[] data = new int[8];
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ODBACT
    {
        public short dummy;
        public short type;
        /// <summary>
        /// One integer result shared by the spindle and feed readers.
        /// </summary>
        public int data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class IODBPSD
    {
        public short datano;
        public short type;
        /// <summary>
        /// ReadParameter and ReadTimeHours read only ldata.
        /// </summary>
        public int ldata;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ODBSYS
    {
        public short addinfo;
        public short max_axis;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] cnc_type = new byte[2];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] mt_type = new byte[2];
        /// <summary>
        /// Fixed-width byte fields; ConnectAsync decodes cnc_type, series and version with
        /// DecodeFixedAscii.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] series = new byte[4];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] version = new byte[4];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] axes = new byte[2];
    }
}
