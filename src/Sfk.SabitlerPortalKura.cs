/*
 * Holds the cooperative's code tables: debt, share, warning, decision and expense kinds mapped to
 * display labels, plus key subsets of them. It also holds helpers that limit a portal member to
 * their own member cards and shares, and the unit lottery. KuraOnce and BolumOnce run before saves
 * and replace allocation and system fields with stored values unless the "kura" flag is set.
 * KuraGirdi picks eligible shares and ready units. KuraCek passes their numbers and codes to
 * KuraHesapla, which shuffles them deterministically from the seed and digests input and result
 * with SHA-256, and stores the draw as "cekildi". KuraOnayla must come after it: it re-runs
 * KuraDogrula, writes each unit's allocation and only then marks the lottery "onaylandi".
 */
using CY.Belge;
using CY.Veri;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeffafKoop;

public static partial class Sfk
{
    /// <summary>
    /// Only the shape is tested: four digits, a hyphen, two digits; the digit values are not
    /// range-checked.
    /// </summary>
    private static readonly Regex AyDeseni = new(@"^\d{4}-\d{2}$");

    /// <summary>Boş kura kaydının sistem alanları — bunlar boş başlar.</summary>
    private static readonly string[] KuraSistemAlanlari =
        ["tohum", "girdi_json", "sonuc_json", "girdi_hash", "sonuc_hash", "uygun_hisse_sayisi", "bolum_sayisi", "cekim_zamani"];

    /// <summary>
    /// Invariant culture keeps numbers such as Sira formatted the same on any server locale, so a
    /// stored lottery digest can be reproduced later.
    /// </summary>
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly Dictionary<string, string> KonutTipleri = new()
    {
        ["k1"] = "1+1", ["k2"] = "2+1", ["k3"] = "3+1", ["k4"] = "4+1",
        ["dubleks"] = "Dubleks", ["isyeri"] = "İşyeri",
    };

    /// <summary>
    /// These eight keys are the full set; Anapara, IadeTurleri and FarkTurleri below each list a
    /// subset of them.
    /// </summary>
    public static readonly Dictionary<string, string> BorcTurleri = new()
    {
        ["insaat_taksidi"] = "İnşaat taksidi", ["yonetim_aidati"] = "Yönetim aidatı",
        ["ek_taksit"] = "Ek taksit", ["giris_aidati"] = "Giriş aidatı", ["sermaye_payi"] = "Sermaye payı",
        ["giris_farki"] = "Giriş farkı", ["gecikme_faizi"] = "Gecikme faizi", ["diger"] = "Diğer",
    };

    /// <summary>
    /// Six of the eight debt kinds; only gecikme_faizi and diger are left out.
    /// </summary>
    public static readonly string[] Anapara =
        ["insaat_taksidi", "yonetim_aidati", "ek_taksit", "giris_aidati", "sermaye_payi", "giris_farki"];

    /// <summary>
    /// Four kinds, each also in Anapara.
    /// </summary>
    public static readonly string[] IadeTurleri =
        ["insaat_taksidi", "ek_taksit", "sermaye_payi", "giris_farki"];

    /// <summary>
    /// Three kinds, each also in IadeTurleri.
    /// </summary>
    public static readonly string[] FarkTurleri =
        ["insaat_taksidi", "ek_taksit", "sermaye_payi"];

    /// <summary>
    /// Together with BosDurumlar and tapu_verildi these make up the six keys of HisseDurum.
    /// </summary>
    public static readonly string[] Aktif = ["aktif", "tahsisli", "ihrac_surecinde"];

    public static readonly string[] BosDurumlar = ["bos_yedek", "cikis_iade_bekliyor"];

    /// <summary>
    /// KuraGirdi looks up a share's durum here through Etiket to word its exclusion reason.
    /// </summary>
    public static readonly Dictionary<string, string> HisseDurum = new()
    {
        ["aktif"] = "Aktif", ["tahsisli"] = "Tahsisli", ["ihrac_surecinde"] = "İhraç sürecinde",
        ["bos_yedek"] = "Boş / yedek", ["cikis_iade_bekliyor"] = "Çıkış — iade bekliyor", ["tapu_verildi"] = "Tapu verildi",
    };

