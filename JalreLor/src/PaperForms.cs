/*
 * Registers a custom paper form of a given width and height in centimetres on a printer through
 * the Windows spooler API. It first asks GetForm for the named form in two calls, one for the size
 * and one to fill, and returns the name if the stored size matches. Otherwise it enumerates all
 * forms to count existing Miletor_ entries, builds a form whose imageable area is the whole sheet,
 * and adds it, preferring a handle opened with administrative access. Success returns the name
 * with an empty diagnostic; each null return sets diagnostic.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalreLor
{
    /// <summary>
    /// Adds a custom paper form to a printer only when no form of that name exists. It refuses when
    /// the name already exists with another size, or when 50 Miletor_ forms are present.
    /// </summary>
    public static class PaperForms
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Defaults { public IntPtr dataType; public IntPtr devMode; public uint desiredAccess; }
        [StructLayout(LayoutKind.Sequential)] private struct XY { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int left, top, right, bottom; }
        /// <summary>
        /// Laid out like the level-1 form record, where size and the imageable rectangle are in
        /// thousandths of a millimetre, so 1 cm becomes 10000.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Form { public uint flags; [MarshalAs(UnmanagedType.LPWStr)] public string name; public XY size; public Rect area; }
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        /// <summary>
        /// Binds the same OpenPrinterW entry point a second time so a Defaults record with
        /// requested access rights can be passed by reference.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool OpenPrinterAdmin(string name, out IntPtr handle, ref Defaults defaults);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)] private static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint = "AddFormW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool AddForm(IntPtr printer, uint level, ref Form form);
        [DllImport("winspool.drv", EntryPoint = "GetFormW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetForm(IntPtr printer, string name, uint level, IntPtr form, uint length, out uint needed);
        [DllImport("winspool.drv", EntryPoint = "EnumFormsW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool EnumForms(IntPtr printer, uint level, IntPtr forms, uint length, out uint needed, out uint count);

        /// <summary>
        /// Width and height are sorted first, so 29.7 x 21 and 21 x 29.7 both give
        /// Miletor_2100x2970.
        /// </summary>
        public static string Name(double w, double h)
        {
            return "Miletor_" + ((int)Math.Round(Math.Min(w, h) * 100)).ToString(CultureInfo.InvariantCulture) + "x" + ((int)Math.Round(Math.Max(w, h) * 100)).ToString(CultureInfo.InvariantCulture);
        }
        public static string Ensure(string printer, double w, double h, out string diagnostic)
        {
            diagnostic = string.Empty;
            // buffer is freed and printerHandle closed by the outer finally; the admin handle is
            // closed by its own finally.
            IntPtr printerHandle = IntPtr.Zero, buffer = IntPtr.Zero;
            if (!OpenPrinter(printer, out printerHandle, IntPtr.Zero)) { diagnostic = "Yazıcı form listesine erişilemedi."; return null; }
            try
            {
                string name = Name(w, h);
                // The first call passes no buffer and serves only to learn the byte count, so its
                // return value is ignored.
                uint needed = 0; GetForm(printerHandle, name, 1, IntPtr.Zero, 0, out needed);
                // The reported size must hold at least one record and stay under 1 MiB. Otherwise,
                // or if the second call fails, the name is treated as absent and the code goes on
                // to add it.
                if (needed >= Marshal.SizeOf(typeof(Form)) && needed < 1048576)
                {
                    buffer = Marshal.AllocHGlobal((int)needed);
                    if (GetForm(printerHandle, name, 1, buffer, needed, out needed))
                    {
                        Form existing = (Form)Marshal.PtrToStructure(buffer, typeof(Form));
                        // Uses the same rounding as the form built below, so 21 x 29.7 expects
                        // 210000 x 297000.
                        if (existing.size.x == (int)Math.Round(Math.Min(w, h) * 10000) &&
                            existing.size.y == (int)Math.Round(Math.Max(w, h) * 10000)) return name;
                        diagnostic = "Aynı adlı kâğıt kaydının ölçüsü farklı."; return null;
                    }
                }
                // Same two-call pattern. The Miletor_ count is skipped entirely when the reported
                // size is zero or at least 8 MiB.
                uint structSize, formCount; EnumForms(printerHandle, 1, IntPtr.Zero, 0, out structSize, out formCount);
                if (structSize > 0 && structSize < 8388608)
                {
                    IntPtr forms = Marshal.AllocHGlobal((int)structSize);
                    try { if (EnumForms(printerHandle, 1, forms, structSize, out structSize, out formCount))
                    {
                        int count = 0, entry = Marshal.SizeOf(typeof(Form));
                        // Guards the per-entry reads below so that formCount records never run
                        // past the end of the returned buffer.
                        if ((ulong)formCount * (ulong)entry > structSize) { diagnostic = "Geçersiz kâğıt listesi."; return null; }
                        for (int i = 0; (ulong)i < formCount; i++)
                            if (((Form)Marshal.PtrToStructure(IntPtr.Add(forms, i * entry), typeof(Form))).name?.StartsWith("Miletor_", StringComparison.Ordinal) == true) count++;
                        // The prefix match is ordinal and case-sensitive, and reaching 50 stops
                        // the method before anything is added.
                        if (count >= 50) { diagnostic = "50 Miletor kâğıt kaydı sınırına ulaşıldı."; return null; }
                    } } finally { Marshal.FreeHGlobal(forms); }
                }
                Form form = new Form { flags = 0, name = name,
                    size = new XY { x = (int)Math.Round(Math.Min(w, h) * 10000), y = (int)Math.Round(Math.Max(w, h) * 10000) },
                    area = new Rect { left = 0, top = 0, right = (int)Math.Round(Math.Min(w, h) * 10000), bottom = (int)Math.Round(Math.Max(w, h) * 10000) } };
                IntPtr adminHandle = IntPtr.Zero;
                try
                {
                    // Requests administer and use access (0x4 | 0x8). If that open fails, the
                    // ordinary handle from the first OpenPrinter is used instead.
                    Defaults defaults = new Defaults { desiredAccess = 0x00000004 | 0x00000008 };
                    IntPtr handle = OpenPrinterAdmin(printer, out adminHandle, ref defaults) ? adminHandle : printerHandle;
                    // The error code is read right after AddForm, before any other native call can
                    // replace it; 5 is access denied.
                    bool added = AddForm(handle, 1, ref form); int error = Marshal.GetLastWin32Error();
                    if (added) return name;
                    diagnostic = error == 5 ? "Windows özel kâğıt kaydına izin vermedi." : "Özel kâğıt kaydı oluşturulamadı (" + error + ").";
                    return null;
                } finally { if (adminHandle != IntPtr.Zero) ClosePrinter(adminHandle); }
            }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); ClosePrinter(printerHandle); }
        }
    }
}
