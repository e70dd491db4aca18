/*
 * Collects an application's behaviour as registrations: pages, reports, documents, dashboard
 * items, detail views, tests and a demo loader. It also holds per-table hooks for computed fields,
 * defaults, list filters, row colours and save/delete steps. List-backed registrations accumulate
 * in call order, while dictionary-backed ones keep only the last registration per key. Readers
 * such as BelgeServisi.Olustur look documents up by the name given to BelgeYaz.
 */
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

public sealed class Davranis
{
    /// <summary>
    /// Pages and reports keep registration order, which is also the order the read-only views
    /// return.
    /// </summary>
    private readonly List<(string Ad, Func<Uygulama, SayfaBaglami, object> Ciz)> sayfalar = [], raporlar = [];
    private readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> belgeler = [];
    /// <summary>
    /// Dashboard entries are stored unsorted. PanoOgeleri sorts a fresh copy on each read, and
    /// because OrderBy is stable, equal numbers keep registration order.
    /// </summary>
    private readonly List<(int Sira, Func<Uygulama, object> Ciz)> pano = [];
    private readonly Dictionary<string, Func<Kayit, Uygulama, object>> detaylar = [];
    private readonly List<(string Ad, Action<Uygulama> Govde)> testler = [];

    // Uygulama'nın çalıştırdığı kancalar (tablo adıyla).
    internal readonly List<(string Tablo, string Alan, Func<Kayit, Uygulama, object?> Hesapla)> Sanallar = [];
    internal readonly List<(string Tablo, string Alan, Func<Uygulama, object?> Deger)> Varsayilanlar = [];
    /// <summary>
    /// ListeKosullari and Renkler hold one function per table; registering again replaces it.
    /// </summary>
    internal readonly Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari = [];
    internal readonly Dictionary<string, Func<Kayit, Uygulama, string?>> Renkler = [];
    /// <summary>
    /// One table may have several save hooks; they stay in the order they were added.
    /// </summary>
    internal readonly List<(string Tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>, Kayit> Once)> Onceler = [];
    internal readonly List<(string Tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>> Sonra)> Sonralar = [];
    internal readonly List<(string Tablo, Action<Kayit, Uygulama> Once)> SilOnceler = [];

    // Çatının okuduğu kayıtlar (kayıt yöntemleri aşağıda).
    public IReadOnlyList<(string Ad, Func<Uygulama, SayfaBaglami, object> Ciz)> Sayfalar => sayfalar;
    public IReadOnlyList<(string Ad, Func<Uygulama, SayfaBaglami, object> Ciz)> Raporlar => raporlar;
    public IReadOnlyDictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler => belgeler;
    /// <summary>Pano öğeleri sıra numarasına göre.</summary>
    public IReadOnlyList<(int Sira, Func<Uygulama, object> Ciz)> PanoOgeleri => [.. pano.OrderBy(p => p.Sira)];
    /// <summary>
    /// Returns null when no detail view was registered for the table.
    /// </summary>
    public Func<Kayit, Uygulama, object>? Detay(string tablo) => detaylar.GetValueOrDefault(tablo);
    /// <summary>
    /// Only one loader is kept; a later Demo call replaces an earlier one.
    /// </summary>
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    public IReadOnlyList<(string Ad, Action<Uygulama> Govde)> Testler => testler;

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesapla) => Sanallar.Add((tablo, alan, hesapla));
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> deger) => Varsayilanlar.Add((tablo, alan, deger));
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> kosul) => ListeKosullari[tablo] = kosul;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => Renkler[tablo] = renk;
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>, Kayit> once) => Onceler.Add((tablo, once));
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>> sonra) => Sonralar.Add((tablo, sonra));
    public void SilOnce(string tablo, Action<Kayit, Uygulama> once) => SilOnceler.Add((tablo, once));
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> ciz) => detaylar[tablo] = ciz;
    public void PanoOzel(int sira, Func<Uygulama, object> ciz) => pano.Add((sira, ciz));
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => raporlar.Add((ad, ciz));
    /// <summary>
    /// A second document with the same name replaces the first. BelgeServisi.Olustur throws "Belge
    /// tanımlı değil" when the name is absent.
    /// </summary>
    public void BelgeYaz(string ad, Action<BelgeYazici, Kayit, Uygulama> yaz) => belgeler[ad] = yaz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => sayfalar.Add((ad, ciz));
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    public void Test(string ad, Action<Uygulama> govde) => testler.Add((ad, govde));
}
