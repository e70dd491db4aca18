using System.Globalization;

namespace CY.Veri;

/// <summary>null ve DBNull'a dayanıklı değer çevirileri (kültürden bağımsız).</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        decimal d => OndalikMetin(d),
        // SQLite REAL arrives as double: printed through decimal so that 0.1 + 0.2 reads "0.3".
        double x when Math.Abs(x) < 1e15 => OndalikMetin((decimal)x),
        bool b => b ? "1" : "0",
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? ""
    };

    /// <summary>Sayıyı ondalığa çevirir; metinde "1234.56" ve "1.234,56" biçimleri kabul edilir, boş ya da bozuk metin 0 olur.</summary>
    public static decimal Ondalik(object? deger) => deger switch
    {
        null or DBNull => 0m,
        decimal d => d,
        double x => (decimal)x,
        float x => (decimal)x,
        bool b => b ? 1m : 0m,
        string s => decimal.TryParse(s.Contains(',') ? s.Replace(".", "").Replace(',', '.') : s,
            NumberStyles.Float, Inv, out var d) ? d : 0m,
        IConvertible c => c.ToDecimal(Inv),
        _ => Ondalik(deger.ToString())
    };

    /// <summary>Tam sayıya çevirir; kesirli değerler sıfıra doğru kırpılır.</summary>
    public static long Tam(object? deger) => deger switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var l) => l,
        _ => (long)decimal.Truncate(Ondalik(deger))
    };

    /// <summary>Sayı türünde bir değer ya da "12", "-3", "12.5" gibi sayı metni mi?</summary>
    public static bool SayisalMi(object? deger) => deger switch
    {
        string s => decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out _),
        _ => deger is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
    };

    /// <summary>null, DBNull, boş metin ve 0 boş sayılır (Kayit.Bos ile aynı kural).</summary>
    public static bool Bos(object? deger) => Metin(deger).Trim() is "" or "0" or "-0";

    /// <summary>Ondalığın gereksiz sıfırları atılmış, noktalı metni (JSON sayısı için).</summary>
    public static string OndalikMetin(decimal deger) =>
        (deger == 0 ? 0m : deger).ToString("0.############################", Inv);
}
