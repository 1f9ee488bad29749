/*
 * Reads pen pressure from a Wintab tablet driver through wintab32. Start probes the driver, reads
 * the pressure axis range into _range and opens a context whose packets carry only normal
 * pressure. Pressure then reads the newest queued packet and scales it to 0..1, and Stop closes
 * the context. All state is static and shared, so Start, Pressure and Stop act on one context at a
 * time.
 */
using System.Runtime.InteropServices;

namespace UVPaint.Input
{
    /// <summary>
    /// Reads pen pressure through Wintab (wintab32, the tablet driver interface).
    /// </summary>
    internal static class Tablet
    {
        const uint WTI_DEFCONTEXT = 3, WTI_DEVICES = 100, DVC_NPRESSURE = 15, PK_NORMAL_PRESSURE = 0x0400;

        /// <summary>LOGCONTEXTW (212 bytes) with only the field set here: which data a packet holds.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 212)]
        struct LogContext
        {
            /// <summary>
            /// The only LOGCONTEXTW field written here; the rest of the default context is kept as
            /// the driver gave it.
            /// </summary>
            [FieldOffset(104)] public uint PktData;
        }

        /// <summary>
        /// The pressure axis as the driver reports it; Min and Max scale raw readings in Pressure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Axis
        {
            public int Min, Max;
            public uint Units, Resolution;
        }

        [DllImport("wintab32")] static extern uint WTInfoW(uint category, uint index, IntPtr output);
        [DllImport("wintab32")] static extern uint WTInfoW(uint category, uint index, out LogContext output);
        [DllImport("wintab32")] static extern uint WTInfoW(uint category, uint index, out Axis output);
        [DllImport("wintab32")] static extern IntPtr WTOpenW(IntPtr window, ref LogContext context, bool enable);
        [DllImport("wintab32")] static extern bool WTClose(IntPtr context);
        [DllImport("wintab32")] static extern bool WTQueuePacketsEx(IntPtr context, out uint oldest, out uint newest);
        [DllImport("wintab32")] static extern bool WTPacket(IntPtr context, uint serial, out uint normalPressure);

        static IntPtr _context;
        static Axis _range;
        /// <summary>
        /// -1 until a packet has been read since the last Start or Stop, so callers can tell "no
        /// reading yet" from zero pressure.
        /// </summary>
        static double _last = -1.0;

        public static bool Running => _context != IntPtr.Zero;

        /// <summary>Why the last Start failed.</summary>
        public static string Report { get; private set; } = "";

        /// <summary>Opens a context on the pen; false (with <see cref="Report"/>) when there is none.</summary>
        public static bool Start()
        {
            // Closing first means a repeated Start releases the earlier context and clears the
            // last reading.
            Stop();
            try
            {
                // A zero reply to this probe is taken as the driver not answering.
                if (WTInfoW(0, 0, IntPtr.Zero) == 0)
                    return Fail("the pen tablet driver (Wintab) is not answering; restart the tablet's driver service to paint with pressure.");
                // Requiring Max above Min also keeps the divisor in Pressure above zero while a
                // context is open.
                if (WTInfoW(WTI_DEVICES, DVC_NPRESSURE, out _range) == 0 || _range.Max <= _range.Min)
                    return Fail("the tablet driver reports no pen with pressure; connect the tablet and check its driver to paint with pressure.");
                WTInfoW(WTI_DEFCONTEXT, 0, out LogContext context);
                // The default context is copied, then narrowed so each packet holds normal
                // pressure only.
                context.PktData = PK_NORMAL_PRESSURE;
                _context = WTOpenW(IntPtr.Zero, ref context, true);
                // Fail returns false, so this is false whenever WTOpenW gave a zero handle.
                return Running || Fail("the tablet driver would not open a pen context; close other programs using the tablet, or restart its driver, to paint with pressure.");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return Fail("no pen tablet driver (Wintab) was found; install your tablet's driver to paint with pressure.");
            }
        }

        public static void Stop()
        {
            if (Running) WTClose(_context);
            _context = IntPtr.Zero;
            _last = -1.0;
        }

        /// <summary>The latest pressure, 0..1; negative before the pen has reported any.</summary>
        public static double Pressure()
        {
            // When no packet can be read, the previous value stands. For example, with Min 0, Max
            // 1023 and raw 512, the result is 512 / 1023 ≈ 0.50; readings outside the range are
            // clamped to 0 or 1.
            if (Running && WTQueuePacketsEx(_context, out _, out uint newest) && WTPacket(_context, newest, out uint raw))
                _last = Math.Max(0.0, Math.Min(1.0, (double)((int)raw - _range.Min) / (_range.Max - _range.Min)));
            return _last;
        }

        static bool Fail(string why)
        {
            // Report keeps the reason for the caller; it is not cleared when a later Start
            // succeeds.
            Report = why;
            return false;
        }
    }
}
