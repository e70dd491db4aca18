using System.Text.Json;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

/// <summary>Şeffaf Kooperatif (SK-KURA-1) veri ve hesap çekirdeği:
/// dönem ay listesi üretimi, vadelendirme, hisselere borçlandırma partileri, borç ve tahsilat
/// kayıt kuralları ile gecikme faizi hesabı.</summary>
public static partial class Sfk
{
    public const string KuraSurum = "SK-KURA-1";

    /// <summary>"2026-06" biçimli geçerli dönem.</summary>
    public static bool AyGecerli(string? a) => a is not null && AyDeseni.IsMatch(a);
    private static string Ilk7(string s) => s.Length <= 7 ? s : s[..7];

    /// <summary>Dönem başı–dönem sonu arasındaki aylar (en çok 61 ay üretilir).</summary>
    public static List<string> AyListesi(string bas, string bit)
    {
        var liste = new List<string>();
        // An empty end falls back to the start, so a single-month period yields one entry. Only
        // the first 7 characters are used, so "2026-06-01" reads as "2026-06".
        string b0 = Ilk7(bas), b1 = Ilk7(bit.Length > 0 ? bit : bas);
        // An invalid month, or an end earlier than the start, returns an empty list rather than
        // throwing.
        if (!AyGecerli(b0) || !AyGecerli(b1) || string.CompareOrdinal(b1, b0) < 0)
            return liste;
        var d = new DateTime(int.Parse(b0[..4], Inv), int.Parse(b0[5..7], Inv), 1);
        // The comparison is an ordinal string compare on "yyyy-MM", which sorts chronologically.
        // The 61 cap lets TahakkukOnce detect an over-long period (more than 60 months) without
        // the list growing without limit.
        while (string.CompareOrdinal(d.ToString("yyyy-MM", Inv), b1) <= 0 && liste.Count < 61)
        {
            liste.Add(d.ToString("yyyy-MM", Inv));
            d = d.AddMonths(1);
        }
        return liste;
    }

    /// <summary>Dönem ayı + vade gününden vade tarihi (taksit dönemi 2026-06, vade günü 10 → 2026-06-10).</summary>
    public static string Vade(string ay, long gun) =>
        ay + "-" + Math.Max(1, Math.Min(28, gun)).ToString("00", Inv);

    /// <summary>Borçlandırma hedefine giren hisseler: konut tipine göre filtreleme.</summary>
    public static bool HedefUygun(Kayit t, Kayit h) =>
        t.Metin("hedef") != "konut_tipi" ||
        t.Metin("hedef_tipler").Split(',').Where(x => x.Length > 0 && x != "0").Contains(h.Metin("konut_tipi"));

    /// <summary>Hedefe uyan aktif hisseler, hisse numarasına göre.</summary>
    public static List<Kayit> HedefHisseler(Uygulama app, Kayit t) =>
        [.. app.Db.Satirlar("SELECT * FROM `hisse` WHERE `durum` IN (" + In(Aktif) + ") AND `ortak_id` IS NOT NULL ORDER BY `hisse_no` ASC")
            .Where(h => HedefUygun(t, h))];

