/*
 * Tests membership and billing rules through the application's save pipeline: share cards, member
 * exits and refunds, acceptance into an empty share, billing batches, month-end late interest and
 * the financing gap. Each test starts from a copy of the demo database or from an empty one and
 * builds its records with Kaydet, so the hooks that number shares, post debts and compute refunds
 * run as they would in normal use. The small helpers below create members, shares, debts and exit
 * movements, and look up demo rows by a field value. Rejections are checked through the Hata
 * message text, and computed amounts are checked against figures traced by hand.
 */
using System.Globalization;
using CY.Veri;
using Xunit;

namespace SeffafKoop.Tests;

/// <summary>Ortaklık ve borçlandırma işleri: hisse kartı, çıkış, boş hisseye kabul, parti, gecikme faizi, finansman.</summary>
public class OrtaklikVeBorcTestleri
{
    /// <summary>
    /// Moves to the 1st of the current month, then adds fark months and formats the result as
    /// yyyy-MM; Ay(-1) is last month and Ay(0) this month.
    /// </summary>
    static string Ay(int fark) => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(fark).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    /// <summary>
    /// Asserts that the action throws Hata and returns its message for Contains checks.
    /// </summary>
    static string Ret(Action a) => Assert.Throws<Hata>(a).Message;
    /// <summary>
    /// Returns the first matching row's id; table and field names are put into the SQL text as
    /// given.
    /// </summary>
    static long Id(Uygulama app, string tablo, string alan, string deger) => app.Db.DegerTam($"SELECT `id` FROM `{tablo}` WHERE `{alan}` = ? LIMIT 1", deger);
    /// <summary>
    /// Id of an accepted meeting decision of the given type, used as the board decision that a
    /// movement needs.
    /// </summary>
    static long Karar(Uygulama app, string tur) => app.Db.DegerTam("SELECT `id` FROM `toplanti_karar` WHERE `karar_turu` = ? AND `sonuc` = 'kabul'", tur);

    /// <summary>
    /// Saves a new member, then a 2+1 share with coefficient 1 owned by that member.
    /// </summary>
    static (long Ortak, long Hisse) YeniHisse(Uygulama app)
    {
        var o = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Test Ortak" });
        return (o, app.Kaydet("hisse", new Kayit { ["ortak_id"] = o, ["konut_tipi"] = "k1", ["katsayi"] = 1m }));
    }

    /// <summary>
    /// The period is the first seven characters of the due date, so "2001-01-10" gives "2001-01".
    /// </summary>
    static long Borc(Uygulama app, long h, string tur, decimal tutar, string vade) =>
        app.Kaydet("borc", new Kayit { ["hisse_id"] = h, ["tur"] = tur, ["donem"] = vade[..7], ["tutar"] = tutar, ["vade_tarihi"] = vade });

    /// <summary>
    /// Saves an exit movement dated today with the approving decision and the general-assembly
    /// deduction, then reads it back so the refund fields filled by the hooks are visible.
    /// </summary>
    static Kayit Cikis(Uygulama app, long h, decimal kesinti) => app.Bul("ortaklik_hareketi", app.Kaydet("ortaklik_hareketi", new Kayit
        { ["hisse_id"] = h, ["tur"] = "cikis", ["tarih"] = Tr.Bugun(), ["yk_karar_id"] = Karar(app, "cikis_onayi"), ["iade_kesinti_gk"] = kesinti }))!;

    /// <summary>Yeni hisse H- numarası, Luhn haneli ödeme kodu ve ilk kabul hareketi alır; hisseli ortak silinemez.</summary>
    [Fact]
    public void HisseKarti_NumaraOdemeKoduVeIlkKabul()
    {
        using var app = Kurulum.Demolu();
        // The demo already has 34 shares, so the new share is number 35.
        var (o, h) = YeniHisse(app);
        var k = app.Bul("hisse", h)!;
        // Luhn "0035": 5×2 → 1, + 3 = 4, check digit 6; prefix = demo kisa_kod.
        Assert.Equal(("H-0035", "GUL-0035-6", "aktif", Tr.Bugun()), (k.Metin("hisse_no"), k.Metin("odeme_kodu"), k.Metin("durum"), k.Metin("sahiplik_tarihi")));
        var hr = Assert.Single(app.Db.Satirlar("SELECT * FROM `ortaklik_hareketi` WHERE `hisse_id` = ?", h));
        Assert.Equal(("ilk_kabul", o, 0L), (hr.Metin("tur"), hr.Tam("devralan_id"), hr.Tam("devreden_id")));
        // A member who still holds a share cannot be deleted.
        Assert.Contains("Hissesi", Ret(() => app.Sil("ortak", o)));
    }

