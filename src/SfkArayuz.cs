/*
 * Builds the WPF panels for the cooperative's detail and dashboard screens: share accounts,
 * payment distribution, meeting procedure checks, project progress, legal deadlines and the member
 * portal. Each public method reads settings and rows through Uygulama (SektorAyar, Db queries,
 * Kalemler), takes the sums from Sfk helpers, formats money and dates with Tr, and composes Ui
 * building blocks into a returned element. Portal mode (Sfk.PortalMu) changes what is shown:
 * detail boxes are swapped and other owners' names are masked. The methods are static and hold no
 * shared state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SeffafKoop;

/// <summary>Seffaf Koop'a özel görsel yardımcılar ve modül gövdeleri.</summary>
public static class SfkArayuz
{
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string altRengi = null) =>
        Ui.IkiSatir(ust, alt, kalin, altRengi);

    public static TextBlock Kalin(string metin) => Ui.Kalin(metin);

    /// <summary>
    /// A null percentage counts as 0 and the value is clamped to 0–100 before scaling to a
    /// fraction, so 137.5 draws a full bar (1.0) and -3 an empty one (0.0); plan selects the grey
    /// style instead of the main colour.
    /// </summary>
    public static UIElement Cubuk(decimal? yuzde, bool plan = false) =>
        Ui.IlerlemeCubugu((double)Math.Max(0m, Math.Min(100m, yuzde ?? 0m)) / 100d, plan ? "gri" : "ana");

    public static UIElement OdemeBilgisi(Uygulama app, Kayit h)
    {
        // Bank name and IBAN are joined with a space and trimmed, so if only one is set no stray
        // space remains, and if both are empty the length is 0 and only the payment code line is
        // shown.
        var banka = (Sfk.Metin(app.SektorAyar("banka_adi")) + " " + Sfk.Metin(app.SektorAyar("banka_iban"))).Trim();
        var ust = banka.Length > 0
            ? Ui.ZenginYazi(("Ödeme kodu: ", true), h.Metin("odeme_kodu"), " · ", ("Banka: ", true), banka)
            : Ui.ZenginYazi(("Ödeme kodu: ", true), h.Metin("odeme_kodu"));
        return Ui.Dikey(2, ust, Ui.Ipucu("Havale/EFT açıklamasına ödeme kodunu yazın; banka ekstresi eşleştirmesi kodu (Luhn kontrol haneli) otomatik tanır."));
    }

    /// <summary>Bir hissenin borç/ödeme kutuları: tahakkuk, ödenen, avans, vadesi geçmiş, sıradaki taksit.
    /// Portal görünümünde ödenen + kalan, personelde tahakkuk + ödenen.</summary>
    public static List<UIElement> HesapKutulari(Uygulama app, long id, bool portal = false)
    {
        // ozet holds the share's totals (accrued, paid, advance, remaining, overdue); sira is a
        // nullable (kalan, vade) pair for the next instalment and is null when none is left, which
        // shows "—".
        var ozet = Sfk.HisseOzet(app, id);
        var sira = Sfk.Siradaki(app, id);
        var kutular = new List<UIElement>();
        // Portal users see paid and remaining, staff see accrued and paid; in both cases the
        // advance subtitle appears only when Avans is above zero.
        if (portal)
        {
            kutular.Add(Ui.Istatistik("Ödenen", Tr.ParaBicim(ozet.Odenen, "₺"), "onay", "yesil",
                ozet.Avans > 0 ? "Avans: " + Tr.ParaBicim(ozet.Avans, "₺") : null));
            kutular.Add(Ui.Istatistik("Kalan (planlanan dahil)", Tr.ParaBicim(ozet.Kalan, "₺"), "hesap", "mavi"));
        }
        else
        {
            kutular.Add(Ui.Istatistik("Tahakkuk", Tr.ParaBicim(ozet.Tahakkuk, "₺"), "fis", "mavi"));
            kutular.Add(Ui.Istatistik("Ödenen", Tr.ParaBicim(ozet.Odenen, "₺"), "onay", "yesil",
                ozet.Avans > 0 ? "Avans: " + Tr.ParaBicim(ozet.Avans, "₺") : null));
        }
        // The overdue box turns red only when there is an overdue amount, and the count of late
        // instalments with the age of the oldest is shown only outside the portal.
        kutular.Add(Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(ozet.VadesiGecmis, "₺"), "uyari",
            ozet.VadesiGecmis > 0 ? "kirmizi" : "gri",
            !portal && ozet.GecikmisTaksit > 0 ? ozet.GecikmisTaksit + " gecikmiş taksit · en eski " + ozet.EnEskiGun + " gün" : null));
        kutular.Add(Ui.Istatistik("Sıradaki taksit", sira == null ? "—" : Tr.ParaBicim(sira.Value.kalan, "₺"), "takvim", "turuncu",
            sira == null ? null : "Vade: " + Tr.TarihBicim(sira.Value.vade)));
        return kutular;
    }

    /// <summary>Hisse kartı detay gövdesi: hisse hesabı kutuları ve devir zinciri.</summary>
    public static UIElement HisseDetay(Kayit h, Uygulama app)
    {
        // The account section is added only for users with the money role or in portal mode; the
        // transfer chain below is shown to everyone.
        var id = h.Id;
        var ozet = Ui.Dikey(14);
        var portal = Sfk.PortalMu(app);
        if (Sfk.ParaRolu(app) || portal) ozet.Children.Add(Ui.Bolum("Hisse hesabı", Ui.Dikey(10,
            Ui.Izgara(HesapKutulari(app, id, portal), 2, bosluk: 10, minGenislik: 0),
            OdemeBilgisi(app, h))));
        // benim lists the portal user's own partner ids; outside the portal it stays empty and is
        // never consulted because OrtakAdi checks portal first.
        var benim = portal ? Sfk.PortalOrtaklar(app) : new List<long>();
        var zincir = new List<object[]>();
        // Movements are ordered by date, then by id, so several transfers on the same day still
        // appear in the order they were recorded.
        foreach (var hr in app.Db.Satirlar("SELECT * FROM `ortaklik_hareketi` WHERE `hisse_id` = ? ORDER BY `tarih` ASC, `id` ASC", id))
        {
            // A missing partner id gives "—"; in the portal any id not in benim is replaced by a
            // generic label, so a member sees only their own name in the chain.
            string OrtakAdi(object oid) => Cevir.Bos(oid) ? "—"
                : (portal && !benim.Contains(Cevir.Tam(oid)) ? "Önceki / diğer ortak" : Sfk.OrtakAdi(app, oid));
            var karar = hr.Bos("yk_karar_id") ? "—" : app.GorunumAdi("toplanti_karar", hr.Tam("yk_karar_id"));
            // The notary line is built only when a journal number exists; Trim removes surrounding
            // spaces from the joined parts.
            var noter = hr.Bos("noter_yevmiye_no") ? "—"
                : (hr.Metin("noter_adi") + " · yevmiye " + hr.Metin("noter_yevmiye_no") + " · " + Tr.TarihBicim(hr["noter_tarihi"])).Trim();
            // The four cells built here must stay in the same order as the four columns defined
            // for the table below.
            zincir.Add(new object[]
            {
                Ui.IkiSatir(Tr.TarihBicim(hr["tarih"]), app.Goster("ortaklik_hareketi", "tur", hr["tur"])),
                Ui.IkiSatir(OrtakAdi(hr["devreden_id"]) + " → " + OrtakAdi(hr["devralan_id"]),
                    "Karar: " + karar + (noter != "—" ? "\nNoter: " + noter : "")),
                Ui.IkiSatir(Tr.ParaBicim(hr["anlik_odenen"], "₺"), "kalan " + Tr.ParaBicim(hr["anlik_kalan_borc"], "₺")),
                Ui.SecimRozeti(app, "ortaklik_hareketi", "koopbis_durum", hr["koopbis_durum"]),
            });
        }
        var t = Ui.Tablo(new[] { new TabloSutunu("Tarih / hareket", false, "Auto", 0, false), new TabloSutunu("Devreden → devralan", false, "*", 0, true),
            new TabloSutunu("O anda ödenen", true, "Auto", 0, false), new TabloSutunu("KOOPBİS", false, "Auto", 0, false) }, zincir, bos: "Bu hisse için ortaklık hareketi yok.", zebra: true);
        ozet.Children.Add(Ui.Bolum("Devir zinciri", Ui.Dikey(8,
            Ui.Ipucu("Borç ve ödemeler hisseye bağlıdır; devirde yalnızca sahip değişir."),
            Ui.GenisTablo(t, 520))));

        return ozet;
    }

    public static UIElement TahsilatDetay(Kayit t, Uygulama app)
    {
        var satirlar = new List<object[]>();
        // Each pair is a debt record from this collection's distribution and the amount the
        // collection deducted from that debt.
        foreach (var (d, dusulen) in Sfk.DagitimDokumu(app, t))
            satirlar.Add(new object[] { d.Metin("donem"), Sfk.Etiket(Sfk.BorcTurleri, d["tur"]), Tr.TarihBicim(d["vade_tarihi"]),
                Tr.ParaBicim(d["tutar"], "₺"), Ui.Kalin(Tr.ParaBicim(dusulen, "₺")) });
        // The extra footer row is added only when part of the collection went to advance; its
        // label and amount sit under the last two columns, otherwise ekSatir is null.
        object[] avansSatiri = t.Ondalik("avansa_aktarilan") > 0
            ? new object[] { "", "", "", "Avansa aktarılan", Tr.ParaBicim(t["avansa_aktarilan"], "₺") } : null;
        var dag = Ui.Tablo(new TabloSutunu[] { "Dönem", "Borç türü", "Vade", "Borç tutarı:sag", "Düşülen:sag" }, satirlar,
            bos: "Dağıtım yok (tamamı avansta ya da iptal).", ekSatir: avansSatiri, zebra: true);
        var kutu = Ui.Dikey(10);
        // A non-empty iptal field marks the collection as cancelled, and the warning is placed
        // above the distribution table.
        if (!t.Bos("iptal"))
            kutu.Children.Add(Ui.Uyari("Bu tahsilat iptal edildi; dağıtımı geri alındı. Neden: " + t.Metin("iptal_nedeni"), "uyari"));
        kutu.Children.Add(Ui.GenisTablo(dag, 480));
        return Ui.Bolum("Borçlara dağıtım (FIFO)", kutu);
    }

    /// <summary>Toplantı detayı: usul kontrolü (çağrı süreleri, nisap) + gündem maddeleri.</summary>
    public static UIElement ToplantiDetay(Kayit t, Uygulama app)
    {
        // kurul is true when the meeting type is in Sfk.Gk; general assemblies get the call and
        // quorum rows, while every other type gets only the board quorum line.
        var kurul = Sfk.Gk.Contains(t.Metin("tur"));
        var bugun = Tr.Bugun();
        var ozet = new List<(string, object)>();
        if (kurul)
        {
            // Attendance is the sum of members present in person and by proxy.
            var oturan = t.Tam("hazir_asaleten") + t.Tam("hazir_vekaleten");
            // Each deadline row compares the due day with the day the action was actually done;
            // see SonGunDurumu for the colour rules.
            ozet.Add(("Çağrı son günü", SonGunDurumu(bugun, t.MetinVeyaNull("cagri_son_gun"), t.MetinVeyaNull("cagri_tarihi"), "Çağrı")));
            ozet.Add(("Bakanlık temsilcisi başvuru son günü", SonGunDurumu(bugun, t.MetinVeyaNull("bakanlik_son_gun"), t.MetinVeyaNull("bakanlik_basvuru_tarihi"), "Başvuru")));
            ozet.Add(("Oy hakkı olan ortak", Ui.IkiSatir(t.Tam("oy_hakli_ortak").ToString(Sfk.Inv), "her ortağın hisse sayısından bağımsız tek oyu vardır")));
            // A missing oturum value is treated as the first session, so only an explicit "ikinci"
            // switches the quorum explanation.
            ozet.Add(("Toplantı nisabı", Ui.IkiSatir(t.Tam("nisap_gerekli").ToString(Sfk.Inv),
                (t.MetinVeyaNull("oturum") ?? "birinci") == "ikinci"
                    ? "ikinci toplantı: YK + DK üye sayısının iki katı"
                    : "birinci toplantı: oy hakkı olanların dörtte biri")));
            var yz = Ui.Yazi(oturan + " (asaleten " + t.Tam("hazir_asaleten") + ", vekaleten " + t.Tam("hazir_vekaleten") + ")", yazi: 13);
            // The quorum badge is shown only when someone is recorded as present; with zero
            // attendance only the text appears.
            ozet.Add(("Hazır bulunan", oturan <= 0 ? yz : Ui.Dikey(4, yz, NisapRozeti(t))));
        }
        else
        {
            ozet.Add(("Kurul nisabı", Ui.Dikey(4, Ui.Yazi(t.Tam("nisap_gerekli") + " üye · katılan " + t.Tam("katilan_uye"), yazi: 13), NisapRozeti(t))));
        }
        var kutu = Ui.Dikey(10);
        if (!t.Bos("usul_uyarisi")) kutu.Children.Add(Ui.Uyari("Usul uyarısı: " + t.Metin("usul_uyarisi"), "uyari"));
        kutu.Children.Add(Ui.TanimListesi(ozet.ToArray()));

        var satirlar = new List<object[]>();
        // One row per agenda item: votes are shown as accept / reject / abstain, and a null
        // oy_disi value shows "—".
        foreach (var k in app.Kalemler("toplanti", t.Id))
            satirlar.Add(new object[] { k.Metin("madde_no"), Ui.IkiSatir(k.Metin("konu"), Sfk.Etiket(Sfk.KararTurleri, k["karar_turu"], "")), k.Tam("kabul") + " / " + k.Tam("red") + " / " + k.Tam("cekimser"), k["oy_disi"] == null ? "—" : k.Metin("oy_disi"), Ui.SecimRozeti(app, "toplanti_karar", "sonuc", k["sonuc"]) });
        var gundem = Ui.Tablo(new TabloSutunu[]
            { new TabloSutunu("Madde", false, "Auto", 0, false), new TabloSutunu("Konu / karar türü", false, "*", 0, true), new TabloSutunu("Kabul / red / çekimser", false, "Auto", 0, false), new TabloSutunu("Oy dışı", false, "Auto", 0, false), new TabloSutunu("Sonuç", false, "Auto", 0, false) },
            satirlar, bos: "Gündem maddesi yok.", zebra: true);

        return Ui.Dikey(14,
            Ui.Bolum("Usul kontrolü", kutu),
            Ui.Bolum("Karar özeti", Ui.GenisTablo(gundem, 560)));
    }

    // ---- Panolar ---------------------------------------------------------

    public static object PanoProje(Uygulama app)
    {
        var kart = Ui.Dikey(10);
        // Only the newest approved progress report is used; two reports on the same date are
        // ordered by the higher id.
        var r = app.Db.Satir("SELECT * FROM `ilerleme_raporu` WHERE `onay_durumu` = 'onaylandi' ORDER BY `rapor_tarihi` DESC, `id` DESC LIMIT 1");
        if (r != null)
        {
            var plan = Sfk.Planlanan(app, Tr.Bugun());
            // Deviation is actual minus planned from that report, for example 42 actual and 50
            // planned give -8, which falls in the yellow band.
            var sapma = r.Ondalik("gerceklesen_ilerleme") - r.Ondalik("planlanan_ilerleme");
            kart.Children.Add(Ui.ZenginYazi(("Gerçekleşen ", true), "%" + Tr.SayiKisa(r["gerceklesen_ilerleme"]),
                "  (" + Tr.TarihBicim(r["rapor_tarihi"]) + " onaylı rapor)"));
            kart.Children.Add(Cubuk(r.Ondalik("gerceklesen_ilerleme")));
            // Today's planned value is appended only when Sfk.Planlanan returns one.
            kart.Children.Add(Ui.ZenginYazi(("Planlanan ", true), "%" + Tr.SayiKisa(r["planlanan_ilerleme"]), plan == null ? "" : "  · bugün için %" + Tr.SayiKisa(plan.Value)));
            kart.Children.Add(Cubuk(r.Ondalik("planlanan_ilerleme"), plan: true));
            // Sapma is actual minus planned in percentage points. Below -10 it is red, from -10 up
            // to but not including -5 it is yellow, and -5 or better is green.
            var rozet = Ui.Rozet("Sapma " + (sapma >= 0 ? "+" : "") + Tr.SayiKisa(sapma) + " puan", sapma < -10 ? "kirmizi" : sapma < -5 ? "sari" : "yesil", true);
            rozet.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            kart.Children.Add(rozet);
        }
        else
            kart.Children.Add(Ui.Bos("Onaylı ilerleme raporu yok.", "baret"));

        // The financing summary and its navigation button are shown only to users with the money
        // role.
        if (Sfk.ParaRolu(app))
        {
            var f = Sfk.Finansman(app);
            kart.Children.Add(Ui.Ayrac(4, 4));
            // A positive gap is shown in red; otherwise the negated value is shown as surplus, so
            // Acik -1500 reads as 1500 surplus and zero reads as 0 surplus.
            kart.Children.Add(Ui.TanimListesi(
                ("Kalan maliyet (bütçe)", Tr.ParaBicim(f.KalanMaliyet + f.KalanYonetim, "₺")),
                ("Ödenmemiş onaylı gider", Tr.ParaBicim(f.OdenmemisGider, "₺")),
                ("Nakit / banka", Tr.ParaBicim(f.Nakit, "₺")),
                ("Beklenen tahsilat", Tr.ParaBicim(f.Beklenen, "₺")),
                ("Finansman açığı", f.Acik > 0 ? Ui.Rozet(Tr.ParaBicim(f.Acik, "₺"), "kirmizi", true) : Ui.Rozet("Açık yok (" + Tr.ParaBicim(-f.Acik, "₺") + " fazla)", "yesil", true))));
            var buton = Ui.Buton("Finansman ve ek taksit", "hayalet", "hesap",
                () => Gezgin.Sayfa("borclandirma", new { sekme = "finansman" }));
            buton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            kart.Children.Add(buton);
        }
        return kart;
    }

    public static object PanoYasal(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Each row keeps its raw date string next to the cells so the list can be sorted by date
        // at the end.
        var satirlar = new List<(string son, object[] satir)>();
        // Ekle skips entries with no date. fark is the number of days from today, and the badge is
        // red when the date has passed, yellow within 30 days and blue beyond that; fark -4 reads
        // "4 gün geçti".
        void Ekle(string ad, string tarih, string not = "")
        {
            if (string.IsNullOrEmpty(tarih)) return;
            var fark = Tr.GunFarki(bugun, tarih);
            satirlar.Add((tarih, new object[] { Ui.IkiSatir(ad, not.Length > 0 ? not : null), Tr.TarihBicim(tarih),
                Ui.Rozet(fark >= 0 ? fark + " gün" : Math.Abs(fark) + " gün geçti", fark < 0 ? "kirmizi" : fark <= 30 ? "sari" : "mavi", true) }));
        }
        // The month setting defaults to 6 and is clamped to 1–12 so the DateTime built in Son
        // cannot throw.
        var ay = (int)Math.Max(1, Math.Min(12, app.SektorAyarTam("olagan_gk_ay", 6)));
        // Son gives the last day of month ay in year y by taking the first of the month, adding
        // one month and stepping back a day; ay 2 yields the 28th or 29th depending on the year.
        string Son(int y) => new DateTime(y, ay, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Sfk.Inv);
        var yilIci = Son(Saat.Simdi.Year);
        // If an ordinary general assembly was already held this year before the deadline, or today
        // is past the deadline (ordinal comparison of yyyy-MM-dd strings), the tracked deadline
        // moves to next year.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `toplanti` WHERE `tur` = 'olagan_gk' AND `tarih_saat` >= ? AND `tarih_saat` <= ?",
                Saat.Simdi.Year + "-01-01", yilIci + " 23:59:59") > 0 || string.CompareOrdinal(bugun, yilIci) > 0)
            yilIci = Son(Saat.Simdi.Year + 1);
        Ekle("Olağan genel kurul son günü", yilIci, "Hesap dönemi sonu + " + ay + " ay");
        // The next general assembly from today onward is used for the call and ministry deadlines.
        var sGk = app.Db.Satir("SELECT * FROM `toplanti` WHERE `tur` IN (" + Sfk.In(Sfk.Gk) + ") AND `tarih_saat` >= ? ORDER BY `tarih_saat` ASC LIMIT 1", bugun);
        if (sGk != null)
        {
            // Each deadline is listed only while its action is still undone, meaning its done date
            // is empty.
            if (sGk.Bos("cagri_tarihi")) Ekle("Genel kurul çağrı son günü", sGk.MetinVeyaNull("cagri_son_gun"), sGk.Metin("toplanti_no") + " · " + Tr.TarihBicim(Sfk.Gun(sGk.Metin("tarih_saat"))));
            if (sGk.Bos("bakanlik_basvuru_tarihi")) Ekle("Bakanlık temsilcisi başvuru son günü", sGk.MetinVeyaNull("bakanlik_son_gun"), sGk.Metin("toplanti_no"));
        }
        var ruhsat = Sfk.Metin(app.SektorAyar("yapi_ruhsat_tarihi"));
        var basTarihi = Sfk.Metin(app.SektorAyar("insaat_baslangic"));
        var planBit = Sfk.Metin(app.SektorAyar("planlanan_bitis"));
        // The start deadline is tracked only while a permit date exists and no construction start
        // has been entered; once a start is set, the finish deadline replaces it.
        if (ruhsat.Length > 0 && basTarihi.Length == 0)
            Ekle("İnşaata başlama son günü (ruhsat + 2 yıl)", Tr.TarihEkle(ruhsat, 2, "year"), "3194 s. Kanun m.29");
        if (basTarihi.Length > 0)
        {
            // The finish deadline is five years after the start; if the planned end is later than
            // that by string order, the note becomes a warning.
            var bitis = Tr.TarihEkle(basTarihi, 5, "year");
            Ekle("İnşaatı bitirme son günü (başlama + 5 yıl)", bitis, planBit.Length > 0 && string.CompareOrdinal(planBit, bitis) > 0 ? "DİKKAT: planlanan bitiş bu tarihten sonra" : "3194 s. Kanun m.29");
        }
        // Up to two of the nearest upcoming term ends are listed for members whose role is not
        // 'yok'.
        foreach (var o in app.Db.Satirlar("SELECT `ad_soyad`, `gorev`, `gorev_bitis` FROM `ortak` WHERE `gorev_bitis` IS NOT NULL AND `gorev` <> 'yok' AND `gorev_bitis` >= ? ORDER BY `gorev_bitis` ASC LIMIT 2", bugun))
            Ekle("Kurul görev süresi bitişi", o.Metin("gorev_bitis"), o.Metin("ad_soyad"));
        // Rows are sorted by their raw date strings with ordinal order, which matches
        // chronological order for yyyy-MM-dd values.
        var siraliSatirlar = satirlar.OrderBy(s => s.son, StringComparer.Ordinal).Select(s => s.satir).ToList();
        return Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Yasal süre", false, "*", 0, true), "Tarih", "Kalan" }, siraliSatirlar, bos: "Takip edilen süre yok (Ayarlar'da ruhsat ve inşaat tarihlerini girin).", zebra: true);
    }

    /// <summary>Ortak rolü için ana pano: kendi hisseleri; diğer rollerde portal önizlemesi.</summary>
    public static object PanoHisselerim(Uygulama app)
    {
        // Users outside the portal get only a hint and a button that opens the portal preview.
        if (!Sfk.PortalMu(app))
        {
            var onizle = Ui.Buton("Portalı önizle", "hayalet", "goz", () => Gezgin.Sayfa("portal", null));
            onizle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            return Ui.Dikey(8, Ui.Ipucu("Ortak rolündeki kullanıcılar burada kendi hisselerini görür."), onizle);
        }
        var hisseler = Sfk.PortalHisseler(app);
        // An empty share list means the user is not linked to a partner card, so a message
        // replaces the cards.
        if (hisseler.Count == 0) return Ui.Bos("Kullanıcınız bir ortak kartına bağlı değil. Kooperatif yönetimine başvurun.", "kullanici");
        var kartlar = new List<UIElement>();
        foreach (var id in hisseler)
        {
            var h = Sfk.Hisse(app, id);
            var o = Sfk.HisseOzet(app, id);
            kartlar.Add(Ui.Istatistik(h.Metin("hisse_no") + " · " + Sfk.Etiket(Sfk.KonutTipleri, h["konut_tipi"], ""),
                Tr.ParaBicim(o.VadesiGecmis, "₺"), "cuzdan", o.VadesiGecmis > 0 ? "kirmizi" : "yesil",
                "Vadesi geçmiş · ödenen " + Tr.ParaBicim(o.Odenen, "₺"), () => Gezgin.Sayfa("portal", null)));
        }
        var buton = Ui.Buton("Ortak portalım", "ana", "kullanici", () => Gezgin.Sayfa("portal", null));
        buton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Grid columns are capped at three; the count is at least one here because the empty case
        // returned earlier.
        return Ui.Dikey(12, Ui.Izgara(kartlar, Math.Min(3, kartlar.Count)), buton);
    }

    // ---- Toplantı yardımcıları -------------------------------------------

    private static UIElement SonGunDurumu(string bugun, string son, string yapildi, string ad)
    {
        // With no deadline a dash is shown. When the action is done, the badge is green if it was
        // done on or before the deadline and red if later. Otherwise the days left decide the
        // colour: more than 7 is blue, 0–7 is yellow and negative is red.
        if (string.IsNullOrEmpty(son)) return Ui.Yazi("—", yazi: 13);
        if (!string.IsNullOrEmpty(yapildi))
            return Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(son), yazi: 13),
                Ui.Rozet(ad + ": " + Tr.TarihBicim(yapildi), string.CompareOrdinal(yapildi, son) <= 0 ? "yesil" : "kirmizi", true));
        var fark = Tr.GunFarki(bugun, son);
        return Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(son), yazi: 13),
            Ui.Rozet(fark >= 0 ? fark + " gün kaldı" : Math.Abs(fark) + " gün geçti", fark > 7 ? "mavi" : fark >= 0 ? "sari" : "kirmizi", true));
    }

    /// <summary>
    /// The badge reflects the stored nisap_saglandi flag; it is not recomputed from the attendance
    /// figures.
    /// </summary>
    private static UIElement NisapRozeti(Kayit t) =>
        Ui.Rozet(t.Bool("nisap_saglandi") ? "Nisap sağlandı" : "Nisap sağlanmadı", t.Bool("nisap_saglandi") ? "yesil" : "kirmizi", true);
}
