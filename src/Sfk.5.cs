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
    /// Matches a year-month key such as "2024-03"; it checks the shape only, so "2024-13" also
    /// passes.
    /// </summary>
    private static readonly Regex AyDeseni = new(@"^\d{4}-\d{2}$");

    /// <summary>Boş kura kaydının sistem alanları — bunlar boş başlar.</summary>
    private static readonly string[] KuraSistemAlanlari =
        ["tohum", "girdi_json", "sonuc_json", "girdi_hash", "sonuc_hash", "uygun_hisse_sayisi", "bolum_sayisi", "cekim_zamani"];

    /// <summary>
    /// Used for parsing and formatting so that decimals and dates do not follow the Turkish
    /// culture's comma separator.
    /// </summary>
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly Dictionary<string, string> KonutTipleri = new()
    {
        ["k1"] = "1+1", ["k2"] = "2+1", ["k3"] = "3+1", ["k4"] = "4+1",
        ["dubleks"] = "Dubleks", ["isyeri"] = "İşyeri",
    };

    public static readonly Dictionary<string, string> BorcTurleri = new()
    {
        ["insaat_taksidi"] = "İnşaat taksidi", ["yonetim_aidati"] = "Yönetim aidatı",
        ["ek_taksit"] = "Ek taksit", ["giris_aidati"] = "Giriş aidatı", ["sermaye_payi"] = "Sermaye payı",
        ["giris_farki"] = "Giriş farkı", ["gecikme_faizi"] = "Gecikme faizi", ["diger"] = "Diğer",
    };

    /// <summary>
    /// Principal types are every debt type except late-payment interest and "diger", so interest is
    /// never charged on interest.
    /// </summary>
    public static readonly string[] Anapara =
        ["insaat_taksidi", "yonetim_aidati", "ek_taksit", "giris_aidati", "sermaye_payi", "giris_farki"];

    /// <summary>
    /// Refundable types are a subset of the principal types; management dues and entry dues are not
    /// refunded.
    /// </summary>
    public static readonly string[] IadeTurleri =
        ["insaat_taksidi", "ek_taksit", "sermaye_payi", "giris_farki"];

    public static readonly string[] FarkTurleri =
        ["insaat_taksidi", "ek_taksit", "sermaye_payi"];

    /// <summary>
    /// Shares in these states still belong to a member; the states in BosDurumlar mark a share with
    /// no current holder.
    /// </summary>
    public static readonly string[] Aktif = ["aktif", "tahsisli", "ihrac_surecinde"];

    public static readonly string[] BosDurumlar = ["bos_yedek", "cikis_iade_bekliyor"];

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
    /// Open stages are every stage except the three closed ones in KapaliAsamalar; a new stage must
    /// be added to exactly one of the two lists.
    /// </summary>
    public static readonly string[] IhtarAcik =
        ["aday", "hatirlatma", "noter_ihtari", "sure_doldu", "ihrac_karari", "ihrac_teblig", "itiraz_dava"];

    /// <summary>
    /// Only these early warning stages close when the debt is paid; once an expulsion decision
    /// exists, payment alone does not close the case.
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

    public static readonly string[] InsaatGiderleri =
        ["arsa", "proje_ruhsat_harc", "yuklenici_hakedis", "insaat_malzeme", "iscilik_taseron", "yapi_denetim", "altyapi_abonelik"];

    public static readonly Dictionary<string, string> PortalBolumleri = new()
    {
        ["ekstre"] = "Hesap ekstresi ve ödeme bilgisi", ["ilerleme"] = "İnşaat ilerlemesi", ["kararlar"] = "Karar özetleri",
        ["genel_kurul"] = "Genel kurul duyuruları", ["gider_ozeti"] = "Paranız nereye gitti (gider özeti)",
        ["kura"] = "Kura sonucu ve tahsis",
    };

    public static readonly string[] Aylar =
        ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    public static readonly string[] ParaRolleri = ["muhasebe", "yk", "denetci", "musavir"];

    /// <summary>
    /// Each thread gets its own flag set, so a flag raised on one thread is never seen by another;
    /// keys compare ordinally, so case matters.
    /// </summary>
    private static readonly ThreadLocal<Dictionary<string, bool>> Bayraklar =
        new(() => new Dictionary<string, bool>(StringComparer.Ordinal));

    // --- Parti planı ---

    public sealed class PlanSatiri
    {
        public required Kayit Hisse { get; init; }
        public required List<(string Borc, decimal Tutar)> Tutarlar { get; init; }
        public decimal Toplam { get; init; }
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
    /// These are the stages from the expulsion decision onward, a subset of the open stages plus
    /// the final one.
    /// </summary>
    private static readonly string[] IhracAsamalari = ["ihrac_karari", "ihrac_teblig", "itiraz_dava", "kesinlesti"];

    private static readonly string[] KapaliAsamalar = ["odendi_kapandi", "kesinlesti", "iptal"];

    public sealed record KuraGirdisi(
        List<string> Hisseler, List<string> Bolumler, List<string> Oncelikli, List<string> EngelliBolumler);

    /// <summary>
    /// Oncelikli is stored as an int rather than a bool, presumably so it serialises as 0/1 inside
    /// the hashed result.
    /// </summary>
    public sealed record KuraEslesmesi(int Sira, string Hisse, string Bolum, int Oncelikli);

    public sealed partial record KuraSonucu
    {
        /// <summary>
        /// The hashes are taken as given and are not recomputed here, so they match the input and
        /// result only if the caller built them from these values.
        /// </summary>
        public KuraSonucu(KuraGirdisi Girdi, List<KuraEslesmesi> Eslesme, string GirdiHash, string SonucHash)
        {
            this.Girdi = Girdi;
            this.Eslesme = Eslesme;
            this.GirdiHash = GirdiHash;
            this.SonucHash = SonucHash;
        }
    }

    /// <summary>
    /// Falls back to 0 when the property is absent, not a number, or outside the Int32 range, so a
    /// zero here cannot tell a missing field from a stored zero.
    /// </summary>
    private static int TamSayiOku(string ad, ref br kaynak) =>
        kaynak.e.TryGetProperty(ad, out var v) && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// Yields null when the property is absent or is not a JSON string, so a number or null stored
    /// under the same name reads as missing.
    /// </summary>
    private static string? MetinOku(string ad, ref br kaynak) =>
        kaynak.e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
