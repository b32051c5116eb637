using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace PdfTool.Pdf;

/// <summary>How a job prints on the paper: the values are the spooler's own (DMDUP_SIMPLEX, DMDUP_VERTICAL, DMDUP_HORIZONTAL).</summary>
public enum PrintSides { One = 1, LongEdge = 2, ShortEdge = 3 }

/// <summary>
/// The installed printers and their settings, through the Windows print spooler. Settings are the
/// printer driver's DEVMODE, as bytes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsPrinter
{
    private const int EnumLocal = 2, EnumConnections = 4, DcDuplex = 7, DmOutBuffer = 2, DmInBuffer = 8, DmDuplex = 0x1000;
    // Offsets in DEVMODEW: dmFields follows the 32-character device name and four WORDs; dmDuplex follows the union and dmColor.
    private const int FieldsOffset = 72, DuplexOffset = 94;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string PrinterName;
        public string ServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DeviceCapabilities(string device, string? port, short capability, IntPtr output, IntPtr devMode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(IntPtr window, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);

    /// <summary>The names of the installed printers, and the default printer's name.</summary>
    public static (IReadOnlyList<string> Names, string? Default) Printers()
    {
        EnumPrinters(EnumLocal | EnumConnections, null, 4, IntPtr.Zero, 0, out var needed, out _);
        var buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
        var names = new List<string>();
        try
        {
            if (!EnumPrinters(EnumLocal | EnumConnections, null, 4, buffer, needed, out _, out var count))
                throw new Win32Exception();
            for (int i = 0; i < count; i++)
                names.Add(Marshal.PtrToStructure<PrinterInfo4>(buffer + i * Marshal.SizeOf<PrinterInfo4>()).PrinterName);
        }
        finally { Marshal.FreeHGlobal(buffer); }
        int size = 0;
        GetDefaultPrinter(null, ref size);
        var name = new StringBuilder(size);
        return (names, size > 0 && GetDefaultPrinter(name, ref size) ? name.ToString() : null);
    }

    /// <summary>Whether the printer's driver says it can print on both sides.</summary>
    public static bool CanPrintBothSides(string printer) => DeviceCapabilities(printer, null, DcDuplex, IntPtr.Zero, IntPtr.Zero) == 1;

    /// <summary>The printer's default settings.</summary>
    public static byte[] DefaultSettings(string printer) => Properties(printer, null);

    /// <summary>The settings with the sides changed, as the printer's driver takes them: a driver that refuses keeps its own.</summary>
    public static byte[] WithSides(string printer, byte[] settings, PrintSides sides)
    {
        var changed = (byte[])settings.Clone();
        BitConverter.GetBytes(BitConverter.ToInt32(changed, FieldsOffset) | DmDuplex).CopyTo(changed, FieldsOffset);
        BitConverter.GetBytes((short)sides).CopyTo(changed, DuplexOffset);
        return Properties(printer, changed);
    }

    public static PrintSides SidesOf(byte[] settings) => (PrintSides)BitConverter.ToInt16(settings, DuplexOffset);

    /// <summary>Asks the driver for its settings, merged with input when given.</summary>
    private static byte[] Properties(string printer, byte[]? input)
    {
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception();
        var output = IntPtr.Zero;
        var pinned = input is null ? default : GCHandle.Alloc(input, GCHandleType.Pinned);
        try
        {
            var size = DocumentProperties(IntPtr.Zero, handle, printer, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0) throw new Win32Exception();
            output = Marshal.AllocHGlobal(size);
            var mode = input is null ? DmOutBuffer : DmOutBuffer | DmInBuffer;
            if (DocumentProperties(IntPtr.Zero, handle, printer, output, input is null ? IntPtr.Zero : pinned.AddrOfPinnedObject(), mode) < 0)
                throw new Win32Exception();
            var result = new byte[size];
            Marshal.Copy(output, result, 0, size);
            return result;
        }
        finally
        {
            if (pinned.IsAllocated) pinned.Free();
            Marshal.FreeHGlobal(output);
            ClosePrinter(handle);
        }
    }
}