    public static readonly Dictionary<string, string> IhtarAsama = new()
    {
        ["aday"] = "İhtar adayı", ["hatirlatma"] = "Hatırlatma yapıldı", ["noter_ihtari"] = "Noter ihtarı tebliğ edildi",
        ["sure_doldu"] = "Süre doldu", ["ihrac_karari"] = "İhraç kararı", ["ihrac_teblig"] = "İhraç tebliğ edildi",
        ["itiraz_dava"] = "İtiraz / dava", ["kesinlesti"] = "İhraç kesinleşti", ["odendi_kapandi"] = "Ödendi — kapandı",
        ["iptal"] = "İptal",
    };

    /// <summary>
    /// The seven stages not in KapaliAsamalar; the two arrays together cover all ten keys of
    /// IhtarAsama.
    /// </summary>
    public static readonly string[] IhtarAcik =
        ["aday", "hatirlatma", "noter_ihtari", "sure_doldu", "ihrac_karari", "ihrac_teblig", "itiraz_dava"];

    /// <summary>
    /// The first four stages, all before an expulsion decision; none of them appears in
    /// IhracAsamalari.
    /// </summary>
    public static readonly string[] IhtarOdemeyleKapanir =
        ["aday", "hatirlatma", "noter_ihtari", "sure_doldu"];

    public static readonly string[] Gk = ["olagan_gk", "olaganustu_gk"];

    public static readonly Dictionary<string, string> KararTurleri = new()
    {
        ["bilgi"] = "Bilgi / görüşme", ["ortak_kabul"] = "Ortaklığa kabul", ["devir_onayi"] = "Devir / intikal onayı",
        ["cikis_onayi"] = "Çıkış onayı", ["ihtar"] = "İhtar kararı", ["ihrac"] = "İhraç kararı",
        ["harcama_onayi"] = "Harcama onayı", ["hakedis_onayi"] = "Hakediş onayı", ["butce"] = "Bütçe ve iş programı",
        ["aidat_taksit"] = "Aidat / taksit belirleme", ["ek_taksit"] = "Ek taksit", ["secim"] = "Seçim",
        ["ibra"] = "İbra", ["kura"] = "Kura kararı", ["anasozlesme"] = "Anasözleşme değişikliği", ["diger"] = "Diğer",
    };

    public static readonly Dictionary<string, string> KararSonuc = new()
    {
        ["gundemde"] = "Gündemde", ["kabul"] = "Kabul", ["red"] = "Red", ["ertelendi"] = "Ertelendi",
    };

    public static readonly Dictionary<string, string> GiderTurleri = new()
    {
        ["arsa"] = "Arsa", ["proje_ruhsat_harc"] = "Proje, ruhsat ve harçlar", ["yuklenici_hakedis"] = "Yüklenici hakedişi",
        ["insaat_malzeme"] = "İnşaat malzemesi", ["iscilik_taseron"] = "İşçilik / taşeron", ["yapi_denetim"] = "Yapı denetim",
        ["altyapi_abonelik"] = "Altyapı ve abonelikler", ["hukuk_noter"] = "Hukuk ve noter",
        ["genel_kurul_bakanlik"] = "Genel kurul ve Bakanlık temsilcisi", ["personel"] = "Personel",
        ["muhasebe_musavirlik"] = "Muhasebe ve müşavirlik", ["banka_masraf"] = "Banka masrafları",
        ["vergi_sgk"] = "Vergi ve SGK", ["sigorta"] = "Sigorta", ["kira_ofis"] = "Ofis ve kira", ["diger"] = "Diğer",
    };

    /// <summary>
    /// The first seven keys of GiderTurleri; the office, staff, tax and other running costs are not
    /// in it.
    /// </summary>
    public static readonly string[] InsaatGiderleri =
        ["arsa", "proje_ruhsat_harc", "yuklenici_hakedis", "insaat_malzeme", "iscilik_taseron", "yapi_denetim", "altyapi_abonelik"];

