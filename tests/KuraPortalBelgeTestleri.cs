/*
 * Tests the cooperative's lottery draw, the member portal, generated documents, computed list
 * fields, CSV export, user roles, the demo data set and the save pipeline. Each test opens its own
 * application through Kurulum, mostly on a fresh copy of the demo database, so writes never leak
 * between tests. The tests drive the application through Sfk, Kaydet, Listele and login, then
 * check the outcome either through those same APIs or with direct SQL on app.Db. The lottery tests
 * follow the draw order: preparation, drawn, then approved. The last test checks that a failing
 * hook undoes the whole save.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Xunit;

namespace SeffafKoop.Tests;

/// <summary>Kura, portal, belgeler, kullanıcılar ve roller, demo ve kaydetme hattı.</summary>
public class KuraPortalBelgeTestleri
{
    /// <summary>
    /// Reads the first cell of the first row as a long; used both for COUNT queries and for looking
    /// up a single id.
    /// </summary>
    static long Say(Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p);
    /// <summary>
    /// When several rows share a status, only the first row's id is returned; the demo holds one
    /// draw in preparation and one approved draw.
    /// </summary>
    static long KuraId(Uygulama app, string durum) => Say(app, "SELECT `id` FROM `kura` WHERE `durum` = ?", durum);

    /// <summary>Hazırlıktaki 2+1 kurası çekilir ve onaylanır; bölümler hisselere, hisseler bölümlere tahsis edilir.</summary>
    [Fact]
    public void KuraCekilipOnaylanincaBolumlerHisselereTahsisEdilir()
    {
        using var app = Kurulum.Demolu();
        long id = KuraId(app, "hazirlik");
        // The seed is a digit string; the draw result is stored on the row so that approval can
        // reproduce it.
        var s = Sfk.KuraCek(app, id, "735519");
        Assert.Equal("cekildi", app.Db.DegerMetin("SELECT `durum` FROM `kura` WHERE `id` = ?", id));
        // Returns how many units were allocated, which is compared below with the matched pairs in
        // the draw result.
        int sayi = Sfk.KuraOnayla(app, id);

        // Entries with an empty unit code are shares the draw left without a unit; only matched
        // pairs count as allocations.
        var eslesen = s.Eslesme.Where(e => !string.IsNullOrEmpty(e.Bolum)).ToList();
        Assert.Equal(eslesen.Count, sayi);
        // H-0012's member is disabled and the draw has the priority sub-draw.
        Assert.Contains(eslesen, e => e.Hisse == "H-0012" && e.Oncelikli == 1);
        Assert.Equal("onaylandi", app.Db.DegerMetin("SELECT `durum` FROM `kura` WHERE `id` = ?", id));
        foreach (var e in eslesen)
        {
            var b = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `bolum_kodu` = ?", e.Bolum)!;
            var h = app.Db.Satir("SELECT * FROM `hisse` WHERE `hisse_no` = ?", e.Hisse)!;
            // The allocation is recorded on both sides: the unit points to the share and the share
            // points back to the unit, and both are marked allocated.
            Assert.Equal(h.Id, b.Tam("tahsis_hisse_id"));
            Assert.Equal("tahsisli", b.Metin("durum"));
            Assert.Equal(b.Id, h.Tam("tahsisli_bolum_id"));
            Assert.Equal("tahsisli", h.Metin("durum"));
            // Priority shares are drawn among the units suitable for the disabled.
            if (e.Oncelikli == 1) Assert.Equal(1, b.Tam("engelli_uygun"));
        }
        // Before approval no 2+1 unit is allocated, as the rules test confirms, so every allocated
        // k2 unit here came from this approval.
        Assert.Equal(sayi, Say(app, "SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `tip` = 'k2' AND `tahsis_hisse_id` IS NOT NULL"));
    }

    /// <summary>Kura çekiminin kuralları: tohum biçimi, yeniden çekim, çekilmeden onay, bozulmuş sonuç ve kilitli onaylı kura reddedilir.</summary>
    [Fact]
    public void KuraKurallariHataliIslemleriReddeder()
    {
        using var app = Kurulum.Demolu();
        long hazir = KuraId(app, "hazirlik"), onayli = KuraId(app, "onaylandi");
        // "12a" fails the seed format check before any draw state changes.
        Assert.Contains("3-12 haneli", Assert.Throws<Hata>(() => Sfk.KuraCek(app, hazir, "12a")).Message);
        // Approval requires the draw to have been made first.
        Assert.Contains("Yalnızca çekilmiş", Assert.Throws<Hata>(() => Sfk.KuraOnayla(app, hazir)).Message);
        // The approved draw is no longer in preparation, so it cannot be drawn again.
        Assert.Contains("Yalnızca hazırlık", Assert.Throws<Hata>(() => Sfk.KuraCek(app, onayli, "482913")).Message);
        // Editing an approved draw through the normal save path is refused as locked.
        Assert.Contains("kilitli", Assert.Throws<Hata>(() => app.Kaydet("kura", new Kayit { ["durum"] = "iptal" }, onayli)).Message);

        Sfk.KuraCek(app, hazir, "735519");
        // A stored result changed after the draw no longer reproduces and cannot be approved.
        app.Db.Sorgu("UPDATE `kura` SET `tohum` = '735520' WHERE `id` = ?", hazir);
        Assert.Contains("yeniden üretilemedi", Assert.Throws<Hata>(() => Sfk.KuraOnayla(app, hazir)).Message);
        // So does a result whose order is stored as text.
        app.Db.Sorgu("UPDATE `kura` SET `tohum` = ?, `sonuc_json` = ? WHERE `id` = ?", "735519", "[{\"Sira\":\"1\"}]", hazir);
        Assert.Contains("yeniden üretilemedi", Assert.Throws<Hata>(() => Sfk.KuraOnayla(app, hazir)).Message);
        // Both failed approvals left no allocation behind.
        Assert.Equal(0, Say(app, "SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `tip` = 'k2' AND `tahsis_hisse_id` IS NOT NULL"));
    }

    /// <summary>Ortak kimliğiyle listeler yalnız ortağın kendi satırlarını verir; bölümler yayımlanan kümeyi izler.</summary>
    [Fact]
    public void PortalOrtagaYalnizKendiSatirlariniGosterir()
    {
        using var app = Kurulum.Demolu();
        // The demo's portal member account; after login the identity used by Listele belongs to
        // that member.
        Assert.True(app.GirisYap("ortak@demo.local", "Demo1234"));
        Assert.True(Sfk.PortalMu(app));
        // Links the logged-in user to its member row through kullanici_id.
        long oid = Say(app, "SELECT `id` FROM `ortak` WHERE `kullanici_id` = ?", app.Kimlik.KullaniciId);
        var hisseler = app.Db.KolonTam("SELECT `id` FROM `hisse` WHERE `ortak_id` = ?", oid);

        Assert.Equal([oid], app.Listele("ortak").Select(o => o.Id));
        // Order() makes the comparison independent of listing order.
        Assert.Equal(hisseler, app.Listele("hisse").Select(h => h.Id).Order());
        // In the demo this member owns exactly one share, so hisse_no is checked on the single
        // row.
        Assert.Equal("H-0013", Assert.Single(app.Listele("hisse")).Metin("hisse_no"));
        foreach (var t in new[] { "borc", "tahsilat" })
        {
            var liste = app.Listele(t);
            Assert.NotEmpty(liste);
            Assert.All(liste, r => Assert.Contains(r.Tam("hisse_id"), hisseler));
            // Each listed row belongs to the member's share, and with one share the count must
            // equal all of that share's rows.
            Assert.Equal(Say(app, $"SELECT COUNT(*) FROM `{t}` WHERE `hisse_id` = ?", hisseler[0]), liste.Count);
        }

        // With no setting, every section defined in PortalBolumleri is published.
        Assert.Equal(Sfk.PortalBolumleri.Keys.Order(), Sfk.PortalYayin(app).Order());
        // The setting is a comma-separated list; the space after the comma does not keep "kura"
        // from matching.
        app.AyarYaz("sektor_portal_yayin", "ekstre, kura");
        Assert.Equal(["ekstre", "kura"], Sfk.PortalYayin(app).Order());
    }

    /// <summary>Hesap ekstresi, makbuz ve iki kura tutanağı kaydın rakamlarıyla kurulur ve PDF'e yazılır.</summary>
    [Fact]
    public void BelgelerKaydinRakamlariylaPdfOlarakYazilir()
    {
        using var app = Kurulum.Demolu();
        var h = app.Db.Satir("SELECT * FROM `hisse` WHERE `hisse_no` = 'H-0001'")!;
        var t = app.Db.Satir("SELECT * FROM `tahsilat` WHERE `hisse_id` = ? ORDER BY `id` LIMIT 1", h.Id)!;
        var onayli = app.Db.Satir("SELECT * FROM `kura` WHERE `durum` = 'onaylandi'")!;
        long hazir = KuraId(app, "hazirlik");
        // Each entry names the record, the document code and substrings that the document text
        // must contain.
        var belgeler = new (string Tablo, long Id, string Kod, string[] Icerik)[]
        {
            ("hisse", h.Id, "hesap-ekstresi", ["H-0001", h.Metin("odeme_kodu"), Tr.ParaBicim(Sfk.HisseOzet(app, h.Id).Odenen)]),
            ("tahsilat", t.Id, "makbuz", [t.Metin("makbuz_no"), Tr.ParaBicim(t["tutar"]), "H-0001"]),
            ("kura", onayli.Id, "kura-tutanagi", ["482913", onayli.Metin("sonuc_hash")[..32], "Kayıtlı girdilerle sonuç yeniden üretildi"]),
            ("kura", hazir, "kura-tutanagi", ["Kura ilan listesi", $"Kuraya girecek hisseler ({Sfk.KuraGirdi(app, app.Bul("kura", hazir)!).Uygun.Count})"]),
        };
        foreach (var (tablo, id, kod, icerik) in belgeler)
        {
            var b = BelgeServisi.Olustur(app, tablo, id, kod);
            var metin = b.Metin();
            foreach (var parca in icerik) Assert.Contains(parca, metin);
            // A fresh temporary folder per document, with the extension changed to .pdf.
            var yol = Path.ChangeExtension(Kurulum.YeniYol(), ".pdf");
            b.PdfYaz(yol);
            var bayt = File.ReadAllBytes(yol);
            // Every PDF file starts with the ASCII bytes "%PDF".
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bayt, 0, 4));
            // The 2000-byte floor catches a PDF that was written with no real content.
            Assert.True(bayt.Length > 2000, kod + " PDF çok kısa: " + bayt.Length);
        }
    }

    /// <summary>Hesaplanan alanlar şemada liste sütunudur, formda değildir; Listele doldurur, tutarı göremeyen role boş gelir.</summary>
    [Fact]
    public void HesaplananAlanlarListedeGorunur()
    {
        using var app = Kurulum.Demolu();
        var sanal = new (string Tablo, string[] Alanlar)[]
        {
            ("ortak", ["tckn_maskeli", "aktif_hisse", "vadesi_gecmis"]), ("hisse", ["kalan_borc", "vadesi_gecmis", "gecikmis_taksit"]), ("ihtar", ["sayac", "guncel_borc"]),
        };
        foreach (var (tablo, alanlar) in sanal)
        {
            // Only fields marked as list columns are considered.
            var liste = app.Sema.Tablo(tablo).Alanlar.Where(a => a.Liste).ToList();
            var satirlar = app.Listele(tablo);
            foreach (var ad in alanlar)
            {
                // Each computed field must be a list column and must carry the Sistem flag.
                Assert.Contains(liste, a => a.Ad == ad && a.Sistem);
                // At least one listed row must hold a non-empty, non-zero value, so Listele really
                // fills the field.
                Assert.Contains(satirlar, s => s.Metin(ad) is not ("" or "0"));
            }
        }
        // The raw identity number is not a list column; only its masked form is.
        Assert.DoesNotContain(app.Sema.Tablo("ortak").Alanlar, a => a.Ad == "tckn" && a.Liste);
        Assert.True(app.GirisYap("teknik@demo.local", "Demo1234"));
        // The technical role cannot see amounts, so the money-derived fields come back blank
        // instead of holding figures.
        Assert.All(app.Listele("hisse"), h => Assert.True(h.Bos("kalan_borc") && h.Bos("vadesi_gecmis")));
        Assert.All(app.Listele("ihtar"), i => Assert.True(i.Bos("guncel_borc")));
    }

    /// <summary>Liste "Excel'e Aktar": noktalı virgüllü, UTF-8 BOM'lu CSV; ayraç ya da tırnak içeren değer tırnaklanır.</summary>
    [Fact]
    public void ListeCsvOlarakYazilir()
    {
        using var app = Kurulum.Bos();
        string? yol = null;
        // DisaAktar.Ac is a static hook; replacing it captures the file path instead of opening
        // the file, and the finally block restores it so other tests are unaffected.
        DisaAktar.Ac = y => yol = y;
        // The random suffix keeps the file name unique across test runs.
        try { DisaAktar.Csv(app, ["Ad soyad", "Not"], [["Şükrü Çağlar", "borç; ödendi"], ["İpek Öz", "\"acil\""]], "ortaklar-" + Guid.NewGuid().ToString("N")); }
        finally { DisaAktar.Ac = null; }
        // EF BB BF is the UTF-8 byte-order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(yol!)[..3]);
        // A value containing the ; separator is wrapped in quotes, and embedded quotes are doubled
        // inside a quoted value.
        Assert.Equal(["Ad soyad;Not", "Şükrü Çağlar;\"borç; ödendi\"", "İpek Öz;\"\"\"acil\"\"\""], File.ReadAllLines(yol!));
        File.Delete(yol!);
    }

    /// <summary>Rolle açılan kullanıcı kendi parolasıyla girer; yazma izni şemadaki rolü izler, portal rolü okuyamaz.</summary>
    [Fact]
    public void KullaniciRoluyleGirerVeIzinlerRoluIzler()
    {
        using var app = Kurulum.Demolu();
        app.KullaniciOlustur("Deneme Teknik", "deneme@demo.local", "Gizli.123", "teknik");
        // The e-mail differs only in letter case, yet it is still refused as already taken.
        Assert.Throws<Hata>(() => app.KullaniciOlustur("İkinci", "DENEME@demo.local", "x", "yk"));
        // A failed login returns false and leaves the previous identity, the demo administrator,
        // in place.
        Assert.False(app.GirisYap("deneme@demo.local", "Demo1234"));
        Assert.True(app.Kimlik.Yonetici);
        Assert.True(app.GirisYap("deneme@demo.local", "Gizli.123"));
        Assert.Equal("teknik", app.Kimlik.Rol);
        Assert.False(app.Kimlik.Yonetici);
        // The technical role can write progress reports but can only read collections and cannot
        // manage users.
        Assert.True(app.Kimlik.Izin("ilerleme_raporu", "yaz"));
        Assert.False(app.Kimlik.Izin("tahsilat", "yaz"));
        Assert.False(app.Kimlik.Izin("kullanici", "yaz"));
        Assert.True(app.Kimlik.Izin("tahsilat", "oku"));

        Assert.True(app.GirisYap("muhasebe@demo.local", "Demo1234"));
        Assert.True(app.Kimlik.Izin("tahsilat", "yaz"));
        Assert.False(app.Kimlik.Izin("ilerleme_raporu", "yaz"));

        Assert.True(app.GirisYap("ortak@demo.local", "Demo1234"));
        // The portal role has neither read nor write permission on any schema table; the table
        // name is the failure message.
        Assert.All(app.Sema.Tablolar, t => Assert.False(app.Kimlik.Izin(t.Ad, "yaz") || app.Kimlik.Izin(t.Ad, "oku"), t.Ad));
    }

    /// <summary>Demo: boş veritabanında hatasız yüklenir ve anlatısındaki kayıtları üretir.</summary>
    [Fact]
    public void DemoAnlatisindakiKayitlariUretir()
    {
        using var app = Kurulum.Demolu();
        // Returns an empty string when the share has no owner, as for a share whose member has
        // left.
        string Sahip(string no) => app.Db.DegerMetin("SELECT o.`ad_soyad` FROM `hisse` h JOIN `ortak` o ON o.`id` = h.`ortak_id` WHERE h.`hisse_no` = ?", no) ?? "";
        long Hid(string no) => Say(app, "SELECT `id` FROM `hisse` WHERE `hisse_no` = ?", no);

        Assert.Equal(34, Say(app, "SELECT COUNT(*) FROM `hisse`"));
        // Only these two shares lack an initial-acceptance movement in the demo.
        Assert.Equal(["H-0014", "H-0028"], app.Db.Kolon("SELECT `hisse_no` FROM `hisse` h WHERE NOT EXISTS (SELECT 1 FROM `ortaklik_hareketi` m WHERE m.`hisse_id` = h.`id` AND m.`tur` = 'ilk_kabul') ORDER BY 1").Select(Cevir.Metin));
        // Counts created, non-interest batches whose recorded debt count is positive and not above
        // the number of debt rows actually linked to them.
        Assert.Equal(4, Say(app, "SELECT COUNT(*) FROM `tahakkuk` t WHERE `tur` <> 'gecikme_faizi' AND `durum` = 'olusturuldu' AND `borc_sayisi` > 0 AND `borc_sayisi` <= (SELECT COUNT(*) FROM `borc` b WHERE b.`tahakkuk_id` = t.`id`)"));

        Assert.Equal("Ayten Kılıç", Sahip("H-0013"));
        // The share reached its current owner through a transfer from the expected previous
        // member.
        Assert.Equal(1, Say(app, "SELECT COUNT(*) FROM `ortaklik_hareketi` m JOIN `ortak` o ON o.`id` = m.`devreden_id` WHERE m.`hisse_id` = ? AND m.`tur` = 'devir' AND o.`ad_soyad` = 'Mustafa Kılınç'", Hid("H-0013")));

        var cikis = app.Db.Satir("SELECT * FROM `ortaklik_hareketi` WHERE `hisse_id` = ? AND `tur` = 'cikis'", Hid("H-0009"))!;
        Assert.True(cikis.Ondalik("iade_tutari") > 0);
        Assert.Equal("cikis_iade_bekliyor", app.Db.DegerMetin("SELECT `durum` FROM `hisse` WHERE `hisse_no` = 'H-0009'"));
        // After the exit the share has no owner, so the join finds no row and Sahip returns "".
        Assert.Equal("", Sahip("H-0009"));

        Assert.Equal("Barış Ergin", Sahip("H-0028"));
        decimal fark = app.Db.DegerOndalik("SELECT `giris_farki` FROM `ortaklik_hareketi` WHERE `hisse_id` = ? AND `tur` = 'bos_hisseye_kabul'", Hid("H-0028"));
        Assert.True(fark > 0);
        // The entry difference on the acceptance movement equals the sum of the giris_farki debts
        // written for that share.
        Assert.Equal(fark, app.Db.DegerOndalik("SELECT SUM(`tutar`) FROM `borc` WHERE `hisse_id` = ? AND `tur` = 'giris_farki'", Hid("H-0028")));

        // Steps back to the 1st of the current month, then one month further; on day 20, for
        // example, AddDays(-19) gives the 1st.
        string gecenAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM-01");
        var faiz = app.Db.Satir("SELECT * FROM `tahakkuk` WHERE `tur` = 'gecikme_faizi' AND `donem_bas` = ?", gecenAy)!;
        Assert.True(faiz.Tam("borc_sayisi") > 0);
        // The batch's recorded debt count matches the interest debts actually linked to it.
        Assert.Equal(faiz.Tam("borc_sayisi"), Say(app, "SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ? AND `tur` = 'gecikme_faizi'", faiz.Id));

        Assert.Equal(2, Say(app, "SELECT COUNT(*) FROM `ihtar`"));
        Assert.Equal(8, Say(app, "SELECT COUNT(*) FROM `ilerleme_raporu` WHERE `onay_durumu` = 'onaylandi'"));
        Assert.Equal(1, Say(app, "SELECT COUNT(*) FROM `kura` WHERE `durum` = 'onaylandi' AND `konut_tipi` = 'isyeri'"));
        Assert.Equal(1, Say(app, "SELECT COUNT(*) FROM `kura` WHERE `durum` = 'hazirlik' AND `konut_tipi` = 'k2'"));
        Assert.Equal(2, Say(app, "SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `tip` = 'isyeri' AND `tahsis_hisse_id` IS NOT NULL"));
    }

    /// <summary>Kaydetme hattı: KaydetSonra hatası kaydı da geri alır; tabloda olmayan ve boş zorunlu alan reddedilir.</summary>
    [Fact]
    public void KaydetHattiHataliKaydiGeriAlirVeyaReddeder()
    {
        using var app = Kurulum.Demolu();
        // A snapshot of the row counts of four tables, joined with "/", used to prove that nothing
        // was written.
        string Durum() => string.Join("/", new[] { "tahakkuk", "borc", "islem_kaydi", "ortak" }.Select(t => Say(app, $"SELECT COUNT(*) FROM `{t}`")));
        var once = Durum();
        string buAy = Saat.Bugun.ToString("yyyy-MM-01");
        // The demo already billed this month's management fee, so PartiUret (KaydetSonra) throws
        // after the batch row is written.
        var hata = Assert.Throws<Hata>(() => app.Kaydet("tahakkuk", new Kayit
        {
            ["tur"] = "yonetim_aidati", ["donem_bas"] = buAy, ["donem_bit"] = buAy, ["dagitim"] = "esit",
            ["baz_tutar"] = 750, ["hedef"] = "tum_aktif", ["durum"] = "olusturuldu",
        }));
        Assert.Contains("Mükerrer", hata.Message);

        var yok = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Yeni Ortak", ["uydurma_alan"] = 1 }));
        Assert.True(yok.Hatalar.ContainsKey("uydurma_alan"));
        var bos = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "  ", ["telefon"] = "05321234567" }));
        Assert.True(bos.Hatalar.ContainsKey("ad_soyad"));
        // The batch row written before the hook threw was also undone, so all counts match the
        // snapshot.
        Assert.Equal(once, Durum());
    }
}
