using System.Runtime.InteropServices;
using System.Security.Cryptography;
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

    extension(FolderBrowserDialog d)
    {
        /// <summary>The description is this dialog's heading on .NET Framework already.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>The folder the dialog opens in: presets SelectedPath.</summary>
        public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint SendMessage(nint hwnd, int msg, nint wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>The grey hint of an empty field: Windows' cue banner (EM_SETCUEBANNER).</summary>
        public string PlaceholderText
        {
            set
            {
                void Send() { try { SendMessage(box.Handle, 0x1501, 1, value); } catch (Exception ex) { Log.Write("Підказка поля: " + ex.Message); } }
                if (box.IsHandleCreated) Send(); else box.HandleCreated += (_, _) => Send();
            }
        }
    }

    /// <summary>SubjectPublicKeyInfo of a P-256 key, up to the key itself (04 || X || Y follows).</summary>
    static readonly byte[] P256Header = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgA=");

    extension(ECDsa ecdsa)
    {
        /// <summary>P-256 keys only, which is what licence keys are signed with.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            int len = P256Header.Length + 65;
            if (source.Length < len || !source[..P256Header.Length].SequenceEqual(P256Header) || source[P256Header.Length] != 4)
                throw new CryptographicException("Not a P-256 SubjectPublicKeyInfo");
            var point = source.Slice(P256Header.Length + 1, 64);
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point[..32].ToArray(), Y = point[32..].ToArray() },
            });
            bytesRead = len;
        }

        public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm) =>
            ecdsa.VerifyData(data.ToArray(), signature.ToArray(), hashAlgorithm);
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
