using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CY.Veri;

/// <summary>
/// Şema dosyasının (src/Sema.json, gömülü kaynak) bellekteki hali: tablolar, alanlar, sektör ayarları ve roller.
/// </summary>
/// <remarks>
/// Dosya biçimi (JSON):
/// <code>
/// {
///   "roller":  [ { "kod": "yk", "etiket": "Yönetim kurulu", "portal": false }, ... ],
///   "ayarlar": [ { "kod": "gecikme_oran", "etiket": "Aylık gecikme faizi (%)", "tur": "yuzde", "varsayilan": "2",
///                  "secenekler": { "deger": "Etiket", ... } }, ... ],
///   "tablolar": [ {
///       "ad": "hisse", "etiket": "Hisseler", "tekil": "Hisse", "grup": "Ortaklık",   // grup yoksa menüde görünmez
///       "gorunum": "{hisse_no}",            // kaydın adı: {alan} yer tutucuları
///       "sira": "`hisse_no` ASC",           // listeleme sırası (SQL)
///       "yaz": ["yk", "muhasebe"],          // yazabilen roller (yönetici her zaman yazar)
///       "kalemler": "toplanti_karar",       // kalem tablosu (yalnız üst tabloda)
///       "ust": "toplanti_id",               // üst kayda bağlayan alan (yalnız kalem tablosunda)
///       "sistem": false,                    // çatı tablosu (ayar, kullanici, islem_kaydi)
///       "belgeler": { "hesap-ekstresi": "Hesap ekstresi" },   // d.BelgeYaz kodları → düğme etiketi
///       "alanlar": [ {
///           "ad": "hisse_no", "etiket": "Hisse no",
///           "tur": "metin",                 // metin, uzun_metin, tam, para, ondalik, yuzde, tarih, tarih_saat, ay, bool, secim, ref, dosya
///           "zorunlu": true, "varsayilan": "aktif",   // "bugun" / "simdi" o günün tarihi / zamanı
///           "secenekler": { "aktif": "Aktif", ... },  // secim için, sıralı
///           "renkler": { "aktif": "yesil", ... },     // isteğe bağlı rozet renkleri
///           "ref": "ortak",                 // ref için hedef tablo
///           "otomatik": "H-{0000}",         // otomatik numara biçimi
///           "hesap": "ROUND(...)",          // üretilmiş sütun (GENERATED ALWAYS AS)
///           "tekil": true,                  // UNIQUE
///           "sistem": true,                 // formda düzenlenmez (kodun yazdığı alan)
///           "liste": true,                  // liste görünümünde sütun
///           "basamak": 3                    // ondalık basamak
///       } ] } ]
/// }
/// </code>
/// </remarks>
public sealed class Sema
{
    public List<TabloTanimi> Tablolar { get; } = [];
    public List<AyarTanimi> Ayarlar { get; } = [];
    public List<RolTanimi> Roller { get; } = [];

    /// <summary>Adı verilen tabloyu döner; yoksa Hata.</summary>
    public TabloTanimi Tablo(string ad) => TabloBul(ad) ?? throw new Hata($"Şemada \"{ad}\" tablosu yok.");
    public TabloTanimi? TabloBul(string ad) => Tablolar.Find(t => t.Ad == ad);