    /// <summary>
    /// These keys are the valid entries of the comma-separated "portal_yayin" setting that
    /// PortalYayin reads.
    /// </summary>
    public static readonly Dictionary<string, string> PortalBolumleri = new()
    {
        ["ekstre"] = "Hesap ekstresi ve ödeme bilgisi", ["ilerleme"] = "İnşaat ilerlemesi", ["kararlar"] = "Karar özetleri",
        ["genel_kurul"] = "Genel kurul duyuruları", ["gider_ozeti"] = "Paranız nereye gitti (gider özeti)",
        ["kura"] = "Kura sonucu ve tahsis",
    };

    /// <summary>Oturumdaki kullanıcı portaldan giren ortak mı (rol "ortak")?</summary>
    public static bool PortalMu(Uygulama app) => app.Kimlik.Rol == "ortak";

    /// <summary>Kullanıcı hesabına bağlı ortak kartları.</summary>
    public static List<long> PortalOrtaklar(Uygulama app) =>
        app.Db.KolonTam("SELECT `id` FROM `ortak` WHERE `kullanici_id` = ? ORDER BY `id` ASC", app.Kimlik.KullaniciId ?? 0);

    /// <summary>Kullanıcı hesabına bağlı ortakların hisseleri.</summary>
    public static List<long> PortalHisseler(Uygulama app) =>
        app.Db.KolonTam("SELECT h.`id` FROM `hisse` h JOIN `ortak` o ON o.`id` = h.`ortak_id` WHERE o.`kullanici_id` = ? ORDER BY h.`hisse_no` ASC", app.Kimlik.KullaniciId ?? 0);

    /// <summary>Portalda alan kendi ortak (ortak_id) ya da hisse (hisse_id) kimlikleriyle sınırlanır; portal dışında süzgeç yok.</summary>
    public static Kosul? PortalKosul(Uygulama app, string alan)
    {
        // Null means no condition at all, so non-portal users are not filtered.
        if (!PortalMu(app)) return null;
        // Ids start at 1, so the extra 0 matches no row; a user with no linked card sees nothing.
        long[] idler = [0, .. alan == "ortak_id" ? PortalOrtaklar(app) : PortalHisseler(app)];
        // The field name maps to the id array; thanks to the leading 0 the array is never empty.
        return new Kosul { [alan] = idler };
    }

    /// <summary>Portalda yayımlanan bölümler (ayar "portal_yayin", virgülle PortalBolumleri anahtarları); ayar boşsa hepsi.</summary>
    public static HashSet<string> PortalYayin(Uygulama app)
    {
        // For example " ekstre, kura,," becomes {ekstre, kura}. Entries are kept as written, so a
        // name not in PortalBolumleri stays in the set; a blank setting yields all six keys.
        var secili = Metin(app.SektorAyar("portal_yayin")).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        return secili.Count > 0 ? secili : [.. PortalBolumleri.Keys];
    }

    /// <summary>
    /// Index 0 is Ocak, so month number m is Aylar[m - 1].
    /// </summary>
    public static readonly string[] Aylar =
        ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    public static readonly string[] ParaRolleri = ["muhasebe", "yk", "denetci", "musavir"];

    /// <summary>
    /// ThreadLocal gives each thread its own flag dictionary, so a flag raised during one thread's
    /// save is not seen by a save on another thread; keys compare ordinally.
    /// </summary>
    private static readonly ThreadLocal<Dictionary<string, bool>> Bayraklar =
        new(() => new Dictionary<string, bool>(StringComparer.Ordinal));

    // --- Parti planı ---

    public sealed class PlanSatiri
    {
        public required Kayit Hisse { get; init; }
        public required List<(string Ay, decimal Tutar)> Tutarlar { get; init; }
        public decimal Toplam { get; init; }
        /// <summary>
        /// Has only a getter, so it starts empty and is filled after the row is built.
        /// </summary>
        public List<string> Mukerrer { get; } = [];
    }

    public sealed record PartiPlani(
        List<string> Aylar, int Taksit, List<PlanSatiri> Satirlar,
        List<string> Mukerrer, decimal Toplam, decimal KatsayiToplami);

