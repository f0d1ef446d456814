using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WelbeVio;

/// <summary>Дані, вкладені в ключ ліцензії.</summary>
public sealed record LicenseInfo(string Email, DateTime Issued, string Id);

/// <summary>
/// Ліцензування без сервера, офлайн. Ключі підписує окремий додаток-видавач закритим ключем
/// ECDSA P-256. Вбудований у програму відкритий ключ лише ПЕРЕВІРЯЄ підпис.
///
/// Алгоритм:
///  1. Видавач робить ключ SNPY-…, у якому є email покупця, дата видачі, номер ліцензії і підпис ECDSA.
///  2. Програма перевіряє підпис відкритим ключем. Якщо все сходиться, це повна версія.
///  3. Початок пробного періоду і ключ зберігаються в налаштуваннях програми та в реєстрі Windows.
/// </summary>
public static class License
{
    /* Формат ключа: "SNPY-" + base64url(тіло + підпис), де тіло складається з таких частин:
       1 байт — версія (0x01), 2 байти — дата видачі (днів від 2026-01-01),
       8 байтів — номер ліцензії, 1 байт — довжина email, далі сам email (UTF-8).
       Підпис — 64 байти ECDSA P-256 (SHA-256) від тіла. */

    public const int TrialDays = 14;

    public const string Prefix = "SNPY-";

    /// <summary>Сторінка покупки, яка відкривається з вікна ліцензії.</summary>
    public const string BuyUrl = "https://store.example/pricing.html";

    /// <summary>Відкритий ключ ECDSA P-256 для перевірки ліцензій (SubjectPublicKeyInfo, base64).</summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOPaceMZIu9oc83T2kEWuPedcCm2XC2xiOj9aqcX/kWqwGelRHwTIfeUVv6B5C9LzW/rnjpibx1oWryPYuF41zQ==";

    private const string RegPath = @"Software\WelbeVio";

    private static readonly DateTime Epoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static SnippetStore? _store;

    public static bool Enabled => PublicKey.Length > 0;
    /// <summary>Дані активованої ліцензії; null — діє пробний період.</summary>
    public static LicenseInfo? Current { get; private set; }
    /// <summary>
    /// Stays at the time the class first loaded until Init sets the stored start.
    /// </summary>
    public static DateTime TrialStart { get; private set; } = DateTime.Now;
    public static int TrialDaysLeft => DaysLeft(TrialStart, DateTime.Now);
    /// <summary>Пробний період вичерпано і ліцензії немає — програма не вставляє шаблони, доки її не введуть.</summary>
    public static bool Blocked => Enabled && Current is null && TrialDaysLeft == 0;

    /// <summary>Перевіряє ключ і вилучає з нього ліцензію. Не чіпає стан програми — зручно для видавача та перевірки.</summary>
    public static LicenseInfo? Parse(string? key, string publicKey = PublicKey)
    {
        // An empty public key means licensing is off, so no key is ever accepted.
        if (string.IsNullOrWhiteSpace(key) || publicKey.Length == 0) return null;

        // Whitespace is removed anywhere in the key, so a key that wrapped across lines still
        // parses; the prefix is optional and its case is ignored.
        string s = new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            s = s[Prefix.Length..];

        byte[] blob;
        try { blob = FromBase64Url(s); } catch (FormatException) { return null; }
        // A valid key is at least the 12-byte body header plus the 64-byte signature; only body
        // version 1 is accepted.
        if (blob.Length < 12 + 64 || blob[0] != 1) return null;

        int emailLen = blob[11];
        int signed = 12 + emailLen;
        // The email length byte must account for every remaining byte, so a key with trailing or
        // missing bytes is rejected before the signature check.
        if (blob.Length != signed + 64) return null;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // The signature covers the version, date, id and email bytes, so changing any of them
            // makes the key fail here.
            if (!ecdsa.VerifyData(blob.AsSpan(0, signed), blob.AsSpan(signed), HashAlgorithmName.SHA256))
                return null;
        }
        catch (CryptographicException) { return null; }

