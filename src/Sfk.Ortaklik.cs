/*
 * Runs a cooperative's share-card life cycle: checks and follow-up writes for share cards,
 * membership movements and members, plus the monthly late-interest run and the exit refund
 * calculation. HisseOnce refuses an owner change on a card unless Bayrak("ic") is true, so owner
 * changes are entered as movement records instead. HareketOnce validates a new movement by type
 * and snapshots the card's balances. HareketSonra then writes the new owner to the card, adds
 * entry-difference and future instalment debts, or passes exits and expulsions to CikisUygula.
 * FaizOlustur writes one accrual per month and one interest debt per overdue row inside
 * app.Db.Islem, then calls Dagit once per affected card.
 */
using CY.Veri;

namespace SeffafKoop;

/// <summary>
/// Şeffaf Koop eklentisinin iş kuyruğu: hisse durum makinesi (ortak değişimi =
/// ortaklık hareketiyle, sahipte UPDATE yok), borçlandırma, gecikme faizi ve
/// çıkış iadesi hesabı.
/// </summary>
public static partial class Sfk
{
    // ───────────────────────── faiz ─────────────────────────

    /// <summary>Ay sonu itibarıyla gecikmiş açık borçlara henüz işlenmemiş gecikme faizini ayrı borç
    /// olarak ekler; aynı ay için ikinci kez işletilmez.</summary>
    public static long FaizOlustur(Uygulama app, string ay)
    {
        // The guard counts non-cancelled gecikme_faizi accruals whose donem_bas is the month
        // followed by "-01", the same value written below, so a month can be processed again only
        // after its accrual is set to iptal.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `tur` = 'gecikme_faizi' AND `durum` <> 'iptal' AND `donem_bas` = ?", ay + "-01") > 0)
            throw new Hata($"{AyMetni(ay)} için gecikme faizi zaten işletilmiş.");
        // Each row supplies the source debt (Borc), days overdue (Gun), unpaid base (Kalan),
        // interest (Faiz) and the month-end date (AySonu) used below.
        var satirlar = FaizHesapla(app, ay);
        if (satirlar.Count == 0)
            throw new Hata("Bu ay sonu için faiz işletilecek gecikmiş anapara yok.");
        return app.Db.Islem(() =>
        {
            // The yearly/monthly choice and the gecikme_oran setting (default 2) only shape the
            // accrual's description here; the amounts come from FaizHesapla.
            bool yillik = Cevir.Metin(app.SektorAyar("faiz_yontemi", "aylik_oran")) == "kanuni_yillik";
            // The accrual header is saved first because every interest debt needs its id in
            // tahakkuk_id; its count and total are written at the end, once known.
            long tid = Ic(() => app.Kaydet("tahakkuk", new Kayit
            {
                ["tur"] = "gecikme_faizi", ["donem_bas"] = ay + "-01", ["donem_bit"] = ay + "-01", ["vade_gunu"] = 28, ["dagitim"] = "elle", ["baz_tutar"] = 0,
                ["hedef"] = "tum_aktif", ["durum"] = "olusturuldu",
                ["aciklama"] = $"{AyMetni(ay)} sonu gecikme faizi ({(yillik ? "yıllık" : "aylık")} %{Tr.SayiKisa(app.SektorAyar("gecikme_oran", 2), 2)})",
            }, secenek: KaydetSecenek.SessizSecenek), "faiz");
            var hisseler = new List<long>();
            decimal toplam = 0;
            Ic(() => Ic(() =>
            {
                foreach (var f in satirlar)
                {
                    var b = f.Borc;
                    // ana_borc_id links each interest debt to the debt it was computed on, and the
                    // month end becomes its due date.
                    app.Kaydet("borc", new Kayit
                    {
                        ["tahakkuk_id"] = tid, ["hisse_id"] = b.Tam("hisse_id"), ["tur"] = "gecikme_faizi", ["donem"] = ay, ["ana_borc_id"] = b.Id,
                        ["aciklama"] = $"Gecikme faizi: {b.Metin("donem")} {Etiket(BorcTurleri, b["tur"], "")} — {f.Gun} gün × {Tr.ParaBicim(f.Kalan)}",
                        ["tutar"] = f.Faiz, ["vade_tarihi"] = f.AySonu,
                    }, secenek: new KaydetSecenek { Sessiz = true, Denetim = false });
                    // Records on the source debt the month end up to which interest has been
                    // charged.
                    app.Db.Guncelle("borc", new Kayit { ["son_faiz_tarihi"] = f.AySonu }, b.Id);
                    // A card with several overdue debts is listed once, so Dagit runs once per
                    // card; rows for cards 5, 5 and 8 give the list [5, 8].
                    if (!hisseler.Contains(b.Tam("hisse_id"))) hisseler.Add(b.Tam("hisse_id"));
                    toplam += f.Faiz;
                }
            }, "faiz"), "toplu");
            foreach (long hid in hisseler) Dagit(app, hid);
            app.Db.Guncelle("tahakkuk", new Kayit { ["borc_sayisi"] = satirlar.Count, ["olusan_toplam"] = Yuvarla(toplam) }, tid);
            return tid;
        });
    }

