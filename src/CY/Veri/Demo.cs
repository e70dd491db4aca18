/*
 * Produces sample Turkish personal and contact data. Every generator draws from one shared Random
 * with a fixed seed, so the values depend on the exact sequence of calls across all methods. Tckn,
 * Vkn and Iban compute check digits so the results pass their checksums.
 */
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Örnek veri üreticileri; sabit tohum, aynı sırayla çağrıldığında hep aynı veriyi verir.</summary>
public static class Demo
{
    private static readonly Random r = new(1975);
    private static readonly string[] Bankalar = ["00010", "00012", "00015", "00032", "00046", "00062", "00064", "00067", "00111"];
    private static readonly string[] Mahalleler = ["Cumhuriyet", "Atatürk", "Fatih", "Yeşilyurt", "Barış", "Gazi", "Kültür", "Esentepe", "Beşevler", "Görükle"];
    private static readonly string[] Sokaklar = ["Lale", "Menekşe", "Çınar", "Akasya", "Papatya", "Zambak", "Ihlamur", "Gül", "Nergis", "Söğüt"];

    private static string Rakamlar(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => r.Next(10)));

    /// <summary>TR + 2 denetim hanesi + 5 haneli banka kodu + 0 + 16 haneli hesap numarası.</summary>
    public static string Iban()
    {
        var bban = Sec(Bankalar) + "0" + Rakamlar(16);
        // Tries check digits 02 to 98 in order and returns the first that Tr.IbanGecerli accepts;
        // First throws if none does.
        return Enumerable.Range(2, 97).Select(k => $"TR{k:00}{bban}").First(Tr.IbanGecerli);
    }

    public static string Tckn()
    {
        var d = new int[11];
        // The first digit is 1–9, so the number has no leading zero.
        d[0] = r.Next(1, 10);
        for (var i = 1; i < 9; i++) d[i] = r.Next(10);
        // Adding 10 and taking the remainder again keeps the result non-negative, since C# % keeps
        // the sign. Odd sum 25 and even sum 30 give 175-30 = 145 → 5; sums 1 and 20 give 7-20 =
        // -13 → -3 → 7.
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    public static string Vkn()
    {
        var d = Rakamlar(9);
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            // Each digit is shifted by 9-i, weighted by a power of two and reduced mod 9; a
            // nonzero shifted digit that reduces to 0 counts as 9. For example, '3' at i=0 gives
            // a=2 and b=1024%9=7.
            int a = (d[i] - '0' + 9 - i) % 10, b = a * (1 << (9 - i)) % 9;
            toplam += a != 0 && b == 0 ? 9 : b;
        }
        // The check digit brings the total up to a multiple of 10, and a total already ending in 0
        // gives 0.
        return d + (10 - toplam % 10) % 10;
    }

    public static string Telefon() => $"05{r.Next(30, 56)} {r.Next(200, 1000)} {r.Next(100):00} {r.Next(100):00}";

    /// <summary>"Ayşe Kılıç" → "ayse.kilic@example.com".</summary>
    public static string Eposta(string adSoyad)
    {
        // Turkish letters map to plain letters by their position in the two parallel strings, and
        // other characters pass through; runs of non-alphanumerics then become single dots.
        var s = string.Concat(adSoyad.Select(c => "çğıöşüâîûÇĞİÖŞÜ".IndexOf(c) is var i and >= 0 ? "cgiosuaiuCGIOSU"[i] : c));
        return Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", ".").Trim('.') + "@example.com";
    }

    public static string Adres(string il) => $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sok. No: {Sayi(1, 90)}/{Sayi(1, 16)}, {il}";

    /// <summary>enAz ile enCok arasında (ikisi de dahil) bir sayı.</summary>
    public static long Sayi(long enAz, long enCok) => r.NextInt64(enAz, enCok + 1);

    /// <summary>
    /// A value of 0 never succeeds and 100 always does.
    /// </summary>
    public static bool Olasilik(int yuzde) => r.Next(100) < yuzde;

    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[r.Next(secenekler.Count)];
}