        // The issue date is a big-endian day count from Epoch; for example bytes 0x00 0x2A give
        // 42, which is 2026-02-12.
        int days = (blob[1] << 8) | blob[2];
        string id = Convert.ToHexString(blob, 3, 8).ToLowerInvariant();  // 16 hex-цифр
        return new LicenseInfo(Encoding.UTF8.GetString(blob, 12, emailLen), Epoch.AddDays(days), id);
    }

    /// <summary>Видає ключ — викликає лише додаток-видавач із своїм закритим ключем.</summary>
    /// <param name="id">Унікальний номер цієї ліцензії (8 байтів).</param>
    public static string Create(ECDsa privateKey, string email, DateTime issued, byte[] id)
    {
        byte[] mail = Encoding.UTF8.GetBytes(email);
        if (mail.Length > 255) throw new ArgumentException("email too long");

        // The day count must fit the two date bytes, so dates before Epoch become 0 and later ones
        // are capped at 65535.
        int days = (int)Math.Clamp((int)(issued.ToUniversalTime() - Epoch).TotalDays, 0, 0xFFFF);
        byte[] body = new byte[12 + mail.Length];
        body[0] = 1;
        body[1] = (byte)(days >> 8);
        body[2] = (byte)days;
        // Only the first 8 bytes of id are written; a shorter array makes Array.Copy throw.
        Array.Copy(id, 0, body, 3, 8);
        body[11] = (byte)mail.Length;
        mail.CopyTo(body, 12);

        byte[] sig = privateKey.SignData(body, HashAlgorithmName.SHA256);
        return Prefix + ToBase64Url(body.Concat(sig).ToArray());
    }

    private static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding restores what ToBase64Url trimmed; a length of 22 gets two '=' to reach 24,
        // while a length leaving remainder 1 still fails as a FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Залишок пробного періоду — чисто розрахункова функція (днів до кінця, не менше 0).</summary>
    public static int DaysLeft(DateTime trialStart, DateTime now) =>
        Math.Clamp(TrialDays - (int)Math.Floor((now.Date - trialStart.Date).TotalDays), 0, TrialDays);

    /// <summary>Дія, що повідомляє про вичерпаний пробний період; задається ззовні.</summary>
    public static Action? BlockedNotice { get; set; }

    private static string? ReadRegistry(string name)
    {
        try { using var key = Registry.CurrentUser.OpenSubKey(RegPath); return key?.GetValue(name) as string; }
        catch { return null; }
    }

    private static void WriteRegistry(string name, string value)
    {
        try { using var key = Registry.CurrentUser.CreateSubKey(RegPath); key.SetValue(name, value); }
        catch { }
    }

    // ---------------------------------------------------------------- стан програми

    public static void Init(SnippetStore store)
    {
        _store = store;
        if (!Enabled) return;

        var s = store.Data.Settings;

        // пробний період: з налаштувань і з реєстру
        DateTime? trial = s.TrialStart;
        if (DateTime.TryParse(ReadRegistry("TrialStart"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var reg))
        {
            // Taking the earlier of the two stored dates means clearing only one store does not
            // restart the trial.
            if (trial is null || reg < trial) trial = reg;          // розходження — береться раніша дата
        }
        // A missing or future start date is reset to now, so moving the clock back cannot extend
        // the trial past its stored start.
        if (trial is null || trial > DateTime.Now) trial = DateTime.Now;

        bool stateChanged = s.TrialStart != trial;
        TrialStart = (s.TrialStart = trial).Value;
        // The start is written back to the registry every time so both stores keep the same value.
        WriteRegistry("TrialStart", TrialStart.ToString("o"));

        // активна ліцензія: з налаштувань чи з реєстру
        Current = Parse(s.LicenseKey);
        if (Current is null)
        {
            string? regKey = ReadRegistry("LicenseKey");
            if (Parse(regKey) is { } fromReg)
            {
                Current = fromReg;
                // A key found only in the registry is copied into the settings so both stores hold
                // it again.
                s.LicenseKey = regKey!.Trim();
                stateChanged = true;
            }
        }
        if (Current is not null) WriteRegistry("LicenseKey", s.LicenseKey!);

        // Failing to save is ignored; the values are recomputed from the registry on the next
        // start.
        if (stateChanged) { try { store.Save(); } catch { } }
    }

    /// <summary>Перевіряє і зберігає ключ. Повертає ліцензію або null, якщо ключ не підходить.</summary>
    public static LicenseInfo? Activate(string key)
    {
        LicenseInfo? info = Parse(key);
        if (info is null) return null;

        Current = info;
        // The key is stored with whitespace removed, the same way Parse reads it, so it parses
        // again on the next start.
        string saved = new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        WriteRegistry("LicenseKey", saved);
        if (_store is not null)
        {
            _store.Data.Settings.LicenseKey = saved;
            try { _store.Save(); } catch { }
        }
        Log.Write("Ліцензію активовано: " + info.Email);
        return info;
    }

    /// <summary>Рядок для екрана ліцензії: пробний період / кого належить ліцензія.</summary>
    public static string StatusText => Current is not null
        ? Loc.F("Ліцензію видано на: {0}", Current.Email)
        : TrialDaysLeft > 0
            ? Loc.F("Пробний період: залишилось днів — {0}", TrialDaysLeft)
            : Loc.T("Пробний період закінчився. Щоб і далі вставляти шаблони, введіть ключ ліцензії.");
}