    public static Sema Yukle(string json)
    {
        using var belge = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var kok = belge.RootElement;
        var s = new Sema();
        foreach (var r in Dizi(kok, "roller")) s.Roller.Add(new RolTanimi(Yazi(r, "kod") ?? "", Yazi(r, "etiket") ?? "", Yazi(r, "portal") == "1"));
        foreach (var a in Dizi(kok, "ayarlar"))
        {
            var ayar = new AyarTanimi { Kod = Yazi(a, "kod") ?? "", Etiket = Yazi(a, "etiket") ?? "", Tur = Yazi(a, "tur") ?? "metin", Varsayilan = Yazi(a, "varsayilan") };
            ayar.Secenekler.AddRange(Secenekler(a, "secenekler"));
            s.Ayarlar.Add(ayar);
        }
        foreach (var t in Dizi(kok, "tablolar"))
        {
            var tablo = new TabloTanimi
            {
                Ad = Yazi(t, "ad") ?? "", Etiket = Yazi(t, "etiket") ?? "", Tekil = Yazi(t, "tekil") ?? "", Grup = Yazi(t, "grup"),
                Gorunum = Yazi(t, "gorunum"), Sira = Yazi(t, "sira"), Kalemler = Yazi(t, "kalemler"), Ust = Yazi(t, "ust"), Sistem = Yazi(t, "sistem") == "1",
            };
            tablo.Yaz.AddRange(Dizi(t, "yaz").Select(y => y.GetString() ?? ""));
            tablo.Belgeler.AddRange(Secenekler(t, "belgeler"));
            foreach (var a in Dizi(t, "alanlar"))
            {
                var alan = new AlanTanimi
                {
                    Ad = Yazi(a, "ad") ?? "", Etiket = Yazi(a, "etiket") ?? "", Tur = Yazi(a, "tur") ?? "metin", Zorunlu = Yazi(a, "zorunlu") == "1",
                    Varsayilan = Yazi(a, "varsayilan"), Ref = Yazi(a, "ref"), Otomatik = Yazi(a, "otomatik"), Hesap = Yazi(a, "hesap"),
                    Tekil = Yazi(a, "tekil") == "1", Sistem = Yazi(a, "sistem") == "1", Liste = Yazi(a, "liste") == "1",
                    Basamak = Yazi(a, "basamak") is { } b ? int.Parse(b, CultureInfo.InvariantCulture) : null,
                };
                alan.Secenekler.AddRange(Secenekler(a, "secenekler"));
                tablo.Alanlar.Add(alan);
            }
            s.Tablolar.Add(tablo);
        }
        return s;
    }

    /// <summary>Programla gelen gömülü Sema.json.</summary>
    public static Sema Varsayilan()
    {
        using var akis = typeof(Sema).Assembly.GetManifestResourceStream("Sema.json") ?? throw new Hata("Gömülü Sema.json bulunamadı.");
        using var okuyucu = new StreamReader(akis);
        return Yukle(okuyucu.ReadToEnd());
    }

    private static IEnumerable<JsonElement> Dizi(JsonElement e, string ad)
        => e.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray() : [];

    /// <summary>Değerin metni; true/false "1"/"0", sayı olduğu gibi, yoksa null.</summary>
    private static string? Yazi(JsonElement e, string ad) => !e.TryGetProperty(ad, out var d) ? null : d.ValueKind switch
    {
        JsonValueKind.String => d.GetString(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        JsonValueKind.Number => d.GetRawText(),
        _ => null,
    };

    // "secenekler"/"belgeler" are objects whose property order is the display order; "renkler" adds badge colours.
    private static IEnumerable<Secenek> Secenekler(JsonElement e, string ad)
        => e.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Object
            ? d.EnumerateObject().Select(p => new Secenek(p.Name, p.Value.GetString() ?? "",
                e.TryGetProperty("renkler", out var r) && r.ValueKind == JsonValueKind.Object && r.TryGetProperty(p.Name, out var renk) ? renk.GetString() : null)).ToList()
            : [];
}

public sealed class TabloTanimi
{
    public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string Tekil { get; set; } = "";
    public string? Grup { get; set; }
    public string? Gorunum { get; set; }
    public string? Sira { get; set; }
    public List<string> Yaz { get; } = [];
    public string? Kalemler { get; set; }
    public string? Ust { get; set; }
    public bool Sistem { get; set; }
    public List<Secenek> Belgeler { get; } = [];
    public List<AlanTanimi> Alanlar { get; } = [];
    public AlanTanimi? Alan(string ad) => Alanlar.Find(a => a.Ad == ad);
}

public sealed class AlanTanimi
{
    public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string Tur { get; set; } = "metin";
    public bool Zorunlu { get; set; }
    public string? Varsayilan { get; set; }
    public List<Secenek> Secenekler { get; } = [];
    public string? Ref { get; set; }
    public string? Otomatik { get; set; }
    public string? Hesap { get; set; }
    public bool Tekil { get; set; }
    public bool Sistem { get; set; }
    public bool Liste { get; set; }
    public int? Basamak { get; set; }
}

/// <summary>Seçim değeri, etiketi ve isteğe bağlı rozet rengi.</summary>
public sealed record Secenek(string Deger, string Metin, string? Renk = null);

public sealed class AyarTanimi
{
    public string Kod { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string Tur { get; set; } = "metin";
    public string? Varsayilan { get; set; }
    public List<Secenek> Secenekler { get; } = [];
}

public sealed record RolTanimi(string Kod, string Etiket, bool Portal);
