/*
 * Renders the kura (lottery) page as one of three views, chosen by the "id" parameter and the
 * record's durum. With no valid id it lists every kura. For durum "hazirlik" it shows the eligible
 * shares, the ready units, the excluded shares and a seed form that calls Sfk.KuraCek. For any
 * other durum it shows the stored matches, the hashes and a verification badge from
 * Sfk.KuraDogrula, plus re-verify and approve buttons. Every navigation goes through one closure
 * that rewrites the page parameters and re-renders, which runs Ciz again from the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

/// <summary>
/// SK-KURA-1 — kura çekim sayfası: kura listesi, çekim öncesi girdi listeleri, tohumla çekim,
/// yeniden üretip doğrulama ve onay.
///
/// Program noter huzurundaki kuraya yardımcı bir araçtır: aynı tohum ve girdilerle sonuç birebir
/// yeniden üretilebilir. Onay ayrı bir işlemdir.
/// </summary>
public static class KuraCekimiSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and row numbers as plain digits whatever the user's locale, so
    /// the "id" parameter written here parses back the same way.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the content for whichever view applies. No state is kept between renders: each call
    /// rereads the row and rebuilds every control.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var idMetni = b.Al("id") ?? "";
        // A missing or non-numeric id becomes 0, so no row is fetched, k stays null and the list
        // view is shown.
        long id = Cevir.SayisalMi(idMetni) ? Cevir.Tam(idMetni) : 0;
        var k = id > 0 ? app.Db.Satir("SELECT * FROM `kura` WHERE `id` = ?", id) : null;
        // The write permission is read once per render and gates creation, drawing,
        // re-verification and approval.
        bool yaz = app.Kimlik.Izin("kura", "yaz");
        // Clears every parameter so none carries over, sets "id" only for a positive id (0 returns
        // to the list), then Yenile re-renders through Ciz.
        Action<long> ac = kid =>
        {
            b.Parametreler.Clear();
            if (kid > 0) b.Parametreler["id"] = kid.ToString(Inv);
            b.Yenile();
        };

        if (k is null)
        {
            var liste = app.Db.Satirlar("SELECT * FROM `kura` ORDER BY `tarih_saat` DESC");
            var sat = new List<object[]>();
            foreach (var r in liste)
            {
                // The lambdas below capture this value, so each link and button opens its own row.
                long kid = r.Id;
                // The share/unit cell shows "—" while uygun_hisse_sayisi is null; otherwise it
                // reads like "12 / 14".
                sat.Add(new object[]
                {
                    Ui.Baglanti(r.Metin("kura_no"), () => ac(kid)),
                    Tr.TarihSaatBicim(r["tarih_saat"]),
                    Sfk.Etiket(Sfk.KonutTipleri, r["konut_tipi"]),
                    Ui.SecimRozeti(app, "kura", "durum", r["durum"]),
                    r["uygun_hisse_sayisi"] is null ? "—" : r.Metin("uygun_hisse_sayisi") + " / " + r.Metin("bolum_sayisi"),
                    Ui.Buton("Kura ekranı", "ikincil", "hedef", () => ac(kid))
                });
            }
            // siraSecildi indexes liste directly, which works because sat was filled in the same
            // order as liste.
            var icerik = new SayfaIcerigi(Ui.Dikey(16d,
                Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("Kura"), new TabloSutunu("Zaman"), new TabloSutunu("Grup"),
                    new TabloSutunu("Durum"), new TabloSutunu("Hisse / bölüm"), new TabloSutunu("")
                }, sat, siraSecildi: i => ac(liste[i].Id), bos: "Kura kaydı yok. Önce \"Yeni kura\" ile kura grubunu ve tarihini tanımlayın."), "Kuralar"),
                Ui.Uyari("Program noter huzurundaki kuraya yardımcı bir araçtır: girdi listeleri kuradan önce ilan edilmeli, tohum salonda belirlenmeli ve tutanak imzalanmalıdır.", "bilgi")));
            // Navigates only when YeniKayit returns a long id; any other result leaves the list as
            // it is.
            if (yaz) icerik.Aksiyonlar.Add(Ui.Buton("Yeni kura", "ana", "ekle", () =>
            {
                var yeni = Gezgin.YeniKayit("kura");
                if (yeni is long y) ac(y);
            }));
            return icerik;
        }

        string konut = Sfk.Etiket(Sfk.KonutTipleri, k["konut_tipi"]);
        // With a notary name and no yevmiye number the joined text ends in a space, which Trim
        // removes; with both empty the result is "", which is shown as "—".
        string noter = (k.Metin("noter") + " " + (k.Bos("noter_yevmiye_no") ? "" : "· yevmiye " + k.Metin("noter_yevmiye_no"))).Trim();
        var bilgiIzgara = Ui.TanimListesi(
            ("Kura", Ui.Yatay(8d, Ui.Baglanti(k.Metin("kura_no"), () => Gezgin.Ac("kura", id)), Ui.SecimRozeti(app, "kura", "durum", k["durum"]))),
            ("Zaman ve yer", Tr.TarihSaatBicim(k["tarih_saat"]) + (k.Bos("yer") ? "" : " · " + k.Metin("yer"))),
            ("Kura grubu", konut),
            ("Borç toleransı", Tr.ParaBicim(k["borc_toleransi"])),
            ("Engelli öncelik alt kurası", k.Bool("oncelik_alt_kurasi") ? "Evet" : "Hayır"),
            ("Noter", noter.Length > 0 ? noter : "—"),
            ("Dayanak karar", k.Bos("dayanak_karar_id") ? "—" : app.GorunumAdi("toplanti_karar", k.Tam("dayanak_karar_id"))));
        // Only the label depends on durum; both labels print the same "kura-tutanagi" template.
        var aksiyonBilgi = Ui.Buton(k.Metin("durum") == "hazirlik" ? "İlan listesini yazdır" : "Kura tutanağını yazdır", "hayalet", "yazdir",
            () => Gezgin.Yazdir("kura", id, "kura-tutanagi"));
        var kol = Ui.Dikey(16d, Ui.Kart(bilgiIzgara, "Kura bilgisi", aksiyonBilgi));
        string ust = k.Metin("kura_no") + " · " + konut;

        // Preparation view: nothing has been drawn yet, so the lists come from Sfk.KuraGirdi and
        // not from sonuc_json.
        if (k.Metin("durum") == "hazirlik")
        {
            var d = Sfk.KuraGirdi(app, k);
            int uygunSay = d.Uygun.Count, bolSay = d.Bolumler.Count;
            // Example: 10 eligible shares and 12 units gives "2 bölüm boş kalır"; 12 shares and 10
            // units reports 2 shares going to the reserve order.
            if (uygunSay != bolSay)
            {
                kol.Children.Add(Ui.Uyari(uygunSay < bolSay
                    ? "Bölüm sayısı (" + bolSay + ") uygun hisseden (" + uygunSay + ") fazla: " + (bolSay - uygunSay) + " bölüm boş kalır."
                    : "Uygun hisse (" + uygunSay + ") bölüm sayısından (" + bolSay + ") fazla: fazla " + (uygunSay - bolSay) + " hisse sıra kurasıyla yedek sıraya alınır.", "uyari"));
            }
            // Row numbers are one-based (i + 1). The badge appears only when kura_onceligi is
            // "engelli"; otherwise the cell is null.
            var uygunSatirlar = d.Uygun.Select((r, i) => new object[]
            {
                (i + 1).ToString(Inv), r.Metin("hisse_no"), Sfk.OrtakAdi(app, r["ortak_id"]),
                r.Metin("kura_onceligi") == "engelli" ? Ui.Rozet("Engelli önceliği", "mor", true) : null
            }).ToList();
            var bolumSatirlari = d.Bolumler.Select((bo, i) => new object[]
            {
                (i + 1).ToString(Inv), bo.Metin("bolum_kodu"), bo.Metin("blok") + " / " + bo.Metin("kat") + ". kat / " + bo.Metin("daire_no"),
                Tr.SayiKisa(bo["brut_m2"]) + " m²", bo.Tam("engelli_uygun") == 1 ? Ui.Rozet("Engelliye uygun", "mor", true) : null
            }).ToList();
            kol.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("#"), new TabloSutunu("Hisse"), new TabloSutunu("Ortak"), new TabloSutunu("") },
                    uygunSatirlar, bos: "Uygun hisse yok."), "Uygun hisseler (" + uygunSay + ")"),
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("#"), new TabloSutunu("Bölüm"), new TabloSutunu("Blok / kat / daire"), new TabloSutunu("Brüt", true), new TabloSutunu("") },
                    bolumSatirlari, bos: "Kuraya hazır bölüm yok (bölüm durumunu \"Kuraya hazır\" yapın)."), "Kuraya hazır bölümler (" + bolSay + ")")
            }, 2, 16d, 420d));
            // The excluded-shares card appears only when at least one share was left out. A share
            // with no owner name is shown as "— boş —".
            if (d.Disarida.Count > 0)
            {
                var disaridaSatirlar = d.Disarida.Select(x =>
                {
                    string ortak = Sfk.OrtakAdi(app, x.Hisse["ortak_id"]);
                    return new object[] { x.Hisse.Metin("hisse_no"), ortak.Length > 0 ? ortak : "— boş —", x.Neden };
                }).ToList();
                kol.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Hisse"), new TabloSutunu("Ortak"), new TabloSutunu("Kuraya alınmama nedeni", false, "*", 0d, true) }, disaridaSatirlar), "Kuraya alınmayan hisseler"));
            }
            // The draw form is offered only to users with write permission and only when both
            // lists are non-empty.
            if (yaz && uygunSay > 0 && bolSay > 0)
            {
                var tohum = Ui.Metin("Tohum (salonda belirlenen sayı, 3-12 hane)", null, "ör. 482913");
                tohum.MaxWidth = 360; tohum.HorizontalAlignment = HorizontalAlignment.Left;
                var cek = Ui.Buton("Kurayı çek", "ana", "hedef", () =>
                {
                    Sfk.KuraSonucu s = null;
                    // Dene returns false when the draw fails, so the handler stops before s, still
                    // null, is dereferenced.
                    if (!KayitIslemleri.Dene(app, () => s = Sfk.KuraCek(app, id, Sfk.Metin(tohum.Deger)))) return;
                    app.Bildir("basari", "Kura çekildi. Sonuç özet değeri: " + s.SonucHash.Substring(0, 16) + "… Doğrulayıp onaylayın.");
                    // Duyur tells other views that kura data changed. ac(id) then rereads the row,
                    // so the view matches its new durum.
                    KayitIslemleri.Duyur("kura");
                    ac(id);
                });
                cek.HorizontalAlignment = HorizontalAlignment.Left;
                kol.Children.Add(Ui.Kart(Ui.Dikey(10d, tohum, cek,
                    Ui.Ipucu("Tohum, salondaki katılımcıların söylediği sayılar birleştirilerek ya da noter huzurunda zar/torba ile belirlenir. Çekimden sonra girdi listeleri ve sonuç değiştirilemez.")), "Çekim"));
            }
            return new SayfaIcerigi(kol) { AltBaslik = ust };
        }

        // Çekilmiş / onaylanmış kuranın sonucu
        var eslesmeler = Sfk.KuraSonucListesi(k["sonuc_json"]);
        // Result view: each match is looked up by hisse_no to get the owner, one query per row. A
        // share that no longer matches leaves the owner cell empty.
        var satirlar = new List<object[]>();
        foreach (var e in eslesmeler)
        {
            var h = app.Db.Satir("SELECT `id`, `ortak_id` FROM `hisse` WHERE `hisse_no` = ?", e.Hisse);
            satirlar.Add(new object[]
            {
                e.Sira.ToString(Inv), e.Hisse, h is null ? "" : Sfk.OrtakAdi(app, h["ortak_id"]),
                string.IsNullOrEmpty(e.Bolum) ? Ui.Rozet("Yedek sıra", "gri", true) : Ui.Kalin(e.Bolum), e.Oncelikli != 0 ? Ui.Rozet("Öncelik alt kurası", "mor", true) : null
            });
        }
        // Verification runs on every render against the row loaded above, so the badge always
        // reflects the stored data.
        bool dogru = Sfk.KuraDogrula(k);
        var aksiyonlar = Ui.Yatay(8d);
        string durum = k.Metin("durum");
        // Re-verify is offered for both drawn and approved kuras. It rereads the row instead of
        // using k, so it checks what is stored now; a missing row counts as failure.
        if (yaz && (durum == "cekildi" || durum == "onaylandi"))
            aksiyonlar.Children.Add(Ui.Buton("Yeniden üret ve doğrula", "ikincil", "kalkan", () =>
            {
                var r = app.Db.Satir("SELECT * FROM `kura` WHERE `id` = ?", id);
                bool ok = r is not null && Sfk.KuraDogrula(r);
                app.Bildir(ok ? "basari" : "hata", ok
                    ? "Doğrulandı: kayıtlı girdiler ve tohumla üretilen sonuç, kayıtlı özet değerle birebir aynı."
                    : "Doğrulama başarısız: üretilen sonuç kayıtlı özet değerle tutmuyor!");
                ac(id);
            }));
        // Approval appears only for durum "cekildi" and only to an administrator or the "yk" role,
        // on top of write permission.
        if (yaz && durum == "cekildi" && (app.Kimlik.Yonetici || app.Kimlik.Rol == "yk"))
            aksiyonlar.Children.Add(Ui.Buton("Kurayı onayla ve tahsis et", "ana", "onay", () =>
            {
                // Declining the confirmation returns before anything is written.
                if (!Ileti.Sor("Kura onaylanınca bağımsız bölümler hisselere tahsis edilir ve kura kilitlenir. Devam edilsin mi?", "Kura onayı", "Onayla")) return;
                int sayi = 0;
                if (!KayitIslemleri.Dene(app, () =>
                {
                    // The role is checked again inside Dene; throwing Hata makes Dene return
                    // false, so KuraOnayla is not reached.
                    if (!app.Kimlik.Yonetici && app.Kimlik.Rol != "yk") throw new Hata("Kura onayı yönetim kurulu tarafından verilir.");
                    sayi = Sfk.KuraOnayla(app, id);
                })) return;
                // sayi is the count returned by KuraOnayla and appears in the message as the
                // number of allocated units.
                app.Bildir("basari", "Kura onaylandı; " + sayi + " bağımsız bölüm tahsis edildi. Tahsis bilgisi hisse kartlarında ve portalda görünür.");
                // Approval changes kura, unit and share records, so all three are announced before
                // the re-render.
                KayitIslemleri.Duyur("kura");
                KayitIslemleri.Duyur("bagimsiz_bolum");
                KayitIslemleri.Duyur("hisse");
                ac(id);
            }));
        var sonucKol = Ui.Dikey(10d,
            Ui.TanimListesi(("Tohum", Ui.Kalin(k.Metin("tohum"))), ("Algoritma", k.Metin("algoritma_surumu")),
                ("Çekim zamanı", Tr.TarihSaatBicim(k["cekim_zamani"])),
                ("Doğrulama", Ui.Rozet(dogru ? "Sonuç kayıtlı girdilerle yeniden üretildi — tutarlı" : "Tutarsız!", dogru ? "yesil" : "kirmizi", true))),
            Ozet("Girdi özet değeri", k.Metin("girdi_hash")), Ozet("Sonuç özet değeri", k.Metin("sonuc_hash")));
        // The button row is added only when at least one button passed its checks, so a read-only
        // user gets no empty row.
        if (aksiyonlar.Children.Count > 0) sonucKol.Children.Add(aksiyonlar);
        kol.Children.Add(Ui.Kart(sonucKol, "Doğrulanabilirlik"));
        kol.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Sıra"), new TabloSutunu("Hisse"), new TabloSutunu("Ortak"), new TabloSutunu("Bağımsız bölüm"), new TabloSutunu("") },
            satirlar), "Kura sonucu"));
        // This text only describes the method to users; the page runs no shuffle itself, so the
        // text must be kept in step with Sfk.KuraCek and Sfk.KuraDogrula by hand.
        kol.Children.Add(Ui.Ipucu("Yöntem (SK-KURA-1): hisse numaraları artan, bölüm kodları blok-kat-daire sırasıyla dizilir. j = n−1 … 1 için r = (sha256(\"tohum:j\") ilk 12 onaltılık hanesi) mod (j+1) ve j. ile r. eleman yer değiştirir (Fisher-Yates). i. sıradaki hisse i. bölüme eşlenir. Öncelik alt kurasında önce \"tohum|O\" ile engelli öncelikli hisseler engelliye uygun bölümler arasında çekilir. Girdi özeti = sha256(girdi listeleri | tohum | sürüm), sonuç özeti = sha256(eşleme listesi)."));
        return new SayfaIcerigi(kol) { AltBaslik = ust };
    }

    /// <summary>
    /// Shows a hash as a read-only, borderless TextBox, so the value can be selected and copied.
    /// Wrapping and a monospace font keep long hex strings readable.
    /// </summary>
    static UIElement Ozet(string etiket, string deger)
    {
        var kutu = new TextBox { Text = deger, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5, Padding = new Thickness(0) };
        // A resource reference rather than a fixed brush, so the text colour follows the current
        // "TextBrush" theme resource.
        kutu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return Ui.Dikey(2d, Ui.UstBaslik(etiket), kutu);
    }
}
