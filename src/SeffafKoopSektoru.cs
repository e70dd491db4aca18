/*
 * Registers the housing construction cooperative sector with the host framework. It supplies a
 * fixed brand record and sign-in texts, and in Davranislar it wires per-table hooks on the
 * Davranis object: virtual columns, before/after-save and before-delete checks, list filters and
 * row colours, mostly delegating to Sfk, SfkArayuz and sibling static classes. Debt amounts are
 * gated, so they come back null unless the viewer has a money role or portal access. Portal users
 * are filtered down to their own rows. EkranSenaryolari yields screen scenarios, some fixed and
 * some depending on which rows exist in the database.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

/// <summary>Konut yapı kooperatifi uzmanlık sektörü.</summary>
public sealed class SeffafKoopSektoru : ArayuzSektoru
{
    /// <summary>
    /// Static brand data for the sector; each GirisMaddeleri entry pairs a key before the pipe with
    /// a sentence after it.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "ŞeffafKoop",
        AsciiAd = "SeffafKoop",
        UrunKodu = "SFK",
        Sektor = "Konut Yapı Kooperatifleri",
        Slogan = "Hisse bazlı borç, şeffaf yönetim, doğrulanabilir kura",
        Renk = "#1d4e89",
        Ikon = "bina",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "anahtar|Hisse bazlı ortak kartı, devir zinciri ve KOOPBİS hazır veri",
            "hesap|Katsayılı toplu borçlandırma, gecikme faizi ve FIFO tahsilat",
            "gelen|Banka ekstresi eşleştirme: Luhn kontrollü ödeme kodu ve IBAN",
            "kitap|Genel kurul usul sayaçları, nisap, karar defteri ve ihtar hattı",
            "hedef|İnşaat ilerlemesi, hakediş kontrolü ve doğrulanabilir kura",
        },
    };

    public override string GirisBasligi => "Ortak, borç, genel kurul, inşaat ve kura tek ekranda, şeffaf biçimde.";
    public override string FirmaEtiketi => "Kooperatif";
    public override string FirmaOrnegi => "Örn. Gülbahçe Konut Yapı Kooperatifi";
    public override string DemoFirmaAdi => "Gülbahçe Konut Yapı Kooperatifi";

    /// <summary>
    /// Registrations are keyed by table name; the lambdas receive the record (k) and the running
    /// application, and save hooks also get the previous record and the line items.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ------------------------------------------------------------------ ORTAK
        d.Sanal("ortak", "tckn_maskeli", (k, app) => Sfk.Maske(k.Metin("tckn")));
        // Counts the member's shares whose status is in Sfk.Aktif, with the list spliced into the
        // IN clause and the member id bound as a parameter; an unsaved record (Id <= 0) reads 0
        // without querying.
        d.Sanal("ortak", "aktif_hisse", (k, app) => k.Id > 0
            ? app.Db.DegerTam("SELECT COUNT(*) FROM `hisse` WHERE `ortak_id` = ? AND `durum` IN (" + Sfk.In(Sfk.Aktif) + ")", k.Id) : 0);

        // Vadesi geçmiş toplamı yalnız para rolüne: borç tutarı portal hariç herkese kapalı.
        d.Sanal("ortak", "vadesi_gecmis", (k, app) =>
        {
            // Null rather than zero is returned for an unsaved record or a viewer without
            // permission, so the amount is withheld rather than computed.
            if (k.Id <= 0 || (!Sfk.ParaRolu(app) && !Sfk.PortalMu(app))) return null;
            decimal toplam = 0m;
            // Sums the overdue part of every share of the member, whatever its status, through one
            // HisseOzet call per share; shares with 100 and 250 overdue give 350.
            foreach (long hid in app.Db.KolonTam("SELECT `id` FROM `hisse` WHERE `ortak_id` = ?", k.Id))
                toplam += Sfk.HisseOzet(app, hid).VadesiGecmis;
            return toplam;
        });

        // Portal users see only the member row bound to their own user through the ":kullanici"
        // placeholder; any other viewer gets null, meaning no extra condition.
        d.ListeKosul("ortak", app => Sfk.PortalMu(app) ? new Kosul { ["kullanici_id"] = ":kullanici" } : null);
        d.SilOnce("ortak", Sfk.OrtakSilOnce);
        // An overdue balance wins over having no active share: a member with 0 active shares but
        // 50 overdue is red, not grey.
        d.SatirRengi("ortak", (k, app) => k.Ondalik("vadesi_gecmis") > 0m ? "kirmizi"
            : k.Tam("aktif_hisse") == 0 ? "gri" : null);

        // ------------------------------------------------------------------ HİSSE
        d.Sanal("hisse", "kalan_borc", (k, app) => (k.Id <= 0 || (!Sfk.ParaRolu(app) && !Sfk.PortalMu(app))) ? (object?)null : Sfk.HisseOzet(app, k.Id).Kalan);
        d.Sanal("hisse", "vadesi_gecmis", (k, app) => (k.Id <= 0 || (!Sfk.ParaRolu(app) && !Sfk.PortalMu(app))) ? (object?)null : Sfk.HisseOzet(app, k.Id).VadesiGecmis);
        // The overdue instalment count is not gated by role, only by the record being saved.
        d.Sanal("hisse", "gecikmis_taksit", (k, app) => k.Id > 0 ? Sfk.HisseOzet(app, k.Id).GecikmisTaksit : 0);

        // Line items are ignored for shares; only the new record, the old record and the app reach
        // the Sfk hooks.
        d.KaydetOnce("hisse", (h, eski, app, kalemler) => Sfk.HisseOnce(h, eski, app));
        d.KaydetSonra("hisse", (h, eski, app, kalemler) => Sfk.HisseSonra(h, eski, app));
        d.SilOnce("hisse", Sfk.HisseSilOnce);
        // Portal filtering for shares goes through the owning member column, while debts and
        // payments below filter on the share column.
        d.ListeKosul("hisse", app => Sfk.PortalKosul(app, "ortak_id"));
        d.DetayEk("hisse", (h, app) => SfkArayuz.HisseDetay(h, app));
        // Empty statuses are checked first, so a share in one of those states shows grey even if
        // it has an overdue amount.
        d.SatirRengi("hisse", (k, app) => Sfk.BosDurumlar.Contains(k.Metin("durum")) ? "gri"
            : k.Ondalik("vadesi_gecmis") > 0m ? "kirmizi" : null);

        // ------------------------------------------------------------------ ORTAKLIK HAREKETİ
        d.KaydetOnce("ortaklik_hareketi", (k, eski, app, kalemler) => Sfk.HareketOnce(k, eski, app));
        d.KaydetSonra("ortaklik_hareketi", (k, eski, app, kalemler) => Sfk.HareketSonra(k, eski, app));
        // A pending registry status outranks a pending refund when both apply.
        d.SatirRengi("ortaklik_hareketi", (k, app) => k.Metin("koopbis_durum") == "bekliyor" ? "sari"
            : k.Metin("iade_durum") == "bekliyor" ? "turuncu" : null);

        // ------------------------------------------------------------------ TAHAKKUK
        d.KaydetOnce("tahakkuk", (k, eski, app, kalemler) => Sfk.TahakkukOnce(k, eski, app));
        d.KaydetSonra("tahakkuk", (k, eski, app, kalemler) => Sfk.TahakkukSonra(k, eski, app));
        d.SilOnce("tahakkuk", Sfk.TahakkukSilOnce);
        // Cancelled tallies are grey and drafts yellow; all others stay uncoloured.
        d.SatirRengi("tahakkuk", (k, app) => k.Metin("durum") == "iptal" ? "gri" : k.Metin("durum") == "taslak" ? "sari" : null);

        // ------------------------------------------------------------------ BORÇ
        d.KaydetOnce("borc", (k, eski, app, kalemler) => Sfk.BorcOnce(k, eski, app));
        d.KaydetSonra("borc", (k, eski, app, kalemler) => Sfk.BorcSonra(k, eski, app));
        d.ListeKosul("borc", app => Sfk.PortalKosul(app, "hisse_id"));
        // Open debts turn red when their due-date string sorts before today's string with an
        // ordinal comparison, which assumes both use the same sortable date format.
        d.SatirRengi("borc", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") == "kapandi" ? null
            : string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? "kirmizi" : null);

        // ------------------------------------------------------------------ TAHSİLAT
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => Sfk.TahsilatOnce(k, eski, app));
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => Sfk.TahsilatSonra(k, eski, app));
        d.ListeKosul("tahsilat", app => Sfk.PortalKosul(app, "hisse_id"));
        d.DetayEk("tahsilat", (t, app) => SfkArayuz.TahsilatDetay(t, app));
        // An empty iptal field means the payment stands; it is then blue only when part of it went
        // to advance balance, while any cancelled payment is grey.
        d.SatirRengi("tahsilat", (k, app) => k.Bos("iptal") ? (k.Ondalik("avansa_aktarilan") > 0m ? "mavi" : null) : "gri");

        // ------------------------------------------------------------------ İHTAR
        d.Varsayilan("ihtar", "sure_gun", app => app.SektorAyarTam("ihtar_sure_gun", 30));
        d.Sanal("ihtar", "sayac", (k, app) => Sfk.IhtarSayac(k));
        // The current debt is read live from the share summary, so it follows later payments
        // rather than the amount at the time of notice. A notice without a share reads 0; like the
        // other debt amounts it stays empty for a viewer with neither a money role nor portal access.
        d.Sanal("ihtar", "guncel_borc", (k, app) => !Sfk.ParaRolu(app) && !Sfk.PortalMu(app) ? (object?)null
            : k.Bos("hisse_id") ? 0m : Sfk.HisseOzet(app, k.Tam("hisse_id")).VadesiGecmis);
        d.KaydetOnce("ihtar", (k, eski, app, kalemler) => Sfk.IhtarOnce(k, eski, app));
        d.KaydetSonra("ihtar", (k, eski, app, kalemler) => Sfk.IhtarSonra(k, eski, app));
        d.SatirRengi("ihtar", (k, app) =>
        {
            string asama = k.Metin("asama");
            // Closed, cancelled or finalised notices are grey; otherwise the computed counter text
            // decides red when it contains "doldu".
            return asama is "odendi_kapandi" or "iptal" or "kesinlesti" ? "gri"
                : k.Metin("sayac").Contains("doldu") ? "kirmizi" : null;
        });

        // ------------------------------------------------------------------ TOPLANTI
        d.KaydetOnce("toplanti", (k, eski, app, kalemler) => Sfk.ToplantiOnce(k, eski, app, kalemler));
        d.KaydetSonra("toplanti", (k, eski, app, kalemler) => Sfk.ToplantiSonra(k, eski, app));
        d.DetayEk("toplanti", (k, app) => SfkArayuz.ToplantiDetay(k, app));
        d.SilOnce("toplanti", Sfk.ToplantiSilOnce);
        // Any non-empty procedure warning marks the meeting yellow.
        d.SatirRengi("toplanti", (k, app) => k.Bos("usul_uyarisi") ? null : "sari");

        // ------------------------------------------------------------------ GİDER
        d.KaydetOnce("gider", (k, eski, app, kalemler) => Sfk.GiderOnce(k, eski, app));
        d.SilOnce("gider", (g, app) =>
        {
            // A paid expense cannot be deleted; the error tells the user to set its status to
            // cancelled instead.
            if (g.Metin("durum") == "odendi") throw new Hata("Ödenmiş gider silinemez; durumunu \"İptal\" yapın.");
        });
        // Order matters: cancelled grey first, then a control warning starting with "Fiziksel"
        // red, then awaiting approval yellow.
        d.SatirRengi("gider", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("kontrol_uyarisi").StartsWith("Fiziksel", StringComparison.Ordinal) ? "kirmizi"
            : k.Metin("durum") == "onay_bekliyor" ? "sari" : null);

        // ------------------------------------------------------------------ İNŞAAT
        d.KaydetOnce("ilerleme_raporu", (k, eski, app, kalemler) => Sfk.IlerlemeOnce(k, eski, app));
        d.SilOnce("ilerleme_raporu", (r, app) =>
        {
            // Approved progress reports underpin payment-claim checks, so deletion is refused.
            if (r.Metin("onay_durumu") == "onaylandi")
                throw new Hata("Onaylanmış ilerleme raporu hakediş kontrolüne dayanak olduğu için silinemez.");
        });
        // Deviation below -10 is red and below -5 yellow: -12 gives red, -7 yellow, and -5 exactly
        // gives no colour.
        d.SatirRengi("ilerleme_raporu", (k, app) => k.Ondalik("sapma") < -10m ? "kirmizi" : k.Ondalik("sapma") < -5m ? "sari" : null);

        // ------------------------------------------------------------------ BAĞIMSIZ BÖLÜM
        d.KaydetOnce("bagimsiz_bolum", (k, eski, app, kalemler) => Sfk.BolumOnce(k, eski, app));
        d.KaydetSonra("bagimsiz_bolum", (k, eski, app, kalemler) => Sfk.BolumSonra(k, eski, app));
        d.SilOnce("bagimsiz_bolum", (b, app) =>
        {
            // A unit that still holds an allocated share cannot be deleted.
            if (!b.Bos("tahsis_hisse_id")) throw new Hata("Tahsisli bağımsız bölüm silinemez.");
        });

        // ------------------------------------------------------------------ KURA
        d.KaydetOnce("kura", (k, eski, app, kalemler) => Sfk.KuraOnce(k, eski, app));
        d.SilOnce("kura", (k, app) =>
        {
            // Only a draw still in preparation can be deleted; drawn ones must be cancelled.
            if (k.Metin("durum") != "hazirlik") throw new Hata("Çekilmiş kura silinemez; durumunu \"İptal\" yapın.");
        });
        d.SatirRengi("kura", (k, app) => k.Metin("durum") == "iptal" ? "gri" : null);

        // ------------------------------------------------------------------ PANO
        d.PanoOzel(5, SfkArayuz.PanoProje);
        d.PanoOzel(6, SfkArayuz.PanoYasal);
        d.PanoOzel(8, SfkArayuz.PanoHisselerim);
        // ------------------------------------------------------------------ RAPORLAR
        d.Rapor("borc-durumu", (app, b) => Sfk.ParaRolu(app) ? SfkRaporlar.BorcDurumu(app)
            : Ui.Uyari("Bu rapor için yetkiniz yok."));
        d.Rapor("ihtar-takip", (app, b) => Sfk.ParaRolu(app) ? SfkRaporlar.IhtarTakip(app)
            : Ui.Uyari("Bu rapor için yetkiniz yok."));
        d.Rapor("koopbis", (app, b) => Sfk.ParaRolu(app) ? SfkRaporlar.Koopbis(app) : Ui.Uyari("Bu rapor için yetkiniz yok."));
        d.Rapor("butce", (app, b) => Sfk.ParaRolu(app) ? SfkRaporlar.Butce(app) : Ui.Uyari("Bu rapor için yetkiniz yok."));

        // ------------------------------------------------------------------ BELGELER
        d.BelgeYaz("hesap-ekstresi", SfkBelgeler.HesapEkstresi);
        d.BelgeYaz("makbuz", SfkBelgeler.Makbuz);
        d.BelgeYaz("kura-tutanagi", SfkBelgeler.KuraTutanagi);

        // ------------------------------------------------------------------ ÖZEL SAYFALAR
        d.Sayfa("borclandirma", BorclandirmaSayfasi.Ciz);
        d.Sayfa("banka", BankaSayfasi.Ciz);
        d.Sayfa("kura-cekimi", KuraCekimiSayfasi.Ciz);
        d.Sayfa("portal", PortalSayfasi.Ciz);

        // ------------------------------------------------------------------ DEMO + TESTLER
        d.Demo(SfkDemo.Yukle);
        SfkTestler.Kaydet(d);
    }

    /// <summary>
    /// Lazy iterator: the database lookups below run only when enumeration reaches them. The
    /// billing preview spans from the first of the month three months ahead to five months ahead:
    /// AddDays(1 - Day) moves to day 1 of the current month (day 17 goes back 16 days) before
    /// AddMonths, and results are formatted as yyyy-MM with the invariant culture.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Borçlandırma: dönem doldurulmuş, eşit dağıtımlı önizleme hazır.
        yield return new EkranSenaryosu("sayfa-borclandirma-onizleme", "s:borclandirma",
            new { sekme = "borc", tur = "yonetim_aidati", bas = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(3).ToString("yyyy-MM", Sfk.Inv), bit = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(5).ToString("yyyy-MM", Sfk.Inv), dagitim = "esit", baz = "750", onizle = "1" });
        yield return new EkranSenaryosu("sayfa-borclandirma-faiz", "s:borclandirma", new { sekme = "faiz" });
        yield return new EkranSenaryosu("sayfa-borclandirma-finansman", "s:borclandirma", new { sekme = "finansman" });

        yield return new EkranSenaryosu("sayfa-banka-ornek", "s:banka", new { ornek = "1" });

        // Kura çekimi: bir çekilmiş kura ve bir hazırlık örneği.
        Kayit? kura = app.Listele("kura", new Kosul { ["durum"] = new[] { "cekildi", "onaylandi" } }, limit: 1).FirstOrDefault();
        // The result scenario appears only when a drawn or approved draw exists; otherwise nothing
        // is yielded for it.
        if (kura != null) yield return new EkranSenaryosu("sayfa-kura-cekimi-sonuc", "s:kura-cekimi", new { id = kura.Id });
        Kayit? hazirlik = app.Listele("kura", new Kosul { ["durum"] = "hazirlik" }, limit: 1).FirstOrDefault();
        // Likewise, the preparation scenario needs a draw in the hazirlik state.
        if (hazirlik != null) yield return new EkranSenaryosu("sayfa-kura-cekimi-hazirlik", "s:kura-cekimi", new { id = hazirlik.Id });

        // Portal: ilk erişimli ortak bakış açısıyla.
        long portalOrtak = app.Db.DegerTam("SELECT `id` FROM `ortak` WHERE `kullanici_id` IS NOT NULL ORDER BY `id` ASC LIMIT 1");
        // The query takes the lowest-id member linked to a user; a result of 0 is treated as no
        // such member, and the portal scenario is skipped.
        if (portalOrtak != 0) yield return new EkranSenaryosu("sayfa-portal-ortak", "s:portal", new { ortak = portalOrtak });
    }
}
