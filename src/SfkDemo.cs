/*
 * Seeds a complete demo housing cooperative in one Yukle call: settings, users, members, shares,
 * meetings with their decisions, debt plans, bank collections, membership changes, warnings,
 * progress reports, expenses, units and draws. Every date is computed from the current month or
 * today through Ay, Gun and Tr.TarihEkle, so the data stays current whenever it is loaded. Records
 * are saved in dependency order, because later records point at earlier ones through the ortak,
 * hisse and ykTop id maps and through KararId lookups against toplanti_karar. The collection loop
 * reads owed amounts from the borc table and share owners from the hisse table, so it relies on
 * the debt plans and member changes saved before it. A few shares are given scripted behaviour
 * (arrears, partial or extra payment, transfer, exit, admission) that the warnings and decisions
 * then refer to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace SeffafKoop;

/// <summary>
/// Demo verisi: örnek bir konut yapı kooperatifi — ortaklar, hisseler, toplantılar ve kararları,
/// borçlandırma planı, tahsilatlar, ihtarlar, ilerleme raporları, giderler, bağımsız bölümler ve kuralar.
/// </summary>
public static class SfkDemo
{
    /// <summary>
    /// Invariant culture is used for every date and number format here, so strings like "yyyy-MM"
    /// and "00" never depend on the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The same save option object is passed to every Kaydet call in Yukle.
    /// </summary>
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Moves Saat.Bugun back to the first day of its month, shifts it by fark months and returns
    /// "yyyy-MM". fark 0 is the current month and -1 the previous one, so every month-based value
    /// in the seed moves forward with the clock.
    /// </summary>
    static string Ay(int fark)
        => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(fark).ToString("yyyy-MM", Inv);
    /// <summary>
    /// Appends a two-digit day to Ay, so Gun(-12, 6) is the 6th of the month twelve months back.
    /// The day is not checked, but every call in this class passes 28 or less, which exists in any
    /// month.
    /// </summary>
    static string Gun(int fark, int g) => Ay(fark) + "-" + g.ToString("00", Inv);
    /// <summary>
    /// Ordinal comparison gives chronological order only for equally formatted, zero-padded
    /// yyyy-MM-dd strings. On a tie it returns a. It is used to keep payment dates from falling
    /// after today.
    /// </summary>
    static string Min(string a, string b) => string.CompareOrdinal(a, b) > 0 ? b : a;
    /// <summary>
    /// Shorthand that turns an anonymous object into a Kayit through Kayit.Olustur. It is used
    /// where every field is always set.
    /// </summary>
    static Kayit K(object kaynak) => Kayit.Olustur(kaynak);
    /// <summary>
    /// Builds one decision row for a meeting's kararlar list. Item number, subject, type and the
    /// three vote counts are always set. Each optional field is added only when its argument is
    /// non-null, so an omitted field is absent from the Kayit instead of being stored as null.
    /// </summary>
    static Kayit Karar(int madde, string konu, string tur, long kabul, long red, long cekimser,
        decimal? tutar = null, string portal = null, string cogunluk = null, string metin = null)
    {
        var k = new Kayit {["madde_no"] = madde, ["konu"] = konu, ["karar_turu"] = tur};
        if (cogunluk != null) k["gereken_cogunluk"] = cogunluk;
        k["kabul"] = kabul; k["red"] = red; k["cekimser"] = cekimser;
        if (tutar != null) k["tutar"] = tutar;
        if (metin != null) k["karar_metni"] = metin;
        if (portal != null) k["portal_ozeti"] = portal;
        return k;
    }

    /// <summary>
    /// The order of sections matters. Meetings must be saved before KararId can find their
    /// decisions, shares before collections, and the collection loop must finish before FaizOlustur
    /// runs.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Maps a share's sequence number to a unit type: 1–14 k2, 15–28 k3, 29–32 k4, 33 and above
        // isyeri. Over 34 shares that gives 14, 14, 4 and 2.
        string Tip(int sira)
            => sira <= 14 ? "k2" : sira <= 28 ? "k3" : sira <= 32 ? "k4" : "isyeri";

        // A date string for today, used with Min and Tr.TarihEkle for values anchored to today
        // rather than to the start of a month.
        var bugun = Tr.Bugun();

        // ---------- 1. Ayar ----------
        app.AyarYaz("firma_adi", "Gülbahçe Konut Yapı Kooperatifi");
        // Every key in this list is stored with a "sektor_" prefix, and numbers are stored as
        // strings. The licence, start and planned end dates come from Gun, so the project timeline
        // stays relative to today.
        foreach (var (kod, deger) in new[]
        {
            ("kisa_kod", "GUL"),
            ("proje_adi", "Gülbahçe Evleri — A ve B Blok (Nilüfer / Bursa)"),
            ("banka_adi", "Ziraat Bankası Nilüfer Şubesi"),
            ("banka_iban", "TR52 0001 0009 4512 3456 7850 01"),
            ("acilis_nakit", "1850000"),
            ("yapi_ruhsat_tarihi", Gun(-16, 3)),
            ("insaat_baslangic", Gun(-14, 1)),
            ("planlanan_bitis", Gun(16, 28)),
            ("butce_insaat", "64000000"),
            ("butce_yonetim", "2400000"),
            ("sozlesme_bedeli", "28000000"),
            ("harcama_onay_esigi", "1500000"),
        }) app.AyarYaz("sektor_" + kod, deger);

        // ---------- 2. Sistem kullanıcıları ----------
        app.KullaniciOlustur("Hüseyin Aktaş", "yk@demo.local", "Demo1234", "yk");
        app.KullaniciOlustur("Elif Demirci", "muhasebe@demo.local", "Demo1234", "muhasebe");
        app.KullaniciOlustur("Mert Kaya", "teknik@demo.local", "Demo1234", "teknik");
        app.KullaniciOlustur("Serap Uçar", "denetci@demo.local", "Demo1234", "denetci");
        app.KullaniciOlustur("Kenan Özdemir (SMMM)", "musavir@demo.local", "Demo1234", "musavir");
        // Only this last user's id is kept, so that member index 32 can be linked to a login
        // through kullanici_id.
        var ortakSistemKullanici = app.KullaniciOlustur("Ayten Kılıç", "ortak@demo.local", "Demo1234", "ortak");

        // ---------- 3. Ortaklar (34 kişi) ----------
        var ortakAdlari = new[]
        {
            "Recep Yıldırım", "Hüseyin Aktaş", "Nurten Çelik", "Osman Kurt", "Gülsüm Arslan",
            "Serap Uçar", "Halil Doğan", "Fadime Şahin", "Mehmet Ali Koç", "Ayşe Yılmaz",
            "Hasan Öztürk", "Emine Aydın", "Mustafa Kılınç", "Zeynep Polat", "İbrahim Erdoğan",
            "Hatice Güneş", "Ahmet Bulut", "Fatma Karaca", "Yusuf Tekin", "Sevgi Akın",
            "Ramazan Çetin", "Esra Yavuz", "Kemal Özkan", "Derya Şimşek", "Süleyman Avcı",
            "Melek Turan", "Murat Kaplan", "Songül Ateş", "Cengiz Uysal", "Hacer Bozkurt",
            "Erkan Yüksel", "Dilek Sarı", "Ayten Kılıç", "Barış Ergin",
        };
        // Member indexes 0–7 get board roles: 0 chairs the board, 1–4 sit on it, and 5–7 sit on
        // the audit board. Any index missing from this map gets "yok".
        var gorevler = new Dictionary<int, string>
        {
            [0] = "yk_baskan", [1] = "yk_uye", [2] = "yk_uye", [3] = "yk_uye", [4] = "yk_uye",
            [5] = "dk_uye", [6] = "dk_uye", [7] = "dk_uye",
        };
        var ortak = new Dictionary<int, long>();                       // ortak sıra no → id
        // Tahsilat looks up a share's owner here to fill the payment's sender name and IBAN.
        var ortakBilgi = new Dictionary<long, (string Ad, string Iban)>(); // ortak id → kişi bilgisi

        for (var i = 0; i < ortakAdlari.Length; i++)
        {
            var ad = ortakAdlari[i];
            // Indexes divisible by three (0, 3, … 33) and index 32 get a registered IBAN. The rest
            // get null, so their transfers carry no sender IBAN.
            var iban = i % 3 == 0 || i == 32 ? Demo.Iban() : null;
            var gorev = gorevler.TryGetValue(i, out var g) ? g : "yok";
            var tckn = Demo.Tckn();
            var tel = Demo.Telefon();
            var eposta = Demo.Eposta(ad);
            var ay = (int)Demo.Sayi(1, 12);
            // The day is limited to 28 so the DateTime built below is valid whatever month is
            // drawn.
            var gun = (int)Demo.Sayi(1, 28);
            var yil = (int)Demo.Sayi(1956, 1992);
            var adres = Demo.Adres("Bursa");
            // Random with an 85 percent chance, given as a percentage to Demo.Olasilik. The result
            // sets iletisim_izni.
            var iletisim = Demo.Olasilik(85);

            // Role start and end dates are filled only for members with a role. Index 7's term
            // ends 40 days after today, while the other roles run 24 months ahead. Indexes 11 and
            // 29 are marked engelli, and only index 32 gets a user id.
            var oid = app.Kaydet("ortak", new Kayit
            {
                ["ad_soyad"] = ad, ["kisi_turu"] = "gercek",
                ["tckn"] = tckn,
                ["telefon"] = tel, ["eposta"] = eposta,
                ["dogum_tarihi"] = new DateTime(yil, ay, gun).ToString("yyyy-MM-dd", Inv),
                ["adres"] = adres,
                ["kayitli_ibanlar"] = iban,
                ["gorev"] = gorev,
                ["gorev_baslangic"] = gorev == "yok" ? null : Gun(-12, 6),
                ["gorev_bitis"] = gorev == "yok" ? null : i == 7 ? Tr.TarihEkle(bugun, 40, "day") : Gun(24, 6),
                ["engelli"] = i == 11 || i == 29 ? 1 : 0,
                ["kvkk_aydinlatma"] = 1, ["iletisim_izni"] = iletisim ? 1 : 0,
                ["kullanici_id"] = i == 32 ? (long?)ortakSistemKullanici : null
            }, secenek: S);

            // Both maps are filled per member: ortak by sequence index for later record links,
            // ortakBilgi by saved id for Tahsilat.
            ortak[i] = oid;
            ortakBilgi[oid] = (ad, iban);
        }

        // ---------- 4. Kuruluş yönetim kurulu toplantısı (GK-2) ----------
        var gk2 = app.Kaydet("toplanti",
            K(new
            {
                tur = "yonetim_kurulu", tarih_saat = Gun(-12, 6) + " 19:00:00",
                yer = "Kooperatif bürosu", katilan_uye = 5, defter_sayfa_no = "1", portalda_yayinla = 1,
                gundem = "1. Kurucu ortakların kabulü\n2. Arsa bedelinin ödenmesi\n3. Banka hesabı",
            }),
            kararlar: new[]
            {
                Karar(1, "32 kurucu ortağın ortaklığa kabulü", "ortak_kabul", 5, 0, 0,
                    portal: "Kurucu ortakların ortaklığa kabulü onaylandı."),
                Karar(2, "Arsa satın alma bedelinin ödenmesi", "harcama_onayi", 5, 0, 0,
                    tutar: 9500000, portal: "Proje arsasının 9.500.000 ₺ bedelle satın alınması onaylandı."),
                Karar(3, "Tahsilat banka hesabının açılması ve ödemelerin yalnızca bankadan alınması", "diger", 5, 0, 0),
            }, secenek: S);

        // ---------- 5. Hisseler ----------
        var katsayi = new Dictionary<string, decimal> { ["k2"] = 0.85m, ["k3"] = 1.10m, ["k4"] = 1.35m, ["isyeri"] = 0.70m };
        // 14 ve 28 numaralı hisseler boş kalır
        var hisse = new Dictionary<int, long>();
        // The counter moves on only when a share gets an owner. The 32 filled shares therefore use
        // member indexes 0–31, and indexes 32 and 33 stay free for the later transfer and
        // empty-share admission.
        var k = 0;                                          // dolu hisse sırası
        for (var i = 1; i <= 34; i++)
        {
            // Shares 14 and 28 get no owner, which shifts the mapping. Share 13 goes to index 12,
            // share 15 to index 13, and share 29 to index 26.
            var ortakId = i == 14 || i == 28 ? (long?)null : ortak[k++];
            var tip = Tip(i);
            // For a k3 share, sermaye_payi is 600000 × 1.10 = 660000. Engelli priority goes to the
            // shares of indexes 11 and 29, which are shares 12 and 32; a null ortakId never
            // matches. KararId(gk2, 1) resolves because gk2 was saved with its decisions above.
            hisse[i] = app.Kaydet("hisse", new Kayit
            {
                ["ortak_id"] = ortakId,
                ["konut_tipi"] = tip,
                ["katsayi"] = katsayi[tip],
                ["ilk_kabul_tarihi"] = Gun(-12, 8),
                ["kabul_karar_id"] = KararId(gk2, 1),
                ["sermaye_payi"] = Sfk.Yuvarla(600000m * katsayi[tip], 0),
                ["kura_onceligi"] = ortakId == ortak[11] || ortakId == ortak[29] ? "engelli" : "yok",
            }, secenek: S);
        }

        // ---------- 6. Olağanüstü Genel Kurul (GK-3) ve kararları — aidat takvimi bu toplantıda belirlenir ----------
        var gk3 = app.Kaydet("toplanti",
            K(new
            {
                tur = "olaganustu_gk", tarih_saat = Gun(-12, 20) + " 14:00:00",
                yer = "Nilüfer Belediyesi Kültür Merkezi", oturum = "birinci",
                cagri_tarihi = Gun(-12, 2), cagri_yayin_tarihi = Gun(-12, 2),
                divan_baskani = "Selim Karataş", divan_katip = "Av. Orhan Tuna",
                hazir_asaleten = 21, hazir_vekaleten = 5,
                koopbis_durum = "girildi", portalda_yayinla = 1, koopbis_karar_ozeti = "GK-3",
                gundem = "1. Açılış ve divan seçimi\n" +
                         "2. Peşin sermaye payı, aylık inşaat taksidi ve yönetim aidatının belirlenmesi\n" +
                         "3. Tahmini bütçe ve iş programı",
            }),
            kararlar: new[]
            {
                Karar(1, "Divan heyetinin seçimi", "secim", 26, 0, 0),
                Karar(2, "Peşin sermaye payı (katsayı 1,000 için 600.000 ₺), aylık inşaat taksidi (45.000 ₺ × katsayı, bitişe kadar) ve yönetim aidatı (750 ₺)",
                    "aidat_taksit", 22, 3, 1, portal: "Peşin sermaye payı 600.000 ₺ × katsayı, aylık inşaat taksidi 45.000 ₺ × katsayı, yönetim aidatı 750 ₺ olarak belirlendi."),
                Karar(3, "Tahmini bütçe (64 milyon ₺ inşaat, 2,4 milyon ₺ yönetim) ve iş programı", "butce", 20, 4, 2,
                    tutar: 66400000, portal: "Proje bütçesi ve 30 aylık iş programı kabul edildi."),
            }, secenek: S);

        // ---------- 6 (b). Olağan Genel Kurul (GK-4) — ek taksit ----------
        var gk4 = app.Kaydet("toplanti",
            K(new
            {
                tur = "olagan_gk", tarih_saat = Gun(-4, 21) + " 14:00:00",
                yer = "Nilüfer Belediyesi Kültür Merkezi", oturum = "birinci",
                cagri_tarihi = Gun(-4, 3), cagri_yayin_tarihi = Gun(-4, 2),
                divan_baskani = "Gülay Akdeniz", divan_katip = "Av. Orhan Tuna",
                hazir_asaleten = 18, hazir_vekaleten = 4,
                koopbis_durum = "girildi", portalda_yayinla = 1, koopbis_karar_ozeti = "GK-4",
                gundem = "1. Divan seçimi\n2. Yönetim kurulu faaliyet raporu, bilanço ve gelir-gider tablosu\n" +
                         "3. Yönetim ve denetim kurulunun ibrası\n4. Maliyet artışı nedeniyle ek taksit",
            }),
            kararlar: new[]
            {
                Karar(1, "Divan heyetinin seçimi", "secim", 22, 0, 0),
                Karar(2, "Faaliyet raporu, bilanço ve gelir-gider tablosunun onayı", "bilgi", 19, 2, 1,
                    portal: "Geçen yılın faaliyet raporu, bilanço ve gelir-gider tablosu onaylandı."),
                Karar(3, "Yönetim kurulunun ibrası", "ibra", 13, 3, 1,
                    portal: "Yönetim kurulu ibra edildi (YK üyeleri oy kullanmadı)."),
                Karar(4, "2.880.000 ₺ ek taksitin katsayıya göre 3 ayda alınması", "ek_taksit", 16, 4, 2,
                    tutar: 2880000, portal: "Demir ve beton fiyat artışları nedeniyle 2.880.000 ₺ ek taksit, katsayıya göre 3 ayda alınacak.",
                    cogunluk: "uc_te_iki"),
            }, secenek: S);

        // ---------- 7. YK toplantıları (her ayın 14'ü) ----------
        var ykTop = new Dictionary<int, long>();
        // One board meeting is saved for each month from eight months back to the current one,
        // always on the 14th. ykTop is keyed by the month offset so later records can call
        // KararId(ykTop[m], item).
        for (int ay = -8; ay <= 0; ay++)
        {
            var d = new List<Kayit>();
            var sonAy = ay == 0;
            // Months -8 to -1 approve progress payment number ay + 9 (1 to 8). This matches the
            // progress payment expense with the same number in section 12.
            if (!sonAy)
            {
                d.Add(Karar(1, $"{ay + 9} nolu yüklenici hakedişinin onayı", "hakedis_onayi", 5, 0, 0,
                    portal: $"{ay + 9} nolu hakediş, teknik sorumlunun ilerleme raporuyla karşılaştırılarak onaylandı."));
            }
            else
            {
                // The current month has no progress payment decision, so that month's progress
                // payment expense is saved with no yk_karar_id.
                d.Add(Karar(1, "Olağanüstü genel kurulun çağrı takvimi", "bilgi", 5, 0, 0));
            }
            // These item numbers are looked up later. Month -4 item 2 backs the isyeri draw, -3
            // item 2 the transfer, -2 item 2 the exit, -1 item 2 the admission, and -1 item 4 the
            // planned k2 draw.
            if (ay == -4)
                d.Add(Karar(2, "İşyeri bölümlerinin kurası", "kura", 5, 0, 0,
                    portal: "Zemin kattaki iki işyerinin noter huzurunda kurayla tahsisine karar verildi."));
            if (ay == -3)
                d.Add(Karar(2, "H-0013 hissesinin Mustafa Kılınç'tan Ayten Kılıç'a devrinin onayı", "devir_onayi", 5, 0, 0));
            if (ay == -2)
                d.Add(Karar(2, "H-0009 hissesi ortağı Mehmet Ali Koç'un çıkış talebinin kabulü", "cikis_onayi", 4, 1, 0));
            if (ay == -1)
            {
                d.Add(Karar(2, "Barış Ergin'in H-0028 boş hissesine ortak olarak kabulü", "ortak_kabul", 5, 0, 0,
                    portal: "Boş hisseye yeni ortak kabul edildi; giriş farkı anasözleşmeye göre hesaplandı."));
                d.Add(Karar(3, "H-0010 hissesi için noter ihtarnamesi gönderilmesi", "ihtar", 5, 0, 0));
                d.Add(Karar(4, "A ve B Blok 2+1 dairelerin kurası", "kura", 5, 0, 0,
                    portal: "2+1 dairelerin kurası noter huzurunda yapılacak; borç toleransı 0 ₺, engelli öncelik alt kurası uygulanacak."));
            }

            // The book page is 24 + ay, which runs from 16 for month -8 to 24 for the current
            // month.
            ykTop[ay] = app.Kaydet("toplanti",
                K(new
                {
                    tur = "yonetim_kurulu",
                    tarih_saat = Gun(ay, 14) + " 19:00:00",
                    yer = "Kooperatif bürosu",
                    katilan_uye = 5,
                    portalda_yayinla = 1,
                    defter_sayfa_no = (14 + ay + 10).ToString(Inv),
                }),
                kararlar: d, secenek: S);
        }

        // DK raporu (3. çeyrek)
        app.Kaydet("toplanti", K(new
        {
            tur = "denetim_kurulu",
            tarih_saat = Gun(-1, 5) + " 18:00:00",
            yer = "Kooperatif bürosu",
            katilan_uye = 3,
            portalda_yayinla = 1,
        }),
            kararlar: new[]
            {
                Karar(1, "Üçüncü çeyrek hesap ve işlem denetimi", "bilgi", 3, 0, 0,
                    portal: "Denetim kurulu üçüncü çeyrek kayıtlarını inceledi; kayıtlar düzenli, gecikmiş alacak takibinin hızlandırılması önerildi.",
                    metin: "Defter ve belgeler incelendi; tahsilatların tamamının bankadan alındığı, hakedişlerin ilerleme raporlarıyla uyumlu olduğu görüldü. Gecikmiş alacakların takibinin hızlandırılması önerildi."),
            }, secenek: S);

        // ---------- 8. Borçlandırma planı ----------
        app.Kaydet("tahakkuk", K(new
        {
            tur = "sermaye_payi", donem_bas = Ay(-11) + "-01", donem_bit = Ay(-11) + "-01",
            vade_gunu = 15, dagitim = "katsayi", baz_tutar = 600000, hedef = "tum_aktif",
            dayanak_karar_id = KararId(gk3, 2),
            aciklama = "Peşin sermaye payı (arsa ve proje finansmanı)", durum = "olusturuldu",
        }), secenek: S);
        // Spans Ay(-9) to Ay(16) inclusive, which is the 26 months its description states, split
        // by each share's coefficient from a base of 45000.
        app.Kaydet("tahakkuk", K(new
        {
            tur = "insaat_taksidi", donem_bas = Ay(-9) + "-01", donem_bit = Ay(16) + "-01",
            vade_gunu = 10, dagitim = "katsayi", baz_tutar = 45000, hedef = "tum_aktif",
            dayanak_karar_id = KararId(gk3, 2),
            aciklama = "Genel kurul kararıyla aylık inşaat taksidi (planlanan bitişe kadar 26 ay)", durum = "olusturuldu",
        }), secenek: S);
        // Split equally per share rather than by coefficient, from Ay(-9) through Ay(2).
        app.Kaydet("tahakkuk", K(new
        {
            tur = "yonetim_aidati", donem_bas = Ay(-9) + "-01", donem_bit = Ay(2) + "-01",
            vade_gunu = 10, dagitim = "esit", baz_tutar = 750, hedef = "tum_aktif",
            dayanak_karar_id = KararId(gk3, 2),
            aciklama = "Aylık yönetim aidatı", durum = "olusturuldu",
        }), secenek: S);
        // A fixed total of 2,880,000 spread by coefficient over three periods, from two months
        // back to the current one. It is tied to item 4 of gk4.
        app.Kaydet("tahakkuk", K(new
        {
            tur = "ek_taksit", donem_bas = Ay(-2) + "-01", donem_bit = Ay(0) + "-01",
            vade_gunu = 15, dagitim = "toplam_tutar_katsayi", toplam_tutar = 2880000, hedef = "tum_aktif",
            dayanak_karar_id = KararId(gk4, 4),
            aciklama = "Maliyet artışı ek taksiti (3 ay)", durum = "olusturuldu",
        }), secenek: S);

        // ---------- 9. Tahsilatlar ve ortaklık hareketleri ----------
        for (var ay = -11; ay <= 0; ay++)
        {
            // The period is "yyyy-MM", the same form queried against borc.donem below.
            var donem = Ay(ay);
            // Walks all 34 shares, including those still empty.
            foreach (var (no, hid) in hisse)
            {
                // Boş hisseler atlanır.
                if (app.Db.DegerTam("SELECT COALESCE(`ortak_id`,0) FROM `hisse` WHERE `id` = ?", hid) == 0) continue;
                // Gecikmiş alacaklar: bu hisseler son aylarda ödeme yapmadı.
                if ((no == 10 && ay >= -4) || (no == 11 && ay >= -3) || (no == 9 && ay >= -2)) continue;
                // Bu hisselerin içinde bulunulan ayın ödemesi henüz yapılmadı.
                if ((no == 3 || no == 17 || no == 25) && ay == 0) continue;

                // Adds up the share's debts for that period, leaving out cancelled rows and
                // late-interest rows. Each payment therefore covers only the scheduled charges.
                var tutar = app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(`tutar`),0) FROM `borc` WHERE `hisse_id` = ? AND `donem` = ? AND `durum` <> 'iptal' AND `tur` <> 'gecikme_faizi'", hid, donem);
                // A period with nothing owed produces no payment. For example, none of the plans
                // saved above covers month -10.
                if (tutar <= 0) continue;
                // 20 nolu hisse son aylarda borcunun yalnızca %60'ını öder (yüzlüğe yuvarlanır).
                if (no == 20 && ay >= -3) tutar = Math.Round(tutar * 0.6m / 100m, MidpointRounding.AwayFromZero) * 100m;
                // 7 nolu hisse geçen ay fazladan ödeme yaptı.
                if (no == 7 && ay == -1) tutar += 25000;

                // A payment offset in days around the 10th of the period.
                var gecikme = (int)Demo.Sayi(-6, 3);      // negatif = önceden, pozitif = geç ödedi
                // With an offset of -6 the payment is dated the 4th. In the current month, a
                // computed date after today is replaced by today, so no payment is ever dated in
                // the future.
                var tarih = Min(bugun, Tr.TarihEkle(donem + "-10", gecikme, "day"));
                Tahsilat(hid, tutar, tarih);
            }

            // Movements are saved after that month's payments, so payments for the same month were
            // recorded under the previous ownership.
            if (ay == -3)
            {
                // Member index 32 takes over share 13 under item 2 of month -3's board meeting.
                // The notary date comes two days before the transfer date.
                app.Kaydet("ortaklik_hareketi", K(new
                {
                    hisse_id = hisse[13], tur = "devir", tarih = Gun(-3, 20), devralan_id = ortak[32],
                    yk_karar_id = KararId(ykTop[-3], 2),
                    noter_adi = "Bursa 12. Noterliği", noter_yevmiye_no = "18452", noter_tarihi = Gun(-3, 18),
                    devir_bedeli = 1250000, borc_devri = "devralan_ustlendi",
                    aciklama = "Devralan, hissenin tüm borç ve yükümlülüklerini noter senediyle üstlendi.",
                }), secenek: S);
            }
            if (ay == -2)
            {
                // Exit of share 9's owner. From month -2 onward the loop above already skips share
                // 9.
                app.Kaydet("ortaklik_hareketi", K(new
                {
                    hisse_id = hisse[9], tur = "cikis", tarih = Gun(-2, 20),
                    yk_karar_id = KararId(ykTop[-2], 2),
                    iade_vade = Tr.TarihEkle(bugun, 10, "day"),
                    aciklama = "Ortağın yazılı çıkış talebi; iade anasözleşmeye göre yeni ortak kabulünden ya da bilanço onayından sonra yapılır.",
                }), secenek: S);
            }
            if (ay == -1)
            {
                // Member index 33 is admitted to the empty share 28. The entry payment below uses
                // a fixed bank description instead of the installment text, and its date is
                // limited to today.
                app.Kaydet("ortaklik_hareketi", K(new
                {
                    hisse_id = hisse[28], tur = "bos_hisseye_kabul", tarih = Gun(-1, 20), devralan_id = ortak[33],
                    yk_karar_id = KararId(ykTop[-1], 2),
                    aciklama = "Yedek listeden başvuru; giriş farkı tahakkuk toplamı yöntemiyle hesaplandı.",
                }), secenek: S);
                Tahsilat(hisse[28], 120000m, Min(bugun, Gun(-1, 26)), "GIRIS FARKI ILK ODEME");
            }
        }
        // Called once, after every collection and movement is saved, with the previous month's
        // period.
        Sfk.FaizOlustur(app, Ay(-1));

        // ---------- 10. İhtarlar ----------
        app.Kaydet("ihtar", K(new
        {
            hisse_id = hisse[10], asama = "noter_ihtari",
            ilk_arama_tarihi = Tr.TarihEkle(bugun, -55, "day"), ikinci_arama_tarihi = Tr.TarihEkle(bugun, -48, "day"),
            ihtar_tarihi = Tr.TarihEkle(bugun, -30, "day"), teblig_tarihi = Tr.TarihEkle(bugun, -25, "day"),
            sure_gun = 30,
            aciklama = "Telefonla iki kez arandı; noter ihtarnamesi tebligat adresine gönderildi.",
        }), secenek: S);
        // Share 11 is only a candidate. Its payments stop from month -3, which is the four months
        // the description mentions.
        app.Kaydet("ihtar", K(new
        {
            hisse_id = hisse[11], asama = "aday", acilis_tarihi = Tr.TarihEkle(bugun, -3, "day"),
            aciklama = "Dört aydır ödeme yok; önce hatırlatma mektubu gönderilecek.",
        }), secenek: S);

        // ---------- 11. İlerleme raporları (her ayın 10'u; son ay taslak) ----------
        var genelIlerleme = new[] { 13, 22, 31, 40, 50, 60, 68, 78, 85 };
        // These arrays run parallel to genelIlerleme and must be at least as long, because
        // genelIlerleme's length drives the loop.
        var tesisatIlerleme = new[] { 0, 0, 0, 1, 3, 5, 8, 12, 15 };
        var inceIsIlerleme = new[] { 0, 0, 0, 0, 0, 0, 0, 2, 4 };
        var raporNotlari = new[]
        {
            "Hafriyat tamamlandı, radye temel betonu döküldü.",
            "Bodrum kat perdeleri ve zemin kat döşemesi tamamlandı.",
            "A Blok 1. kat, B Blok zemin kat taşıyıcı sistemi tamamlandı.",
            "A Blok 2. kat ve B Blok 1. kat döşemeleri döküldü; tesisat altyapı boruları başladı.",
            "A Blok 3. kat döşemesi döküldü; B Blokta duvar örgüsü başladı.",
            "A Blok kaba inşaatı çatı katına ulaştı; B Blok 3. kat tamamlandı.",
            "A Blok çatı tamamlandı; sıhhi tesisat ve elektrik boru tesisatı devam ediyor.",
            "B Blok çatısı kapatıldı; A Blokta sıva ve şap başladı.",
            "Dış cephe iskelesi kuruldu; iç sıva ve tesisat devam ediyor (taslak rapor).",
        };
        for (var i = 0; i < genelIlerleme.Length; i++)
        {
            // Index 0 is eight months back, and index 8 is the current month.
            var ay = i - 8;
            // Only the current month's report stays a draft and unpublished. Every earlier report
            // is approved and published.
            app.Kaydet("ilerleme_raporu", K(new
            {
                rapor_tarihi = Gun(ay, 10),
                gerceklesen_ilerleme = genelIlerleme[i],
                ince_isler = inceIsIlerleme[i],
                tesisat = tesisatIlerleme[i],
                cevre_duzenleme = 0,
                ozet = raporNotlari[i],
                onay_durumu = ay < 0 ? "onaylandi" : "taslak",
                portalda_yayinla = ay < 0 ? 1 : 0,
            }), secenek: S);
        }

        // ---------- 12. Yüklenici hakedişleri (her ayın 12'si) ----------
        var hakedisMatrah = new decimal[] { 2800000, 1900000, 1900000, 2200000, 2200000, 2300000, 2300000, 2800000, 3200000 };
        // Nine progress payments, one per month from -8 to 0, each dated the 12th.
        for (var i = 0; i < hakedisMatrah.Length; i++)
        {
            var ay = i - 8;
            // A new tax number is drawn on every iteration, so each progress payment carries its
            // own.
            var vkn = Demo.Vkn();
            // For i = 0 the document number ends "000040". The status depends on the month: before
            // -1 it is paid on the 20th, -1 is approved but unpaid, and the current month awaits
            // approval with no board decision.
            app.Kaydet("gider", new Kayit
            {
                ["tarih"] = Gun(ay, 12), ["gider_turu"] = "yuklenici_hakedis",
                ["tedarikci"] = "Marmara Yapı İnşaat Taahhüt A.Ş.",
                ["tedarikci_vkn"] = vkn,
                ["belge_no"] = "MYI2026" + (40 + i).ToString(Inv).PadLeft(6, '0'),
                ["aciklama"] = (i + 1) + " nolu hakediş (anahtar teslim götürü bedel)",
                ["matrah"] = hakedisMatrah[i],
                ["kdv_orani"] = 20, ["stopaj_orani"] = 5,
                ["hakedis_sira"] = i + 1,
                ["yk_karar_id"] = ay < 0 ? KararId(ykTop[ay], 1) : null,
                ["durum"] = ay < -1 ? "odendi" : ay == -1 ? "onaylandi" : "onay_bekliyor",
                ["odeme_tarihi"] = ay < -1 ? Gun(ay, 20) : null,
            }, secenek: S);
        }

        // ---------- 13. Diğer giderler ----------
        var digerGiderler = new[]
        {
            (-14, 2, "yapi_denetim", "Uludağ Yapı Denetim A.Ş.", "Yapı denetim hizmet bedeli", 1150000m, 20, 0, (string)null),
            (-13, 5, "proje_ruhsat_harc", "Atölye Mimarlık Ltd. Şti.", "Mimari, statik ve tesisat projeleri", 780000m, 20, 0, (string)null),
            (-13, 15, "altyapi_abonelik", "UEDAŞ / BUSKİ", "Şantiye elektrik ve su abonelikleri", 145000m, 20, 0, (string)null),
            (-13, 20, "sigorta", "Anadolu Sigorta", "İnşaat all-risk poliçesi", 260000m, 0, 0, (string)null),
            (-11, 25, "arsa", "Nilüfer Yapı Arsa Ortaklığı", "Proje arsası (ada 4512, parsel 7)", 9500000m, 0, 0, "arsa"),
            (-12, 20, "proje_ruhsat_harc", "Nilüfer Belediyesi", "Yapı ruhsatı harç ve teminatları", 640000m, 0, 0, (string)null),
            (-11, 3, "hukuk_noter", "Av. Selim Karataş", "Kooperatif hukuk danışmanlığı (yıllık)", 60000m, 20, 20, (string)null),
            (-10, 20, "genel_kurul_bakanlik", "Ticaret İl Müdürlüğü", "Bakanlık temsilcisi ücreti", 9500m, 0, 0, (string)null),
            (-6, 28, "banka_masraf", "Ziraat Bankası", "Hesap işletim ve EFT masrafları", 1250m, 0, 0, (string)null),
            (-4, 12, "hukuk_noter", "Bursa 12. Noterliği", "Karar defteri ve pay defteri onayı", 4800m, 20, 0, (string)null),
            (-4, 22, "genel_kurul_bakanlik", "Ticaret İl Müdürlüğü", "Olağan genel kurul Bakanlık temsilcisi ücreti", 9500m, 0, 0, (string)null),
            (-3, 28, "banka_masraf", "Ziraat Bankası", "Hesap işletim ve EFT masrafları", 1400m, 0, 0, (string)null),
        };
        // Each tuple holds a month offset, day, type, supplier, description, base amount, VAT
        // rate, withholding rate and a marker. Only the "arsa" marker links an expense to a
        // decision, gk2 item 2, whose amount is the same 9,500,000.
        foreach (var (ay, gun, tur, firma, aciklama, matrah, kdv, stopaj, kart) in digerGiderler)
        {
            app.Kaydet("gider", new Kayit
            {
                ["tarih"] = Gun(ay, gun), ["gider_turu"] = tur, ["tedarikci"] = firma,
                ["aciklama"] = aciklama, ["matrah"] = matrah, ["kdv_orani"] = kdv,
                ["stopaj_orani"] = stopaj,
                ["belge_no"] = "F" + Gun(ay, gun).Replace("-", ""),
                ["yk_karar_id"] = kart == "arsa" ? KararId(gk2, 2) : null,
                ["durum"] = "odendi", ["odeme_tarihi"] = Gun(ay, gun),
            }, secenek: S);
        }

        // A monthly accounting fee from nine months back to now. The current month is approved but
        // has no payment date.
        for (int ay = -9; ay <= 0; ay++)
        {
            app.Kaydet("gider", K(new
            {
                tarih = Gun(ay, 5), gider_turu = "muhasebe_musavirlik",
                tedarikci = "Kenan Özdemir SMMM", aciklama = Sfk.AyMetni(Ay(ay)) + " muhasebe ve müşavirlik ücreti",
                matrah = 15000, kdv_orani = 20, stopaj_orani = 20,
                durum = ay < 0 ? "odendi" : "onaylandi", odeme_tarihi = ay < 0 ? Gun(ay, 8) : null,
            }), secenek: S);
        }

        // ---------- 14. Bağımsız bölümler ve kura ----------
        string[] bloklar = {"A","B"};
        // Each block gets 18 unit types: one isyeri, eight k2, seven k3 and two k4. Two blocks
        // make 36 units against the 34 shares.
        var tipler = new List<string>{"isyeri"};
        tipler.AddRange(Enumerable.Repeat("k2", 8));
        tipler.AddRange(Enumerable.Repeat("k3", 7));
        tipler.AddRange(Enumerable.Repeat("k4", 2));
        // These are base gross areas per type, and each unit gets a random adjustment added.
        var brutM2 = new Dictionary<string, int>{["k2"] = 105, ["k3"] = 135, ["k4"] = 165, ["isyeri"] = 85};
        var cepheler = new[] { new[]{"guney","dogu"}, new[]{"guney","bati"}, new[]{"kuzey","dogu"},
            new[]{"kuzey","bati"}, new[]{"guney"}, new[]{"dogu"} };

        // Unit numbers restart at 1 in each block.
        foreach (var blok in bloklar)
        for (int i = 0; i < tipler.Count; i++)
        {
            var t = tipler[i];
            // Three units share each floor, so indexes 0–2 are floor 0 and 15–17 are floor 5.
            // Index 4 in block A gives the code "A-01-05".
            var kat = i / 3;
            var brut = brutM2[t] + Demo.Sayi(-3, 4);
            var cephe = string.Join(",", Demo.Sec(cepheler));
            // Net area is gross × 0.82 to one decimal, so 105 gives 86.1. The land share is gross
            // / 4390 × 10000, so 105 gives 239.18, rounded to "239/10000". Only non-isyeri units
            // on floors 0 and 1 are marked engelli-suitable.
            app.Kaydet("bagimsiz_bolum", new Kayit
            {
                ["bolum_kodu"] = blok + "-" + kat.ToString("00", Inv) + "-" + (i + 1).ToString("00", Inv),
                ["blok"] = blok, ["kat"] = kat, ["daire_no"] = i + 1, ["tip"] = t,
                ["brut_m2"] = brut, ["net_m2"] = Sfk.Yuvarla((decimal)brut * 0.82m, 1), ["cephe"] = cephe,
                ["arsa_payi"] = Sfk.Yuvarla((decimal)brut / 4390m * 10000m, 0).ToString(Inv) + "/10000",
                ["engelli_uygun"] = kat <= 1 && t != "isyeri" ? 1 : 0,
                ["durum"] = (t == "k2" || t == "isyeri") ? "kuraya_hazir" : "insaatta",
            }, secenek: S);
        }

        // İşyeri kurası (çekilip onaylanır) ve planlanan 2+1 kurası
        var kura = app.Kaydet("kura", K(new
        {
            tarih_saat = Gun(-1, 5) + " 15:00:00", yer = "Kooperatif toplantı salonu",
            konut_tipi = "isyeri", noter = "Bursa 12. Noterliği", noter_yevmiye_no = "21877",
            dayanak_karar_id = KararId(ykTop[-4], 2),
            borc_toleransi = 1000, oncelik_alt_kurasi = 0,
            aciklama = "Tohum, salondaki üç ortağın söylediği ikişer haneli sayılar birleştirilerek belirlendi.",
        }), secenek: S);
        // The draw is run with a fixed seed string before it is approved. KuraOnayla is called
        // only after KuraCek on the same record.
        Sfk.KuraCek(app, kura, "482913");
        Sfk.KuraOnayla(app, kura);

        // The k2 draw is planned 20 days from today with zero debt tolerance and the priority
        // sub-draw enabled. It is saved but not drawn.
        app.Kaydet("kura", K(new
        {
            tarih_saat = Tr.TarihEkle(bugun, 20, "day") + " 14:00:00", yer = "Nilüfer Belediyesi Kültür Merkezi",
            konut_tipi = "k2", noter = "Bursa 12. Noterliği",
            dayanak_karar_id = KararId(ykTop[-1], 4),
            borc_toleransi = 0, oncelik_alt_kurasi = 1,
            aciklama = "Uygun hisse ve bölüm listeleri kuradan 15 gün önce ilan edilecek.",
        }), secenek: S);
        // Only ilk_kabul rows that exist in the table by now are touched. Each one is saved again
        // under its own id with a KoopBİS date six days after its own date.
        foreach (var h in app.Db.Satirlar("SELECT `id`, `tarih` FROM `ortaklik_hareketi` WHERE `tur` = 'ilk_kabul'"))
            app.Kaydet("ortaklik_hareketi", new Kayit { ["koopbis_durum"] = "girildi", ["koopbis_tarih"] = Tr.TarihEkle(h.Metin("tarih"), 6, "day") }, h.Id, secenek: S);

        // ---------- 15. Planlanan olağanüstü genel kurul ----------
        app.Kaydet("toplanti",
            K(new
            {
                tur = "olaganustu_gk", tarih_saat = Tr.TarihEkle(bugun, 24, "day") + " 14:00:00",
                yer = "Nilüfer Belediyesi Kültür Merkezi", oturum = "birinci",
                koopbis_durum = "gerekmiyor", portalda_yayinla = 1,
                gundem = "1. Açılış ve divan seçimi\n2. Peyzaj ve otopark ek işlerinin sözleşmeye eklenmesi\n" +
                         "3. Kura ve tahsis yönergesinin kabulü\n4. Dilek ve temenniler",
            }),
            kararlar: new[]
            {
                new Kayit {["madde_no"] = 1, ["konu"] = "Divan heyetinin seçimi", ["karar_turu"] = "secim"},
                new Kayit {["madde_no"] = 2, ["konu"] = "Peyzaj ve otopark ek işlerinin yüklenici sözleşmesine eklenmesi", ["karar_turu"] = "butce"},
                new Kayit {["madde_no"] = 3, ["konu"] = "Kura ve tahsis yönergesinin kabulü", ["karar_turu"] = "anasozlesme", ["gereken_cogunluk"] = "uc_te_iki"},
            }, secenek: S);

        // Toplantı ve madde numarasıyla toplanti_karar id'sini bulur.
        long KararId(long toplantiId, int madde)
            => app.Db.DegerTam("SELECT `id` FROM `toplanti_karar` WHERE `toplanti_id` = ? AND `madde_no` = ?", toplantiId, madde);

        // Records one bank collection for a share. The sender comes from the share's current owner
        // in ortakBilgi. If no entry matches, the sender name is an empty string and the IBAN is
        // null.
        void Tahsilat(long hid, decimal tutar, string tarih, string not = null)
        {
            var h = Sfk.Hisse(app, hid);
            var (gonderenAd, gonderenIban) = ortakBilgi.TryGetValue(h.Tam("ortak_id"), out var o) ? o : ("", (string)null);
            // About 15 percent of payments go through POS, and these never carry a sender IBAN.
            var pos = Demo.Olasilik(15);
            var k = new Kayit
            {
                ["tarih"] = tarih, ["hisse_id"] = hid, ["tutar"] = Sfk.Yuvarla(tutar, 2),
                ["odeme_yolu"] = pos ? "banka_pos" : "havale_eft",
                ["gonderen_ad"] = gonderenAd,
                ["gonderen_iban"] = pos ? null : gonderenIban,
                ["banka_aciklama"] = (not ?? h.Metin("odeme_kodu") + " " + Tr.TrBuyuk(Sfk.AyMetni(tarih[..7])) + " TAKSIT"),
            };
            // The reference is "POS" or "EFT", then the dashless date, then a random number drawn
            // between 100000 and 999999.
            k["banka_referans"] = (pos ? "POS" : "EFT") + tarih.Replace("-", "") + Demo.Sayi(100000, 999999).ToString(Inv);
            app.Kaydet("tahsilat", k, secenek: S);
        }
    }
}
