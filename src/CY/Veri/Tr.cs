using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Türkçe biçimler ve yyyy-MM-dd metinleriyle tarih işlemleri.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Fixed Turkish separators, so output does not depend on the machine's culture data.
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    private static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    private static readonly string[] Bicimler = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"];

    private static DateTime? Coz(object? tarih) => tarih is DateTime d ? d
        : DateTime.TryParseExact(Cevir.Metin(tarih).Trim(), Bicimler, Inv, DateTimeStyles.None, out var t) ? t : null;

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>"1.234,56"; simge verilirse "1.234,56 ₺".</summary>
    public static string ParaBicim(object? deger, string? simge = null) =>
        SayiBicim(Cevir.Ondalik(deger), 2) + (string.IsNullOrEmpty(simge) ? "" : " " + simge);

    public static string SayiBicim(decimal deger, int basamak) =>
        Math.Round(deger, basamak, MidpointRounding.AwayFromZero).ToString("N" + basamak, Sayi);

    /// <summary>En kısa Türkçe sayı metni: en çok basamak kadar kesir, sondaki sıfırlar atılır ("1,25", "96").</summary>
    public static string SayiKisa(object? deger, int basamak = 2)
    {
        var d = Math.Round(Cevir.Ondalik(deger), basamak, MidpointRounding.AwayFromZero);
        return (d == 0 ? 0m : d).ToString(basamak > 0 ? "#,##0." + new string('#', basamak) : "#,##0", Sayi);
    }

    /// <summary>"dd.MM.yyyy"; ay metni ("yyyy-MM") "MM.yyyy" olur, çözülemeyen değer olduğu gibi döner.</summary>
    public static string TarihBicim(object? tarih) =>
        Coz(tarih) is DateTime d ? d.ToString("dd.MM.yyyy", Inv)
        : DateTime.TryParseExact(Cevir.Metin(tarih).Trim(), "yyyy-MM", Inv, DateTimeStyles.None, out var a) ? a.ToString("MM.yyyy", Inv)
        : Cevir.Metin(tarih).Trim();

    /// <summary>"dd.MM.yyyy HH:mm"; saati olmayan tarih "dd.MM.yyyy" olarak yazılır.</summary>
    public static string TarihSaatBicim(object? tarih) =>
        Coz(tarih) is DateTime d && Cevir.Metin(tarih).Trim().Length > 10 ? d.ToString("dd.MM.yyyy HH:mm", Inv) : TarihBicim(tarih);

    /// <summary>"13 Aralık 2026".</summary>
    public static string TarihUzun(string tarih) => Coz(tarih) is DateTime d ? $"{d.Day} {Aylar[d.Month - 1]} {d.Year}" : tarih;

    /// <summary>Tarihe gün ("day"), ay ("month") ya da yıl ("year") ekler; sonuç yyyy-MM-dd, tarih çözülemezse boş.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day") =>
        Coz(tarih) is DateTime d
            ? (birim switch { "month" => d.AddMonths(miktar), "year" => d.AddYears(miktar), _ => d.AddDays(miktar) }).ToString("yyyy-MM-dd", Inv)
            : "";

    /// <summary>bas'tan bit'e gün sayısı (bit önceyse eksi); tarihlerden biri yoksa 0.</summary>
    public static int GunFarki(string? bas, string? bit) =>
        Coz(bas) is DateTime a && Coz(bit) is DateTime b ? (b.Date - a.Date).Days : 0;

    public static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    public static string TrBuyuk(string metin) =>
        string.Concat(metin.Select(c => c switch { 'i' => 'İ', 'ı' => 'I', _ => char.ToUpperInvariant(c) }));

    /// <summary>IBAN denetimi (boşluklar yok sayılır, mod 97 = 1; TR IBAN'ı 26 karakter).</summary>
    public static bool IbanGecerli(string iban)
    {
        var s = iban.Replace(" ", "").ToUpperInvariant();
        if (!Regex.IsMatch(s, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$") || s.StartsWith("TR") && s.Length != 26) return false;
        var m = 0;
        foreach (var c in s[4..] + s[..4])
            m = c <= '9' ? (m * 10 + c - '0') % 97 : (m * 100 + c - 'A' + 10) % 97;
        return m == 1;
    }

    /// <summary>10/11 haneli Türk numarasını "0XXX XXX XX XX" yazar; başka biçimler olduğu gibi döner.</summary>
    public static string TelefonBicim(string telefon)
    {
        var r = string.Concat(telefon.Where(char.IsAsciiDigit));
        if (r.Length == 12 && r.StartsWith("90")) r = r[1..];
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : telefon;
    }

    /// <summary>Tutarın yazıyla okunuşu: 1250,50 → "bin iki yüz elli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        var t = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)decimal.Truncate(t);
        var kurus = (long)((t - lira) * 100);
        var s = lira > 0 || kurus == 0 ? Okunus(lira) + " Türk lirası" : "";
        if (kurus > 0) s += (s.Length > 0 ? " " : "") + Okunus(kurus) + " kuruş";
        return (tutar < 0 && t > 0 ? "eksi " : "") + s;
    }

    private static string Okunus(long n)
    {
        if (n == 0) return "sıfır";
        string[] birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"],
            onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"],
            kumeler = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon"];
        var parcalar = new List<string>();
        for (var k = 0; n > 0; k++, n /= 1000)
        {
            var g = (int)(n % 1000);
            if (g == 0) continue;
            var w = new List<string>();
            if (g >= 200) w.Add(birler[g / 100]);
            if (g >= 100) w.Add("yüz");
            if (g / 10 % 10 > 0) w.Add(onlar[g / 10 % 10]);
            // "bin", not "bir bin".
            if (g % 10 > 0 && !(k == 1 && g == 1)) w.Add(birler[g % 10]);
            if (k > 0) w.Add(kumeler[k]);
            parcalar.Insert(0, string.Join(" ", w));
        }
        return string.Join(" ", parcalar);
    }
}
