using System.Text;

namespace WelbeVio;

/// <summary>
/// Members of newer .NET that the program's code calls, for .NET Framework 4.8 (C# 14 extension
/// members, so that the calling lines stay as they were written).
/// </summary>
static class Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds since start-up, from the high-resolution timer (never wraps).</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(IntPtr)
    {
        public static nint Zero => IntPtr.Zero;

        public static long operator &(IntPtr value, int mask) => (long)value & mask;
    }

    extension(HttpRequestException e)
    {
        /// <summary>The status that the program's own HTTP code recorded in Data["StatusCode"].</summary>
        public System.Net.HttpStatusCode? StatusCode => e.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }

    extension(string s)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            if (oldValue.Length == 0) throw new ArgumentException("empty", nameof(oldValue));
            var sb = new StringBuilder();
            int at = 0, hit;
            while ((hit = s.IndexOf(oldValue, at, comparison)) >= 0)
            {
                sb.Append(s, at, hit - at).Append(newValue);
                at = hit + oldValue.Length;
            }
            return sb.Append(s, at, s.Length - at).ToString();
        }
    }
}

/// <summary>What .NET 6+ generates for WinForms: visual styles on, GDI+ text rendering off.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
