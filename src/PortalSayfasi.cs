/*
 * Builds a member's portal page as a vertical stack of cards, reading all data through app.Db. In
 * portal mode the member is the first one linked to the user, and only sections listed in
 * Sfk.PortalYayin appear. Otherwise a management preview shows every section and offers a picker
 * of members who hold at least one share; picking one rewrites the context parameters and reloads
 * the page. After a greeting card, the sections come in a fixed order: per-share statements,
 * construction progress, expense summary, next general assembly, published decisions and lottery.
 * Early exits return a single card or the bare stack instead of the wrapped SayfaIcerigi.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
namespace SeffafKoop;
public static class PortalSayfasi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        bool portal = Sfk.PortalMu(app);
        var yayin = Sfk.PortalYayin(app);
        // In preview mode this is true for every section, so a manager sees sections members may
        // not; the hint built below lists which ones are actually published.
        bool Yayinda(string bolum) => !portal || yayin.Contains(bolum);
        var yigin = Ui.Dikey(16);
        long ortakId;
        if (portal)
        {
            // Only the first linked member is used, and FirstOrDefault gives 0 when the user has
            // no link, which the next line treats as "not linked".
            ortakId = Sfk.PortalOrtaklar(app).FirstOrDefault();
            if (ortakId == 0) return Ui.Kart(Ui.Bos("Kullanıcınız bir ortak kartına bağlı değil. Kooperatif yönetimine başvurun.", "kullanici"));
        }
        else
        {
            // A missing or non-numeric "ortak" parameter gives 0, which leads to the pick-a-member
            // prompt instead of a query.
            ortakId = Cevir.SayisalMi(b.Al("ortak")) ? Cevir.Tam(b.Al("ortak")) : 0;
            var secim = Ui.Secim(null, app.Db.Satirlar("SELECT o.`id`, o.`ad_soyad` FROM `ortak` o WHERE EXISTS (SELECT 1 FROM `hisse` h WHERE h.`ortak_id` = o.`id`) ORDER BY o.`ad_soyad` ASC").Select(o => new SecimOgesi(o.Id.ToString(Inv), o.Metin("ad_soyad"))), ortakId != 0 ? ortakId.ToString(Inv) : null, "Önizlenecek ortağı seçin");
            secim.Width = 300; secim.Margin = new System.Windows.Thickness(0, 0, 10, 0);
            // All parameters are cleared before "ortak" is set, so other page state is dropped;
            // choosing an empty value leaves no "ortak", and the reload falls back to the prompt.
            secim.Degisti += (_, _) => { b.Parametreler.Clear(); if (!string.IsNullOrEmpty(secim.SeciliDeger)) b.Parametreler["ortak"] = secim.SeciliDeger; b.Yenile(); };
            var ipucu = Ui.Ipucu("Yönetim önizlemesi: ortak bu sayfayı yalnızca kendi bilgileriyle görür. Yayımlanan bölümler: " + string.Join(", ", yayin.Select(x => Sfk.Etiket(Sfk.PortalBolumleri, x))) + ".");
            var satir = new System.Windows.Controls.DockPanel(); System.Windows.Controls.DockPanel.SetDock(secim, System.Windows.Controls.Dock.Left); ipucu.VerticalAlignment = System.Windows.VerticalAlignment.Center; satir.Children.Add(secim); satir.Children.Add(ipucu);
            yigin.Children.Add(Ui.Kart(satir));
            if (ortakId == 0) { yigin.Children.Add(Ui.Kart(Ui.Bos("Önizleme için bir ortak seçin.", "kullanici"))); return yigin; }
        }
        // A preview id may point at a deleted member, so a null row ends the page with a "not
        // found" card.
        var o = app.Db.Satir("SELECT * FROM `ortak` WHERE `id` = ?", ortakId);
        if (o == null) { yigin.Children.Add(Ui.Kart(Ui.Bos("Ortak bulunamadı.", "kullanici"))); return yigin; }
        var hisseler = app.Db.Satirlar("SELECT * FROM `hisse` WHERE `ortak_id` = ? ORDER BY `hisse_no` ASC", ortakId);
        yigin.Children.Add(Ui.Kart(Ui.Dikey(6, Ui.ZenginYazi((o.Metin("ad_soyad"), true), " · TCKN " + Sfk.Maske(o.Metin("tckn")) + " · " + hisseler.Count + " hisse"), Ui.Ipucu("İletişim bilginiz değiştiyse kooperatif yönetimine bildirin. Kişisel verileriniz KVKK kapsamında yalnızca ortaklık ilişkisi için işlenir.")), "Hoş geldiniz"));
        if (Yayinda("ekstre"))
            foreach (var h in hisseler)
            {
                long hid = h.Id;
                var hareketler = new List<object[]>();
                // Only debts that are not cancelled and already due (due date on or before today)
                // are read, newest six. Columns are aliased to t, k and id = 0 so these rows have
                // the same shape as the payment rows added next and both can be sorted as one
                // list.
                var sat = app.Db.Satirlar("SELECT `vade_tarihi` AS t, `aciklama`, `tutar`, 'borc' AS k, `durum`, 0 AS id FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal' AND `vade_tarihi` <= ? ORDER BY `vade_tarihi` DESC LIMIT 6", hid, Tr.Bugun());
                // Each non-cancelled payment becomes a Kayit with k = "tahsilat" and its real id,
                // which the receipt link needs.
                foreach (var t in app.Db.Satirlar("SELECT `tarih` AS t, `makbuz_no`, `tutar`, `id` FROM `tahsilat` WHERE `hisse_id` = ? AND COALESCE(`iptal`,0) = 0 ORDER BY `tarih` DESC LIMIT 6", hid)) sat.Add(new Kayit { ["t"] = t["t"], ["aciklama"] = "Ödeme " + t.Metin("makbuz_no"), ["tutar"] = t["tutar"], ["k"] = "tahsilat", ["id"] = t["id"] });
                // Up to 12 merged rows (6 debts plus 6 payments) are sorted by the text of "t"
                // with an ordinal comparison, newest first, and the eight newest are kept.
                foreach (var r in sat.OrderByDescending(r => r.Metin("t"), StringComparer.Ordinal).Take(8))
                {
                    // Debts carry id 0; tid is copied per row so each receipt link prints its own
                    // payment.
                    bool odeme = r.Metin("k") == "tahsilat"; long tid = r.Tam("id");
                    object aciklamaHucresi = odeme ? Ui.Yatay(8, Ui.Yazi(r.Metin("aciklama")), Ui.Baglanti("makbuz", () => Gezgin.Yazdir("tahsilat", tid, "makbuz"))) : r.Metin("aciklama");
                    // The amount goes in the Borç column for a debt and the Ödeme column for a
                    // payment, with the other cell blank. The last cell is a green badge for
                    // payments or the debt's durum badge.
                    hareketler.Add(new object[] { Tr.TarihBicim(r["t"]), aciklamaHucresi, odeme ? "" : Tr.ParaBicim(r["tutar"]), odeme ? Ui.Kalin(Tr.ParaBicim(r["tutar"])) : "", odeme ? Ui.Rozet("Ödeme", "yesil", true) : Ui.SecimRozeti(app, "borc", "durum", r["durum"]) });
                }
                var ic = Ui.Dikey(12);
                // The allotted unit is shown only when the share has a tahsisli_bolum_id and the
                // lottery section is published.
                if (!h.Bos("tahsisli_bolum_id") && Yayinda("kura"))
                {
                    var tahsisliBolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", h.Tam("tahsisli_bolum_id"));
                    if (tahsisliBolum != null) ic.Children.Add(Ui.Uyari("Kura ile tahsis edilen bölümünüz: " + tahsisliBolum.Metin("bolum_kodu") + " (" + tahsisliBolum.Metin("blok") + " Blok, " + tahsisliBolum.Metin("kat") + ". kat, daire " + tahsisliBolum.Metin("daire_no") + ", brüt " + Tr.SayiKisa(tahsisliBolum["brut_m2"], 1) + " m²) · tahsis " + Tr.TarihBicim(tahsisliBolum["tahsis_tarihi"]), "basari"));
                }
                ic.Children.Add(Ui.DengeliIzgara(SfkArayuz.HesapKutulari(app, hid, true), 4));
                ic.Children.Add(SfkArayuz.OdemeBilgisi(app, h));
                ic.Children.Add(Ui.Tablo(new[] { (TabloSutunu)"Tarih", (TabloSutunu)"Açıklama:dolgu", (TabloSutunu)"Borç:sag", (TabloSutunu)"Ödeme:sag", (TabloSutunu)"" }, hareketler, bos: "Henüz hareket yok."));
                var pdf = Ui.Buton("Hesap ekstresi (yazdır / PDF)", "hayalet", "yazdir", () => Gezgin.Yazdir("hisse", hid, "hesap-ekstresi"));
                yigin.Children.Add(Ui.Kart(ic, "Hisse " + h.Metin("hisse_no") + " · " + Sfk.Etiket(Sfk.KonutTipleri, h["konut_tipi"], ""), pdf));
            }
        if (Yayinda("ilerleme"))
        {
            // Only approved reports flagged for the portal are read, newest six. The first one
            // drives the bars, summary and photos, and all six feed the history table.
            var raporlar = app.Db.Satirlar("SELECT * FROM `ilerleme_raporu` WHERE `onay_durumu` = 'onaylandi' AND `portalda_yayinla` = 1 ORDER BY `rapor_tarihi` DESC LIMIT 6");
            if (raporlar.Count > 0)
            {
                var r = raporlar[0];
                var ic = Ui.Dikey(8, Ui.ZenginYazi(("Gerçekleşen ", true), "%" + Tr.SayiKisa(r["gerceklesen_ilerleme"], 1)), SfkArayuz.Cubuk(r.Ondalik("gerceklesen_ilerleme")), Ui.ZenginYazi(("Planlanan ", true), "%" + Tr.SayiKisa(r["planlanan_ilerleme"], 1)), SfkArayuz.Cubuk(r.Ondalik("planlanan_ilerleme"), true));
                if (!r.Bos("ozet")) ic.Children.Add(Ui.Yazi(r.Metin("ozet"), false, 13, false, true));
                var foto = new System.Windows.Controls.WrapPanel();
                // Paths come from app.DosyaYolu. Missing files are skipped, and an image that
                // fails to load is swallowed, so one bad photo does not break the page.
                foreach (var no in new[] { "fotograf1", "fotograf2" })
                    if (!r.Bos(no)) { string y = app.DosyaYolu(r.Metin(no)); if (System.IO.File.Exists(y)) try { foto.Children.Add(new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(y)), MaxHeight = 180, MaxWidth = 280, Margin = new System.Windows.Thickness(0, 0, 10, 0) }); } catch (Exception) { } }
                if (foto.Children.Count > 0) ic.Children.Add(foto);
                ic.Children.Add(Ui.Tablo(new[] { (TabloSutunu)"Rapor", (TabloSutunu)"Planlanan:sag", (TabloSutunu)"Gerçekleşen:sag" }, raporlar.Select(r => new object[] { Tr.TarihBicim(r["rapor_tarihi"]), "%" + Tr.SayiKisa(r["planlanan_ilerleme"], 1), "%" + Tr.SayiKisa(r["gerceklesen_ilerleme"], 1) }).ToList(), bos: "Kayıt bulunamadı."));
                yigin.Children.Add(Ui.Kart(ic, "İnşaat ilerlemesi · " + Tr.TarihBicim(r["rapor_tarihi"])));
            }
        }
        if (Yayinda("gider_ozeti"))
        {
            // Approved or paid expenses are summed per type, largest first. Each total is rounded
            // to 2 decimals and cast to double for the bar chart.
            var oz = app.Db.Satirlar("SELECT `gider_turu`, SUM(`toplam`) AS t FROM `gider` WHERE `durum` IN ('onaylandi','odendi') GROUP BY `gider_turu` ORDER BY SUM(`toplam`) DESC").Select(r => (Sfk.Etiket(Sfk.GiderTurleri, r["gider_turu"]), (double)Sfk.Yuvarla(r.Ondalik("t"), 2))).ToList();
            if (oz.Count > 0) yigin.Children.Add(Ui.Kart(Ui.Dikey(8, Ui.CubukGrafik(oz, "para", vurgu: "ana"), Ui.Ipucu("Onaylanmış ve ödenmiş giderlerin türe göre toplamı (KDV dahil). Tedarikçi bilgisi yönetimde tutulur.")), "Paranız nereye gitti"));
        }
        if (Yayinda("genel_kurul"))
        {
            // Picks the earliest meeting of a type in Sfk.Gk whose tarih_saat is today or later;
            // when there is none, no card is shown.
            var gk = app.Db.Satir("SELECT * FROM `toplanti` WHERE `tur` IN (" + Sfk.In(Sfk.Gk) + ") AND `tarih_saat` >= ? ORDER BY `tarih_saat` ASC LIMIT 1", Tr.Bugun());
            if (gk != null)
            {
                var ic = Ui.Dikey(8, Ui.ZenginYazi((app.Goster("toplanti", "tur", gk["tur"]), true), " · " + Tr.TarihSaatBicim(gk["tarih_saat"]) + (gk.Bos("yer") ? "" : " · " + gk.Metin("yer"))));
                if (!gk.Bos("gundem")) ic.Children.Add(Ui.Yazi(gk.Metin("gundem"), false, 13, false, true));
                yigin.Children.Add(Ui.Kart(ic, "Genel kurul duyurusu"));
            }
        }
        if (Yayinda("kararlar"))
        {
            // Only decisions with a non-empty portal summary, from meetings flagged for the
            // portal, are listed, latest 12.
            var kararlar = app.Db.Satirlar("SELECT k.`portal_ozeti`, k.`sonuc`, t.`tarih_saat`, t.`tur` FROM `toplanti_karar` k JOIN `toplanti` t ON t.`id` = k.`toplanti_id` WHERE t.`portalda_yayinla` = 1 AND k.`portal_ozeti` IS NOT NULL AND k.`portal_ozeti` <> '' ORDER BY t.`tarih_saat` DESC LIMIT 12").Select(k => new object[] { Tr.TarihBicim(Sfk.Gun(k.Metin("tarih_saat"))), Ui.SecimRozeti(app, "toplanti", "tur", k["tur"]), k.Metin("portal_ozeti"), Ui.SecimRozeti(app, "toplanti_karar", "sonuc", k["sonuc"]) }).ToList();
            if (kararlar.Count > 0) yigin.Children.Add(Ui.Kart(Ui.Tablo(new[] { (TabloSutunu)"Tarih", (TabloSutunu)"Kurul", (TabloSutunu)"Karar özeti:dolgu", (TabloSutunu)"Sonuç" }, kararlar, bos: "Kayıt bulunamadı."), "Yayımlanan karar özetleri"));
        }
        if (Yayinda("kura"))
        {
            // The result hash is cut to its first 24 characters plus an ellipsis; Math.Min keeps a
            // shorter hash from throwing. For example, a 64-character hash shows 24 characters
            // followed by "…".
            var kuralar = app.Db.Satirlar("SELECT * FROM `kura` WHERE `durum` = 'onaylandi' ORDER BY `tarih_saat` DESC LIMIT 5").Select(k => new object[] { Tr.TarihBicim(Sfk.Gun(k.Metin("tarih_saat"))), Sfk.Etiket(Sfk.KonutTipleri, k["konut_tipi"], ""), k.Metin("uygun_hisse_sayisi") + " hisse / " + k.Metin("bolum_sayisi") + " bölüm", k.Metin("sonuc_hash").Substring(0, Math.Min(24, k.Metin("sonuc_hash").Length)) + "…" }).ToList();
            var plan = Ui.Dikey(10);
            // Up to three lotteries still in preparation and dated today or later each become a
            // notice stating the overdue-debt tolerance.
            foreach (var p in app.Db.Satirlar("SELECT * FROM `kura` WHERE `durum` = 'hazirlik' AND `tarih_saat` >= ? ORDER BY `tarih_saat` ASC LIMIT 3", Tr.Bugun()))
                plan.Children.Add(Ui.Uyari("Planlanan kura: " + Sfk.Etiket(Sfk.KonutTipleri, p["konut_tipi"], "") + " grubu · " + Tr.TarihSaatBicim(p["tarih_saat"]) + (p.Bos("yer") ? "" : " · " + p.Metin("yer")) + ". Kuraya katılım için vadesi geçmiş borcun " + Tr.ParaBicim(p["borc_toleransi"]) + " tutarını aşmaması gerekir.", "bilgi"));
            if (kuralar.Count > 0)
            {
                plan.Children.Add(Ui.Tablo(new[] { (TabloSutunu)"Tarih", (TabloSutunu)"Grup", (TabloSutunu)"Kapsam", (TabloSutunu)"Sonuç özet değeri" }, kuralar, bos: "Kayıt bulunamadı."));
                plan.Children.Add(Ui.Ipucu("Kura sonuçları aynı girdiler ve tohumla herkes tarafından yeniden üretilebilir; tutanak yönetimden istenebilir."));
            }
            // The card is added only when there is at least one planned notice or past result.
            if (plan.Children.Count > 0) yigin.Children.Add(Ui.Kart(plan, "Kura"));
        }
        // The member's name becomes the page subtitle.
        return new SayfaIcerigi(yigin) { AltBaslik = o.Metin("ad_soyad") };
    }
}