/// <summary>
/// Проста форма для введення ключа: показ статусу, поле під ключ, «Активувати». Відкривається лише одна копія.
/// </summary>
public sealed class LicenseForm : SkinForm
{
    private static LicenseForm? _open;

    private readonly Label _status;
    private readonly TextBox _key = new() { Multiline = true, WordWrap = true, ScrollBars = ScrollBars.None };
    private readonly Label _error;

    private LicenseForm()
    {
        Text = Loc.T("Ліцензія");
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        Sizable = false; MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(460, 300);

        var bg = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        _status = new Label
        {
            Left = 22, Top = 14, Width = 416, Height = 44, AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Theme.TextColor,
            Font = new Font("Segoe UI Semibold", 10.5f),
        };
        var keyLabel = new Label
        {
            Text = Loc.T("Ключ ліцензії (прийшов після оплати, починається з SNPY-):"),
            Left = 22, Top = 64, Width = 416, Height = 20, AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Theme.TextColor,
        };
        var box = Fields.Wrap(_key);
        box.Dock = DockStyle.None;
        box.SetBounds(22, 88, 416, 96);

        _error = new Label
        {
            Left = 22, Top = 190, Width = 416, Height = 40, AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Color.IndianRed,
        };

        var buy = new LinkLabel
        {
            Text = Loc.T("Купити ліцензію на сайті"),
            Left = 22, Top = 252, Width = 200, Height = 22, AutoSize = false,
            BackColor = Color.Transparent, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover,
            VisitedLinkColor = Theme.Accent,
        };
        buy.LinkClicked += (_, _) => AboutForm.OpenUrl(License.BuyUrl);

        var apply = new Button { Text = Loc.T("Активувати"), Left = 236, Top = 244, Width = 110, Height = 36, Tag = "primary" };
        var close = new Button { Text = Loc.T("Закрити"), Left = 352, Top = 244, Width = 86, Height = 36, DialogResult = DialogResult.Cancel };

        bg.Controls.AddRange(new Control[] { _status, keyLabel, box, _error, buy, apply, close });
        Controls.Add(bg);
        AcceptButton = apply;
        CancelButton = close;

        apply.Click += (_, _) => TryActivate();
        close.Click += (_, _) => Close();
        // Any edit hides the previous error so it does not stay shown next to a changed key.
        _key.TextChanged += (_, _) => _error.Text = "";
        // Focus goes to the key box only when no license is active yet.
        Shown += (_, _) => { if (License.Current is null) _key.Focus(); };
        UpdateStatus();
        Theme.Apply(this);
    }

    private void UpdateStatus() => _status.Text = License.StatusText;

    private void TryActivate()
    {
        var info = License.Activate(_key.Text);
        if (info is null) { _error.Text = Loc.T("Ключ не підходить. Скопіюйте його повністю, разом із SNPY- на початку."); return; }
        MessageBox.Show(this, Loc.F("Дякуємо за покупку! Ліцензію видано на: {0}", info.Email),
            "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    /// <summary>Показує вікно ліцензії. Якщо воно вже відкрите — просто виводить на передній план.</summary>
    public static void ShowWindow()
    {
        // A form that has been closed and disposed is not reused; a new one is created.
        if (_open is { IsDisposed: false }) { _open.Activate(); return; }
        _open = new LicenseForm();
        // Clearing the reference on close lets the next call open a fresh window.
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }
}