    /// <summary>Hisse bazlı aylık borçlandırma planı. Mükerrer borçlandırmalar (aynı hisse + tür + dönem) planda işaretlenir.</summary>
    public static PartiPlani PartiPlan(Uygulama app, Kayit t, List<Kayit>? hisseler = null)
    {
        string bas = t.Metin("donem_bas"), bit = t.Metin("donem_bit");
        List<string> aylar = AyListesi(bas, bit.Length > 0 ? bit : bas);
        int n = aylar.Count;
        bool verildi = hisseler is not null;
        List<Kayit> hl = hisseler ?? HedefHisseler(app, t);
        string dagitim = t.MetinVeyaNull("dagitim") ?? "katsayi";
        decimal baz = Yuvarla(t.Ondalik("baz_tutar"));
        decimal ktop = hl.Sum(h => h.Ondalik("katsayi"));
        var satirlar = new List<PlanSatiri>();

        if (dagitim == "toplam_tutar_katsayi")
        {
            decimal tutar = Yuvarla(t.Ondalik("toplam_tutar"));
            // When the caller supplies the hisse list, the coefficient total stored with the batch
            // is used instead of the sum over that list. Shares are then computed against the full
            // batch, and the rounding correction below is skipped.
            if (verildi && !t.Bos("katsayi_toplami")) ktop = t.Ondalik("katsayi_toplami");
            var pay = new Dictionary<long, decimal>();
            var sira = new List<long>();
            foreach (var h in hl)
            {
                // With a zero or negative coefficient total every share is 0, and PartiUret then
                // writes no rows for those months.
                pay[h.Id] = ktop > 0 ? Yuvarla(tutar * h.Ondalik("katsayi") / ktop) : 0m;
                sira.Add(h.Id);
            }
            // Yuvarlama farkı en büyük paya eklenir; hisseler dışarıdan verildiğinde uygulanmaz.
            if (pay.Count > 0 && !verildi)
            {
                // The rounded shares can differ from the requested total by a few kuruş. The
                // difference goes to the first hisse in hisse_no order that holds the largest
                // share, so the batch total matches toplam_tutar.
                decimal fark = Yuvarla(tutar - pay.Values.Sum());
                if (Math.Abs(fark) > 0.001m)
                {
                    decimal enb = pay.Values.Max();
                    long hid = sira.First(id => pay[id] == enb);
                    pay[hid] = Yuvarla(pay[hid] + fark);
                }
            }
            foreach (var h in hl)
            {
                var pt = pay[h.Id];
                // Each month gets the rounded share pt / n; the last month takes pt - par*(n-1) so
                // the months sum exactly to pt. Example: pt 100, n 3 gives 33.33, 33.33 and 33.34.
                // Where rounding up would leave the last month negative, the share is cut instead.
                var par = n > 0 ? Yuvarla(pt / n) : 0m;
                if (par * (n - 1) > pt) par = Math.Round(pt / n, 2, MidpointRounding.ToZero);
                var tutarlar = new List<(string, decimal)>();
                for (int i = 0; i < n; i++) tutarlar.Add((aylar[i], i == n - 1 ? Yuvarla(pt - par * (n - 1)) : par));
                satirlar.Add(new PlanSatiri { Hisse = h, Tutarlar = tutarlar, Toplam = n > 0 ? pt : 0 });
            }
        }
        else
        {
            foreach (var h in hl)
            {
                // "esit" gives every hisse the base amount. The default, "katsayi", scales it by
                // the coefficient, for example base 1000 × 1.25 gives 1250 a month.
                decimal aylik = dagitim == "esit" ? baz : Yuvarla(baz * h.Ondalik("katsayi"));
                satirlar.Add(new PlanSatiri { Hisse = h,
                    Tutarlar = aylar.Select(a => (a, aylik)).ToList(), Toplam = Yuvarla(aylik * n) });
            }
        }

        // Mükerrer kontrolü
        var mukerrer = new List<string>();
        // Duplicate checking runs only when the plan is built from the database targets, and never
        // for gecikme_faizi or diger, because those types may legitimately repeat within a period.
        if (!verildi && n > 0 && satirlar.Count > 0 && t.Metin("tur") is not ("gecikme_faizi" or "diger"))
        {
            var arglar = new List<object?> { t.Metin("tur") }; arglar.AddRange(aylar);
            var isaret = string.Join(",", aylar.Select(_ => "?"));
            // The key is "hisse_id|donem", for example "42|2026-06". It matches a plan row only
            // when both the hisse and the month already carry a non-cancelled debt of this type.
            var mevcut = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in app.Db.Satirlar(
                "SELECT `hisse_id`, `donem` FROM `borc` WHERE `tur` = ? AND `durum` <> 'iptal' AND `donem` IN (" + isaret + ")", arglar))
                mevcut.Add(b.Tam("hisse_id").ToString(Inv) + "|" + b.Metin("donem"));
            foreach (var s in satirlar)
                foreach (var a in aylar)
                    if (mevcut.Contains(s.Hisse.Id.ToString(Inv) + "|" + a)) { s.Mukerrer.Add(a); mukerrer.Add(s.Hisse.Metin("hisse_no") + " " + a); }
        }

