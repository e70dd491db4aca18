/*
 * Implements the share-warning process, general-assembly and board meeting checks, construction
 * progress and spending checks, and financing and extra-installment calculations as static helpers
 * on one partial class, all reading and writing through app.Db and sector settings. Hooks ending
 * in Once prepare and validate a record before it is stored and return it. Hooks ending in Sonra
 * act on the stored record. ToplantiOnce writes nisap_saglandi, which ToplantiSonra then reads to
 * decide every voted item's result. IhtarSonra and IhtarOdemeKontrol keep hisse.durum and
 * ihtar.asama in step. GiderOnce depends on SonIlerleme, which only sees reports whose approved
 * values IlerlemeOnce freezes.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

public static partial class Sfk
{
    // ============================== İhtar süreci ==============================

    /// <summary>ihtar kaydedildi: hissenin durumu ihtar aşamasına göre "ihraç sürecinde" yapılır ya da eski durumuna döner.</summary>
    public static void IhtarSonra(Kayit k, Kayit eski, Uygulama app)
    {
        Kayit hisse = Hisse(app, k.Tam("hisse_id"));
        // A missing share, or one without an owner, is left untouched.
        if (hisse == null || hisse.Bos("ortak_id")) return;
        // İhraç aşamasındaki aktif/tahsisli hisse "ihraç sürecinde" olur; aşama bunun dışına çıkarsa eski durum geri gelir.
        bool ihrac = IhracAsamalari.Contains(k.Metin("asama"))
                     && hisse.Metin("durum") is "aktif" or "tahsisli";
        // Restoring does not remember the earlier status: it is derived from tahsisli_bolum_id,
        // giving tahsisli when a unit is allocated and aktif otherwise. Shares in any status other
        // than aktif or tahsisli are never moved into ihrac_surecinde.
        if (ihrac)
            app.Db.Guncelle("hisse", new Kayit { ["durum"] = "ihrac_surecinde" }, hisse.Id);
        else if (!IhracAsamalari.Contains(k.Metin("asama")) && hisse.Metin("durum") == "ihrac_surecinde")
            app.Db.Guncelle("hisse", new Kayit { ["durum"] = hisse.Bos("tahsisli_bolum_id") ? "aktif" : "tahsisli" }, hisse.Id);
    }

    /// <summary>Hisse ödeme yaptı: vadesi geçmiş borç kalmadıysa açık ihtarlar kapatılır; ihraç aşamasındakiler için uyarı verilir.</summary>
    public static void IhtarOdemeKontrol(Uygulama app, long hisseId)
    {
        // Only this share's warnings whose stage is in IhtarAcik are considered.
        var acik = app.Db.Satirlar(
            "SELECT `id`, `asama` FROM `ihtar` WHERE `hisse_id` = ? AND `asama` IN (" + In(IhtarAcik) + ")",
            new object[] { hisseId });
        // Any overdue balance above 0.004 keeps every warning open. For example, 0.003 counts as
        // settled, while 0.01 does not.
        if (acik.Count == 0 || HisseOzet(app, hisseId).VadesiGecmis > 0.004m) return;
        foreach (Kayit r in acik)
        {
            // Closable stages get today's closing date and an audit entry. Every other open
            // warning adds one user warning each, and its stage is left unchanged.
            if (IhtarOdemeyleKapanir.Contains(r.Metin("asama")))
            {
                app.Db.Guncelle("ihtar", new Kayit { ["asama"] = "odendi_kapandi", ["kapanis_tarihi"] = Tr.Bugun() }, r.Id);
                app.KayitEkle("guncelle", "ihtar", r.Id, "Vadesi geçmiş borç ödendi; ihtar süreci kendiliğinden kapandı.");
            }
            else
                app.Bildir("uyari", "Hissenin vadesi geçmiş borcu kapandı ancak ihraç kararı verilmiş bir süreç var; sürecin kapanması için YK'nın geri alma kararı gerekir.");
        }
    }

    /// <summary>
    /// Builds a countdown text. The payment deadline (sure_bitis) is used for noter_ihtari and
    /// sure_doldu, and the objection deadline (itiraz_son_tarih) for ihrac_teblig and itiraz_dava.
    /// Any other stage, or an empty deadline, gives an empty string.
    /// </summary>
    public static string IhtarSayac(Kayit k)
    {
        string bugun = Tr.Bugun();
        string asama = k.Metin("asama");
        if (asama is "noter_ihtari" or "sure_doldu" && !k.Bos("sure_bitis"))
        {
            // The sign of the day difference picks the text; a negative value is printed through
            // Math.Abs, so -3 reads as 3 days ago.
            int gun = Tr.GunFarki(bugun, k.Metin("sure_bitis"));
            return gun < 0 ? "Ödeme süresi " + Math.Abs(gun) + " gün önce doldu — YK ihraç gündemine alınabilir"
                           : "Ödeme süresinin bitmesine " + gun + " gün";
        }
        if (asama is "ihrac_teblig" or "itiraz_dava" && !k.Bos("itiraz_son_tarih"))
        {
            int gun = Tr.GunFarki(bugun, k.Metin("itiraz_son_tarih"));
            return gun < 0 ? "İtiraz süresi doldu" : "İtiraz süresinin bitmesine " + gun + " gün";
        }
        return "";
    }

    /// <summary>"Temerrüt listesi" adayları: vadesi geçmiş borcu olan ve açık ihtarı bulunmayan ortaklı hisseler.</summary>
    public static List<(Kayit Hisse, HisseOzeti Ozet)> IhtarAdaylari(Uygulama app)
    {
        // Late-installment threshold from sector settings, with 3 as the fallback.
        long esik = app.SektorAyarTam("ihtar_esik_taksit", 3);
        // Shares that have any open warning are collected once into a set, so the loop below can
        // skip them.
        var acik = app.Db.KolonTam("SELECT DISTINCT `hisse_id` FROM `ihtar` WHERE `asama` IN (" + In(IhtarAcik) + ")")
                      .ToHashSet();
        var liste = new List<(Kayit, HisseOzeti)>();
        // Only owned shares whose status is in Aktif are checked, in hisse_no order, so the result
        // follows share numbers.
        foreach (Kayit h in app.Db.Satirlar(
                     "SELECT * FROM `hisse` WHERE `ortak_id` IS NOT NULL AND `durum` IN (" + In(Aktif) + ") ORDER BY `hisse_no` ASC"))
        {
            if (acik.Contains(h.Id)) continue;
            HisseOzeti o = HisseOzet(app, h.Id);
            if (o.VadesiGecmis <= 0.004m) continue;
            // A share qualifies on either condition. With esik 3, two late installments with the
            // oldest 120 days overdue qualifies; two installments only 60 days old do not.
            if (o.GecikmisTaksit >= esik || o.EnEskiGun >= 90) liste.Add((h, o));
        }
        return liste;
    }

    // ============================== Oy ve merkez karar yeter sayısı ==============================

    /// <summary>Oy hakkı olan ortak SAYISI: ortaklığı devam eden hissesi bulunan farklı ortaklar.</summary>
    public static long OyHakli(Uygulama app)
        => app.Db.DegerTam("SELECT COUNT(DISTINCT `ortak_id`) FROM `hisse` WHERE `ortak_id` IS NOT NULL AND `durum` IN (" + In(Aktif) + ")");

    /// <summary>
    /// Counts ortak rows whose gorev is one of the given roles; below it supplies the number of
    /// board members.
    /// </summary>
    public static long KurulUyesi(Uygulama app, params string[] gorevler)
        => app.Db.DegerTam("SELECT COUNT(*) FROM `ortak` WHERE `gorev` IN (" + In(gorevler) + ")");

    /// <summary>toplanti_karar kaydedilmeden: çağrı/başvuru son gün bilgisi, oy hakkı, nısap ve madde doğrulamaları.</summary>
    public static Kayit ToplantiOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // gk chooses between the general-assembly path (attendance, deadlines, member quorum) and
        // the board path (member-count quorum).
        bool gk = Gk.Contains(k.Metin("tur"));
        // The meeting day falls back to today when tarih_saat is empty; every deadline below is
        // computed from it.
        string tarih = Gun(k.Bos("tarih_saat") ? Tr.Bugun() : k.Metin("tarih_saat"));
        var uyarilar = new List<string>();

        // Board sizes, with fallbacks 5 and 3, feed both the second-session quorum and the
        // board-meeting majority.
        long yk = app.SektorAyarTam("yk_uye_sayisi", 5);
        long dk = app.SektorAyarTam("dk_uye_sayisi", 3);
        // Set on both branches, then used as the base for the per-item vote check after the
        // branch.
        long katilan;  // nısap tabanı
        if (gk)
        {
            int egunGk = (int)app.SektorAyarTam("gk_cagri_gun", 15);
            int egunBk = (int)app.SektorAyarTam("bakanlik_basvuru_gun", 15);
            // Deadlines are counted backwards from the meeting day. With 15 days, the call must be
            // made at least 15 days before the meeting.
            string sonGk = Tr.TarihEkle(tarih, -egunGk, "day");
            string sonBk = Tr.TarihEkle(tarih, -egunBk, "day");
            k["cagri_son_gun"] = sonGk;
            k["bakanlik_son_gun"] = sonBk;
            // Breaches of the legal gaps become warnings collected into usul_uyarisi, not errors.
            // For example, a call made 10 days ahead under a 15-day rule still saves.
            if (!k.Bos("cagri_tarihi") && Tr.GunFarki(k.Metin("cagri_tarihi"), tarih) < egunGk)
                uyarilar.Add("Çağrı ile toplantı arasında " + Tr.GunFarki(k.Metin("cagri_tarihi"), tarih) + " gün var; en az " + egunGk + " gün olmalı (kararlar iptal riski taşır).");
            if (!k.Bos("bakanlik_basvuru_tarihi") && Tr.GunFarki(k.Metin("bakanlik_basvuru_tarihi"), tarih) < egunBk)
                uyarilar.Add("Bakanlık temsilcisi başvurusu toplantıdan " + Tr.GunFarki(k.Metin("bakanlik_basvuru_tarihi"), tarih) + " gün önce yapılmış; en az " + egunBk + " gün önce yapılmalı.");
            // When no call date is entered and today is already past the last allowed day, a
            // warning is added.
            if (k.Bos("cagri_tarihi") && string.CompareOrdinal(Tr.Bugun(), sonGk) > 0)
                uyarilar.Add("Çağrı son günü (" + Tr.TarihBicim(sonGk) + ") geçti ve çağrı tarihi girilmemiş.");
            if (k.Bos("bakanlik_basvuru_tarihi") && string.CompareOrdinal(Tr.Bugun(), sonBk) > 0)
                uyarilar.Add("Bakanlık temsilcisi başvuru son günü (" + Tr.TarihBicim(sonBk) + ") geçti ve başvuru tarihi girilmemiş.");

            // Only for meetings today or later: pending membership movements would change the
            // voter list, so they produce a warning.
            if (string.CompareOrdinal(tarih, Tr.Bugun()) >= 0) // toplantı bugün ya da gelecekte
            {
                long bekleyen = app.Db.DegerTam("SELECT COUNT(*) FROM `ortaklik_hareketi` WHERE `koopbis_durum` = 'bekliyor'");
                if (bekleyen > 0)
                    uyarilar.Add("KOOPBİS'e işlenmemiş " + bekleyen + " ortaklık hareketi var; oy listesi dondurulmadan önce girilmeli.");
            }
            // The voter count is refreshed for current or future meetings. For a past meeting a
            // stored value is kept, so later membership changes do not rewrite it.
            if (string.CompareOrdinal(tarih, Tr.Bugun()) >= 0 || k.Bos("oy_hakli_ortak"))
                k["oy_hakli_ortak"] = OyHakli(app);

            long hazir = k.Tam("hazir_asaleten"), vekalet = k.Tam("hazir_vekaleten");
            // Each proxy must also attend in person and may represent one member. For example, 10
            // in person with 12 by proxy is rejected.
            if (vekalet > hazir) throw new Hata("Vekaleten katılan sayısı asaleten katılandan fazla olamaz: vekil ortak olmalı, toplantıya katılmalı ve en fazla bir ortağı temsil edebilir.");
            katilan = hazir + vekalet; // nısap tabanı: bilfiil bulunan
            if (katilan > k.Tam("oy_hakli_ortak"))
                throw new Hata("Hazır bulunan sayısı (" + katilan + ") oy hakkı olan ortak sayısını (" + k.Tam("oy_hakli_ortak") + ") aşamaz.");

            // A missing oturum is treated as the first session. The first session needs a quarter
            // of voters, rounded up: 41 voters gives 10.25, so 11. The second session needs twice
            // YK+DK: 5+3 gives 16.
            long nisapGerek = (k.MetinVeyaNull("oturum") ?? "birinci") == "ikinci"
                ? 2 * (yk + dk)                                    // 2. oturum: YK ve DK üye toplamının iki katı
                : (long)Math.Ceiling(0.25m * k.Tam("oy_hakli_ortak")); // dörtte biri
            k["nisap_gerekli"] = nisapGerek;
            // Zero attendance never meets quorum, even when the required count is 0 because nobody
            // has voting rights.
            k["nisap_saglandi"] = (katilan > 0 && katilan >= nisapGerek) ? 1 : 0;
        }
        else
        {
            // Board meetings have no call or ministry deadlines, so stale values are cleared.
            k["cagri_son_gun"] = null;
            k["bakanlik_son_gun"] = null;
            long kurulUye = k.Metin("tur") == "denetim_kurulu" ? dk : yk;
            // Simple majority of the board size: 5 gives 3, 4 gives 3, and 3 gives 2.
            long nisapGerek = kurulUye / 2 + 1;
            k["nisap_gerekli"] = nisapGerek;
            k["nisap_saglandi"] = k.Tam("katilan_uye") >= nisapGerek ? 1 : 0;
            if (k.Tam("katilan_uye") > kurulUye)
                throw new Hata("Katılan üye sayısı kurul üye sayısını (" + kurulUye + ") aşamaz.");
            katilan = k.Tam("katilan_uye");
        }

        // Counted once for all items; it is the default number excluded from voting on discharge
        // (ibra) items.
        long kurulKatilan = KurulUyesi(app, "yk_baskan", "yk_uye"); // ibrada YK üyeleri oy kullanamaz
        int i = 0;
        foreach (Kayit t in kalemler ?? new List<Kayit>())
        {
            i++;
            long kullanilan = t.Tam("kabul") + t.Tam("red") + t.Tam("cekimser");
            bool ibra = gk && t.Metin("karar_turu") == "ibra";
            // On general-assembly discharge items, oy_disi is subtracted when present, otherwise
            // the board count. For example, 40 present with 5 board members allows at most 35
            // votes.
            long oySahibi = katilan - (ibra ? (t["oy_disi"] != null ? t.Tam("oy_disi") : kurulKatilan) : 0);
            // Items with no votes skip the check. A negative eligible count is clamped to 0, so
            // any vote then fails.
            if (kullanilan > 0 && kullanilan > Math.Max(0, oySahibi))
                throw new Hata(i + ". madde: kullanılan oy (" + kullanilan + ") oy kullanabilecek katılımcı sayısını (" + Math.Max(0, oySahibi) + ") aşıyor" + (ibra ? " — ibrada YK üyeleri oy kullanamaz" : "") + ".");
        }

        // null when there are no warnings, so warnings from an earlier save are cleared.
        k["usul_uyarisi"] = uyarilar.Count > 0 ? string.Join(" ", uyarilar) : null;
        return k;
    }

    /// <summary>Toplantı kaydedildiyse: kalem sonuçları nısap ve madde esaslarıyla hesaplanır.</summary>
    public static void ToplantiSonra(Kayit k, Kayit eski, Uygulama app)
    {
        bool gk = Gk.Contains(k.Metin("tur"));
        // Same attendance base as ToplantiOnce's katilan.
        long hazir = gk ? k.Tam("hazir_asaleten") + k.Tam("hazir_vekaleten") : k.Tam("katilan_uye");
        long kurulKatilan = KurulUyesi(app, "yk_baskan", "yk_uye");
        foreach (Kayit t in app.Kalemler("toplanti", k.Id))
        {
            long kabul = t.Tam("kabul"), red = t.Tam("red"), cekimser = t.Tam("cekimser");
            // Unvoted items keep whatever sonuc they already have.
            if (kabul + red + cekimser == 0) continue; // madde henüz oylanmadı
            bool ibra = gk && t.Metin("karar_turu") == "ibra";
            long oyDisi = ibra ? (t["oy_disi"] != null ? t.Tam("oy_disi") : kurulKatilan) : 0;
            long katilan = Math.Max(0, hazir - oyDisi);
            // Thresholds are measured against eligible attendees, not votes cast, so abstentions
            // work against acceptance. With 20 eligible, two thirds needs 14 and the default
            // majority needs 11.
            bool karar = t.Metin("gereken_cogunluk") switch
            {
                "uc_te_iki" => (kabul >= (long)Math.Ceiling(katilan * 2.0m / 3)), // ⅔ sağlanırsa
                "oybirligi" => kabul > 0 && red == 0 && cekimser == 0,             // red ve çekimser olmadan
                _ => kabul > katilan / 2m,                                        // yarısından fazlasını sağlamalıdır
            };
            // Without quorum, every voted item becomes ertelendi regardless of its votes.
            string sonuc = k.Tam("nisap_saglandi") == 0 ? "ertelendi" : (karar ? "kabul" : "red");
            var g = new Kayit { ["sonuc"] = sonuc };
            if (ibra) g["oy_disi"] = oyDisi; // hesaplamada kullandığımız değeri sakla (denetlenebilirlik)
            // Writes only when the result changes, except discharge items, which are always
            // written so the oy_disi actually used is stored.
            if (sonuc != t.Metin("sonuc") || ibra)
                app.Db.Guncelle("toplanti_karar", g, t.Id);
        }
    }

    /// <summary>Karar bir yerde (ortaklık hareketi / gider / hakediş) kullanılmışsa karar defterinden silinemez.</summary>
    public static void ToplantiSilOnce(Kayit k, Uygulama app)
    {
        // A meeting with no decisions can always be deleted. Otherwise, one reference from a
        // membership movement, expense or accrual blocks the deletion.
        var kararIdler = app.Db.KolonTam("SELECT `id` FROM `toplanti_karar` WHERE `toplanti_id` = ?", k.Id);
        if (kararIdler.Count == 0) return;
        string inL = string.Join(",", kararIdler);
        long baglayan = app.Db.DegerTam("SELECT COUNT(*) FROM `ortaklik_hareketi` WHERE `yk_karar_id` IN (" + inL + ")")
                        + app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `yk_karar_id` IN (" + inL + ")")
                        + app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `dayanak_karar_id` IN (" + inL + ")");
        if (baglayan > 0)
            throw new Hata("Kararları ortaklık hareketi, gider ya da borçlandırmaya dayanak olan toplantı silinemez (karar defteri bütünlüğü).");
    }

    // ============================== Planlanan ilerleme eğrisi + harcama onayı ==============================

    /// <summary>Planlanan ilerleme (%): S-eğrisi — F = 3t² − 2t³, t = geçen gün / toplam gün; planlanan bitiş aşılırsa %100.</summary>
    public static decimal? Planlanan(Uygulama app, string? tarih)
    {
        // Returns null when either setting is empty or the end date is not after the start.
        string baslangic = Metin(app.SektorAyar("insaat_baslangic", ""));
        string bitis = Metin(app.SektorAyar("planlanan_bitis", ""));
        if (baslangic.Length == 0 || bitis.Length == 0 || string.CompareOrdinal(bitis, baslangic) <= 0) return null;
        // t is clamped to the 0–1 range, and the divisor is at least 1 day, so dates before the
        // start give 0% and dates after the end give 100%.
        decimal t = Math.Max(0m, Math.Min(1m, (decimal)Tr.GunFarki(baslangic, tarih)
                    / Math.Max(1, Tr.GunFarki(baslangic, bitis))));
        // For a 100-day plan at day 50, t is 0.5: 0.75 − 0.25 gives 50.0. At day 25, t is 0.25:
        // 0.1875 − 0.03125 gives 15.6.
        return Yuvarla((3 * t * t - 2 * t * t * t) * 100, 1);
    }

    /// <summary>Son onaylı ilerleme raporunun gerçekleşen yüzdesi — `tarih` ve öncesindeki en son onaylı rapor (null = onaylı rapor yok).</summary>
    public static decimal? SonIlerleme(Uygulama app, string? tarih = null)
    {
        // Takes the latest approved report on or before the date; on equal dates the higher id
        // wins. A missing row or a NULL value gives null.
        object? v = app.Db.Deger(
            "SELECT `gerceklesen_ilerleme` FROM `ilerleme_raporu` WHERE `onay_durumu` = 'onaylandi' AND `rapor_tarihi` <= ? " +
            "ORDER BY `rapor_tarihi` DESC, `id` DESC LIMIT 1",
            string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);
        return v != null && v is not DBNull ? Cevir.Ondalik(v) : null;
    }

    public static Kayit IlerlemeOnce(Kayit r, Kayit? eski, Uygulama app)
    {
        // Planned progress is recomputed on every save from the report date.
        string tarih = Gun(r.Bos("rapor_tarihi") ? Tr.Bugun() : r.Metin("rapor_tarihi"));
        r["planlanan_ilerleme"] = Planlanan(app, tarih);
        // Once approved, a report's percentages must stay within 0.001, and its date must not
        // change. Approval cannot be withdrawn either, because the status must remain onaylandi.
        if (eski != null && eski.Metin("onay_durumu") == "onaylandi") // onaylı rapor değiştirilmez; düzeltme yeni raporla yapılır
        {
            foreach (string s in new[] { "gerceklesen_ilerleme", "kaba_insaat", "ince_isler", "tesisat", "cevre_duzenleme" })
                if (Math.Abs(eski.Ondalik(s) - r.Ondalik(s)) > 0.001m)
                    throw new Hata("Onaylanmış raporun ilerleme yüzdeleri değiştirilemez; düzeltme için yeni rapor girin.");
            if (eski.Metin("rapor_tarihi") != r.Metin("rapor_tarihi") || r.Metin("onay_durumu") != "onaylandi")
                throw new Hata("Onaylanmış raporun tarihi ve onay durumu değiştirilemez.");
        }
        // Bir önceki onaylı rapor (kendisi hariç). Gerçekleşen ilerleme ondan düşük girilirse
        // açıklama (özet) zorunlu.
        Kayit? onceki = app.Db.Satir("SELECT `gerceklesen_ilerleme` FROM `ilerleme_raporu` WHERE `onay_durumu` = 'onaylandi' AND `rapor_tarihi` < ? AND `id` <> ? " +
                                     "ORDER BY `rapor_tarihi` DESC LIMIT 1", tarih, eski?.Id ?? 0);
        // The comparison uses the newest strictly earlier approved report, excluding this one; id
        // 0 stands for a new report. A drop of more than 0.05 points needs an ozet: from 40.0,
        // 39.96 passes but 39.9 does not.
        if (onceki != null && r.Ondalik("gerceklesen_ilerleme") + 0.05m < onceki.Ondalik("gerceklesen_ilerleme")
            && Metin(r["ozet"]).Length == 0)
            throw new Hata("Gerçekleşen ilerleme önceki onaylı rapordan (%" + Tr.SayiKisa(onceki["gerceklesen_ilerleme"], 1) + ") düşük; açıklama (özet) yazılmalıdır.");
        if (r.Metin("onay_durumu") == "onaylandi")
        {
            // The approver and time are stamped only when the report first becomes approved, so
            // later saves keep the original stamp.
            if (eski == null || eski.Metin("onay_durumu") != "onaylandi")
            {
                r["onaylayan"] = app.Kimlik.Kullanici != null ? app.Kimlik.KullaniciId : null;
                r["onay_tarihi"] = Tr.Simdi();
            }
        }
        else
        {
            r["portalda_yayinla"] = 0; // onaysız rapor portala açılmaz
            // Non-approved reports carry no approver data.
            r["onaylayan"] = null;
            r["onay_tarihi"] = null;
        }
        return r;
    }

    /// <summary>Gider sınıflandırma + toplam/kümülatif/oran + fiziksel ilerleme karşılaştırması.</summary>
    public static Kayit GiderOnce(Kayit g, Kayit? eski, Uygulama app)
    {
        // The class is derived only when empty; a class set by hand is kept.
        if (g.Bos("sinif"))
            g["sinif"] = InsaatGiderleri.Contains(g.Metin("gider_turu")) ? "insaat_maliyeti" : "genel_yonetim_gideri";
        // Gross amount, used only for the approval threshold below. For example, 1000 at 20% VAT
        // gives 1200.00.
        decimal toplam = Yuvarla(g.Ondalik("matrah") * (1 + g.Ondalik("kdv_orani") / 100), 2);
        // Derived columns are reset on each save, so values from an earlier type or status do not
        // linger.
        foreach (string kolon in new[] { "kumulatif_hakedis", "hakedis_orani", "fiziksel_ilerleme", "kontrol_uyarisi" })
            g[kolon] = null;
        if (g.Metin("gider_turu") == "yuklenici_hakedis" && g.Metin("durum") != "iptal")
        {
            // Önceki aktif hakedişlerin toplamına bu hakediş eklenir.
            decimal onceki = app.Db.DegerOndalik("SELECT COALESCE(SUM(`matrah`),0) FROM `gider` WHERE `gider_turu` = 'yuklenici_hakedis' AND `durum` <> 'iptal' AND `id` <> ?", eski?.Id ?? 0);
            // Other non-cancelled progress payments plus this one; the record's own row is
            // excluded when it is edited.
            decimal kumulatif = Yuvarla(onceki + g.Ondalik("matrah"), 2);
            g["kumulatif_hakedis"] = kumulatif;
            // Kümülatif hakediş sözleşme bedelinin %110'unu aşamaz.
            decimal sozlesme = app.SektorAyarOndalik("sozlesme_bedeli", 0m);
            if (sozlesme > 0m)
            {
                // The limit is 110% of the contract plus a 0.01 tolerance. For a contract of
                // 1,000,000, a cumulative total above 1,100,000.01 is rejected.
                if (kumulatif > sozlesme * 1.10m + 0.01m)
                    throw new Hata("Kümülatif hakediş (" + Tr.ParaBicim(kumulatif, "₺") + ") sözleşme bedelinin %110'unu aşamaz; iş artışı için sözleşme bedelini ve YK kararını güncelleyin.");
                // The cumulative percentage of the contract is compared with the latest approved
                // physical progress on or before the expense date.
                decimal oran = Yuvarla(kumulatif / sozlesme * 100, 2);
                decimal? ilerleme = SonIlerleme(app, Gun(g.Bos("tarih") ? Tr.Bugun() : g.Metin("tarih")));
                g["hakedis_orani"] = oran;
                g["fiziksel_ilerleme"] = ilerleme;
                if (ilerleme == null)
                    g["kontrol_uyarisi"] = "Onaylı ilerleme raporu yok; fiziksel ilerleme kontrolü yapılamadı.";
                else if (oran > ilerleme.Value + 5)
                {
                    g["kontrol_uyarisi"] = "Fiziksel ilerlemenin üzerinde ödeme: kümülatif hakediş %" + Tr.SayiKisa(oran, 1) + ", onaylı fiziksel ilerleme %" + Tr.SayiKisa(ilerleme.Value, 1) + " (fark " + Tr.SayiKisa(oran - ilerleme.Value, 1) + " puan).";
                    if (g.Metin("durum") is "onaylandi" or "odendi" && Metin(g["uyari_gerekcesi"]).Length == 0)
                        throw new Hata("Hakediş oranı fiziksel ilerlemeyi 5 puandan fazla aşıyor (" + Tr.SayiKisa(oran, 1) + " / " + Tr.SayiKisa(ilerleme.Value, 1) + "); onay için \"Uyarı gerekçesi\" yazılmalıdır.");
                }
            }
        }
        // Onay eşiği üstü harcamalarda YK kararı zorunlu. 0 = devre dışı.
        decimal esik = app.SektorAyarOndalik("harcama_onay_esigi", 0m);
        // The gross amount including VAT is compared with the threshold. Approved or paid expenses
        // above it must reference a decision of the listed kinds.
        if (esik > 0 && toplam > esik && g.Metin("durum") is "onaylandi" or "odendi")
            KararKontrol(app, g["yk_karar_id"], ["harcama_onayi", "hakedis_onayi"], "Onay eşiğini (" + Tr.ParaBicim(esik, "₺") + ") aşan harcama");
        // The payment date falls back to the expense date, or to today.
        if (g.Metin("durum") == "odendi" && g.Bos("odeme_tarihi"))
            g["odeme_tarihi"] = g.Bos("tarih") ? Tr.Bugun() : g["tarih"];
        return g;
    }

    // ============================== Finansman ==============================

    public static FinansmanOzeti Finansman(Uygulama app)
    {
        var db = app.Db;
        // Sums gross totals per class over pending, approved and paid expenses.
        decimal Gider(string sinif) => db.DegerOndalik(
            "SELECT COALESCE(SUM(`toplam`),0) FROM `gider` WHERE `sinif` = ? AND `durum` IN ('onay_bekliyor','onaylandi','odendi')", sinif);

        string bugun = Tr.Bugun();
        // Bütçeden, onay bekleyen/onaylı/ödenmiş giderler düşülerek kalan bütçe bulunur.
        decimal butceInsaat = app.SektorAyarOndalik("butce_insaat", 0m);
        decimal butceYonetim = app.SektorAyarOndalik("butce_yonetim", 0m);
        decimal gInsaat = Gider("insaat_maliyeti"), gYonetim = Gider("genel_yonetim_gideri");
        // Commitments: expenses pending or approved but not yet paid.
        decimal taahhut = db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `gider` WHERE `durum` IN ('onay_bekliyor','onaylandi')");
        decimal odenen = db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `gider` WHERE `durum` = 'odendi'");
        // Cancelled receipts and iade_mahsup entries are left out of cash receipts.
        decimal tahsilat = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE COALESCE(`iptal`,0) = 0 AND `odeme_yolu` <> 'iade_mahsup'");
        decimal iade = db.DegerOndalik("SELECT COALESCE(SUM(`iade_tutari`),0) FROM `ortaklik_hareketi` WHERE `iade_durum` = 'odendi'");
        // Cash = opening cash + receipts − paid expenses − paid refunds.
        decimal kasa = app.SektorAyarOndalik("acilis_nakit", 0m) + tahsilat - odenen - iade;
        // Remaining amounts of open or partly paid debts are split by due date; debts due today
        // count as not yet due.
        decimal acikTaksit = db.DegerOndalik("SELECT COALESCE(SUM(`tutar` - COALESCE(`odenen`,0)),0) FROM `borc` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` >= ?", bugun);
        decimal acikGecmis = db.DegerOndalik("SELECT COALESCE(SUM(`tutar` - COALESCE(`odenen`,0)),0) FROM `borc` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ?", bugun);
        // Tahsilat beklentisi ayrıntısı: vadesi gelmemiş açık borçların beklenen tahsilat oranı / vadesi geçmişlerin oranı (varsayılan %97 / %70).
        decimal payV = app.SektorAyarOndalik("beklenti_vadesi_gelmemis", 97m) / 100m;
        decimal payG = app.SektorAyarOndalik("beklenti_geciken", 70m) / 100m;
        // For example, 100,000 not yet due × 0.97 + 20,000 overdue × 0.70 gives 97,000 + 14,000 =
        // 111,000.
        decimal beklenen = acikTaksit * payV + acikGecmis * payG;

        // Each class is clamped at zero, so overspending in one class does not reduce the other's
        // remaining budget.
        decimal butceKalan = Math.Max(0m, butceInsaat - gInsaat) + Math.Max(0m, butceYonetim - gYonetim);
        return new FinansmanOzeti(
            butceInsaat, butceYonetim, gInsaat, gYonetim,
            Yuvarla(Math.Max(0m, butceInsaat - gInsaat), 2), Yuvarla(Math.Max(0m, butceYonetim - gYonetim), 2),
            Yuvarla(taahhut, 2), Yuvarla(tahsilat, 2), Yuvarla(odenen, 2), Yuvarla(iade, 2), Yuvarla(kasa, 2),
            Yuvarla(acikTaksit, 2), Yuvarla(acikGecmis, 2), payV, payG, Yuvarla(beklenen, 2),
            Yuvarla(butceKalan + taahhut - kasa - beklenen, 2));
    }

    /// <summary>Ek taksit hesabı: T = açık × (1 + %emniyet).
    /// Hisseye düşen = T × katsayı / toplam katsayı (pasif hisseler dahil).</summary>
    public static EkTaksitHesabi EkTaksit(Uygulama app, decimal acik, decimal emniyet, int taksit)
    {
        // A negative open amount counts as 0. For example, 100,000 with a 10% margin gives
        // 110,000.
        decimal T = Yuvarla(Math.Max(0m, acik) * (1 + emniyet / 100), 2);
        taksit = Math.Max(1, taksit);
        // Katsayı toplamına bütün hisseler girer; ortağı olan ve durumu Aktif içindeki hisse aktif,
        // diğerleri pasif sayılır.
        var hisseler = app.Db.Satirlar("SELECT `id`, `konut_tipi`, `katsayi`, `durum`, `ortak_id` FROM `hisse`");
        // The coefficient total covers every share, so the part falling on passive shares is
        // reported separately rather than spread over active ones.
        decimal sk = hisseler.Sum(h => h.Ondalik("katsayi"));
        var gruplar = new List<(string Anahtar, string Tip, decimal K, int Aktif, int Pasif)>();
        decimal aktifKatsayi = 0;
        foreach (Kayit h in hisseler)
        {
            // A share is active only if it has an owner and its status is in Aktif.
            bool aktif = h.Bos("ortak_id") == false && Aktif.Contains(h.Metin("durum"));
            decimal katsayi = h.Ondalik("katsayi");
            // Gruplar konut tipi ve üç haneye biçimlenmiş katsayıyla ayrılır.
            string anahtar = h.Metin("konut_tipi") + "|" + katsayi.ToString("0.000", Inv);
            int i = gruplar.FindIndex(x => x.Anahtar == anahtar);
            if (i < 0) { gruplar.Add((anahtar, h.Metin("konut_tipi"), katsayi, 0, 0)); i = gruplar.Count - 1; }
            var g = gruplar[i];
            if (aktif) aktifKatsayi += katsayi;
            // List elements are value tuples, so the updated tuple is written back by index.
            gruplar[i] = aktif ? (g.Anahtar, g.Tip, g.K, g.Aktif + 1, g.Pasif) : (g.Anahtar, g.Tip, g.K, g.Aktif, g.Pasif + 1);
        }
        var grupSonuc = gruplar.Select(g =>
        {
            // For example, with T 110,000, total 55 and K 1.1, each share pays 2,200, or 550 over
            // 4 installments.
            decimal dus = sk > 0 ? T * g.K / sk : 0;
            return new EkTaksitGrubu(g.Tip, g.K, g.Aktif, g.Pasif, Yuvarla(dus, 2), Yuvarla(dus / taksit, 2));
        }).OrderBy(s => s.Katsayi).ToList();
        // Splits T into the active and passive parts by coefficient; every amount is 0 when the
        // coefficient total is 0.
        return new EkTaksitHesabi(T, sk > 0 ? Yuvarla(T * aktifKatsayi / sk, 2) : 0, sk > 0 ? Yuvarla(T * (sk - aktifKatsayi) / sk, 2) : 0,
            Math.Round(sk, 3, MidpointRounding.AwayFromZero), grupSonuc, taksit);
    }
}