    // ───────────────────────── hisse ─────────────────────────

    public static Kayit HisseOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // Applies to both new and existing cards.
        if (h.Ondalik("katsayi") <= 0) throw new Hata("Katsayı sıfırdan büyük olmalıdır.");
        if (eski is null)
        {
            // Capacity is the konut plus isyeri setting; with 40 + 5 = 45 and 45 cards on file the
            // next card is rejected, and a total of 0 turns the check off.
            long toplamBolum = app.SektorAyarTam("toplam_konut") + app.SektorAyarTam("toplam_isyeri");
            long hisseSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `hisse`");
            if (toplamBolum > 0 && hisseSayisi >= toplamBolum)
                throw new Hata($"Hisse sayısı yapılacak bağımsız bölüm sayısını ({toplamBolum}) aşamaz (Ayarlar › toplam konut + işyeri).");
            // With an owner the card starts aktif, dated from ilk_kabul_tarihi or Tr.Bugun();
            // without one it starts bos_yedek with no ownership date.
            bool sahipli = !h.Bos("ortak_id");
            h["durum"] = sahipli ? "aktif" : "bos_yedek";
            h["sahiplik_tarihi"] = sahipli ? (h.Bos("ilk_kabul_tarihi") ? Tr.Bugun() : h["ilk_kabul_tarihi"]) : null;
            // Advance balance, allocated unit and payment code start empty whatever the form held;
            // HisseSonra fills the payment code after the save.
            h["avans_bakiye"] = 0m;
            h["tahsisli_bolum_id"] = null;
            h["odeme_kodu"] = null;
            return h;
        }
        // HareketSonra and CikisUygula change the owner with app.Db.Guncelle rather than through
        // this check.
        if (!Bayrak("ic") && eski.Tam("ortak_id") != h.Tam("ortak_id"))
            throw new Hata("Hisse sahibi doğrudan değiştirilemez; Ortaklık hareketleri ekranından Devir, Miras intikali, Çıkış ya da Boş hisseye kabul kaydı girin.");
        // Changes within 0.0005 count as equal: 1.0000 to 1.0004 passes, while 1.0000 to 1.0010
        // needs a katsayi_karar_id that is set and differs from the stored one.
        if (Math.Abs(eski.Ondalik("katsayi") - h.Ondalik("katsayi")) > 0.0005m
            && (h.Bos("katsayi_karar_id") || h.Tam("katsayi_karar_id") == eski.Tam("katsayi_karar_id")))
            throw new Hata("Katsayı değişikliği için yeni bir dayanak karar seçilmelidir (değişiklik işlem kaydına yazılır).");
        bool sahibiVar = !h.Bos("ortak_id");
        if (sahibiVar && BosDurumlar.Contains(h.Metin("durum"))) throw new Hata("Sahibi olan hisse boş/yedek durumuna alınamaz; çıkış için ortaklık hareketi girin.");
        // An ownerless card cannot be edited out of the empty statuses; a non-empty status is
        // quietly replaced by the stored status.
        if (!sahibiVar && !BosDurumlar.Contains(h.Metin("durum"))) h["durum"] = eski["durum"];
        // Built from the stored hisse_no; if the form changed the number, HisseSonra finds the
        // mismatch and rewrites the code.
        h["odeme_kodu"] = OdemeKodu(app, eski.Metin("hisse_no"));
        // Allocated unit and advance balance are copied from the stored card, so the card form
        // cannot change them.
        h["tahsisli_bolum_id"] = eski["tahsisli_bolum_id"];
        h["avans_bakiye"] = eski.Ondalik("avans_bakiye");
        return h;
    }

    public static void HisseSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        // Writing only on mismatch covers both new cards, whose code HisseOnce set to null, and a
        // changed hisse_no.
        string kod = OdemeKodu(app, h.Metin("hisse_no"));
        if (h.Metin("odeme_kodu") != kod) app.Db.Guncelle("hisse", new Kayit { ["odeme_kodu"] = kod }, h.Id);
        // HareketOnce's ilk_kabul branch tests Bayrak("ilk_kabul"); when true it takes the owner
        // from the card and skips the acceptance checks.
        if (eski is null && !h.Bos("ortak_id"))
        {
            Ic(() => app.Kaydet("ortaklik_hareketi", new Kayit
            {
                ["hisse_id"] = h.Id, ["tur"] = "ilk_kabul", ["tarih"] = h.Bos("ilk_kabul_tarihi") ? Tr.Bugun() : h.Metin("ilk_kabul_tarihi"),
                ["devralan_id"] = h.Tam("ortak_id"), ["yk_karar_id"] = h.Bos("kabul_karar_id") ? null : h["kabul_karar_id"],
                ["koopbis_durum"] = "bekliyor", ["aciklama"] = "Hisse kartı açılırken kaydedildi.",
            }, secenek: KaydetSecenek.SessizSecenek), "ilk_kabul");
        }
    }

    public static void HisseSilOnce(Kayit h, Uygulama app)
    {
        // Cards with any debt or payment row stay; ownership of such a card changes through
        // movements only.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `hisse_id` = ?", h.Id) > 0
            || app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `hisse_id` = ?", h.Id) > 0)
            throw new Hata("Borç ya da tahsilat kaydı olan hisse silinemez (hisse kalıcı karttır; sahiplik ortaklık hareketleriyle değişir).");
        // Movement and warning rows of the card are deleted here, so removing a card removes its
        // ownership history too.
        app.Db.Sorgu("DELETE FROM `ortaklik_hareketi` WHERE `hisse_id` = ?", h.Id);
        app.Db.Sorgu("DELETE FROM `ihtar` WHERE `hisse_id` = ?", h.Id);
    }

    /// <summary>Boş hisseye kabulde giriş farkı: kabul tarihine kadar vadesi gelmiş taksit/aidat/ek taksit
    /// plan tutarlarının toplamı.</summary>
    public static decimal GirisFarki(Uygulama app, Kayit h, string tarih)
    {
        decimal fark = 0m;
        // Only accruals in olusturuldu status with a FarkTurleri type count, taken oldest first.
        foreach (var t in app.Db.Satirlar($"SELECT * FROM `tahakkuk` WHERE `durum` = 'olusturuldu' AND `tur` IN ({In(FarkTurleri)}) ORDER BY `id` ASC"))
        {
            if (!HedefUygun(t, h)) continue;
            // The plan is built for this card alone, so its first row is the card's share; no row
            // means the accrual adds nothing.
            var sat = PartiPlan(app, t, [h]).Satirlar.FirstOrDefault();
            if (sat is null) continue;
            // Text dates are compared ordinally and a period due on the acceptance date itself
            // counts: three periods of 1,000 with two due by then give 2,000.
            foreach (var (periyot, tutar) in sat.Tutarlar)
                if (string.CompareOrdinal(Vade(periyot, t.Tam("vade_gunu")), tarih) <= 0) fark += tutar;
        }
        return Yuvarla(fark);
    }

    /// <summary>Kabul tarihinden sonra vadesi gelecek taksitleri hisseye borç olarak işler; işlenen adedi döner.</summary>
    public static int GelecekTaksitler(Uygulama app, Kayit h, string tarih)
    {
        int adet = 0;
        Ic(() =>
        {
            // The accrual types here are listed inline rather than taken from FarkTurleri.
            foreach (var t in app.Db.Satirlar("SELECT * FROM `tahakkuk` WHERE `durum` = 'olusturuldu' AND `tur` IN ('insaat_taksidi','yonetim_aidati','ek_taksit','sermaye_payi') ORDER BY `id` ASC"))
            {
                if (!HedefUygun(t, h)) continue;
                var sat = PartiPlan(app, t, [h]).Satirlar.FirstOrDefault();
                if (sat is null) continue;
                // sira counts every plan period, skipped ones included, so taksit_no is the
                // position in the plan: with 12 periods and 3 already due, debts 4 to 12 are
                // numbered 4 to 12.
                int sira = 0;
                foreach (var (periyot, tutar) in sat.Tutarlar)
                {
                    sira++;
                    var vade = Vade(periyot, t.Tam("vade_gunu"));
                    // The mirror of GirisFarki: only periods due strictly after the acceptance
                    // date, and zero amounts are skipped.
                    if (string.CompareOrdinal(vade, tarih) <= 0 || tutar <= 0) continue;
                    // A non-cancelled debt of the same card, type and period already exists, so
                    // running this twice adds no duplicates.
                    if (app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `hisse_id` = ? AND `tur` = ? AND `donem` = ? AND `durum` <> 'iptal'", h.Id, t.Metin("tur"), periyot) > 0) continue;
                    app.Kaydet("borc", new Kayit
                    {
                        ["tahakkuk_id"] = t.Id, ["hisse_id"] = h.Id, ["tur"] = t.Metin("tur"), ["donem"] = periyot, ["taksit_no"] = sira,
                        ["aciklama"] = $"{Etiket(BorcTurleri, t["tur"], "")} {AyMetni(periyot)} (kabul sonrası)", ["tutar"] = tutar, ["vade_tarihi"] = vade,
                    }, secenek: new KaydetSecenek { Sessiz = true, Denetim = false });
                    adet++;
                }
            }
        }, "toplu");
        return adet;
    }

    // ───────────────────────── ortaklık hareketleri ─────────────────────────

    /// <summary>Ortaklık hareketi kaydedilmeden önce: türüne göre hisse, ortak ve karar denetimleri yapılır;
    /// uygulanmış hareketin temel alanları değiştirilemez.</summary>
    public static Kayit HareketOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski is not null)
        {
            // Once saved, a movement's card, type, date and receiving member are fixed; only
            // status and follow-up fields may change.
            foreach (var (alan, ad) in new (string, string)[] { ("hisse_id", "hisse"), ("tur", "tür"), ("tarih", "tarih"), ("devralan_id", "devralan") })
                if (eski.Metin(alan) != k.Metin(alan))
                    throw new Hata($"Uygulanmış ortaklık hareketinin {ad} bilgisi değiştirilemez; hatalı kayıt için düzeltici yeni hareket girin.");
            // Setting a status without its date fills the date with Tr.Bugun().
            if (k.Metin("koopbis_durum") == "girildi" && k.Bos("koopbis_tarih")) k["koopbis_tarih"] = Tr.Bugun();
            if (k.Metin("iade_durum") == "odendi" && k.Bos("iade_odeme_tarihi")) k["iade_odeme_tarihi"] = Tr.Bugun();
            return k;
        }
        var h = Hisse(app, k.Tam("hisse_id")) ?? throw new Hata("Hisse bulunamadı.");
        string tur = k.Metin("tur");
        string tarih = Gun(k.Bos("tarih") ? Tr.Bugun() : k.Metin("tarih"));
        k["tarih"] = tarih;
        // The transferring member is always taken from the card, not the form; an ownerless card
        // stores null.
        long devreden = h.Tam("ortak_id");
        k["devreden_id"] = devreden != 0 ? devreden : null;
        // Derived fields are cleared so only this code sets them: giris_farki below, the iade
        // fields in CikisUygula.
        foreach (string a in new[] { "iade_tutari", "giris_farki", "iade_hesabi", "iade_odeme_tarihi", "koopbis_tarih" }) k[a] = null;
        // Paid and remaining amounts are stored as they stood when the movement was entered.
        var o = HisseOzet(app, h.Id);
        k["anlik_odenen"] = o.Odenen;
        k["anlik_kalan_borc"] = o.Kalan;
        if (k.Bos("koopbis_durum")) k["koopbis_durum"] = "bekliyor";
        // The open-warning count is only acted on by the devir branch.
        long ihtarAcik = app.Db.DegerTam($"SELECT COUNT(*) FROM `ihtar` WHERE `hisse_id` = ? AND `asama` IN ({In(IhtarAcik)})", h.Id);
        switch (tur)
        {
            case "ilk_kabul":
                if (Bayrak("ilk_kabul"))
                {
                    k["devralan_id"] = h["ortak_id"];
                    k["devreden_id"] = null;
                    break;
                }
                // ilk_kabul is for a card with no owner and no earlier movement; a card that had
                // owners needs bos_hisseye_kabul.
                if (devreden != 0) throw new Hata("Bu hissenin sahibi var; sahip değişikliği için \"Devir\" ya da \"Miras intikali\" seçin.");
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `ortaklik_hareketi` WHERE `hisse_id` = ?", h.Id) > 0)
                    throw new Hata("Daha önce ortağı olmuş hisseye kabul için \"Boş hisseye kabul\" seçin (giriş farkı hesaplanır).");
                if (k.Bos("devralan_id")) throw new Hata("Kabul edilen ortak seçilmelidir.");
                KararKontrol(app, k["yk_karar_id"], ["ortak_kabul"], "Ortaklığa kabul");
                break;
            case "devir":
            case "miras_intikal":
                if (devreden == 0) throw new Hata("Sahipsiz hisse devredilemez.");
                // devir accepts aktif and tahsisli cards; miras_intikal accepts any status in
                // Aktif.
                if (!(tur == "devir" ? new[] { "aktif", "tahsisli" } : Aktif).Contains(h.Metin("durum")))
                    throw new Hata($"Bu durumdaki hisse devredilemez: {Etiket(HisseDurum, h["durum"])}.");
                if (k.Bos("devralan_id")) throw new Hata("Devralan ortak seçilmelidir.");
                if (k.Tam("devralan_id") == devreden) throw new Hata("Devralan, devredenle aynı kişi olamaz.");
                KararKontrol(app, k["yk_karar_id"], ["devir_onayi"], tur == "devir" ? "Devir" : "Miras intikali");
                // The notary requirement defaults to on when the setting is absent.
                if (tur == "devir" && app.SektorAyarBool("devirde_noter_zorunlu", true))
                {
                    if (Metin(k["noter_yevmiye_no"]).Length == 0 || k.Bos("noter_tarihi"))
                        throw new Hata("Devir için noter yevmiye numarası ve noter tarihi zorunludur (Ayarlar › Devirde noter bilgisi zorunlu).");
                }
                // An open warning process blocks a devir but not an inheritance.
                if (ihtarAcik > 0 && tur == "devir")
                    throw new Hata("Hissede açık ihtar süreci var; devirden önce vadesi geçmiş borç kapatılmalı ya da süreç sonuçlanmalıdır.");
                // With more than 0.004 overdue, borc_devri must name who carries the debt;
                // borc_yok and devreden_kapatti both contradict the snapshot.
                if (o.VadesiGecmis > 0.004m)
                {
                    if (k.Bos("borc_devri") || k.Metin("borc_devri") == "borc_yok")
                        throw new Hata($"Hissede {Tr.ParaBicim(o.VadesiGecmis)} vadesi geçmiş borç var; \"Borç devri\" seçilmelidir.");
                    if (k.Metin("borc_devri") == "devreden_kapatti")
                        throw new Hata($"\"Devreden borcu kapattı\" seçildi ama hissede {Tr.ParaBicim(o.VadesiGecmis)} vadesi geçmiş borç görünüyor; önce tahsilatı işleyin.");
                }
                else if (k.Bos("borc_devri")) k["borc_devri"] = o.Kalan > 0.004m ? "devralan_ustlendi" : "borc_yok";
                // Only a notice; the transfer still goes ahead.
                if (app.Db.DegerTam($"SELECT COUNT(*) FROM `hisse` WHERE `ortak_id` = ? AND `durum` IN ({In(Aktif)})", k.Tam("devralan_id")) > 0)
                    app.Bildir("bilgi", "Devralanın başka aktif hissesi de var.");
                break;
            case "cikis":
            case "ihrac":
                if (devreden == 0) throw new Hata("Sahipsiz hissede çıkış/ihraç yapılamaz.");
                KararKontrol(app, k["yk_karar_id"], tur == "cikis" ? ["cikis_onayi"] : ["ihrac"], tur == "cikis" ? "Ortaklıktan çıkış" : "İhraç");
                // An expulsion needs a warning process whose asama is kesinlesti on this card.
                if (tur == "ihrac" && app.Db.DegerTam("SELECT COUNT(*) FROM `ihtar` WHERE `hisse_id` = ? AND `asama` = 'kesinlesti'", h.Id) == 0)
                    throw new Hata("İhraç hareketi için bu hissede kesinleşmiş bir ihtar-ihraç süreci olmalıdır (itiraz süresi dolmuş).");
                k["devralan_id"] = null;
                // The refund due date defaults to the movement date plus iade_vade_gun days, 90
                // when unset.
                if (k.Bos("iade_vade")) k["iade_vade"] = Tr.TarihEkle(tarih, (int)app.SektorAyarTam("iade_vade_gun", 90));
                break;
            case "bos_hisseye_kabul":
                if (devreden != 0) throw new Hata("Hisse boş değil; boş hisseye kabul yalnızca boş/yedek hissede yapılır.");
                if (k.Bos("devralan_id")) throw new Hata("Kabul edilen ortak seçilmelidir.");
                KararKontrol(app, k["yk_karar_id"], ["ortak_kabul"], "Boş hisseye kabul");
                // Stored on the movement; HareketSonra turns it into a debt.
                k["giris_farki"] = GirisFarki(app, h, tarih);
                break;
            default: throw new Hata("Geçersiz hareket türü.");
        }
        return k;
    }

    public static void HareketSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        long hid = k.Tam("hisse_id");
        if (eski is not null)
        {
            // Only the change to odendi moves a card waiting for its refund to bos_yedek.
            if (k.Metin("iade_durum") == "odendi" && eski.Metin("iade_durum") != "odendi")
            {
                var h = Hisse(app, hid);
                if (h is not null && h.Metin("durum") == "cikis_iade_bekliyor")
                    app.Db.Guncelle("hisse", new Kayit { ["durum"] = "bos_yedek" }, hid);
            }
            // Edits to an existing movement never touch the card's owner or debts.
            return;
        }
        var hisse = Hisse(app, hid);
        if (hisse is null) return;
        string tarih = Gun(k.Metin("tarih"));
        switch (k.Metin("tur"))
        {
            case "ilk_kabul":
            case "devir":
            case "miras_intikal":
            case "bos_hisseye_kabul":
                var guncel = new Kayit { ["ortak_id"] = k.Tam("devralan_id"), ["sahiplik_tarihi"] = tarih };
                // Only empty statuses become aktif; other statuses such as tahsisli are kept.
                if (BosDurumlar.Contains(hisse.Metin("durum"))) guncel["durum"] = "aktif";
                app.Db.Guncelle("hisse", guncel, hid);
                if (k.Metin("tur") == "bos_hisseye_kabul")
                {
                    Ic(() =>
                    {
                        // The entry-difference debt is due giris_farki_vade_gun days after the
                        // movement date, 30 when unset.
                        if (k.Ondalik("giris_farki") > 0)
                            app.Kaydet("borc", new Kayit
                            {
                                ["hisse_id"] = hid, ["tur"] = "giris_farki", ["aciklama"] = $"Boş hisseye kabul giriş farkı ({k.Metin("hareket_no")})",
                                ["tutar"] = k.Ondalik("giris_farki"), ["vade_tarihi"] = Tr.TarihEkle(tarih, (int)app.SektorAyarTam("giris_farki_vade_gun", 30)),
                            }, secenek: KaydetSecenek.SessizSecenek);
                        // The card is reloaded because hisse was read before the owner update
                        // above.
                        GelecekTaksitler(app, Hisse(app, hid)!, tarih);
                    }, "ic");
                    Dagit(app, hid);
                }
                break;
            case "cikis":
            case "ihrac":
                CikisUygula(app, k, hisse);
                break;
        }
    }

    /// <summary>Çıkış/ihraç: geleceğe ait açık borçlar iptal; vadesi geçmişler hissede kalır;
    /// iade = ödenen (iade edilen türler) + avans − vadesi geçmiş mahsubu − gk kesintisi.</summary>
    public static void CikisUygula(Uygulama app, Kayit k, Kayit h)
    {
        long hid = h.Id;
        string tarih = Gun(k.Metin("tarih"));
        var db = app.Db;
        // Debts due strictly after the exit date are cancelled; one due on that date stays, and a
        // null due date does not match.
        db.Sorgu("UPDATE `borc` SET `durum` = 'iptal' WHERE `hisse_id` = ? AND `durum` <> 'iptal' AND `vade_tarihi` > ?", hid, tarih);
        Dagit(app, hid);
        var turler = IadeTurleri.ToList();
        // Management dues join the refundable types only when aidat_iade_edilir is set.
        if (app.SektorAyarBool("aidat_iade_edilir", false)) turler.Add("yonetim_aidati");
        decimal odenenIade = Yuvarla(db.DegerOndalik($"SELECT COALESCE(SUM(`odenen`),0) FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal' AND `tur` IN ({In(turler)})", hid));
        decimal avans = Yuvarla(db.DegerOndalik("SELECT COALESCE(`avans_bakiye`,0) FROM `hisse` WHERE `id` = ?", hid));
        decimal brut = Yuvarla(odenenIade + avans);
        // Read after the cancellation, so this is the unpaid total of the debts that remain on the
        // card.
        decimal kalan = Yuvarla(db.DegerOndalik("SELECT COALESCE(SUM(`tutar` - COALESCE(`odenen`,0)),0) FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal'", hid));
        // Paid 10,000 plus advance 500 gives brut 10,500; with 2,000 unpaid the offset is 2,000,
        // and a 1,000 kesinti leaves a 7,500 refund. With 12,000 unpaid the offset is capped at
        // 10,500 and the refund is 0.
        decimal mahsup = Yuvarla(Math.Min(Math.Max(0, kalan), brut));
        decimal gk = Yuvarla(k.Ondalik("iade_kesinti_gk"));
        decimal iade = Yuvarla(Math.Max(0, brut - mahsup - gk));
        Ic(() =>
        {
            // Both records are written after the amounts above are computed, so they do not feed
            // back into them.
            if (avans > 0.004m)
                app.Kaydet("borc", new Kayit { ["hisse_id"] = hid, ["tur"] = "diger", ["aciklama"] = $"Avans bakiyesi çıkış iadesine aktarıldı ({k.Metin("hareket_no")})", ["tutar"] = avans, ["vade_tarihi"] = tarih }, secenek: KaydetSecenek.SessizSecenek);
            if (mahsup > 0.004m)
                app.Kaydet("tahsilat", new Kayit { ["tarih"] = tarih, ["hisse_id"] = hid, ["odeyen_id"] = h.Tam("ortak_id"), ["tutar"] = mahsup, ["odeme_yolu"] = "iade_mahsup", ["banka_aciklama"] = $"Çıkış iadesinden mahsup edilen vadesi geçmiş borç ({k.Metin("hareket_no")})" }, secenek: KaydetSecenek.SessizSecenek);
        }, "ic");
        // A refund above 0.004 leaves the card waiting as cikis_iade_bekliyor; HareketSonra moves
        // it to bos_yedek once the refund is marked odendi.
        db.Guncelle("hisse", new Kayit { ["ortak_id"] = null, ["durum"] = iade > 0.004m ? "cikis_iade_bekliyor" : "bos_yedek", ["sahiplik_tarihi"] = null }, hid);
        string hesap = $"Ödenen (iade edilen türler): {Tr.ParaBicim(odenenIade)} + avans: {Tr.ParaBicim(avans)} − vadesi geçmiş borç mahsubu: {Tr.ParaBicim(mahsup)} − genel kurul kesintisi: {Tr.ParaBicim(gk)} = İADE: {Tr.ParaBicim(iade)}";
        // In the 12,000 example, 1,500 is noted as still owed.
        if (kalan > mahsup + 0.004m) hesap += $". İadeyle karşılanamayan {Tr.ParaBicim(kalan - mahsup)} alacak takipte kalır.";
        db.Guncelle("ortaklik_hareketi", new Kayit { ["iade_tutari"] = iade, ["iade_durum"] = iade > 0.004m ? "bekliyor" : "gerekmiyor", ["iade_hesabi"] = hesap }, k.Id);
        // Open warning processes are closed only on a voluntary exit; an expulsion leaves them as
        // they are.
        if (k.Metin("tur") == "cikis")
            db.Sorgu($"UPDATE `ihtar` SET `asama` = 'iptal', `kapanis_tarihi` = ? WHERE `hisse_id` = ? AND `asama` IN ({In(IhtarAcik)})", tarih, hid);
    }

    // ───────────────────────── ortak ─────────────────────────

    public static void OrtakSilOnce(Kayit o, Uygulama app)
    {
        long oid = o.Id;
        // Any card, movement on either side, or debt that references the member blocks the
        // deletion.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `hisse` WHERE `ortak_id` = ?", oid) > 0
            || app.Db.DegerTam("SELECT COUNT(*) FROM `ortaklik_hareketi` WHERE `devreden_id` = ? OR `devralan_id` = ?", oid, oid) > 0
            || app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `ortak_id` = ?", oid) > 0)
            throw new Hata("Hissesi, ortaklık hareketi ya da borç geçmişi olan ortak silinemez (ortak pay defteri bütünlüğü).");
    }
}