    // --- Gecikme faizi dökümü ---

    public sealed record FaizSatiri(Kayit Borc, string Bas, int Gun, decimal Kalan, decimal Faiz, string AySonu);

    // --- Değer tipleri ---

    public static readonly HisseOzeti BosOzet = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// The expulsion stages from decision to finality; odendi_kapandi and iptal lie outside it.
    /// </summary>
    private static readonly string[] IhracAsamalari = ["ihrac_karari", "ihrac_teblig", "itiraz_dava", "kesinlesti"];

    /// <summary>
    /// Exactly the three IhtarAsama keys missing from IhtarAcik.
    /// </summary>
    private static readonly string[] KapaliAsamalar = ["odendi_kapandi", "kesinlesti", "iptal"];

    /// <summary>
    /// Property names become the JSON keys of girdi_json and KuraGirdiListeleri reads them back by
    /// the same names, so renaming one makes stored draws unreadable and KuraDogrula false.
    /// </summary>
    public sealed record KuraGirdisi(
        List<string> Hisseler, List<string> Bolumler, List<string> Oncelikli, List<string> EngelliBolumler);

    /// <summary>
    /// Sira counts from 1; Oncelikli is 1 for a pair from the priority sub-draw, else 0; Bolum is
    /// null for a reserve share. KuraDogrula relies on record equality over all four values.
    /// </summary>
    public sealed record KuraEslesmesi(int Sira, string Hisse, string Bolum, int Oncelikli);

    /// <summary>
    /// A missing key, a non-number or a number outside int range all read as 0.
    /// </summary>
    private static int TamSayiOku(string ad, JsonElement kaynak) =>
        kaynak.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// A missing key or any non-string value, JSON null included, reads as null.
    /// </summary>
    private static string? MetinOku(string ad, JsonElement kaynak) =>
        kaynak.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // --- Kura (SK-KURA-1) ve bağımsız bölüm tahsisi ---

