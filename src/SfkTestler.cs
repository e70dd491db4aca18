/*
 * Registers five behaviour tests with the given Davranis; each test body gets an app instance and
 * checks its results with app.Dogrula. The helpers at the top are shared by all tests. HisseAc
 * opens a member and a share for that member. HataVer turns a thrown validation or application
 * error into text, or returns null when nothing was thrown. Ay builds a yyyy-MM month string
 * relative to today. Most tests first save valid records, then save a deliberately incomplete or
 * conflicting record through HataVer and look for a key word in the message. Several steps read
 * rows that already exist in the database (approved draws, board decisions, progress reports,
 * contract settings) instead of creating them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace SeffafKoop
{
    /// <summary>
    /// Şeffaf Kooperatif davranış testleri.
    /// </summary>
    public static class SfkTestler
    {
        /// <summary>
        /// Invariant culture keeps the yyyy-MM month strings and the decimals printed in failure
        /// messages independent of the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Every Kaydet call in this file passes this same options value as its last argument.
        /// </summary>
        static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

        /// <summary>Verilen konut tipi ve katsayıyla ortak ve hisse kaydı açar.</summary>
        static (long ortak, long hisse) HisseAc(Uygulama app, string ad, string tip, decimal katsayi = 1.0m)
        {
            app.AyarYaz("sektor_toplam_konut", "500"); // oran aralık testlerinde sabit paydayla çalışılsın
            // The member is saved first because the share record refers to it through ortak_id;
            // both new ids are returned to the caller.
            var o = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = ad, ["kisi_turu"] = "gercek" }, null, null, S);
            var h = app.Kaydet("hisse", new Kayit { ["ortak_id"] = o, ["konut_tipi"] = tip, ["katsayi"] = katsayi }, null, null, S);
            return (o, h);
        }

        /// <summary>
        /// Runs the action and reports failure as text. A DogrulamaHatasi yields all its field
        /// messages joined with spaces, another Hata yields its Message, and null means the save
        /// succeeded. Exceptions of any other type are not caught here.
        /// </summary>
        static string HataVer(Action fn)
        {
            try { fn(); }
            catch (DogrulamaHatasi h) { return string.Join(" ", h.Hatalar.Values); }
            catch (Hata h) { return h.Message; }
            return null;
        }

        /// <summary>
        /// Moves to the first day of the current month before adding months, so the result depends
        /// only on the month. For example, on the 17th, AddDays(1 - 17) reaches the 1st, and fark =
        /// -1 then gives the previous month.
        /// </summary>
        static string Ay(int fark)
        {
            DateTime b = Saat.Bugun;
            DateTime d = b.AddDays(1 - b.Day).AddMonths(fark);
            return d.ToString("yyyy-MM", Inv);
        }

        /// <summary>
        /// Tests are registered in this order. Each lambda receives the app it runs against.
        /// </summary>
        public static void Kaydet(CY.Veri.Davranis d)
        {
            d.Test("Toplu borçlandırma katsayıyla dağıtır, mükerrer dönemi engeller, gecikme faizi gün esaslı hesaplanır", app =>
            {
                // Share of type dubleks with coefficient 1.25, so the katsayi distribution below
                // has a non-trivial multiplier.
                var (ortak, hisse) = HisseAc(app, "Test Katsayı Ortağı", "dubleks", 1.25m);
                // Two consecutive months, 40 and 41 months ahead; donem_bas and donem_bit are
                // their first days.
                string bas = Ay(40), bit = Ay(41);
                Kayit Parti() => new Kayit
                {
                    ["tur"] = "sermaye_payi", ["donem_bas"] = bas + "-01", ["donem_bit"] = bit + "-01",
                    ["vade_gunu"] = 5, ["dagitim"] = "katsayi", ["baz_tutar"] = 1000,
                    ["hedef"] = "konut_tipi", ["hedef_tipler"] = "dubleks", ["durum"] = "olusturuldu"
                };
                // Saving a batch in state olusturuldu is expected to create borc rows by itself;
                // only this share's rows for this batch are listed.
                long tah = app.Kaydet("tahakkuk", Parti(), null, null, S);
                var satirlar = app.Listele("borc", new Kosul { ["tahakkuk_id"] = tah, ["hisse_id"] = hisse });
                app.Dogrula(satirlar.Count == 2, "İki aylık parti 2 borç satırı üretmeli, bulunan: " + satirlar.Count);
                // 1000 × 1.25 = 1250, compared with a 0.01 tolerance rather than exact equality.
                app.Dogrula(Math.Abs(satirlar[0].Ondalik("tutar") - 1250m) < 0.01m, "Tutar baz × katsayı = 1.250 olmalı, bulunan: " + satirlar[0].Metin("tutar"));
                app.Dogrula(satirlar.Any(x => x.Metin("vade_tarihi") == bas + "-05"), "Vade, ayın 5. günü olmalı.");

                // The batch is built fresh by Parti() so the second save gets the same share,
                // period and type as the first. The only difference between the two runs is the
                // duplicate.
                string hata = HataVer(() => app.Kaydet("tahakkuk", Parti(), null, null, S));
                // Any error is not enough; the message must contain "Mükerrer" so that a different
                // validation failure does not pass the test.
                app.Dogrula(hata != null && hata.Contains("Mükerrer"), "Aynı hisse/dönem/tür ikinci kez borçlandırılmamalı. Mesaj: " + hata);

                // Gecikmiş borç + faiz: 35 gün, faiz yöntemine göre 365 ya da 30 gün esası
                string gecdon = Ay(-1);
                // Due date is 35 days before the last day of last month, so interest computed for
                // that month should count exactly 35 late days.
                string vadeGec = Tr.TarihEkle(Sfk.AySonuGunu(gecdon), -35);
                long b = app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "insaat_taksidi", ["aciklama"] = "Test gecikmiş taksit", ["donem"] = "2001-01",
                    ["tutar"] = 10000, ["vade_tarihi"] = vadeGec
                }, null, null, S);
                // FaizHesapla returns entries for many debts; only the one for b is taken, and fs
                // is null if b is missing.
                var fs = Sfk.FaizHesapla(app, gecdon).FirstOrDefault(s => s.Borc.Id == b);
                // Rate falls back to 2 when the sector setting is absent.
                decimal orani = app.SektorAyarOndalik("gecikme_oran", 2m);
                // kanuni_yillik divides the day count by 365; any other method value divides it by
                // 30.
                decimal payda = Cevir.Metin(app.SektorAyar("faiz_yontemi", "aylik_oran")) == "kanuni_yillik" ? 365m : 30m;
                // Worked example with rate 2 and the 30-day basis: 10000 × 2 / 100 = 200, then 200
                // × 35 / 30 = 233.33…, before Sfk.Yuvarla is applied.
                decimal beklenen = Sfk.Yuvarla(10000m * orani / 100m * 35m / payda);
                app.Dogrula(fs != null && Math.Abs(fs.Faiz - beklenen) < 0.01m && fs.Gun == 35,
                    "Faiz 10.000 × oran × 35 gün olmalı (" + beklenen.ToString(Inv) + "), bulunan: " + (fs == null ? "yok" : fs.Faiz.ToString(Inv)));
                // A gecikme_faizi row entered by hand must be refused; any error message counts
                // here.
                string hataF = HataVer(() => app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "gecikme_faizi", ["aciklama"] = "Elle faiz", ["tutar"] = 50, ["vade_tarihi"] = Tr.Bugun()
                }, null, null, S));
                app.Dogrula(hataF != null, "Faiz satırı elle yazılamamalı.");
            });

            d.Test("Tahsilat FIFO ile en eski borcu kapatır, artan avansa geçer, yeni borçta mahsup edilir; iptal geri alır; nakit kapalı", app =>
            {
                // Coefficient 1 keeps the amounts equal to the entered values.
                var (_, hisse) = HisseAc(app, "Test FIFO Ortağı", "k1", 1.0m);
                // Two debts of 1000 each; b1 has the earlier due date, so FIFO settles it first.
                long b1 = app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "insaat_taksidi", ["aciklama"] = "T1", ["donem"] = "2001-01",
                    ["tutar"] = 1000, ["vade_tarihi"] = "2001-01-10"
                }, null, null, S);
                long b2 = app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "insaat_taksidi", ["aciklama"] = "T2", ["donem"] = "2001-02",
                    ["tutar"] = 1000, ["vade_tarihi"] = "2001-02-10"
                }, null, null, S);

                // 1500 settles b1 in full (1000), and the remaining 500 goes to b2. t1 is kept so
                // the same payment can be cancelled later.
                long t1 = app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = hisse, ["tarih"] = Tr.Bugun(), ["tutar"] = 1500, ["odeme_yolu"] = "havale_eft" }, null, null, S);
                Kayit r1 = app.Bul("borc", b1), r2 = app.Bul("borc", b2);
                app.Dogrula(r1.Metin("durum") == "kapandi" && Math.Abs(r2.Ondalik("odenen") - 500m) < 0.01m && r2.Metin("durum") == "kismi",
                    "İlk borç kapanmalı, ikinciye 500 düşmeli. Bulunan: " + r1.Metin("durum") + " / " + r2.Metin("odenen"));

                // 800 closes the 500 still open on b2; the leftover 300 has no open debt and
                // should become advance balance.
                app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = hisse, ["tarih"] = Tr.Bugun(), ["tutar"] = 800, ["odeme_yolu"] = "banka_pos" }, null, null, S);
                app.Dogrula(Math.Abs(Sfk.Hisse(app, hisse).Ondalik("avans_bakiye") - 300m) < 0.01m,
                    "Artan 300 avansa geçmeli, bulunan: " + Sfk.Hisse(app, hisse).Metin("avans_bakiye"));

                // Yeni borçlanmada mahsup otomatik
                long b3 = app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "insaat_taksidi", ["aciklama"] = "T3", ["donem"] = "2001-03",
                    ["tutar"] = 1000, ["vade_tarihi"] = "2001-03-10"
                }, null, null, S);
                Kayit r3 = app.Bul("borc", b3);
                app.Dogrula(Math.Abs(r3.Ondalik("odenen") - 300m) < 0.01m && Math.Abs(Sfk.Hisse(app, hisse).Ondalik("avans_bakiye")) < 0.01m,
                    "Yeni borçta avans kendiliğinden mahsup edilmeli. Ödenen: " + r3.Metin("odenen"));

                // With cash payments disabled, the message must name "Nakit".
                string h1 = HataVer(() => app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = hisse, ["tarih"] = Tr.Bugun(), ["tutar"] = 100, ["odeme_yolu"] = "nakit" }, null, null, S));
                app.Dogrula(h1 != null && h1.Contains("Nakit"), "Nakit tahsilat izin kapalıyken engellenmeli.");

                // Update of t1 by id with iptal = 1 but no iptal_nedeni must be refused.
                string h2 = HataVer(() => app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1 }, t1, null, S));
                app.Dogrula(h2 != null, "Gerekçesiz iptal engellenmeli.");
                app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış hisseye kaydedildi" }, t1, null, S);
                // r1 and r2 are read again because the earlier records are snapshots taken before
                // the cancellation.
                r1 = app.Bul("borc", b1); r2 = app.Bul("borc", b2);
                // After removing the 1500 payment only the 800 one remains; re-applied FIFO gives
                // b1 800 (kismi) and b2 0 (acik).
                app.Dogrula(Math.Abs(r1.Ondalik("odenen") - 800m) < 0.01m && r1.Metin("durum") == "kismi"
                    && Math.Abs(r2.Ondalik("odenen")) < 0.01m && r2.Metin("durum") == "acik",
                    "İptal sonrası kalan 800 yeniden dağıtılmalı. Bulunan: " + r1.Metin("odenen") + " / " + r2.Metin("odenen"));
            });

            d.Test("Devirde YK kararı ve noter zorunlu; borç ve ödemeler hissede kalır, yalnızca sahip değişir", app =>
            {
                var (ortak, hisse) = HisseAc(app, "Test Devreden", "k1", 1.0m);
                // Receiving member for the transfer.
                long devralan = app.Kaydet("ortak", new Kayit { ["ad_soyad"] = "Test Devralan", ["kisi_turu"] = "gercek" }, null, null, S);
                // Builds a complete transfer record except for yk_karar_id. It is rebuilt on each
                // call, so changes made to one copy below do not leak into the next attempt.
                Kayit DevirKaydi() => new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "devir", ["tarih"] = Tr.Bugun(), ["devralan_id"] = devralan,
                    ["noter_adi"] = "Test Noterliği", ["noter_yevmiye_no"] = "123", ["noter_tarihi"] = Tr.Bugun()
                };
                // Future-dated 5000 debt, so the state at transfer is known: after the 2000
                // payment below, 3000 remains.
                app.Kaydet("borc", new Kayit
                {
                    ["hisse_id"] = hisse, ["tur"] = "insaat_taksidi", ["aciklama"] = "Gelecek taksit", ["donem"] = "2097-05",
                    ["tutar"] = 5000, ["vade_tarihi"] = "2097-05-10"
                }, null, null, S);
                app.Kaydet("tahsilat", new Kayit { ["hisse_id"] = hisse, ["tarih"] = Tr.Bugun(), ["tutar"] = 2000, ["odeme_yolu"] = "havale_eft" }, null, null, S);

                // No board decision is attached yet; the message must contain "karar".
                string h1 = HataVer(() => app.Kaydet("ortaklik_hareketi", DevirKaydi(), null, null, S));
                app.Dogrula(h1 != null && h1.Contains("karar"), "YK kararı olmadan devir engellenmeli. Mesaj: " + h1);

                // Board meeting with one agenda item voted 5-0-0, passed as the detail list in the
                // third argument.
                long top = app.Kaydet("toplanti", new Kayit { ["tur"] = "yonetim_kurulu", ["tarih_saat"] = Tr.Bugun() + " 10:00:00", ["katilan_uye"] = 5 },
                    null, new[] { new Kayit { ["madde_no"] = 1, ["konu"] = "Test devir onayı", ["karar_turu"] = "devir_onayi", ["kabul"] = 5, ["red"] = 0, ["cekimser"] = 0 } }, S);
                // The decision row created for that meeting is looked up by its meeting id.
                long karar = app.Db.DegerTam("SELECT `id` FROM `toplanti_karar` WHERE `toplanti_id` = ?", top);
                app.Dogrula(app.Bul("toplanti_karar", karar)?.Metin("sonuc") == "kabul", "Oylardan karar sonucu \"kabul\" hesaplanmalı.");

                // The decision is now attached but the notary record number is cleared, so the
                // only failure left is the notary check.
                var noterli = DevirKaydi();
                noterli["noter_yevmiye_no"] = null;
                noterli["yk_karar_id"] = karar;
                h1 = HataVer(() => app.Kaydet("ortaklik_hareketi", noterli, null, null, S));
                app.Dogrula(h1 != null && h1.Contains("noter"), "Noter bilgisi olmadan devir engellenmeli.");

                // Debt count before the transfer, compared afterwards to show no debt moved.
                long borcTop = app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `hisse_id` = ?", hisse);
                var r = DevirKaydi(); r["yk_karar_id"] = karar;
                long hr = app.Kaydet("ortaklik_hareketi", r, null, null, S);
                Kayit hisseSon = Sfk.Hisse(app, hisse);
                Kayit hareket = app.Bul("ortaklik_hareketi", hr);
                // Owner must switch to the receiving member, and the ownership date must be today.
                app.Dogrula(hisseSon.Tam("ortak_id") == devralan && hisseSon.Metin("sahiplik_tarihi") == Tr.Bugun(), "Hisse sahibi devralan olmalı.");
                // The transfer row must keep the paid (2000) and remaining (3000) amounts as they
                // stood at transfer time.
                app.Dogrula(hareket.Tam("devreden_id") == ortak && Math.Abs(hareket.Ondalik("anlik_odenen") - 2000m) < 0.01m && Math.Abs(hareket.Ondalik("anlik_kalan_borc") - 3000m) < 0.01m,
                    "Devir anındaki ödenen (2.000) ve kalan (3.000) saklanmalı.");
                app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `hisse_id` = ?", hisse) == borcTop && hareket.Metin("koopbis_durum") == "bekliyor",
                    "Borçlar hissede kalmalı, hareket KOOPBİS kuyruğuna girmeli.");

                // Changing ortak_id by updating the share itself must be refused; ownership
                // changes only through a transfer.
                string h2 = HataVer(() => app.Kaydet("hisse", new Kayit { ["ortak_id"] = ortak }, hisse, null, S));
                app.Dogrula(h2 != null, "Hisse sahibi kart üzerinden doğrudan değiştirilememeli.");
            });

            d.Test("Kura aynı tohumla yeniden üretilir, değiştirilen girdi yakalanır, borçlu hisse kuraya alınmaz; ödeme kodu Luhn denetimli", app =>
            {
                var hisseler = new[] { "H-0001", "H-0002", "H-0003", "H-0004", "H-0005" };
                var bolumler = new[] { "A-01-02", "A-01-03", "B-01-02", "B-01-03" };
                // k1 and k2 use identical inputs; k3 differs only in the last digit of the seed.
                Sfk.KuraSonucu k1 = Sfk.KuraHesapla(hisseler, bolumler, new[] { "H-0004" }, new[] { "B-01-03" }, "734512");
                Sfk.KuraSonucu k2 = Sfk.KuraHesapla(hisseler, bolumler, new[] { "H-0004" }, new[] { "B-01-03" }, "734512");
                Sfk.KuraSonucu k3 = Sfk.KuraHesapla(hisseler, bolumler, new[] { "H-0004" }, new[] { "B-01-03" }, "734513");
                app.Dogrula(k1.SonucHash == k2.SonucHash && k1.Eslesme.SequenceEqual(k2.Eslesme), "Aynı girdi ve tohum aynı sonucu vermeli.");
                app.Dogrula(k1.GirdiHash != k3.GirdiHash, "Farklı tohum farklı girdi özeti vermeli.");
                // Five shares and four units: every share gets an entry, and exactly one has no
                // unit.
                app.Dogrula(k1.Eslesme.Count == 5 && k1.Eslesme.Count(e => e.Bolum == null) == 1, "5 hisse / 4 bölümde 1 hisse yedek sıraya düşmeli.");
                var oncel = k1.Eslesme.FirstOrDefault(e => e.Hisse == "H-0004");
                // H-0004 is the priority share, and B-01-03 is the unit listed for it; it must get
                // that unit and be marked Oncelikli == 1.
                app.Dogrula(oncel != null && oncel.Bolum == "B-01-03" && oncel.Oncelikli == 1, "Öncelikli hisse engelliye uygun bölüme atanmalı.");

                // Arşivdeki onaylanmış demo kura: doğrulanabilir ve değiştirilemez
                Kayit kura = app.Db.Satir("SELECT * FROM `kura` WHERE `durum` = 'onaylandi' ORDER BY `id` ASC LIMIT 1");
                // The first approved draw already in the database must verify against its stored
                // inputs.
                app.Dogrula(kura != null && Sfk.KuraDogrula(kura), "Demo kurası kayıtlı girdilerle doğrulanmalı.");
                // An altered copy is checked so the stored row is not touched; changing the seed
                // must break verification.
                var kopya = kura.Kopya(); kopya["tohum"] = "111111";
                app.Dogrula(!Sfk.KuraDogrula(kopya), "Tohum değiştirilince doğrulama başarısız olmalı.");

                // Taslak kurada borçlu hisse aday olmamalı
                Kayit k2k = app.Db.Satir("SELECT * FROM `kura` WHERE `durum` = 'hazirlik' AND `konut_tipi` = 'k2' ORDER BY `id` ASC LIMIT 1");
                Sfk.KuraUygunlugu uy = Sfk.KuraGirdi(app, k2k);
                foreach (Kayit u in uy.Uygun)
                {
                    // Each eligible share's overdue amount may not exceed the draw's debt
                    // tolerance; 0.0001 absorbs decimal rounding.
                    app.Dogrula(Sfk.HisseOzet(app, u.Id).VadesiGecmis <= k2k.Ondalik("borc_toleransi") + 0.0001m,
                        u.Metin("hisse_no") + " borçlu olduğu hâlde kuraya alınmış.");
                }
                // Ordinal comparison makes the prefix check independent of culture.
                app.Dogrula(uy.Disarida.Any(x => x.Neden.StartsWith("Vadesi geçmiş", StringComparison.Ordinal)), "Borçlu hisseler \"kuraya alınmayanlar\" listesinde görünmeli.");

                bool degisti;
                // Either the save throws (unchanged), or it succeeds and the row read back from
                // the database must still verify.
                try { app.Kaydet("kura", new Kayit { ["tohum"] = "1" }, kura.Id, null, S); degisti = !Sfk.KuraDogrula(app.Db.Satir("SELECT * FROM `kura` WHERE `id` = ?", kura.Id)); }
                catch (Hata) { degisti = false; }
                app.Dogrula(!degisti, "Onaylanmış kuranın tohumu sonradan değiştirilememeli.");

                // Ödeme kodu Luhn ile denetlenir; bir hane değişince tutmaz
                string kod = Sfk.OdemeKodu(app, "H-0042");
                // Increments the last digit modulo 10 (for example 9 becomes 0). A single changed
                // digit always fails a Luhn check.
                string bozuk = kod.Substring(0, kod.Length - 1) + ((kod[kod.Length - 1] - '0' + 1) % 10).ToString(Inv);
                app.Dogrula(Sfk.OdemeKoduGecerli(kod) && !Sfk.OdemeKoduGecerli(bozuk), "Ödeme kodu Luhn kontrol hanesiyle doğrulanmalı: " + kod);
                // The code is embedded in bank-style text with hyphens as spaces and in lower
                // case; exactly one match, normalised back to kod, is expected.
                List<string> bulunan = Sfk.KodlariBul("HAVALE " + kod.Replace('-', ' ').ToLowerInvariant() + " MART TAKSIT");
                app.Dogrula(bulunan.Count == 1 && bulunan[0] == kod, "Banka açıklamasındaki ödeme kodu tanınmalı.");
            });

            d.Test("Hakediş fiziksel ilerlemeyi 5 puandan fazla aşınca gerekçe ister; onay eşiğini aşan harcama YK kararı ister", app =>
            {
                // Picks an existing accepted hakedis decision; DegerTam's result must be positive
                // for the test to proceed.
                long karar = app.Db.DegerTam("SELECT `id` FROM `toplanti_karar` WHERE `karar_turu` = 'hakedis_onayi' AND `sonuc` = 'kabul' ORDER BY `id` ASC LIMIT 1");
                decimal? ilerleme = Sfk.SonIlerleme(app);
                app.Dogrula(karar > 0 && ilerleme != null, "Demo verisinde onaylı hakediş kararı ve ilerleme raporu olmalı.");

                // Fiziksel ilerlemeyi aşan gerçek hakediş: gerekçesiz engellenir
                Func<Kayit> hakedis = () => new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["gider_turu"] = "yuklenici_hakedis", ["tedarikci"] = "Test Yüklenici",
                    ["matrah"] = 5000000, ["kdv_orani"] = 20, ["yk_karar_id"] = karar, ["durum"] = "onaylandi"
                };
                // Net amount 5,000,000 is expected to put the payment ratio more than 5 points
                // above physical progress.
                string h1 = HataVer(() => app.Kaydet("gider", hakedis(), null, null, S));
                app.Dogrula(h1 != null && h1.Contains("5 puandan"), "Fiziksel ilerlemeyi aşan hakediş gerekçesiz onaylanmamalı. Mesaj: " + h1);

                var ok = hakedis();
                ok["uyari_gerekcesi"] = "Kalıp ve demir malzemesi şantiyeye peşin teslim edildi; tutanak ekte.";
                long gid = app.Kaydet("gider", ok, null, null, S);
                Kayit gs = app.Bul("gider", gid);
                // With a reason given, the save succeeds but stores a warning, and the stored
                // ratio must exceed progress by more than 5.
                app.Dogrula(gs.Metin("kontrol_uyarisi").StartsWith("Fiziksel", StringComparison.Ordinal)
                    && gs.Ondalik("hakedis_orani") > gs.Ondalik("fiziksel_ilerleme") + 5m, "Kontrol uyarısı kayda yazılmalı.");
                app.Sil("gider", gid);

                // Onay eşiğini aşan harcama karar olmadan ödenmez
                string h2 = HataVer(() => app.Kaydet("gider", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["gider_turu"] = "iscilik_taseron", ["tedarikci"] = "Test Taşeron",
                    ["matrah"] = 2000000, ["kdv_orani"] = 0, ["durum"] = "odendi"
                }, null, null, S));
                // "eşi" matches both eşik and eşiği in the message; the expense is marked paid
                // without any yk_karar_id.
                app.Dogrula(h2 != null && h2.Contains("eşi"), "Onay eşiğini aşan harcama YK kararı olmadan ödenmemeli. Mesaj: " + h2);

                // Kümülatif hakediş sözleşme bedelini geçemez
                decimal bedel = app.SektorAyarOndalik("sozlesme_bedeli", 0m);
                // Net amount equal to the whole contract price, with no decision attached; the
                // message must mention the %110 ceiling.
                string h3 = HataVer(() => app.Kaydet("gider", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["gider_turu"] = "yuklenici_hakedis", ["tedarikci"] = "Test Yüklenici",
                    ["matrah"] = bedel, ["kdv_orani"] = 20, ["durum"] = "onay_bekliyor"
                }, null, null, S));
                app.Dogrula(h3 != null && h3.Contains("%110"), "Kümülatif hakediş sözleşme bedelinin %110'unu aşamamalı.");
            });
        }
    }
}