        return new PartiPlani(aylar, n, satirlar, mukerrer, Yuvarla(satirlar.Sum(s => s.Toplam)),
            Math.Round(ktop, 3, MidpointRounding.AwayFromZero));
    }

    /// <summary>Partinin plandaki borç satırlarını yazar, hisselerin dağıtımını yeniler ve parti özetini günceller.
    /// Mükerrer dönem varsa ya da hedefe uyan hisse yoksa hata verir.</summary>
    /// <param name="app">Uygulama nesnesi.</param>
    /// <param name="t">Tahakkuk (parti) kaydı.</param>
    /// <returns>Yazılan borç satırı sayısı.</returns>
    public static int PartiUret(Uygulama app, Kayit t)
    {
        var plan = PartiPlan(app, t);
        // All duplicates block the whole batch. Only the first 8 are listed in the message to keep
        // it readable.
        if (plan.Mukerrer.Count > 0)
            throw new Hata("Mükerrer borçlandırma: " +
                string.Join(", ", plan.Mukerrer.Take(8)) + (plan.Mukerrer.Count > 8 ? " …" : "") +
                " dönemleri için bu türde borç zaten var. Önizlemede kırmızı satırları kontrol edin.");
        if (plan.Satirlar.Count == 0) throw new Hata("Hedefe uyan aktif hisse bulunamadı.");
        string etiket = Etiket(BorcTurleri, t["tur"], "Borç");
        int adet = 0;
        decimal toplam = 0;
        // All borc rows are written inside one Ic block marked "toplu". Saves are silent and skip
        // auditing, and BorcSonra skips the per-debt warning check while this flag is set.
        Ic(() =>
        {
            foreach (var s in plan.Satirlar)
            {
                int taksit = 0;
                foreach (var (ay, tutar) in s.Tutarlar)
                {
                    taksit++;
                    // Months with a zero or negative amount are skipped but still advance taksit,
                    // so installment numbers stay aligned with month positions.
                    if (tutar <= 0) continue; // kurus atlamasi partide bos birakilan aylari "borcsuz" gorunturur
                    app.Kaydet("borc", new Kayit
                    {
                        ["tahakkuk_id"] = t.Id, ["hisse_id"] = s.Hisse.Id, ["tur"] = t.Metin("tur"),
                        ["donem"] = ay, ["taksit_no"] = taksit,
                        ["aciklama"] = etiket + " " + AyMetni(ay) + (plan.Taksit > 1 ? $" ({taksit}/{plan.Taksit})" : ""),
                        ["tutar"] = tutar, ["vade_tarihi"] = Vade(ay, t.Tam("vade_gunu")),
                    }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                    adet++;
                    toplam += tutar;
                }
            }
        }, "toplu");
        // Distribution runs once per hisse after all rows exist, rather than once per row.
        foreach (var s in plan.Satirlar) Dagit(app, s.Hisse.Id);
        app.Db.Guncelle("tahakkuk", new Kayit
            { ["borc_sayisi"] = adet, ["olusan_toplam"] = Yuvarla(toplam), ["katsayi_toplami"] = plan.KatsayiToplami }, t.Id);
        return adet;
    }

    /// <summary>Partinin borçlarından ödemesi olmayanları iptal eder; ödemesi olanlar iptal edilmez ve bildirilir.</summary>
    public static void PartiIptal(Uygulama app, Kayit t)
    {
        long tid = t.Id;
        var db = app.Db;
        var odemeli = db.Satirlar("SELECT b.`donem`, h.`hisse_no` FROM `borc` b JOIN `hisse` h ON h.`id` = b.`hisse_id` "
            + "WHERE b.`tahakkuk_id` = ? AND b.`durum` <> 'iptal' AND b.`odenen` > 0.004", tid);
        var hisseler = db.KolonTam("SELECT DISTINCT `hisse_id` FROM `borc` WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal'", tid);
        // The parent debts are collected before the UPDATE, because afterwards these rows are no
        // longer non-cancelled and could not be found.
        var analar = db.KolonTam("SELECT DISTINCT `ana_borc_id` FROM `borc` WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal' AND `ana_borc_id` IS NOT NULL AND COALESCE(`odenen`,0) <= 0.004", tid);
        // Rows with any payment above half a kuruş stay active. The 0.004 threshold treats
        // sub-kuruş residues as unpaid.
        db.Sorgu("UPDATE `borc` SET `durum` = 'iptal' WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal' AND COALESCE(`odenen`, 0) <= 0.004", tid);
        foreach (long ana in analar)          // o ana borcun faizi için kalan son partinin tarihi
        {
            // The parent's last interest date is reset to the latest remaining interest row's due
            // date, or cleared when none remain. This lets the next interest run cover the
            // cancelled period again.
            string son = db.DegerMetin("SELECT MAX(`vade_tarihi`) FROM `borc` WHERE `ana_borc_id` = ? AND `durum` <> 'iptal'", ana);
            db.Guncelle("borc", new Kayit { ["son_faiz_tarihi"] = string.IsNullOrEmpty(son) ? null : son }, ana);
        }
        foreach (long hid in hisseler) Dagit(app, hid);
        // The summary is recomputed from the rows that remain, so it reflects any paid rows that
        // could not be cancelled.
        long kalan = db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal'", tid);
        db.Guncelle("tahakkuk", new Kayit { ["borc_sayisi"] = kalan,
            ["olusan_toplam"] = Yuvarla(db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `borc` WHERE `tahakkuk_id` = ? AND `durum` <> 'iptal'", tid)) }, tid);
        if (odemeli.Count > 0)
            app.Bildir("uyari", $"{odemeli.Count} borç satırında ödeme bulunduğu için iptal edilmedi: " +
                string.Join(", ", odemeli.Take(10).Select(r => $"{r.Metin("hisse_no")} {r.Metin("donem")}")) + (odemeli.Count > 10 ? " …" : "") + ".");
    }

    /// <summary>e ve y metin olarak aynıysa ya da sayısal farkları eşikten küçükse <see langword="true" /> döner.</summary>
    /// <param name="e">Karşılaştırılacak olan ilk değer.</param>
    /// <param name="y">Karşılaştırılacak olan ikinci değer.</param>
    /// <param name="esik">Karşılaştırmada kabul edilen fark sınırı.</param>
    public static bool AyniDeger(object? e, object? y, decimal esik = 0.001m) =>
        Cevir.Metin(e) == Cevir.Metin(y) || (Cevir.SayisalMi(e) && Cevir.SayisalMi(y) && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < esik);
    /// <summary>Parti kaydedilmeden önce dönemi ve vade gününü düzeltir, durum geçişlerini ve tutarları denetler.</summary>
    /// <param name="t">Kaydedilecek parti kaydı.</param>
    /// <param name="eski">Varsa önceki kayıt.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static Kayit TahakkukOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Dönem tarihleri ay başına çekilir.
        foreach (string a in new[] { "donem_bas", "donem_bit" })
            if (!t.Bos(a)) t[a] = Ilk7(t.Metin(a)) + "-01";
        // A missing end defaults to the start, making the batch a single month.
        if (t.Bos("donem_bit")) t["donem_bit"] = t["donem_bas"];
        if (!t.Bos("donem_bas") && string.CompareOrdinal(t.Metin("donem_bit"), t.Metin("donem_bas")) < 0)
            throw new Hata("Dönem sonu, dönem başından önce olamaz.");
        List<string> aylar = AyListesi(t.Metin("donem_bas"), t.Metin("donem_bit"));
        // AyListesi stops at 61, so 61 here means the period exceeds 60 months.
        if (aylar.Count > 60) throw new Hata("Bir partide en fazla 60 ay borçlandırılabilir.");
        t["taksit_sayisi"] = aylar.Count;
        long gun = t.Tam("vade_gunu");
        // A zero due day defaults to 10. The day is kept within 1–28 so it exists in every month,
        // including February.
        t["vade_gunu"] = Math.Max(1, Math.Min(28, gun != 0 ? gun : 10));
        bool faiz = t.Metin("tur") == "gecikme_faizi";
        // Interest batches can be created only while the "faiz" flag is set. Editing an existing
        // interest batch is still allowed.
        if (faiz && !Bayrak("faiz") && eski?.Metin("tur") != "gecikme_faizi")
            throw new Hata("Gecikme faizi partisi Toplu borçlandırma › Ay sonu gecikme faizi ekranından oluşturulur.");
        if (!faiz && t.Metin("dagitim") == "elle")
            throw new Hata("\"Satır satır\" dağıtım yalnızca gecikme faizi partilerinde kullanılır; katsayı, eşit ya da toplam tutar yöntemini seçin.");
        if (eski is not null)
        {
            if (eski.Metin("durum") == "iptal" && t.Metin("durum") != "iptal")
                throw new Hata("İptal edilen parti yeniden açılamaz; yeni parti oluşturun.");
            if (eski.Metin("durum") == "olusturuldu")   // borçlar üretilmişken taslağa dönüş olmaz; hesap alanları kilitli
            {
                if (t.Metin("durum") == "taslak")
                    throw new Hata("Borçları oluşturulmuş parti taslağa döndürülemez; gerekirse iptal edin.");
                // Once debts exist, the fields that drove their calculation are frozen. Numeric
                // fields are compared with a 0.001 tolerance, so changes that are only a matter of
                // representation still pass.
                foreach (var a in new[] { "tur", "donem_bas", "donem_bit", "vade_gunu", "dagitim", "baz_tutar", "toplam_tutar", "hedef", "hedef_tipler" })
                    if (!AyniDeger(eski[a], t[a], 0.001m))
                        throw new Hata("Borçları oluşturulmuş partinin hesap alanları değiştirilemez; partiyi iptal edip yeniden oluşturun.");
            }
        }
        else if (!Bayrak("faiz"))
        {
            // New batches start with empty summary fields. Under the "faiz" flag the caller's
            // values are kept.
            t["borc_sayisi"] = 0; t["olusan_toplam"] = 0; t["katsayi_toplami"] = null;
        }
        // Amount and period are required only on the draft-to-created transition, the same
        // condition under which TahakkukSonra generates debts.
        if (!faiz && t.Metin("durum") == "olusturuldu" && (eski is null || eski.Metin("durum") == "taslak"))
        {
            if (aylar.Count == 0) throw new Hata("Borçlandırma dönemi seçilmelidir.");
            decimal tutar = t.Metin("dagitim") == "toplam_tutar_katsayi" ? t.Ondalik("toplam_tutar") : t.Ondalik("baz_tutar");
            if (tutar <= 0) throw new Hata("Borçlandırma tutarı girilmelidir (baz tutar ya da dağıtılacak toplam tutar).");
        }
        return t;
    }

    /// <summary>Parti oluşturulduğunda borçlarını üretir, iptal edildiğinde borçlarını iptal eder.</summary>
    /// <param name="t">Kaydedilen parti kaydı.</param>
    /// <param name="eski">Varsa önceki kayıt.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static void TahakkukSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        if (t.Metin("tur") != "gecikme_faizi" && t.Metin("durum") == "olusturuldu" && (eski is null || eski.Metin("durum") == "taslak"))
            PartiUret(app, t);
        if (t.Metin("durum") == "iptal" && eski is not null && eski.Metin("durum") != "iptal")
            PartiIptal(app, t);
    }

    /// <summary>Borç satırları oluşmuş partinin silinmesini engeller.</summary>
    /// <param name="t">Silinecek parti kaydı.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static void TahakkukSilOnce(Kayit t, Uygulama app)
    {
        // The delete is blocked when the status is created, or when any borc row references the
        // batch, including cancelled ones.
        if (t.Metin("durum") == "olusturuldu" || app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ?", t.Id) > 0)
            throw new Hata("Borç satırları oluşmuş parti silinemez; durumunu \"İptal\" yapın.");
    }

    /// <summary>Borç kaydedilmeden önce hisse, ödenen tutar, dönem ve durum alanlarını düzeltir; mükerrer borcu engeller.</summary>
    /// <param name="b">Kaydedilecek borç kaydı.</param>
    /// <param name="eski">Varsa önceki borç kaydı.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static Kayit BorcOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        Kayit hisse = Hisse(app, b.Tam("hisse_id")) ?? throw new Hata("Hisse bulunamadı.");
        if (eski is not null)
        {
            if (eski.Tam("hisse_id") != b.Tam("hisse_id"))
                throw new Hata("Borç başka hisseye taşınamaz; iptal edip doğru hisseye yeni borç yazın.");
            // The paid amount is never taken from the form. It keeps the stored value, which only
            // distribution changes.
            b["odenen"] = eski.Ondalik("odenen");
            if (b.Metin("durum") != "iptal" && b.Ondalik("tutar") + 0.004m < b.Ondalik("odenen")) throw new Hata(
                "Tutar, bu borca dağıtılmış ödemeden (" + Tr.ParaBicim(b["odenen"]) + ") küçük olamaz.");
        }
        else
        {
            b["ortak_id"] = hisse.Bos("ortak_id") ? null : hisse["ortak_id"];
            b["odenen"] = 0m; b["son_faiz_tarihi"] = null;
            if (!Bayrak("faiz")) b["ana_borc_id"] = null;
            if (b.Metin("tur") == "gecikme_faizi" && !Bayrak("faiz"))
                throw new Hata("Gecikme faizi satırları Toplu borçlandırma › Ay sonu gecikme faizi ekranından yazılır.");
        }
        if (!AyGecerli(b.Metin("donem")) && !b.Bos("vade_tarihi")) b["donem"] = Ilk7(b.Metin("vade_tarihi"));
        if (b.Metin("durum") != "iptal")
        {
            decimal odenen = b.Ondalik("odenen"), tutar = b.Ondalik("tutar");
            // The status is derived from the paid amount with a half-kuruş tolerance: 0 is acik,
            // full is kapandi, anything between is kismi.
            b["durum"] = odenen <= 0.004m ? "acik" : odenen >= tutar - 0.004m ? "kapandi" : "kismi";
            if (b.Metin("tur") is not ("gecikme_faizi" or "diger") && !b.Bos("donem") &&
                app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `hisse_id` = ? AND `tur` = ? AND `donem` = ? "
                    + "AND `durum` <> 'iptal' AND `id` <> ?", b.Tam("hisse_id"), b.Metin("tur"), b.Metin("donem"), eski?.Id ?? 0) > 0)
                throw new Hata("Mükerrer borç: " + hisse.Metin("hisse_no") + " hissesine " + b.Metin("donem") + " dönemi için \"" + Etiket(BorcTurleri, b["tur"]) + "\" zaten yazılmış.");
        }
        return b;
    }

    /// <summary>Borç kaydedildikten sonra hissenin ödeme dağıtımını yeniler; toplu işlem dışında ihtar ödeme kontrolünü yapar.</summary>
    /// <param name="b">Kaydedilen borç kaydı.</param>
    /// <param name="eski">Varsa önceki borç kaydı.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static void BorcSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        Dagit(app, b.Tam("hisse_id"));
        if (!Bayrak("toplu")) IhtarOdemeKontrol(app, b.Tam("hisse_id"));
    }

    /// <summary>Tahsilat kaydedilmeden önce ödeme yolunu, nakit izni ve dayanak kararı, mükerrer banka satırını ve iptal kurallarını denetler.</summary>
    /// <param name="t">Kaydedilecek tahsilat kaydı.</param>
    /// <param name="eski">Varsa önceki tahsilat kaydı.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        Kayit hisseBilgisi = Hisse(app, t.Tam("hisse_id")) ?? throw new Hata("Hisse bulunamadı.");
        string yol = t.MetinVeyaNull("odeme_yolu") ?? "havale_eft";
        // Refund-offset collections can be entered only under the "ic" flag, but existing ones may
        // be edited.
        if (yol == "iade_mahsup" && !Bayrak("ic") && eski?.Metin("odeme_yolu") != "iade_mahsup")
            throw new Hata("İade mahsubu kayıtları çıkış/ihraç hareketiyle kendiliğinden oluşur.");
        if (yol == "nakit")
        {
            // Nakit tahsilat: ayarlardan izin verilmiş olmalı ve dayanak YK kararı seçilmelidir
            if (eski?.Metin("odeme_yolu") != "nakit")
            {
                if (!app.SektorAyarBool("nakit_tahsilat_izinli"))
                    throw new Hata("Nakit tahsilat kapalı: yapı kooperatiflerinde ortak ödemeleri banka aracılığıyla alınır. Zorunlu bir durumda Ayarlar'dan nakit tahsilata izin verip dayanak YK kararını seçin.");
                if (t.Bos("nakit_karar_id")) throw new Hata("Nakit tahsilat için dayanak YK kararı seçilmelidir.");
            }
        }
        if (eski is null)
        {
            if (t.Bos("odeyen_id")) t["odeyen_id"] = hisseBilgisi.Bos("ortak_id") ? null : hisseBilgisi["ortak_id"];
            t["dagitim_dokumu"] = null; t["avansa_aktarilan"] = 0m;
            // tekil_anahtar identifies a bank statement line. A repeat would record the same
            // payment twice.
            if (!t.Bos("tekil_anahtar") && app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `tekil_anahtar` = ?", t.Metin("tekil_anahtar")) > 0)
                throw new Hata("Bu banka satırı daha önce tahsilata dönüştürülmüş (mükerrer ekstre satırı).");
        }
        else if (!eski.Bos("iptal") && t.Bos("iptal")) throw new Hata("İptal edilen tahsilat geri alınamaz; yeni tahsilat girin.");
        if (!t.Bos("iptal") && Metin(t["iptal_nedeni"]).Length == 0) throw new Hata("Tahsilat iptalinde iptal nedeni yazılmalıdır.");
        return t;
    }

    /// <summary>Tahsilat kaydedildikten sonra hissenin (hisse değiştiyse eski hissenin de) dağıtımını yeniler ve ihtar ödeme kontrolünü yapar.</summary>
    /// <param name="t">Kaydedilen tahsilat kaydı.</param>
    /// <param name="eski">Varsa önceki tahsilat kaydı.</param>
    /// <param name="app">Uygulama nesnesi.</param>
    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        Dagit(app, t.Tam("hisse_id"));
        // When the collection moves to another hisse, the old hisse's distribution is recomputed
        // too, so the payment is released there.
        if (eski is not null && eski.Tam("hisse_id") != t.Tam("hisse_id")) Dagit(app, eski.Tam("hisse_id"));
        IhtarOdemeKontrol(app, t.Tam("hisse_id"));
    }

    /// <summary>Tahsilatın dağıtım dökümünü çözer ve dağıtılan borçları tutarlarıyla döner.</summary>
    /// <param name="app">Borçları getiren uygulama nesnesi.</param>
    /// <param name="t">Dağıtım dökümünü taşıyan tahsilat kaydı.</param>
    /// <returns>Borç kaydı ve dağıtılan tutar çiftleri.</returns>
    public static List<(Kayit Borc, decimal Dusen)> DagitimDokumu(Uygulama app, Kayit t)
    {
        var sonuc = new List<(Kayit, decimal)>();
        string json = t.Metin("dagitim_dokumu");
        if (json.Length == 0) return sonuc;
        try
        {
            using var dok = JsonDocument.Parse(json);
            if (dok.RootElement.ValueKind != JsonValueKind.Array) return sonuc;
            foreach (var e in dok.RootElement.EnumerateArray())
            {
                // Each entry is expected as [borc_id, amount]. Malformed entries are skipped, and
                // a missing amount counts as 0. Invalid JSON as a whole yields an empty list.
                if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() < 1) continue;
                long bid = e[0].ValueKind == JsonValueKind.Number && e[0].TryGetInt64(out long v) ? v : 0;
                var b = app.Db.Satir("SELECT * FROM `borc` WHERE `id` = ?", bid);
                if (b is not null) sonuc.Add((b, e.GetArrayLength() > 1 && e[1].ValueKind == JsonValueKind.Number && e[1].TryGetDecimal(out decimal d) ? d : 0m));
            }
        }
        catch (JsonException) { }
        return sonuc;
    }

    /// <summary>Verilen ayın son gününü "yyyy-MM-dd" biçiminde döner.</summary>
    /// <param name="ay">"yyyy-MM" biçimli ay.</param>
    public static string AySonuGunu(string ay)
    {
        var d = new DateTime(int.Parse(ay[..4], Inv), int.Parse(ay[5..7], Inv), 1);
        return d.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Verilen ay için borçların aylık faizlerini hesaplar ve <see cref="FaizSatiri"/> listesi olarak döndürür.</summary>
    /// <param name="app">Uygulama nesnesi.</param>
    /// <param name="ay">Hesaplanacak ay.</param>
    public static List<FaizSatiri> FaizHesapla(Uygulama app, string ay)
    {
        var liste = new List<FaizSatiri>();
        if (!AyGecerli(ay)) return liste;
        string ayson = AySonuGunu(ay);
        int tolerans = (int)app.SektorAyarTam("gecikme_tolerans_gun", 5);
        decimal oran = app.SektorAyarOndalik("gecikme_oran", 2m);
        decimal payda = Cevir.Metin(app.SektorAyar("faiz_yontemi", "aylik_oran")) == "kanuni_yillik" ? 365m : 30m;
        foreach (var b in app.Db.Satirlar("SELECT b.*, h.`hisse_no` FROM `borc` b JOIN `hisse` h ON h.`id` = b.`hisse_id` "
            + "WHERE b.`tur` IN (" + In(Anapara) + ") AND b.`durum` IN ('acik','kismi') AND b.`vade_tarihi` < ? "
            + "ORDER BY h.`hisse_no` ASC, b.`vade_tarihi` ASC", Tr.TarihEkle(ayson, -tolerans, "day")))
        {
            string vade = b.Metin("vade_tarihi"), son = b.Metin("son_faiz_tarihi");
            // Interest starts from the later of the due date and the last interest date, so a
            // period already charged is not charged again.
            string bas = string.CompareOrdinal(vade, son) >= 0 ? vade : son;
            int gun = Tr.GunFarki(bas, ayson);
            decimal bakiye = Yuvarla(b.Ondalik("tutar") - b.Ondalik("odenen"));
            if (gun <= 0 || bakiye <= 0.004m) continue;
            // Monthly mode divides by 30; the statutory yearly mode divides by 365. Example:
            // balance 1000, rate 2, 15 days, monthly gives 1000 × 0.02 × 15 / 30 = 10.00.
            decimal tutar = Yuvarla(bakiye * oran / 100m * gun / payda);
            // Amounts below one kuruş are dropped.
            if (tutar < 0.01m) continue;
            liste.Add(new FaizSatiri(b, bas, gun, bakiye, tutar, ayson));
        }
        return liste;
    }
}