    /// <summary>Hisse kartı: kod ve avans girdiden alınmaz, katsayı kararı, sahipli hisse boşalmaz, borçlu hisse silinmez, hisse sınırı.</summary>
    [Fact]
    public void HisseKarti_KorunanAlanlarVeSinirlar()
    {
        using var app = Kurulum.Demolu();
        var (o, h) = YeniHisse(app);
        string R(Kayit k, long? id = null) => Ret(() => app.Kaydet("hisse", k, id));
        // Both fields are supplied on update, but the check below shows they are ignored.
        app.Kaydet("hisse", new Kayit { ["odeme_kodu"] = "XX-0000-0", ["avans_bakiye"] = 500m }, h);
        Assert.Equal(("GUL-0035-6", 0m), (Sfk.Hisse(app, h)!.Metin("odeme_kodu"), Sfk.Hisse(app, h)!.Ondalik("avans_bakiye")));
        // Changing the coefficient requires a supporting decision.
        Assert.Contains("dayanak karar", R(new Kayit { ["katsayi"] = 1.2m }, h));
        // A share that has an owner cannot be set to empty or reserve.
        Assert.Contains("boş/yedek", R(new Kayit { ["durum"] = "bos_yedek" }, h));
        Borc(app, h, "diger", 10m, "2030-01-10");
        // Once a debt exists on the share, the share cannot be deleted.
        Assert.Contains("Borç ya da tahsilat", Ret(() => app.Sil("hisse", h)));
        app.AyarYaz("sektor_toplam_konut", "33");
        app.AyarYaz("sektor_toplam_isyeri", "2");
        // The limits allow 33 + 2 = 35 shares and 35 already exist, so a new one is refused with
        // the limit in the message.
        Assert.Contains("(35)", R(new Kayit { ["ortak_id"] = o, ["konut_tipi"] = "k1", ["katsayi"] = 1m }));
    }

