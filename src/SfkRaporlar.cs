/*
 * Builds the read-only report screens as WPF elements from live database queries, one public
 * method per report. Each method runs its SQL through app.Db, turns rows into cell arrays and
 * wraps them in the Ui card and table helpers. The methods share no state, so every call rereads
 * the data. BorcDurumu first groups debt rows per share and then walks all shares, so shares with
 * no debt still appear. Koopbis and Butce stack several cards into one vertical panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace SeffafKoop;

/// <summary>"Raporlar" bölümü: borç durumu ve yaşlandırması, ihtar adayları ve açık ihtar takibi,
/// KOOPBİS'e girilecek hareketler ve güncel ortak listesi, YK/DK bilgileri, genel kurul
/// bilgileri, bütçe / gerçekleşen ve nakit akışı.</summary>
public static class SfkRaporlar
{
    /// <summary>
    /// Hint text shown under a card title; it only forwards to Ui.Ipucu.
    /// </summary>
    private static UIElement Soluk(string metin) => CY.Arayuz.Ui.Ipucu(metin);

    /// <summary>Hisse bazlı cari borç: tahakkuk, tahsilat, kalan, yaşlandırma.</summary>
    public static UIElement BorcDurumu(Uygulama app)
    {
        // vade_tarihi is compared with this value as an ordinal string below, so both must be in
        // the same lexically sortable date text form.
        var bugun = Tr.Bugun();
        // Keyed by share id; Kova holds four aging buckets (0-30, 31-90, 91-180, 180+ days) of
        // overdue remaining amounts.
        var ozetler = new Dictionary<long, (decimal Tahakkuk, decimal Tahsilat, decimal[] Kova)>();
        foreach (var b in app.Db.Satirlar("SELECT `hisse_id`, `vade_tarihi`, `tutar`, `odenen` FROM `borc` WHERE `durum` <> 'iptal'"))
        {
            var hid = b.Tam("hisse_id");
            // The tuple is a value type, so o is a copy; the write-back at the end of the loop is
            // what stores the updated Tahakkuk and Tahsilat sums.
            if (!ozetler.TryGetValue(hid, out var o)) o = (0, 0, new decimal[4]);
            o.Tahakkuk += b.Ondalik("tutar");
            o.Tahsilat += b.Ondalik("odenen");
            var kalan = b.Ondalik("tutar") - b.Ondalik("odenen");
            // Only remainders above half a thousandth are aged, and only when the due date is
            // strictly before today; a debt due today is not yet overdue.
            if (kalan > 0.0005m && string.CompareOrdinal(b.Metin("vade_tarihi"), bugun) < 0)
            {
                var gun = Tr.GunFarki(b.Metin("vade_tarihi"), bugun);
                // For example, 30 days late goes to bucket 0, 45 days to bucket 1, 120 to bucket 2
                // and 200 to bucket 3.
                var kova = gun <= 30 ? 0 : gun <= 90 ? 1 : gun <= 180 ? 2 : 3;
                o.Kova[kova] += kalan;
            }
            ozetler[hid] = o;
        }

        var satirlar = new List<object[]>();
        var toplam = new decimal[7];
        foreach (var h in app.Db.Satirlar(
            "SELECT h.*, o.`ad_soyad` FROM `hisse` h LEFT JOIN `ortak` o ON o.`id` = h.`ortak_id` " +
            "ORDER BY h.`konut_tipi` ASC, h.`hisse_no` ASC"))
        {
            // A share with no non-cancelled debt gets zero sums and empty buckets, so it shows
            // dashes and the "Güncel" badge.
            var oz = ozetler.TryGetValue(h.Id, out var x) ? x : (Tahakkuk: 0m, Tahsilat: 0m, Kova: new decimal[4]);
            var vadesi = oz.Kova.Sum();
            // The order here must match the seven numeric columns, Tahakkuk through 180+, because
            // toplam is summed by the same index.
            var sayilar = new[] { oz.Tahakkuk, oz.Tahsilat, oz.Tahakkuk - oz.Tahsilat, oz.Kova[0], oz.Kova[1], oz.Kova[2], oz.Kova[3] };
            // Totals add the raw values, including a negative remainder on an overpaid share, even
            // though that row cell shows a dash.
            for (var k = 0; k < sayilar.Length; k++) toplam[k] += sayilar[k];
            // The click handler captures this id value rather than the row object.
            var hid = h.Id;
            var satir = new List<object>
            {
                Ui.Baglanti(h.Metin("hisse_no"), () => Gezgin.Ac("hisse", hid)),
                h.Bos("ad_soyad") ? "— boş —" : h.Metin("ad_soyad"),
                Sfk.Etiket(Sfk.KonutTipleri, h["konut_tipi"], "")
            };
            // Zero, negative and near-zero amounts are shown as a dash.
            satir.AddRange(sayilar.Select(d => d > 0.0005m ? Tr.ParaBicim(d) : "—"));
            // The last cell is a red badge holding the overdue sum, or a green "Güncel" badge when
            // nothing is overdue.
            satir.Add(vadesi > 0.0005m ? Ui.Rozet(Tr.ParaBicim(vadesi), "kirmizi", true) : Ui.Rozet("Güncel", "yesil", true));
            satirlar.Add(satir.ToArray());
        }
        // Two blank cells for the Ortak and Tip columns, then seven bold sums, then a blank status
        // cell, giving the same 11 cells as the column list.
        var toplamSatiri = new List<object> { Ui.Kalin("Toplam"), "", "" };
        toplamSatiri.AddRange(toplam.Select(d => Ui.Kalin(Tr.ParaBicim(d))));
        toplamSatiri.Add("");

        var kolonlar = new[]
        {
            new TabloSutunu("Hisse"), new TabloSutunu("Ortak", false, "*", 140), new TabloSutunu("Tip"),
            new TabloSutunu("Tahakkuk", sag: true), new TabloSutunu("Ödenen", sag: true), new TabloSutunu("Kalan", sag: true),
            new TabloSutunu("0-30 gün", sag: true), new TabloSutunu("31-90", sag: true), new TabloSutunu("91-180", sag: true),
            new TabloSutunu("180+", sag: true), new TabloSutunu("Vadesi geçmiş")
        };
        return Kart(GenisTablo(Tablo(kolonlar, satirlar.Select(s => s.AsEnumerable()), toplamSatiri,
            bos: "Kayıt bulunamadı."), 1250), "Hisse bazlı borç durumu ve yaşlandırma",
            Soluk("Vadesi geçmiş kalanlar vade gününe göre yaşlandırılır."));
    }

    /// <summary>İhtar eşiğini aşan, henüz açık süreci olmayan hisseler + üzerindeki süreçler.</summary>
    public static UIElement IhtarTakip(Uygulama app)
    {
        // Without write permission on "ihtar", the action cell is null and no "Süreç aç" button is
        // shown.
        var yaz = app.Kimlik.Izin("ihtar", "yaz");
        var adaylar = new List<object[]>();
        // Each candidate comes with a summary that supplies the late installment count, the oldest
        // delay in days and the overdue amount.
        foreach (var (h, oz) in Sfk.IhtarAdaylari(app))
        {
            var hid = h.Id;
            adaylar.Add(new object[]
            {
                Ui.Baglanti(h.Metin("hisse_no"), () => Gezgin.Ac("hisse", hid)), Sfk.OrtakAdi(app, h["ortak_id"]),
                oz.GecikmisTaksit.ToString(Sfk.Inv), oz.EnEskiGun + " gün", Tr.ParaBicim(oz.VadesiGecmis),
                yaz ? Ui.Buton("Süreç aç", "ikincil", "ekle", () => Gezgin.YeniKayit("ihtar", new { hisse_id = hid })) : null!
            });
        }
        var ust = Kart(Tablo(new[]
        {
            new TabloSutunu("Hisse"), new TabloSutunu("Ortak"), new TabloSutunu("Gecikmiş taksit", sag: true),
            new TabloSutunu("En eski gecikme", sag: true), new TabloSutunu("Vadesi geçmiş", sag: true), new TabloSutunu("")
        }, adaylar, bos: "Eşiği aşan ve açık süreci olmayan hisse yok."), "İhtar adayları",
            Soluk("Eşik: " + app.SektorAyarTam("ihtar_esik_taksit", 3) + " gecikmiş taksit ya da 90 günü aşan gecikme"));

        var surecler = new List<object[]>();
        // Sfk.In turns the open stage codes into the SQL IN list, so only processes in those
        // stages are listed, oldest opened first.
        var aciklar = Sfk.In(Sfk.IhtarAcik);
        foreach (var i in app.Db.Satirlar(
            $"SELECT i.*, h.`hisse_no` FROM `ihtar` i JOIN `hisse` h ON h.`id` = i.`hisse_id` WHERE i.`asama` IN ({aciklar}) ORDER BY i.`acilis_tarihi` ASC"))
        {
            // The share summary is computed once per open process, so the overdue amount reflects
            // the current debt state.
            var oz = Sfk.HisseOzet(app, i.Tam("hisse_id"));
            var iid = i.Id;
            surecler.Add(new object[]
            {
                Ui.Baglanti(i.Metin("ihtar_no"), () => Gezgin.Ac("ihtar", iid)), i.Metin("hisse_no"), Sfk.OrtakAdi(app, i["ortak_id"]),
                SecimRozeti(app, "ihtar", "asama", i["asama"]), Tr.TarihBicim(i["sure_bitis"]), Tr.TarihBicim(i["itiraz_son_tarih"]),
                Tr.ParaBicim(oz.VadesiGecmis), Sfk.IhtarSayac(i)
            });
        }
        var alt = Kart(GenisTablo(Tablo(new[]
        {
            new TabloSutunu("Süreç"), new TabloSutunu("Hisse"), new TabloSutunu("Ortak"), new TabloSutunu("Aşama"),
            new TabloSutunu("Ödeme süresi bitişi"), new TabloSutunu("İtiraz son tarihi"), new TabloSutunu("Güncel vadesi geçmiş", sag: true),
            new TabloSutunu("Sayaç", false, "*", 180, true)
        }, surecler, bos: "Açık ihtar süreci yok."), 1150), "Açık ihtar ve ihraç süreçleri");
        // The candidates card is stacked above the open-processes card.
        return Dikey(16, ust, alt);
    }

    /// <summary>KOOPBİS'e girilecek hareketler (elle giriş listesi) + güncel ortak listesi.</summary>
    public static UIElement Koopbis(Uygulama app)
    {
        // Write permission decides whether each pending row gets the "Girildi işaretle" button.
        var yaz = app.Kimlik.Izin("ortaklik_hareketi", "yaz");
        var hareketler = new List<object[]>();
        // Only movements still marked 'bekliyor' are listed, oldest first; the button opens the
        // movement's edit form instead of changing the status here.
        foreach (var o in app.Db.Satirlar("SELECT * FROM `ortaklik_hareketi` WHERE `koopbis_durum` = 'bekliyor' ORDER BY `tarih` ASC"))
        {
            var rid = o.Id;
            // An empty name string is shown as a dash in the table.
            var devreden = Sfk.OrtakAdi(app, o["devreden_id"]);
            var devralan = Sfk.OrtakAdi(app, o["devralan_id"]);
            hareketler.Add(new object[]
            {
                Tr.TarihBicim(o["tarih"]), o.Metin("hareket_no"), SecimRozeti(app, "ortaklik_hareketi", "tur", o["tur"]),
                app.GorunumAdi("hisse", o.Tam("hisse_id")), devreden.Length > 0 ? devreden : "—", devralan.Length > 0 ? devralan : "—",
                yaz ? Ui.Buton("Girildi işaretle", "hayalet", "onay", () => Gezgin.Duzenle("ortaklik_hareketi", rid)) : null!
            });
        }
        var kok = Dikey(16);
        kok.Children.Add(Kart(GenisTablo(Tablo(new[]
        {
            new TabloSutunu("Tarih"), new TabloSutunu("Hareket no"), new TabloSutunu("Tür"), new TabloSutunu("Hisse"),
            new TabloSutunu("Devreden / çıkan"), new TabloSutunu("Devralan / giren"), new TabloSutunu("")
        }, hareketler, bos: "KOOPBİS'e girilmeyi bekleyen hareket yok."), 1050),
            "KOOPBİS'e girilecek ortaklık hareketleri"));

        var ortaklar = new List<object[]>();
        // The list covers the active share statuses plus "tapu_verildi", so shares whose deed has
        // been handed over still count as current members.
        var aktifVeTapu = Sfk.Aktif.Concat(new[] { "tapu_verildi" }).ToArray();
        foreach (var o in app.Db.Satirlar(
            $"SELECT o.*, h.`hisse_no`, h.`sahiplik_tarihi`, h.`sermaye_payi` FROM `hisse` h JOIN `ortak` o ON o.`id` = h.`ortak_id` " +
            $"WHERE h.`durum` IN ({Sfk.In(aktifVeTapu)}) ORDER BY h.`hisse_no` ASC"))
            ortaklar.Add(new object[]
            {
                o.Metin("hisse_no"), o.Bos("tckn") ? o.Metin("vkn") : o.Metin("tckn"), o.Metin("ad_soyad"),
                Tr.TarihBicim(o["sahiplik_tarihi"]), Tr.ParaBicim(o["sermaye_payi"]),
                o.Bos("telefon") ? "" : Tr.TelefonBicim(o.Metin("telefon"))
            });
        kok.Children.Add(Kart(GenisTablo(Tablo(new[]
        {
            new TabloSutunu("Hisse"), new TabloSutunu("TCKN / VKN"), new TabloSutunu("Ad soyad / ünvan"),
            new TabloSutunu("Ortaklık (sahiplik) tarihi"), new TabloSutunu("Sermaye payı", sag: true), new TabloSutunu("Telefon")
        }, ortaklar, bos: "Kayıt bulunamadı."), 900), "Güncel ortak listesi",
            Soluk("Excel için Ortaklar listesinde \"Excel'e Aktar\" kullanılabilir.")));

        var kurullar = new List<object[]>();
        // Maps the stored duty codes to the labels shown in the Görev column.
        var gorevEtiket = new Dictionary<string, string> { ["yk_baskan"] = "YK başkanı", ["yk_uye"] = "YK üyesi", ["yk_yedek"] = "YK yedek üyesi", ["dk_uye"] = "DK üyesi", ["dk_yedek"] = "DK yedek üyesi" };
        // Members with a null duty or 'yok' are left out; rows sort by the raw duty code, not by
        // the label.
        foreach (var o in app.Db.Satirlar("SELECT * FROM `ortak` WHERE `gorev` IS NOT NULL AND `gorev` <> 'yok' ORDER BY `gorev` ASC, `ad_soyad` ASC"))
            kurullar.Add(new object[] { Sfk.Etiket(gorevEtiket, o["gorev"]), o.Metin("ad_soyad"), o.Metin("tckn"), Tr.TarihBicim(o["gorev_baslangic"]) + " – " + Tr.TarihBicim(o["gorev_bitis"]) });
        kok.Children.Add(Kart(Tablo(new[] { new TabloSutunu("Görev"), new TabloSutunu("Ad soyad"), new TabloSutunu("TCKN"), new TabloSutunu("Görev süresi") }, kurullar, bos: "Kurul üyesi tanımlı değil."),
            "Yönetim ve denetim kurulu"));

        var gk = new List<object[]>();
        // Only the five most recent meetings whose type is in Sfk.Gk are shown.
        foreach (var t in app.Db.Satirlar($"SELECT * FROM `toplanti` WHERE `tur` IN ({Sfk.In(Sfk.Gk)}) ORDER BY `tarih_saat` DESC LIMIT 5"))
        {
            var tid = t.Id;
            gk.Add(new object[]
            {
                Ui.Baglanti(t.Metin("toplanti_no"), () => Gezgin.Ac("toplanti", tid)), Tr.TarihSaatBicim(t["tarih_saat"]),
                SecimRozeti(app, "toplanti", "tur", t["tur"]), (t.Tam("hazir_asaleten") + t.Tam("hazir_vekaleten")) + " / " + t.Tam("oy_hakli_ortak"),
                SecimRozeti(app, "toplanti", "koopbis_durum", t["koopbis_durum"])
            });
        }
        kok.Children.Add(Kart(Tablo(new[]
        {
            new TabloSutunu("Toplantı"), new TabloSutunu("Tarih"), new TabloSutunu("Tür"), new TabloSutunu("Hazır / oy hakkı"), new TabloSutunu("KOOPBİS")
        }, gk, bos: "Genel kurul kaydı yok."), "Genel kurul bilgileri"));
        kok.Children.Add(Uyari("KOOPBİS'in açık bir veri aktarım arayüzü yoktur; bu liste elle giriş için hazır veridir. Girilen hareketleri \"Girildi\" olarak işaretleyin."));
        return kok;
    }

    /// <summary>Bütçe / gerçekleşen (maliyet ve gider) + nakit akışı özeti.</summary>
    public static UIElement Butce(Uygulama app)
    {
        // The realization rate is actual spending divided by budget. For example, a budget of 200
        // with 150 spent gives 75%. A zero or negative budget shows a dash.
        string Oran(decimal b, decimal g) => b > 0 ? Tr.SayiKisa(g / b * 100, 1) + "%" : "—";
        // This single financing summary feeds the budget table and the summary list below.
        var f = Sfk.Finansman(app);
        var kok = Dikey(16);
        kok.Children.Add(Kart(Tablo(new[] { new TabloSutunu("Sınıf"), new TabloSutunu("Bütçe", sag: true), new TabloSutunu("Gerçekleşen", sag: true), new TabloSutunu("Kalan", sag: true), new TabloSutunu("Gerçekleşme oranı", sag: true) }, new[]
        {
            new object[] { "İnşaat maliyeti", Tr.ParaBicim(f.ButceInsaat), Tr.ParaBicim(f.GerceklesenInsaat), Tr.ParaBicim(f.KalanMaliyet), Oran(f.ButceInsaat, f.GerceklesenInsaat) },
            new object[] { "Genel yönetim gideri", Tr.ParaBicim(f.ButceYonetim), Tr.ParaBicim(f.GerceklesenYonetim), Tr.ParaBicim(f.KalanYonetim), Oran(f.ButceYonetim, f.GerceklesenYonetim) }
        }), "Proje maliyeti: bütçe ve gerçekleşen"));

        // Non-cancelled expenses are summed per type, largest first, then rounded to two decimals
        // and cast to double for the chart.
        var giderler = app.Db.Satirlar(
            "SELECT `gider_turu`, SUM(`toplam`) AS t, COUNT(*) AS n FROM `gider` WHERE `durum` <> 'iptal' GROUP BY `gider_turu` ORDER BY SUM(`toplam`) DESC")
            .Select(r => (Sfk.Etiket(Sfk.GiderTurleri, r["gider_turu"]), (double)Sfk.Yuvarla(r.Ondalik("t"), 2))).ToList();
        // The bar chart is drawn only when at least one expense group exists; otherwise an
        // empty-state placeholder is shown.
        kok.Children.Add(Kart(giderler.Count > 0
            ? CubukGrafik(giderler, "para", 180)
            : Bos("Gider kaydı yok.", "gelen"), "Gider türüne göre gerçekleşen"));
        // The financing gap is the bolded line; the button opens the "borclandirma" page on its
        // "finansman" tab.
        kok.Children.Add(Kart(TanimListesi(new[]
        {
            ("Kalan maliyet + yönetim", (object)Tr.ParaBicim(f.KalanMaliyet + f.KalanYonetim)),
            ("Ödenmemiş onaylı / bekleyen gider", Tr.ParaBicim(f.OdenmemisGider)),
            ("Nakit ve banka", Tr.ParaBicim(f.Nakit)),
            ("Beklenen tahsilat", Tr.ParaBicim(f.Beklenen)),
            ("Finansman açığı", Kalin(Tr.ParaBicim(f.Acik)))
        }), "Finansman özeti", Ui.Buton("Ek taksit hesabı", "hayalet", "hesap", () => Gezgin.Sayfa("borclandirma", new { sekme = "finansman" }))));
        return kok;
    }

}
