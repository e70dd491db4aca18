using System.Text;
using CY.Veri;

namespace CY.Belge;

/// <summary>Belge söz dizimi: <c>**kalın**</c>, "\n" yeni satır; ters bölü bir sonraki karakteri olduğu gibi basar.</summary>
public static class BelgeBicim
{
    /// <summary>Kullanıcı metnindeki söz dizimi karakterlerini kaçışlar; metin yazıldığı gibi basılır.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>Metni (yazı, kalın) parçalarına ayırır; satır sonları yazının içinde kalır.</summary>
    internal static List<(string Yazi, bool Kalin)> Parcala(string metin)
    {
        var parcalar = new List<(string, bool)>();
        var sb = new StringBuilder();
        var kalin = false;
        for (var i = 0; i < metin.Length; i++)
        {
            if (metin[i] == '\\' && i + 1 < metin.Length) sb.Append(metin[++i]);
            else if (metin[i] == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                if (sb.Length > 0) parcalar.Add((sb.ToString(), kalin));
                sb.Clear();
                kalin = !kalin;
                i++;
            }
            else sb.Append(metin[i]);
        }
        if (sb.Length > 0) parcalar.Add((sb.ToString(), kalin));
        return parcalar;
    }

    internal static string Duz(string metin) => string.Concat(Parcala(metin).Select(p => p.Yazi));
}

internal abstract record Blok;
internal sealed record ParagrafBlok(string Metin, bool Italik, double? Boyut) : Blok;
internal sealed record TabloBlok(IReadOnlyList<string> Basliklar, List<IReadOnlyList<string>> Satirlar, int[] Sag) : Blok;
internal sealed record TanimBlok(List<(string Etiket, string Deger)> Satirlar) : Blok;
internal sealed record KutuBlok(string Baslik, List<Blok> Icerik) : Blok;
internal sealed record BoslukBlok(double Yukseklik) : Blok;
internal sealed record BolumBlok(string Baslik) : Blok;
internal sealed record NotBlok(string Metin) : Blok;
internal sealed record IkiSutunBlok(List<Blok> Sol, List<Blok> Sag) : Blok;
internal sealed record ImzaBlok(Imza[] Imzalar) : Blok;

/// <summary>Belge içeriği: blokları sırayla toplar; kutu ve sütunların içi de birer BelgeIcerigi'dir.</summary>
public class BelgeIcerigi
{
    internal List<Blok> Bloklar { get; } = [];

    public void Paragraf(string metin, bool i = false, double? buyuk = null) => Bloklar.Add(new ParagrafBlok(metin, i, buyuk));
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[]? right = null) => Bloklar.Add(new TabloBlok(basliklar, satirlar.ToList(), right ?? []));
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar) => Bloklar.Add(new TanimBlok(satirlar.ToList()));
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik) => Bloklar.Add(new KutuBlok(baslik, Topla(icerik)));
    public void Bosluk(double yukseklik) => Bloklar.Add(new BoslukBlok(yukseklik));

    internal static List<Blok> Topla(Action<BelgeIcerigi> icerik)
    {
        var k = new BelgeIcerigi();
        icerik(k);
        return k.Bloklar;
    }
}

/// <summary>Belgenin tamamı: başlık bilgileri ve bloklar.</summary>
public sealed class BelgeYazici(string? firma, string baslik, string? altBaslik, string? tarih) : BelgeIcerigi
{
    internal string? Firma { get; } = firma;
    internal string Baslik { get; } = baslik;
    internal string? AltBaslik { get; } = altBaslik;
    internal string? Tarih { get; } = tarih;

    /// <summary>Belgeyi PDF olarak yazar (pencere gerektirmez).</summary>
    public void PdfYaz(string yol) => BelgePdf.Yaz(this, yol);

    public void Bolum(string baslik) => Bloklar.Add(new BolumBlok(baslik));
    public void Not(string metin) => Bloklar.Add(new NotBlok(metin));
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag) => Bloklar.Add(new IkiSutunBlok(Topla(sol), Topla(sag)));
    public void Imzalar(params Imza[] imzalar) => Bloklar.Add(new ImzaBlok(imzalar));

    /// <summary>Belgenin bütün yazısı, söz dizimi çıkarılmış: başlık ve her metin bir satır, tablo hücreleri
    /// sekmeyle ayrılır. Testler içeriği PDF okumadan buradan denetler.</summary>
    public string Metin() => string.Join("\n", new[] { Firma, Baslik, AltBaslik, Tarih }.OfType<string>().Where(s => s.Length > 0).Concat(Bloklar.SelectMany(Satirlar)));

    private static IEnumerable<string> Satirlar(Blok b) => b switch
    {
        ParagrafBlok p => [BelgeBicim.Duz(p.Metin)],
        BolumBlok x => [BelgeBicim.Duz(x.Baslik)],
        NotBlok n => [BelgeBicim.Duz(n.Metin)],
        TabloBlok t => t.Satirlar.Prepend(t.Basliklar).Select(s => string.Join("\t", s.Select(BelgeBicim.Duz))),
        TanimBlok t => t.Satirlar.Select(s => BelgeBicim.Duz(s.Etiket) + "\t" + BelgeBicim.Duz(s.Deger)),
        KutuBlok k => k.Icerik.SelectMany(Satirlar).Prepend(BelgeBicim.Duz(k.Baslik)),
        IkiSutunBlok s => s.Sol.Concat(s.Sag).SelectMany(Satirlar),
        ImzaBlok i => i.Imzalar.Select(x => x.Ad is null ? x.Baslik : x.Baslik + "\t" + x.Ad),
        _ => [],
    };
}

/// <summary>İmza yeri: başlık ve (varsa) imzalayanın adı; düz metindir.</summary>
public sealed record Imza(string Baslik, string? Ad = null)
{
    public static implicit operator Imza(string baslik) => new(baslik);
}

public static class BelgeServisi
{
    /// <summary>d.BelgeYaz ile kayıtlı belgeyi (kod) o kayıt için kurar; başlığı şemadaki belge etiketidir.</summary>
    public static BelgeYazici Olustur(Uygulama app, string tablo, long id, string kod)
    {
        var kayit = app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (!app.Davranis.Belgeler.TryGetValue(kod, out var yaz)) throw new Hata("Belge tanımlı değil: " + kod);
        var baslik = app.Sema.Tablo(tablo).Belgeler.FirstOrDefault(s => s.Deger == kod)?.Metin ?? kod;
        var b = Yazici(app, baslik, app.GorunumAdi(tablo, id), null, Saat.Bugun, false);
        yaz(b, kayit, app);
        return b;
    }

    /// <summary>Başlığı (kooperatif adı, başlık, alt başlık, tarih) kurulmuş boş bir belge verir.
    /// <paramref name="ek"/> ve <paramref name="secenek"/> çağıranlarda null/false'tur; kullanılmaz.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, object? ek, DateTime tarih, bool secenek) =>
        new(app.Ayar("firma_adi"), baslik, altBaslik, Tr.TarihBicim(tarih));
}