    /// <summary>Çıkış iadesi = iade edilen türlerde ödenen + avans − vadesi geçmiş mahsubu − GK kesintisi; gelecek borç iptal olur.</summary>
    [Fact]
    public void Cikis_IadeHesabi()
    {
        using var app = Kurulum.Demolu();
        var (_, h) = YeniHisse(app);
        Borc(app, h, "insaat_taksidi", 1000m, "2001-01-10");
        Borc(app, h, "yonetim_aidati", 400m, "2001-01-12");
        long acik = Borc(app, h, "insaat_taksidi", 1000m, "2001-02-10"), gelecek = Borc(app, h, "insaat_taksidi", 1000m, "2097-01-10");
        // The 1,900 pays the first instalment (1,000), the dues (400) and 500 of the second
        // instalment.
        app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = h, ["tarih"] = "2001-03-01", ["tutar"] = 1900m });
        var k = Cikis(app, h, 200m);
        // Refundable paid 1000 + 500 (not the dues), 500 overdue offset: 1500 − 500 − 200 = 800.
        Assert.Equal((800m, "bekliyor", Tr.TarihEkle(Tr.Bugun(), 90)), (k.Ondalik("iade_tutari"), k.Metin("iade_durum"), k.Metin("iade_vade")));
        // After the exit the share waits for its refund and its owner is cleared to 0.
        Assert.Equal(("cikis_iade_bekliyor", 0L), (Sfk.Hisse(app, h)!.Metin("durum"), Sfk.Hisse(app, h)!.Tam("ortak_id")));
        // The debt due in the future is cancelled; the overdue one is closed by the offset.
        Assert.Equal(("iptal", "kapandi"), (app.Bul("borc", gelecek)!.Metin("durum"), app.Bul("borc", acik)!.Metin("durum")));
        // The 500 offset is booked as a payment with the iade_mahsup method.
        Assert.Equal(500m, app.Db.DegerOndalik("SELECT `tutar` FROM `tahsilat` WHERE `hisse_id` = ? AND `odeme_yolu` = 'iade_mahsup'", h));
    }

    /// <summary>Çıkış: iptal edilen borçtaki ödeme avans olarak iadeye girer; kesinti iadeyi eksiye düşürmez, iadesiz hisse boş/yedek olur.</summary>
    [Fact]
    public void Cikis_AvansVeSifirIade()
    {
        using var app = Kurulum.Demolu();
        var (_, h) = YeniHisse(app);
        Borc(app, h, "insaat_taksidi", 1000m, "2001-01-10");
        Borc(app, h, "insaat_taksidi", 1000m, "2097-01-10");
        // 1,000 pays the overdue instalment and 600 goes onto the future one, which the exit
        // cancels, so that 600 counts as advance.
        app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = h, ["tarih"] = "2001-01-05", ["tutar"] = 1600m });
        // A deduction of 5,000 is larger than the refundable 1,600.
        var k = Cikis(app, h, 5000m);
        Assert.Contains("1.000,00 + avans: 600,00 − vadesi geçmiş borç mahsubu: 0,00", k.Metin("iade_hesabi"));
        // The refund stops at zero instead of going negative; with nothing to refund the share
        // goes straight to empty/reserve.
        Assert.Equal((0m, "gerekmiyor", "bos_yedek"), (k.Ondalik("iade_tutari"), k.Metin("iade_durum"), Sfk.Hisse(app, h)!.Metin("durum")));
        var avans = app.Db.Satir("SELECT * FROM `borc` WHERE `hisse_id` = ? AND `tur` = 'diger'", h)!;
        // The advance is recorded as a closed 600 "diger" debt and the share's advance balance
        // returns to zero.
        Assert.Equal((600m, "kapandi", 0m), (avans.Ondalik("tutar"), avans.Metin("durum"), Sfk.Hisse(app, h)!.Ondalik("avans_bakiye")));
    }

    /// <summary>Boş hisseye kabul, vadesi gelmiş plan tutarlarını giriş farkı, sonrakileri taksit olarak borçlandırır.</summary>
    [Fact]
    public void BosHisseyeKabul_GirisFarkiVeGelecekTaksitler()
    {
        using var app = Kurulum.Demolu();
        // H-0014 is one of the demo's empty shares.
        long h = Id(app, "hisse", "hisse_no", "H-0014"), o = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Test Yeni Ortak" });
        long id = app.Kaydet("ortaklik_hareketi", new Kayit { ["hisse_id"] = h, ["tur"] = "bos_hisseye_kabul", ["tarih"] = Tr.Bugun(),
            ["devralan_id"] = o, ["yk_karar_id"] = Karar(app, "ortak_kabul") });
        // The day of the month decides whether this month's instalment (due on the 10th) and extra
        // instalment (due on the 15th) are already due.
        int gun = Saat.Bugun.Day;
        // H-0014 (0.85): capital 600,000 × 0.85; 38,250 a month from Ay(-9), due the 10th; extra 2,880,000 × 0.85 / 32.15
        // (32 owned shares when billed) = 76,143.08 over Ay(-2)..Ay(0), due the 15th: 25,381.03 ×2 + 25,381.02.
        decimal fark = 510000m + 38250m * (gun >= 10 ? 10 : 9) + 25381.03m * 2 + (gun >= 15 ? 25381.02m : 0m);
        Assert.Equal(fark, app.Bul("ortaklik_hareketi", id)!.Ondalik("giris_farki"));
        decimal Toplam(string tur) => app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `borc` WHERE `hisse_id` = ? AND `tur` = ?", h, tur);
        // Still due: construction to Ay(16), dues (750) to Ay(2), the last extra instalment.
        Assert.Equal((fark, 38250m * (gun >= 10 ? 16 : 17), 750m * (gun >= 10 ? 2 : 3), gun >= 15 ? 0m : 25381.02m),
            (Toplam("giris_farki"), Toplam("insaat_taksidi"), Toplam("yonetim_aidati"), Toplam("ek_taksit")));
        // Acceptance makes the new member the owner and the share active again.
        Assert.Equal((o, "aktif"), (Sfk.Hisse(app, h)!.Tam("ortak_id"), Sfk.Hisse(app, h)!.Metin("durum")));
    }

    /// <summary>Ortaklık hareketi retleri: kilitli tarih, hisseye uymayan tür, yanlış karar, açık ihtarlı devir, kapanmamış borç.</summary>
    [Fact]
    public void OrtaklikHareketi_Retler()
    {
        using var app = Kurulum.Demolu();
        long o = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Test Aday" });
        // Builds a movement with a fixed old date and notary fields filled; passing id turns it
        // into an update of an existing movement.
        string R(string no, string tur, long? karar = null, long? id = null, string? borcDevri = null) => Ret(() => app.Kaydet("ortaklik_hareketi", new Kayit
        {
            ["hisse_id"] = Id(app, "hisse", "hisse_no", no), ["tur"] = tur, ["devralan_id"] = o, ["yk_karar_id"] = karar, ["tarih"] = "2001-01-01",
            ["noter_yevmiye_no"] = "1", ["noter_tarihi"] = Tr.Bugun(), ["borc_devri"] = borcDevri,
        }, id));
        // Changing the date of H-0009's existing exit movement is refused.
        Assert.Contains("tarih bilgisi değiştirilemez", R("H-0009", "cikis", id: Id(app, "ortaklik_hareketi", "tur", "cikis")));
        // H-0001 already has an owner, so an initial acceptance is refused.
        Assert.Contains("sahibi var", R("H-0001", "ilk_kabul"));
        // H-0009 is empty, so the error points to acceptance into an empty share instead.
        Assert.Contains("\"Boş hisseye kabul\" seçin", R("H-0009", "ilk_kabul"));
        // An exit needs an exit decision; an acceptance decision is refused as the wrong type.
        Assert.Contains("türü uygun değil", R("H-0001", "cikis", Karar(app, "ortak_kabul")));
        // H-0010: notary notice open, overdue debt.
        Assert.Contains("açık ihtar", R("H-0010", "devir", Karar(app, "devir_onayi"), borcDevri: "devralan_ustlendi"));
        // An inheritance transfer that says the previous owner settled the debt is refused while
        // overdue debt is still unpaid.
        Assert.Contains("önce tahsilatı işleyin", R("H-0010", "miras_intikal", Karar(app, "devir_onayi"), borcDevri: "devreden_kapatti"));
    }

    /// <summary>Önizlenen parti borçlara döner (yuvarlama farkı en büyük paya ve son aya); iptalde ödemeli satır kalır.</summary>
    [Fact]
    public void Parti_PlandanBorclaraVeIptal()
    {
        using var app = Kurulum.Demolu();
        var (_, x) = YeniHisse(app);
        string bas = Ay(1);
        var parti = new Kayit { ["tur"] = "giris_aidati", ["donem_bas"] = bas + "-01", ["donem_bit"] = Ay(2) + "-01", ["vade_gunu"] = 10,
            ["dagitim"] = "toplam_tutar_katsayi", ["baz_tutar"] = 0m, ["toplam_tutar"] = 100m, ["hedef"] = "konut_tipi", ["hedef_tipler"] = "k1,isyeri" };
        // The preview finds no duplicate debts for these shares and months.
        Assert.Empty(Sfk.PartiPlan(app, parti).Mukerrer);
        // A copy, so the previewed Kayit is not changed when durum is added.
        var veri = parti.Kopya();
        veri["durum"] = "olusturuldu";
        // Runs inside a transaction, so a failure in the batch hook also removes the batch row.
        long id = app.Db.Islem(() => app.Kaydet("tahakkuk", veri));
        // Σ katsayı 2.4: 41.67 + 29.17 × 2 = 100.01, −0.01 to the largest → 41.66 = 20.83 × 2; 29.17 = 14.59 + 14.58.
        List<decimal> Tutarlar(string no) => [.. app.Db.Satirlar("SELECT `tutar` FROM `borc` WHERE `tahakkuk_id` = ? AND `hisse_id` = ? ORDER BY `donem`",
            id, Id(app, "hisse", "hisse_no", no)).Select(r => r.Ondalik("tutar"))];
        Assert.Equal([20.83m, 20.83m], Tutarlar("H-0035"));
        Assert.Equal([14.59m, 14.58m], Tutarlar("H-0033"));
        var t = app.Bul("tahakkuk", id)!;
        // Three shares over two months give 6 debts, and the totals add back exactly to 100.
        Assert.Equal((6L, 100m, 2L), (t.Tam("borc_sayisi"), t.Ondalik("olusan_toplam"), t.Tam("taksit_sayisi")));
        // The 10 paid on the new share goes onto its first-month debt of this batch.
        app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = x, ["tarih"] = Tr.Bugun(), ["tutar"] = 10m });
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, id);
        // Cancelling the batch keeps only the debt that received a payment.
        var kalan = Assert.Single(app.Db.Satirlar("SELECT * FROM `borc` WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal'", id));
        Assert.Equal((x, bas + "-10", 10m), (kalan.Tam("hisse_id"), kalan.Metin("vade_tarihi"), kalan.Ondalik("odenen")));
        t = app.Bul("tahakkuk", id)!;
        // The batch's count and total are recomputed from the remaining debt.
        Assert.Equal((1L, 20.83m), (t.Tam("borc_sayisi"), t.Ondalik("olusan_toplam")));
        // A warning reports which share and month kept a debt.
        Assert.Contains(app.Bildirimler, b => b.Tur == "uyari" && b.Mesaj.Contains("H-0035 " + bas));
    }

    /// <summary>Parti kuralları: dönem ve 60 ay sınırı, vade günü, tutar, yasak dağıtım/tür; taslak → oluşturuldu → iptal akışı ve kilitler.</summary>
    [Fact]
    public void Parti_Kurallari()
    {
        using var app = Kurulum.Demolu();
        string R(Kayit k, long? id = null) => Ret(() => app.Kaydet("tahakkuk", k, id));
        Kayit P(string bas, string bit, string durum = "taslak", decimal baz = 100m, string tur = "diger", string dagitim = "katsayi") => new()
            { ["tur"] = tur, ["donem_bas"] = bas, ["donem_bit"] = bit, ["vade_gunu"] = 31, ["baz_tutar"] = baz, ["dagitim"] = dagitim, ["durum"] = durum };
        // An end month before the start month is refused.
        Assert.Contains("dönem başından önce", R(P("2030-05-01", "2030-04-01")));
        // January 2030 to January 2035 spans 61 months, one more than allowed.
        Assert.Contains("en fazla 60 ay", R(P("2030-01-01", "2035-01-01")));
        long id = app.Kaydet("tahakkuk", P("2030-01-15", "2034-12-20"));
        var t = app.Bul("tahakkuk", id)!;
        // Both dates are moved to the 1st of their month, the 60 months become 60 instalments, and
        // due day 31 is stored as 28.
        Assert.Equal(("2030-01-01", "2034-12-01", 60L, 28L), (t.Metin("donem_bas"), t.Metin("donem_bit"), t.Tam("taksit_sayisi"), t.Tam("vade_gunu")));
        // A batch being created with a zero base amount is refused.
        Assert.Contains("tutarı girilmelidir", R(P("2030-01-01", "", "olusturuldu", 0m)));
        // Manual distribution is refused for a batch, which points to row-by-row entry.
        Assert.Contains("Satır satır", R(P("2030-01-01", "", dagitim: "elle")));
        // Late-interest batches are refused here with a message that names the month-end interest
        // run.
        Assert.Contains("Ay sonu gecikme faizi", R(P("2030-01-01", "", tur: "gecikme_faizi", dagitim: "elle")));
        long insaat = Id(app, "tahakkuk", "tur", "insaat_taksidi");
        // The demo's created construction batch cannot return to draft.
        Assert.Contains("taslağa döndürülemez", R(new Kayit { ["durum"] = "taslak" }, insaat));
        // Its calculation fields cannot be changed once created.
        Assert.Contains("hesap alanları", R(new Kayit { ["baz_tutar"] = 46000m }, insaat));
        Assert.Contains("silinemez", Ret(() => app.Sil("tahakkuk", insaat)));
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, id);
        // A cancelled batch cannot be created again.
        Assert.Contains("yeniden açılamaz", R(new Kayit { ["durum"] = "olusturuldu" }, id));
    }

    /// <summary>Ay sonu faizi gecikmiş anapara kalanına ayrı borç yazar, son faiz tarihini işler; aynı ay ikinci kez işletilmez.</summary>
    [Fact]
    public void Faiz_AySonuIsletilirVeTekrarlanmaz()
    {
        using var app = Kurulum.Bos();
        var (_, h) = YeniHisse(app);
        // The due date lies 35 days before the end of last month.
        string ay = Ay(-1), son = Sfk.AySonuGunu(ay), vade = Tr.TarihEkle(son, -35);
        long ana = Borc(app, h, "insaat_taksidi", 10000m, vade);
        Borc(app, h, "diger", 500m, vade);
        app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = h, ["tarih"] = vade, ["tutar"] = 4000m });
        // Returns the id of the interest batch it created.
        long tid = Sfk.FaizOlustur(app, ay);
        // (10,000 − 4,000) × 2% × 35 / 30 = 140.00; "diger" is not principal.
        var f = Assert.Single(app.Db.Satirlar("SELECT * FROM `borc` WHERE `tahakkuk_id` = ?", tid));
        Assert.Equal((ana, "gecikme_faizi", ay, son, 140m), (f.Tam("ana_borc_id"), f.Metin("tur"), f.Metin("donem"), f.Metin("vade_tarihi"), f.Ondalik("tutar")));
        var t = app.Bul("tahakkuk", tid)!;
        Assert.Equal((son, 1L, 140m), (app.Bul("borc", ana)!.Metin("son_faiz_tarihi"), t.Tam("borc_sayisi"), t.Ondalik("olusan_toplam")));
        // Running the same month again is refused.
        Assert.Contains("zaten işletilmiş", Ret(() => Sfk.FaizOlustur(app, ay)));
    }

    /// <summary>Faiz kuralları: tolerans sınırı, faize faiz yok, son faiz tarihinden devam, boş ay reddi, iptalden sonra yeniden işletme.</summary>
    [Fact]
    public void Faiz_ToleransBaslangicVeIptal()
    {
        using var app = Kurulum.Bos();
        var (_, h) = YeniHisse(app);
        string ay = Ay(-1), son = Sfk.AySonuGunu(ay);
        // Due 6 days before month end, one day past the tolerance.
        long a = Borc(app, h, "insaat_taksidi", 3000m, Tr.TarihEkle(son, -6));
        Borc(app, h, "yonetim_aidati", 3000m, Tr.TarihEkle(son, -5));
        // 3,000 × 2% × 6 / 30 = 12.00; the dues are within the 5-day tolerance.
        var s = Assert.Single(Sfk.FaizHesapla(app, ay));
        Assert.Equal((a, 6, 12m), (s.Borc.Id, s.Gun, s.Faiz));
        long tid = Sfk.FaizOlustur(app, ay);
        // The interest debt from last month is not itself charged interest.
        var sonraki = Sfk.FaizHesapla(app, Ay(0));
        Assert.DoesNotContain(sonraki, x => x.Borc.Metin("tur") == "gecikme_faizi");
        var devam = sonraki.Single(x => x.Borc.Id == a);
        // This month's interest starts at the last interest date and runs for all days of the
        // current month.
        Assert.Equal((son, DateTime.DaysInMonth(Saat.Bugun.Year, Saat.Bugun.Month)), (devam.Bas, devam.Gun));
        // A month with no overdue principal is refused instead of creating an empty batch.
        Assert.Contains("gecikmiş anapara yok", Ret(() => Sfk.FaizOlustur(app, Ay(-3))));
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, tid);
        // Cancelling the interest batch clears the last interest date, so the next run charges the
        // same 12 again.
        Assert.True(app.Bul("borc", a)!.Bos("son_faiz_tarihi"));
        Assert.Equal(12m, app.Bul("tahakkuk", Sfk.FaizOlustur(app, ay))!.Ondalik("olusan_toplam"));
    }

    /// <summary>Finansman açığı ve ek taksit dağılımı demoda; sayfanın taslak partisi oluşturulunca aktif hisselere borç olur.</summary>
    [Fact]
    public void Finansman_EkTaksitTaslagiBorcaDoner()
    {
        using var app = Kurulum.Demolu();
        var f = Sfk.Finansman(app);
        // Demo expenses with VAT: construction, management, unpaid, paid; no refund paid.
        Assert.Equal((38550000m, 539410m, 7218000m, 31871410m, 0m), (f.GerceklesenInsaat, f.GerceklesenYonetim, f.OdenmemisGider, f.OdenenGider, f.Iade));
        // Collections not yet due count at 97% and overdue ones at 70%.
        decimal beklenen = f.VadesiGelmemis * 0.97m + f.VadesiGecmis * 0.70m;
        Assert.Equal((1850000m + f.Tahsilat - f.OdenenGider, Sfk.Yuvarla(beklenen)), (f.Nakit, f.Beklenen));
        // The gap is built from the constants shown minus cash and expected collections, then
        // rounded.
        Assert.Equal(Sfk.Yuvarla(64000000m - 38550000m + 2400000m - 539410m + 7218000m - f.Nakit - beklenen), f.Acik);
        // Asks for an extra instalment on the gap with a 10% margin over 6 months.
        var e = Sfk.EkTaksit(app, f.Acik, 10m, 6);
        // Σ katsayı of all 34 shares 34.1; the empty H-0009 and H-0014 hold 1.7.
        Assert.Equal((Sfk.Yuvarla(f.Acik * 1.1m), 34.1m), (e.T, e.KatsayiToplami));
        // The active shares carry 32.4 of the 34.1 coefficient sum and the empty shares 1.7.
        Assert.Equal((Sfk.Yuvarla(e.T * 32.4m / 34.1m), Sfk.Yuvarla(e.T * 1.7m / 34.1m)), (e.TAktif, e.TBos));
        var k2 = e.Satirlar.Single(s => s.Tip == "k2");
        // The 2+1 group has 12 active and 2 empty shares, and each share's part is T × 0.85 /
        // 34.1.
        Assert.Equal((12, 2, Sfk.Yuvarla(e.T * 0.85m / 34.1m)), (k2.AktifSayi, k2.BosSayi, k2.Pay));
        long id = app.Kaydet("tahakkuk", new Kayit { ["tur"] = "ek_taksit", ["donem_bas"] = Ay(1) + "-01", ["donem_bit"] = Ay(6) + "-01",
            ["vade_gunu"] = 15, ["dagitim"] = "toplam_tutar_katsayi", ["toplam_tutar"] = e.TAktif, ["hedef"] = "tum_aktif", ["durum"] = "taslak" });
        // A draft batch writes no debts.
        Assert.Equal(0L, app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ?", id));
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "olusturuldu" }, id);
        var t = app.Bul("tahakkuk", id)!;
        // Setting it to created bills all 32 active shares for 6 months and adds back to the
        // active total.
        Assert.Equal((32L * 6, e.TAktif), (t.Tam("borc_sayisi"), t.Ondalik("olusan_toplam")));
        // A 2+1 share is billed its group figure, within a kuruş.
        decimal h1 = app.Db.DegerOndalik("SELECT SUM(`tutar`) FROM `borc` WHERE `tahakkuk_id` = ? AND `hisse_id` = ?", id, Id(app, "hisse", "hisse_no", "H-0001"));
        Assert.InRange(h1, k2.Pay - 0.01m, k2.Pay + 0.01m);
    }
}