    /// <summary>Bağımsız bölüm kaydedilmeden önce: tahsis alanları formdan alınmaz; yalnızca kura onayı ("kura" bayrağı) yazar.</summary>
    public static Kayit BolumOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        // While the "kura" flag is set, allocation fields and durum pass through exactly as the
        // caller set them.
        if (Bayrak("kura")) return b;
        // A new unit starts unallocated and an edit keeps the stored allocation.
        b["tahsis_hisse_id"] = eski?["tahsis_hisse_id"];
        b["tahsis_tarihi"] = eski?["tahsis_tarihi"];
        bool tahsisli = !b.Bos("tahsis_hisse_id");
        // Status follows the allocation: an allocated unit is forced to "tahsisli", while an
        // unallocated one marked "tahsisli" falls back to its stored status, or "insaatta" when
        // new. For example, a new unit submitted as "tahsisli" has no tahsis_hisse_id and is
        // stored as "insaatta".
        if ((b.Metin("durum") == "tahsisli") != tahsisli) b["durum"] = tahsisli ? "tahsisli" : eski?["durum"] ?? "insaatta";
        return b;
    }

    /// <summary>Bağımsız bölüm tahsis edilince hisse kartına yazılır: tahsisli bölüm ve "tahsisli" durumu.</summary>
    public static void BolumSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        long hid = b.Tam("tahsis_hisse_id");
        // Nothing is written when the unit has no share or its share is unchanged, so re-saving an
        // allocated unit leaves the share card alone.
        if (hid <= 0 || hid == (eski?.Tam("tahsis_hisse_id") ?? 0)) return;
        // Only an active share becomes "tahsisli"; a share in the expulsion process keeps its status
        // and IhtarSonra restores it from `tahsisli_bolum_id` later.
        app.Db.Sorgu("UPDATE `hisse` SET `tahsisli_bolum_id` = ?, `durum` = CASE WHEN `durum` = 'aktif' THEN 'tahsisli' ELSE `durum` END WHERE `id` = ?", b.Id, hid);
    }

    /// <summary>Kura kaydedilmeden önce: yeni kura hazırlıkta ve sistem alanları boş başlar; sistem alanları ve
    /// çekimden sonra girdiler yalnızca KuraCek/KuraOnayla ("kura" bayrağı) ile değişir; iptal edilen kura açılmaz.</summary>
    public static Kayit KuraOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // KuraCek and KuraOnayla write system fields and status through this bypass.
        if (Bayrak("kura")) return k;
        // Form values for the system fields and algorithm version are overwritten with stored
        // ones, which are null on a new record.
        foreach (var a in KuraSistemAlanlari.Append("algoritma_surumu")) k[a] = eski?[a];
        if (eski is null)
        {
            k["durum"] = "hazirlik";
            return k;
        }
        string onceki = eski.Metin("durum");
        // From the form, status never leaves iptal or onaylandi, and otherwise may only become
        // iptal; a lottery in hazirlik or cekildi can be cancelled here, but cekildi and onaylandi
        // are reached only through the draw screen.
        if (k.Metin("durum") != onceki)
        {
            if (onceki == "iptal") throw new Hata("İptal edilmiş kura yeniden açılamaz.");
            if (onceki == "onaylandi") throw new Hata("Onaylanmış kura kilitlidir; durumu değiştirilemez.");
            if (k.Metin("durum") != "iptal") throw new Hata("Kura, Kura çekimi ekranından çekilir ve onaylanır.");
        }
        // After the draw the group, tolerance and priority stay as the stored lists were built.
        if (onceki != "hazirlik")
            foreach (var a in new[] { "konut_tipi", "borc_toleransi", "oncelik_alt_kurasi" }) k[a] = eski[a];
        return k;
    }

    /// <summary>Kuranın konut tipindeki hisseler: sahipli, aktif, tahsissiz ve vadesi geçmiş borcu toleransı aşmayanlar
    /// uygun; diğerleri nedeniyle dışarıda. Bölümler: aynı tipte kuraya hazır olanlar, blok-kat-daire sırasıyla.</summary>
    public static KuraUygunlugu KuraGirdi(Uygulama app, Kayit kura)
    {
        string tip = kura.Metin("konut_tipi");
        decimal tolerans = kura.Ondalik("borc_toleransi");
        var uygun = new List<Kayit>();
        var disarida = new List<(Kayit Hisse, string Neden)>();
        // Shares of the lottery's housing type in share-number order; each one gets the first
        // exclusion reason that applies.
        foreach (var h in app.Db.Satirlar("SELECT * FROM `hisse` WHERE `konut_tipi` = ? ORDER BY `hisse_no` ASC", tip))
        {
            // HisseOzet runs for every share of the type, including ones excluded by an earlier
            // check.
            decimal vg = HisseOzet(app, h.Id).VadesiGecmis;
            // Checks run in order: owner, status, existing unit, then overdue debt. A share with
            // no owner and overdue debt is listed as "Sahipsiz hisse". Debt exactly equal to the
            // tolerance is still eligible, since only vg > tolerans excludes.
            string? neden = h.Bos("ortak_id") ? "Sahipsiz hisse"
                : h.Metin("durum") != "aktif" ? "Hisse durumu: " + Etiket(HisseDurum, h["durum"])
                : !h.Bos("tahsisli_bolum_id") ? "Bağımsız bölüm tahsis edilmiş"
                : vg > tolerans ? "Vadesi geçmiş borç " + Tr.ParaBicim(vg) + " (tolerans " + Tr.ParaBicim(tolerans) + ")"
                : null;
            if (neden is null) uygun.Add(h); else disarida.Add((h, neden));
        }
        // This order matters: KuraHesapla hands out remaining units in it, so blok, kat and
        // daire_no decide which drawn position receives which unit.
        var bolumler = app.Db.Satirlar("SELECT * FROM `bagimsiz_bolum` WHERE `tip` = ? AND `durum` = 'kuraya_hazir' ORDER BY `blok` ASC, `kat` ASC, `daire_no` ASC", tip);
        return new(uygun, disarida, bolumler);
    }

    /// <summary>SK-KURA-1: hisseler artan sırada, bölümler verilen sırada; öncelikli hisseler önce "tohum|O" ile engelliye
    /// uygun bölümler arasında, kalanlar "tohum" ile kalan bölümler arasında çekilir. Bölüm kalmayan hisse yedek sıradadır.</summary>
    public static KuraSonucu KuraHesapla(IReadOnlyList<string> hisseler, IReadOnlyList<string> bolumler, IReadOnlyList<string> oncelikli, IReadOnlyList<string> engelliBolumler, string tohum)
    {
        // The ordinal sort makes the result independent of the caller's order; "H-10" sorts before
        // "H-2".
        List<string> hs = [.. hisseler.Order(StringComparer.Ordinal)];
        // Priority shares keep sorted share order and accessible units keep unit order; entries
        // absent from the main lists are dropped.
        var girdi = new KuraGirdisi(hs, [.. bolumler], [.. hs.Where(oncelikli.Contains)], [.. bolumler.Where(engelliBolumler.Contains)]);
        var eslesme = new List<KuraEslesmesi>();
        List<string> kalanHisse = [.. hs], kalanBolum = [.. bolumler];
        // The "|O" suffix gives the priority sub-draw its own hash sequence, separate from the
        // main shuffle.
        var p = Karistir(girdi.Oncelikli, tohum + "|O");
        // Pairs form until either list runs out; unmatched priority shares join the general draw
        // and unused accessible units stay in the general pool.
        for (int i = 0; i < p.Count && i < girdi.EngelliBolumler.Count; i++)
        {
            eslesme.Add(new(eslesme.Count + 1, p[i], girdi.EngelliBolumler[i], 1));
            kalanHisse.Remove(p[i]);
            kalanBolum.Remove(girdi.EngelliBolumler[i]);
        }
        var r = Karistir(kalanHisse, tohum);
        // Example: 5 shares, 3 units, 1 priority share, 1 accessible unit. The priority pair is
        // Sira 1. The 4 other shares are shuffled; Sira 2 and 3 get the two remaining units in
        // given order, and Sira 4 and 5 get a null Bolum and form the reserve.
        for (int i = 0; i < r.Count; i++) eslesme.Add(new(eslesme.Count + 1, r[i], i < kalanBolum.Count ? kalanBolum[i] : null!, 0));
        // Input digest: the four lists comma-joined, then seed and version, all separated by "|".
        // Result digest: one "sira;hisse;bolum;oncelikli" line per match.
        string girdiMetni = string.Join("|", new[] { girdi.Hisseler, girdi.Bolumler, girdi.Oncelikli, girdi.EngelliBolumler }.Select(l => string.Join(",", l))) + "|" + tohum + "|" + KuraSurum;
        // A null Bolum concatenates as empty text, so a reserve line reads like "4;H-7;;0".
        string sonucMetni = string.Join("\n", eslesme.Select(e => e.Sira.ToString(Inv) + ";" + e.Hisse + ";" + e.Bolum + ";" + e.Oncelikli.ToString(Inv)));
        return new(girdi, eslesme, Sha256(girdiMetni), Sha256(sonucMetni));
    }

    /// <summary>Fisher-Yates: j = n−1 … 1 için r = sha256("tohum:j") ilk 12 onaltılık hanesi mod (j+1); j. ile r. yer değiştirir.</summary>
    private static List<string> Karistir(IEnumerable<string> liste, string tohum)
    {
        // ToList copies the input, so the caller's sequence is not reordered.
        var a = liste.ToList();
        // A list of zero or one element comes back unchanged because the loop body never runs.
        for (int j = a.Count - 1; j > 0; j--)
        {
            // Twelve hex digits are 48 bits, so the value fits in a long and stays non-negative;
            // mod (j+1) keeps r in 0..j. Each hash depends only on seed and j, so one seed gives
            // the same permutation for any list of the same length.
            int r = (int)(Convert.ToInt64(Sha256(tohum + ":" + j.ToString(Inv))[..12], 16) % (j + 1));
            (a[j], a[r]) = (a[r], a[j]);
        }
        return a;
    }

    /// <summary>Hazırlıktaki kurayı verilen tohumla çeker; girdi ve sonuç listeleri, özetler ve sayılar kayda yazılır.</summary>
    public static KuraSonucu KuraCek(Uygulama app, long kuraId, string tohum)
    {
        // Checked before any database work; letters, signs or fewer than 3 digits are rejected.
        if (!Regex.IsMatch(tohum, @"^\d{3,12}$")) throw new Hata("Tohum 3-12 haneli bir sayı olmalıdır.");
        return app.Db.Islem(() =>
        {
            var k = app.Db.Satir("SELECT * FROM `kura` WHERE `id` = ?", kuraId) ?? throw new Hata("Kura bulunamadı.");
            // A lottery already drawn, approved or cancelled cannot be drawn again.
            if (k.Metin("durum") != "hazirlik") throw new Hata("Yalnızca hazırlık aşamasındaki kura çekilebilir.");
            var g = KuraGirdi(app, k);
            // Both lists must be non-empty, so a stored draw always holds at least one share and
            // one unit.
            if (g.Uygun.Count == 0 || g.Bolumler.Count == 0) throw new Hata("Kura için en az bir uygun hisse ve bir kuraya hazır bölüm gerekir.");
            // Without the priority sub-draw both priority lists stay empty.
            bool oncelik = k.Bool("oncelik_alt_kurasi");
            // Share numbers and unit codes, not row ids, enter the draw and its digests, and
            // KuraOnayla later looks rows up by them.
            var s = KuraHesapla(
                [.. g.Uygun.Select(h => h.Metin("hisse_no"))], [.. g.Bolumler.Select(b => b.Metin("bolum_kodu"))],
                [.. g.Uygun.Where(h => oncelik && h.Metin("kura_onceligi") == "engelli").Select(h => h.Metin("hisse_no"))],
                [.. g.Bolumler.Where(b => oncelik && b.Bool("engelli_uygun")).Select(b => b.Metin("bolum_kodu"))], tohum);
            // Run through Ic with "kura" so KuraOnce lets these system fields and the "cekildi"
            // status through.
            Ic(() => app.Kaydet("kura", new Kayit
            {
                ["tohum"] = tohum, ["girdi_json"] = JsonSerializer.Serialize(s.Girdi), ["sonuc_json"] = JsonSerializer.Serialize(s.Eslesme),
                ["girdi_hash"] = s.GirdiHash, ["sonuc_hash"] = s.SonucHash, ["uygun_hisse_sayisi"] = g.Uygun.Count, ["bolum_sayisi"] = g.Bolumler.Count,
                ["cekim_zamani"] = Tr.Simdi(), ["algoritma_surumu"] = KuraSurum, ["durum"] = "cekildi",
            }, kuraId, secenek: KaydetSecenek.SessizSecenek), "kura");
            return s;
        });
    }

    /// <summary>Doğrulanan çekilmiş kurayı onaylar: her eşleşen bölüm hissesine tahsis edilir; tahsis edilen bölüm sayısını döner.</summary>
    public static int KuraOnayla(Uygulama app, long kuraId) => app.Db.Islem(() =>
    {
        var k = app.Db.Satir("SELECT * FROM `kura` WHERE `id` = ?", kuraId) ?? throw new Hata("Kura bulunamadı.");
        if (k.Metin("durum") != "cekildi") throw new Hata("Yalnızca çekilmiş kura onaylanabilir.");
        // Rebuilding the draw from stored lists means an edited girdi_json, sonuc_json or digest
        // blocks approval.
        if (!KuraDogrula(k)) throw new Hata("Kura sonucu kayıtlı girdilerle yeniden üretilemedi; onaylanamaz.");
        int sayi = 0;
        Ic(() =>
        {
            // Reserve entries have no unit and are skipped.
            foreach (var e in KuraSonucListesi(k["sonuc_json"]).Where(e => !string.IsNullOrEmpty(e.Bolum)))
            {
                var b = app.Db.Satir("SELECT `id`, `tahsis_hisse_id` FROM `bagimsiz_bolum` WHERE `bolum_kodu` = ?", e.Bolum);
                long hid = app.Db.DegerTam("SELECT `id` FROM `hisse` WHERE `hisse_no` = ?", e.Hisse);
                // A missing unit or share, or a unit already allocated, stops the loop with an
                // error before the lottery can be marked onaylandi.
                if (b is null || hid == 0 || !b.Bos("tahsis_hisse_id"))
                    throw new Hata(e.Bolum + " bölümü " + e.Hisse + " hissesine tahsis edilemedi (bölüm ya da hisse yok veya bölüm zaten tahsisli).");
                app.Kaydet("bagimsiz_bolum", new Kayit { ["tahsis_hisse_id"] = hid, ["tahsis_tarihi"] = Tr.Bugun(), ["durum"] = "tahsisli" }, b.Id, secenek: KaydetSecenek.SessizSecenek);
                sayi++;
            }
            // Written only after every allocation succeeds; from then on KuraOnce refuses any
            // status change.
            app.Kaydet("kura", new Kayit { ["durum"] = "onaylandi" }, kuraId, secenek: KaydetSecenek.SessizSecenek);
        }, "kura");
        // Number of units allocated; reserve shares are not counted.
        return sayi;
    });

    /// <summary>Kayıtlı girdi listeleri ve tohumla sonuç yeniden üretilir; iki özet ve eşleme listesi tutarsa doğrudur.</summary>
    public static bool KuraDogrula(Kayit kura)
    {
        var g = KuraGirdiListeleri(kura["girdi_json"]);
        // An unreadable input or a lottery without a seed is never valid.
        if (g is null || kura.Bos("tohum")) return false;
        // Stored lists are already sorted and filtered, so KuraHesapla rebuilds the same input.
        // The input digest includes the current KuraSurum, so a draw stored under another
        // algorithm version does not match.
        var s = KuraHesapla(g.Hisseler, g.Bolumler, g.Oncelikli, g.EngelliBolumler, kura.Metin("tohum"));
        // Both digests and every match must agree; a JSON null Bolum reads back as null and equals
        // the recomputed reserve match.
        return s.GirdiHash == kura.Metin("girdi_hash") && s.SonucHash == kura.Metin("sonuc_hash")
            && s.Eslesme.SequenceEqual(KuraSonucListesi(kura["sonuc_json"]));
    }

    /// <summary>girdi_json: {"Hisseler":[…],"Bolumler":[…],"Oncelikli":[…],"EngelliBolumler":[…]}; okunamazsa null.</summary>
    public static KuraGirdisi? KuraGirdiListeleri(object? girdiJson)
    {
        try
        {
            var g = JsonSerializer.Deserialize<KuraGirdisi>(Metin(girdiJson));
            // If any of the four lists is absent, the whole input counts as unreadable.
            return g is { Hisseler: not null, Bolumler: not null, Oncelikli: not null, EngelliBolumler: not null } ? g : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>sonuc_json: [{"Sira":1,"Hisse":"H-0004","Bolum":"B-01-03","Oncelikli":1}, …], yedek sırada Bolum null;
    /// okunamazsa boş liste.</summary>
    public static List<KuraEslesmesi> KuraSonucListesi(object? sonucJson)
    {
        var liste = new List<KuraEslesmesi>();
        try
        {
            using var dok = JsonDocument.Parse(Metin(sonucJson));
            // A root that is not an array yields an empty list.
            if (dok.RootElement.ValueKind != JsonValueKind.Array) return liste;
            foreach (var e in dok.RootElement.EnumerateArray())
            {
                // Non-object entries are skipped instead of failing the whole list.
                if (e.ValueKind != JsonValueKind.Object) continue;
                liste.Add(new(TamSayiOku("Sira", e), MetinOku("Hisse", e)!, MetinOku("Bolum", e)!, TamSayiOku("Oncelikli", e)));
            }
        }
        catch (JsonException) { }
        // A parse error also ends here with an empty list, so KuraDogrula fails unless the
        // recomputed draw is empty too.
        return liste;
    }
}
