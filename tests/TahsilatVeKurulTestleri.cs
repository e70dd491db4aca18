using System.Globalization;
using CY.Veri;
using Xunit;

namespace SeffafKoop.Tests;

/// <summary>Banka ekstresi, ihtar süreci, genel kurul nisabı ve ilerleme raporları.</summary>
public class TahsilatVeKurulTestleri
{
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    const string YeniIban = "TR330006100519786457841326";

    static long Hid(Uygulama app, string no) => app.Db.DegerTam("SELECT `id` FROM `hisse` WHERE `hisse_no` = ?", no);
    static string Mesaj(Action fn) => Assert.Throws<Hata>(fn).Message;

    /// <summary>BankaSayfasi.Aktar'ın seçili satır için yaptığı kayıt.</summary>
    static void Aktar(Uygulama app, Sfk.BankaSatiri s, long hid, int puan)
    {
        app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = s.Tarih, ["hisse_id"] = hid, ["tutar"] = s.Tutar, ["odeme_yolu"] = "havale_eft", ["gonderen_ad"] = s.Gonderen,
            ["banka_aciklama"] = s.Aciklama, ["eslesme_puani"] = puan, ["tekil_anahtar"] = s.Anahtar
        }, secenek: S);
        Sfk.IbanOgren(app, hid, s.Iban);
    }

    static Kayit Gk(Uygulama app, string oturum, int asaleten, int vekaleten, params Kayit[] maddeler) => app.Bul("toplanti", app.Kaydet("toplanti",
        new Kayit { ["tur"] = "olagan_gk", ["oturum"] = oturum, ["hazir_asaleten"] = asaleten, ["hazir_vekaleten"] = vekaleten }, null, maddeler, S))!;

    static Kayit Madde(int no, string tur, int kabul, int red = 0) =>
        new() { ["madde_no"] = no, ["konu"] = "Madde " + no, ["karar_turu"] = tur, ["kabul"] = kabul, ["red"] = red };

    static List<string> Sonuclar(Uygulama app, Kayit t) => app.Kalemler("toplanti", t.Id).Select(m => m.Metin("sonuc")).ToList();

    /// <summary>Ekstre çözülür, ödeme kodu / IBAN / tutarla eşleşir, tahsilata döner; aynı satır ikinci kez reddedilir.</summary>
    [Fact]
    public void BankaEkstresiEslesirTahsilataDonerAyniSatirReddedilir()
    {
        using var app = Kurulum.Demolu();
        var adaylar = Sfk.EslesmeAdaylari(app);
        var kodlu = adaylar.Single(a => a.HisseNo == "H-0011");
        var ibanli = adaylar.Single(a => a.HisseNo == "H-0010");
        var gun = Saat.Bugun.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        var metin = "Tarih;Tutar;Gönderen;Gönderen IBAN;Açıklama;Referans\n"
            + $"{gun};{Tr.SayiBicim(kodlu.Acik[0], 2)};{Tr.TrBuyuk(kodlu.Ad)};{YeniIban};{kodlu.OdemeKodu} TAKSIT;EFT1\n"
            + $"{gun};-5.000,00;GÜLBAHÇE KOOP;;GİDEN EFT;EFT2\n"
            + $"{gun};{Tr.SayiBicim(ibanli.Acik[0], 2)};BAŞKA BİRİ;{ibanli.Ibanlar[0].Insert(4, " ")};HAVALE;EFT3";
        var satirlar = Sfk.BankaAyristir(metin);
        Assert.Equal(2, satirlar.Count);
        Assert.Equal(kodlu.Acik[0], satirlar[0].Tutar);

        // Code 60 + name 20 + oldest open amount 15 = 95; IBAN 40 + amount 15 = 55.
        var e = satirlar.Select(s => Sfk.Eslesme(s, adaylar)).ToList();
        Assert.Equal([(kodlu.Id, 95), (ibanli.Id, 55)], e.Select(x => (x.HisseId ?? 0, x.Puan)));

        // Converted as BankaSayfasi.Aktar does: each payment goes to the share's overdue debts.
        for (int i = 0; i < 2; i++)
        {
            long hid = e[i].HisseId!.Value;
            decimal once = Sfk.HisseOzet(app, hid).VadesiGecmis;
            Aktar(app, satirlar[i], hid, e[i].Puan);
            Assert.Equal(once - satirlar[i].Tutar, Sfk.HisseOzet(app, hid).VadesiGecmis);
        }
        Assert.Contains(YeniIban, Sfk.EslesmeAdaylari(app).Single(a => a.Id == kodlu.Id).Ibanlar);

        // Pasting the same statement again gives the same keys, and the line is refused.
        var tekrar = Sfk.BankaAyristir(metin)[0];
        Assert.Equal(satirlar[0].Anahtar, tekrar.Anahtar);
        Assert.Contains("mükerrer", Mesaj(() => Aktar(app, tekrar, kodlu.Id, 95)));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `tekil_anahtar` = ?", tekrar.Anahtar));
    }

    /// <summary>Ekstre ayrıştırması: virgül ayracında "7.500,00", tırnak içi virgül, sıfır tutar, yinelenen satır, sekme ayracı.</summary>
    [Fact]
    public void BankaAyristirAyraclariVeTekrarlayanSatirlari()
    {
        var metin = "Tarih,Tutar,Gönderen,IBAN,Açıklama,Referans\n"
            + "05.03.2026,7.500,00,ALİ VELİ,,\"KİRA, MART\",R1\n"
            + "05.03.2026,7.500,00,ALİ VELİ,,\"KİRA, MART\",R1\n"
            + "2026-03-06,0,00,X,,SIFIR,R2\n";
        var s = Sfk.BankaAyristir(metin);
        Assert.Equal(2, s.Count);
        Assert.All(s, x => Assert.Equal(7500m, x.Tutar));
        Assert.Equal(("KİRA, MART", "R1"), (s[0].Aciklama, s[0].Referans));
        Assert.NotEqual(s[0].Anahtar, s[1].Anahtar);
        Assert.Equal(s.Select(x => x.Anahtar), Sfk.BankaAyristir(metin).Select(x => x.Anahtar));

        // A tab beats the comma in the sender; "1.500" without decimals is thousands.
        var t = Assert.Single(Sfk.BankaAyristir("6/3/2026\t1.500\tVELİ, ALİ\t\tEFT\tR4"));
        Assert.Equal(("2026-03-06", 1500m, "VELİ, ALİ"), (t.Tarih, t.Tutar, t.Gonderen));
    }

    /// <summary>Eşleşme puanı: birikimli açık borç, hisse no, bozuk kontrol hanesi, 100 tavanı.</summary>
    [Fact]
    public void EslesmePuaniKurallari()
    {
        var a = new Sfk.EslesmeAdayi(1, "H-0012", "GUL-0012-5", "Ali Yılmaz", [YeniIban], [100m, 150m]);
        var b = new Sfk.EslesmeAdayi(2, "H-0013", "GUL-0013-3", "Veli Kaya", [], [150m]);
        (long, int) E(decimal tutar, string aciklama = "", string gonderen = "", string iban = "")
        {
            var x = Sfk.Eslesme(new(1, "2026-03-05", tutar, gonderen, iban, aciklama, "", ""), [a, b]);
            return (x.HisseId ?? 0, x.Puan);
        }

        // 250 = 100 + 150 matches a's running sum; 150 alone is not a's oldest, only b's.
        Assert.Equal((1L, 15), E(250));
        Assert.Equal((2L, 15), E(150));
        Assert.Equal((2L, 25), E(0, "Hisse no: 0013"));
        Assert.Equal((0L, 0), E(0, "GUL-0013-4"));
        // Code 60 + IBAN 40 + share no 25 + name 20 + amount 15 is capped at 100.
        Assert.Equal((1L, 100), E(100, "GUL 0012 5 H12", "YILMAZ ALİ", YeniIban));
    }

    /// <summary>İhtar adayı için süreç açılır; vadesi geçmiş borç tümüyle ödenince kendiliğinden kapanır.</summary>
    [Fact]
    public void IhtarAdayaAcilirOdemeyleKapanir()
    {
        using var app = Kurulum.Demolu();
        var adaylar = Sfk.IhtarAdaylari(app);
        Assert.DoesNotContain(adaylar, x => x.Hisse.Metin("hisse_no") is "H-0010" or "H-0011");
        var (h, oz) = adaylar.First();

        long id = app.Kaydet("ihtar", new Kayit { ["hisse_id"] = h.Id, ["asama"] = "odendi_kapandi" }, secenek: S);
        var k = app.Bul("ihtar", id)!;
        Assert.Equal("aday", k.Metin("asama"));
        Assert.Equal(h.Tam("ortak_id"), k.Tam("ortak_id"));
        Assert.Equal(oz.VadesiGecmis, k.Ondalik("acilis_borcu"));
        Assert.DoesNotContain(Sfk.IhtarAdaylari(app), x => x.Hisse.Id == h.Id);

        Kayit Odeme(decimal tutar) => new() { ["hisse_id"] = h.Id, ["tutar"] = tutar, ["odeme_yolu"] = "havale_eft" };
        app.Kaydet("tahsilat", Odeme(oz.VadesiGecmis - 1), secenek: S);
        Assert.Equal("aday", app.Bul("ihtar", id)!.Metin("asama"));
        app.Kaydet("tahsilat", Odeme(1), secenek: S);
        k = app.Bul("ihtar", id)!;
        Assert.Equal(("odendi_kapandi", Tr.Bugun()), (k.Metin("asama"), k.Metin("kapanis_tarihi")));
    }

    /// <summary>İhtar sürecinin kuralları: açılış engelleri, süre sınırı, ihraç kararı ve hisse durumu, ödeme ihracı kapatmaz, itiraz süresi.</summary>
    [Fact]
    public void IhtarAcilisVeIhracKurallari()
    {
        using var app = Kurulum.Demolu();
        string bugun = Tr.Bugun();
        long h = Hid(app, "H-0010"), id = app.Db.DegerTam("SELECT `id` FROM `ihtar` WHERE `hisse_id` = ?", h);
        Assert.Contains("açık bir ihtar", Mesaj(() => app.Kaydet("ihtar", new Kayit { ["hisse_id"] = h })));
        Assert.Contains("Sahipsiz", Mesaj(() => app.Kaydet("ihtar", new Kayit { ["hisse_id"] = Hid(app, "H-0014") })));
        long borcsuz = app.Db.KolonTam("SELECT `id` FROM `hisse` WHERE `ortak_id` IS NOT NULL").First(i => Sfk.HisseOzet(app, i).VadesiGecmis == 0);
        Assert.Contains("vadesi geçmiş borcu yok", Mesaj(() => app.Kaydet("ihtar", new Kayit { ["hisse_id"] = borcsuz })));

        // A 30-day period ending today has not passed; one ending yesterday has.
        Kayit Ihtar() => app.Bul("ihtar", id)!;
        void Asama(Kayit k) => app.Kaydet("ihtar", k, id);
        Asama(new() { ["teblig_tarihi"] = Tr.TarihEkle(bugun, -30) });
        Assert.Equal(("noter_ihtari", bugun), (Ihtar().Metin("asama"), Ihtar().Metin("sure_bitis")));
        long toplanti = app.Kaydet("toplanti", new Kayit { ["tur"] = "yonetim_kurulu", ["katilan_uye"] = 5 }, null,
            [new Kayit { ["madde_no"] = 1, ["konu"] = "İhraç", ["karar_turu"] = "ihrac", ["kabul"] = 5 }], S);
        long karar = app.Db.DegerTam("SELECT `id` FROM `toplanti_karar` WHERE `toplanti_id` = ?", toplanti);
        Assert.Contains("süresi dolmadan", Mesaj(() => Asama(new() { ["asama"] = "ihrac_karari", ["ihrac_karar_id"] = karar })));
        Asama(new() { ["teblig_tarihi"] = Tr.TarihEkle(bugun, -31) });
        Assert.Equal("sure_doldu", Ihtar().Metin("asama"));
        Assert.Contains("dayanak YK kararı", Mesaj(() => Asama(new() { ["asama"] = "ihrac_karari" })));
        Asama(new() { ["asama"] = "ihrac_karari", ["ihrac_karar_id"] = karar });
        Assert.Equal("ihrac_surecinde", Sfk.Hisse(app, h)!.Metin("durum"));

        // After the expulsion decision, payment only warns.
        app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = h, ["tutar"] = Sfk.HisseOzet(app, h).VadesiGecmis, ["odeme_yolu"] = "havale_eft" }, secenek: S);
        Assert.Equal("ihrac_karari", Ihtar().Metin("asama"));
        Assert.Contains(app.Bildirimler, b => b.Tur == "uyari" && b.Mesaj.Contains("geri alma kararı"));

        Assert.Contains("dolmadan ihraç kesinleşmiş", Mesaj(() => Asama(new() { ["asama"] = "kesinlesti", ["ihrac_teblig_tarihi"] = Tr.TarihEkle(bugun, -2, "month") })));
        // Past the three-month appeal period the served expulsion becomes final by itself.
        string teblig = Tr.TarihEkle(bugun, -4, "month");
        Asama(new() { ["asama"] = "ihrac_teblig", ["ihrac_teblig_tarihi"] = teblig });
        Assert.Equal(("kesinlesti", Tr.TarihEkle(teblig, 3, "month"), bugun), (Ihtar().Metin("asama"), Ihtar().Metin("itiraz_son_tarih"), Ihtar().Metin("kapanis_tarihi")));
        Asama(new() { ["asama"] = "iptal" });
        Assert.Equal("aktif", Sfk.Hisse(app, h)!.Metin("durum"));
    }

    /// <summary>Birinci oturum nisabı oy hakkı olanların dörtte biri; ibrada YK üyelerinin oyu sayılmaz.</summary>
    [Fact]
    public void GenelKurulNisabiVeIbraMaddesi()
    {
        using var app = Kurulum.Demolu();
        var t = Gk(app, "birinci", 8, 2, Madde(1, "bilgi", 3, 2), Madde(2, "ibra", 3, 2));
        // 34 shares less vacant H-0014 and the exited H-0009 leave 32 members; a quarter is 8.
        Assert.Equal((32, 8, 1), (t.Tam("oy_hakli_ortak"), t.Tam("nisap_gerekli"), t.Tam("nisap_saglandi")));
        // 3 of 10 present is no majority; on the discharge item the 5 board members are left out, so 3 of 5 is.
        Assert.Equal(["red", "kabul"], Sonuclar(app, t));
        Assert.Equal(5, app.Kalemler("toplanti", t.Id)[1].Tam("oy_disi"));
    }

    /// <summary>Kimliği ve form alanlarıyla verilen kalem saklı satırının üstüne kurulur: ibra, kayıttaki oy_disi ile denetlenir.</summary>
    [Fact]
    public void DuzenlenenIbraKalemiSakliOyDisiIleDenetlenir()
    {
        using var app = Kurulum.Demolu();
        var t = Gk(app, "birinci", 8, 2, Madde(1, "ibra", 3, 2));
        // With a sixth board member the live count would leave 4 voters for the item's 5 votes.
        app.Db.Sorgu("UPDATE `ortak` SET `gorev` = 'yk_uye' WHERE `id` = (SELECT MIN(`id`) FROM `ortak` WHERE `gorev` = 'yok')");
        var form = Madde(1, "ibra", 3, 2);
        form["id"] = app.Kalemler("toplanti", t.Id)[0].Id;
        app.Kaydet("toplanti", new Kayit(), t.Id, [form], S);
        var kalem = app.Kalemler("toplanti", t.Id)[0];
        Assert.Equal((5, "kabul"), (kalem.Tam("oy_disi"), kalem.Metin("sonuc")));
    }

    /// <summary>Nisap yoksa oylanan maddeler ertelenir; dörtte bir yukarı yuvarlanır; ikinci oturum nisabı YK+DK'nın iki katı.</summary>
    [Fact]
    public void NisapYoksaMaddelerErtelenir()
    {
        using var app = Kurulum.Demolu();
        long o = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Test Otuz Üçüncü", ["kisi_turu"] = "gercek" }, secenek: S);
        app.Kaydet("hisse", new Kayit { ["ortak_id"] = o, ["konut_tipi"] = "k2", ["katsayi"] = 0.85m }, secenek: S);
        var t = Gk(app, "birinci", 8, 0, Madde(1, "bilgi", 8), Madde(2, "bilgi", 0));
        Assert.Equal((33, 9, 0), (t.Tam("oy_hakli_ortak"), t.Tam("nisap_gerekli"), t.Tam("nisap_saglandi")));
        Assert.Equal(["ertelendi", "gundemde"], Sonuclar(app, t));

        // 15 would carry a first session, but the second needs 2 × (5 + 3) = 16.
        t = Gk(app, "ikinci", 8, 7, Madde(1, "bilgi", 15));
        Assert.Equal((16, 0), (t.Tam("nisap_gerekli"), t.Tam("nisap_saglandi")));
        Assert.Equal(["ertelendi"], Sonuclar(app, t));
    }

    /// <summary>Genel kurul nisabının hata yolları (vekâlet, hazır sayısı, ibra oyları) ve YK nisabının salt çoğunluğu.</summary>
    [Fact]
    public void ToplantiSayiHatalariVeKurulNisabi()
    {
        using var app = Kurulum.Demolu();
        Assert.Contains("Vekaleten", Mesaj(() => Gk(app, "birinci", 3, 4)));
        Assert.Contains("(33) oy hakkı olan ortak sayısını (32) aşamaz", Mesaj(() => Gk(app, "birinci", 20, 13)));
        Assert.Contains("ibrada YK üyeleri oy kullanamaz", Mesaj(() => Gk(app, "birinci", 8, 2, Madde(1, "ibra", 6))));
        Gk(app, "birinci", 8, 2, Madde(1, "bilgi", 6));

        long Yk(int katilan) => app.Bul("toplanti", app.Kaydet("toplanti", new Kayit { ["tur"] = "yonetim_kurulu", ["katilan_uye"] = katilan }, null, null, S))!.Tam("nisap_saglandi");
        Assert.Equal((0, 1), (Yk(2), Yk(3)));
        Assert.Contains("kurul üye sayısını (5) aşamaz", Mesaj(() => Yk(6)));
    }

    /// <summary>İlerleme raporu S-eğrisi değeriyle kaydedilir; onaylı rapor değişmez, silinmez; düşüş açıklama ister.</summary>
    [Fact]
    public void IlerlemeRaporuPlanlananOnayVeDusus()
    {
        using var app = Kurulum.Demolu();
        string bugun = Tr.Bugun();
        // 40 of 200 planned days: t = 0.2, F = 3·0.04 − 2·0.008 = 0.104.
        app.AyarYaz("sektor_insaat_baslangic", Tr.TarihEkle(bugun, -40));
        app.AyarYaz("sektor_planlanan_bitis", Tr.TarihEkle(bugun, 160));
        long id = app.Kaydet("ilerleme_raporu", new Kayit
            { ["rapor_tarihi"] = bugun, ["gerceklesen_ilerleme"] = 80, ["kaba_insaat"] = 90, ["portalda_yayinla"] = 1 }, null, null, S);
        var r = app.Bul("ilerleme_raporu", id)!;
        Assert.Equal((10.4m, 69.6m, 0), (r.Ondalik("planlanan_ilerleme"), r.Ondalik("sapma"), r.Tam("portalda_yayinla")));
        // Before the start the plan is 0%, after the planned end 100% (t is clamped to 0..1).
        Assert.Equal((0m, 100m), (Sfk.Planlanan(app, Tr.TarihEkle(bugun, -41))!.Value, Sfk.Planlanan(app, Tr.TarihEkle(bugun, 400))!.Value));

        app.Kaydet("ilerleme_raporu", new Kayit { ["onay_durumu"] = "onaylandi", ["portalda_yayinla"] = 1 }, id, null, S);
        Assert.False(app.Bul("ilerleme_raporu", id)!.Bos("onay_tarihi"));
        Assert.Contains("değiştirilemez", Mesaj(() => app.Kaydet("ilerleme_raporu", new Kayit { ["kaba_insaat"] = 85 }, id)));
        Assert.Contains("değiştirilemez", Mesaj(() => app.Kaydet("ilerleme_raporu", new Kayit { ["onay_durumu"] = "taslak" }, id)));
        Assert.Contains("silinemez", Mesaj(() => app.Sil("ilerleme_raporu", id)));

        // Up to 0.05 points below the last approved 80 passes; more needs an explanation.
        Kayit Sonraki(decimal g, string? ozet = null) => new() { ["rapor_tarihi"] = Tr.TarihEkle(bugun, 1), ["gerceklesen_ilerleme"] = g, ["ozet"] = ozet };
        app.Kaydet("ilerleme_raporu", Sonraki(79.95m), null, null, S);
        Assert.Contains("açıklama (özet)", Mesaj(() => app.Kaydet("ilerleme_raporu", Sonraki(79.94m))));
        app.Kaydet("ilerleme_raporu", Sonraki(70m, "Önceki ölçüm hatalıydı."), null, null, S);

        // The approved headline figure is frozen too ("onaylı rapor değiştirilmez").
        Assert.Contains("değiştirilemez", Mesaj(() => app.Kaydet("ilerleme_raporu", new Kayit { ["gerceklesen_ilerleme"] = 85 }, id)));
    }
}
