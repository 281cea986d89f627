// Stand-in: the few .NET Core members that net48 lacks and Polyfill does not bring, written
// from how the program's files call them. They sit in the Windows Forms namespace, where the
// task dialog's icons belong and where the global using makes the extensions seen by every file.
namespace System.Windows.Forms;

internal enum TaskDialogIcon { None, Information, Warning, Error }

internal static class Net48
{
    extension(Array)
    {
        /// <summary>The largest element count an array may have.</summary>
        public static int MaxLength => 0x7FFFFFC7;

        public static void Fill<T>(T[] a, T v) { for (var i = 0; i < a.Length; i++) a[i] = v; }
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
