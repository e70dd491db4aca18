namespace CY.Veri;

/// <summary>Bir satırın alanları: ad → değer (büyük/küçük harf duyarlı). Olmayan alan null okunur.</summary>
public class Kayit
{
    private readonly Dictionary<string, object?> d = [];

    public Kayit() { }
    public object? this[string alan] { get => d.TryGetValue(alan, out var v) && v is not DBNull ? v : null; set => d[alan] = value; }
    public long Id => Tam("id");
    public IEnumerable<string> Alanlar => d.Keys;
    public bool Iceriyor(string alan) => d.ContainsKey(alan);
    public bool Sil(string alan) => d.Remove(alan);
    /// <summary>Alanın metni (yoksa ""); sayılar kültürden bağımsız, double gereksiz haneler olmadan.</summary>
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Metin(alan) is { Length: > 0 } m ? m : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);
    public bool Bool(string alan) => this[alan] switch
    {
        null => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet",
        var v => Cevir.Ondalik(v) != 0,
    };
    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in d) k.d[a] = v;
        return k;
    }
    /// <summary>Anonim nesneden kayıt: özellik adı → alan.</summary>
    public static Kayit Olustur(object kaynak)
    {
        var k = new Kayit();
        foreach (var p in kaynak.GetType().GetProperties()) k[p.Name] = p.GetValue(kaynak);
        return k;
    }
}

/// <summary>Listeleme koşulu: alan → değer; dizi IN listesi, ":kullanici" oturumdaki kullanıcının id'si.</summary>
public class Kosul
{
    internal readonly Dictionary<string, object?> Ogeler = [];
    public object? this[string alan] { get => Ogeler.GetValueOrDefault(alan); set => Ogeler[alan] = value; }
}

public sealed class KaydetSecenek
{
    /// <summary>Ekrana bildirim düşmez.</summary>
    public bool Sessiz { get; set; }
    /// <summary>İşlem kaydı yazılır.</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true, Denetim = true };
}

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Şema doğrulaması hatası: alan → ileti.</summary>
public class DogrulamaHatasi : Exception
{
    public DogrulamaHatasi(IDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
    public IDictionary<string, string> Hatalar { get; }
}

/// <summary>Uygulama.Dogrula başarısız olduğunda (program testleri); Hata değildir.</summary>
public sealed class DogrulamaBasarisiz(string mesaj) : Exception(mesaj);
