/*
 * Builds three printed documents on a BelgeYazici: a per-share account statement, a payment
 * receipt, and a lottery (kura) document that is either a pre-draw announcement list or a
 * post-draw record. Each method reads the passed record and related database rows through app,
 * formats dates and amounts with Tr helpers, and escapes user-entered text through K before
 * placing it in boxes, tables and notes. The statement merges debts and payments into one
 * date-ordered timeline with a running balance, then splits it by ownership start date and by
 * today's date. The methods share no state apart from the private helpers K and Bol.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

/// <summary>Resmî yazı ve çıktı yüzeyleri.</summary>
public static class SfkBelgeler
{
    /// <summary>Kullanıcı metnini belge söz dizimine (CY.Belge) göre kaçışlar. Belge üreticileri bunun
    /// üzerinden geçirir; bu olmadan `veli#veri` gibi bir parola/ad `veli\#veri` diye basılabilirdi.</summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? "");

    /// <summary>32 karakterden uzun onaltılık özet değerini görünür biçimde böler; denetim kimliklerini
    /// basımda gizlemez.</summary>
    private static string Bol(string h) => h.Length <= 32 ? h : h[..32] + "\n" + h[32..];

    // === Hesap ekstresi (hisse bazlı) =========================================

    public static void HesapEkstresi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // hid keys every query below, and bugun is the date string that entry dates are compared
        // against, ordinally, to separate future installments.
        long hid = kayit.Id;
        string bugun = Tr.Bugun();
        // The summary figures come from Sfk.HisseOzet, not from the rows listed below, so the
        // summary box and the table balances are produced by different code.
        var oz = Sfk.HisseOzet(app, hid);
        // When gizle is set, the transfer chain hides the names of previous owners (see the local
        // OrtakAdi).
        bool gizle = Sfk.PortalMu(app);
        // sahip is null for a share with no owner; the header then shows the placeholder name and
        // passes null to Sfk.Maske.
        var sahip = kayit.Bos("ortak_id") ? null : app.Db.Satir("SELECT * FROM `ortak` WHERE `id` = ?", kayit.Tam("ortak_id"));
        // Trim strips spaces and middle dots from both ends, so a missing half leaves no stray
        // separator. With name "X" and no IBAN, "X · " becomes "X"; with both empty, banka is ""
        // and the box prints a dash.
        string banka = (Sfk.Metin(app.SektorAyar("banka_adi", "")) + " · " + Sfk.Metin(app.SektorAyar("banka_iban", ""))).Trim(' ', '·');
        // An empty sinir means no ownership split: every non-future entry lands in the current
        // period.
        string sinir = kayit.Metin("sahiplik_tarihi");

        // Hesap hareketleri bölümlenir: önceki sahip dönemi (sahiplik_tarihi öncesi), mevcut dönem ve planlı taksitler.
        var hareketler = new List<EkstreSatiri>();
        // Cancelled debts are left out. Each debt becomes a Tur 0 entry with its amount in Borc
        // and its unpaid remainder (tutar − odenen) in Kalan. The description falls back to the
        // debt type label.
        foreach (var satir in app.Db.Satirlar("SELECT * FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal' ORDER BY `vade_tarihi` ASC, `id` ASC", hid))
            hareketler.Add(new EkstreSatiri(satir.Metin("vade_tarihi"), 0, satir.Bos("aciklama") ? Sfk.Etiket(Sfk.BorcTurleri, satir["tur"]) : satir.Metin("aciklama"), satir.Ondalik("tutar"), 0m, satir.Ondalik("tutar") - satir.Ondalik("odenen")));
        // Payments with iptal NULL or 0 become Tur 1 entries with the amount in Alacak. The label
        // adds a refund-offset note, or else the bank reference; the offset note takes precedence.
        foreach (var satir in app.Db.Satirlar("SELECT * FROM `tahsilat` WHERE `hisse_id` = ? AND COALESCE(`iptal`,0) = 0 ORDER BY `tarih` ASC, `id` ASC", hid))
            hareketler.Add(new EkstreSatiri(satir.Metin("tarih"), 1, "Ödeme " + satir.Metin("makbuz_no") + (satir.Metin("odeme_yolu") == "iade_mahsup" ? " (çıkış iadesinden mahsup)" : !satir.Bos("banka_referans") ? " · ref " + satir.Metin("banka_referans") : ""), 0m, satir.Ondalik("tutar"), 0m));
        // Entries are sorted by date string with ordinal comparison, so dates must be in a
        // fixed-width, year-first form for this to be chronological. On the same date a debt (Tur =
        // 0) comes before a payment (Tur = 1). OrderBy is stable, so within one date and kind the
        // query order by id is kept.
        hareketler = hareketler.OrderBy(s => s.Tarih, StringComparer.Ordinal).ThenBy(s => s.Tur).ToList();
        var onceki = new List<EkstreSatiri>();
        var mevcut = new List<EkstreSatiri>();
        var planli = new List<EkstreSatiri>();
        decimal yuruyen = 0m;
        // Entries dated strictly before sinir go to onceki and the rest to mevcut. The running
        // balance is not reset between them, so the current period opens with the balance the
        // previous owner left.
        foreach (var s in hareketler)
        {
            // Only debts dated after today are treated as planned and kept out of the balance. A
            // debt due today counts as current, and a payment is never planned even if it is
            // future-dated.
            if (s.Tur == 0 && string.CompareOrdinal(s.Tarih, bugun) > 0) { planli.Add(s); continue; }
            // The balance is debt minus payments, passed through Sfk.Yuvarla after each entry.
            // Example: a 1000 debt gives 1000, and a later 400 payment gives 600.
            yuruyen = Sfk.Yuvarla(yuruyen + s.Borc - s.Alacak);
            // Bakiye is the record's only settable member, so it is filled in here after the entry
            // was built.
            s.Bakiye = yuruyen;
            (sinir.Length > 0 && string.CompareOrdinal(s.Tarih, sinir) < 0 ? onceki : mevcut).Add(s);
        }
        // This table renderer is shared by both period sections. Zero amounts print as empty
        // cells, and the amount column indexes 2–4 are passed as the third argument, as the plan
        // table below does through right:.
        static void HareketTablosu(BelgeIcerigi k, List<EkstreSatiri> liste) => k.Tablo(
            ["Tarih / vade", "Açıklama", "Borç", "Ödeme", "Bakiye"],
            liste.Select(s => (IReadOnlyList<string>)[Tr.TarihBicim(s.Tarih), K(s.Aciklama),
                s.Borc != 0 ? Tr.ParaBicim(s.Borc) : "", s.Alacak != 0 ? Tr.ParaBicim(s.Alacak) : "", Tr.ParaBicim(s.Bakiye)]),
            new[] { 2, 3, 4 });

        // The header puts the share identity on the left and the oz summary on the right. The
        // overdue amount is wrapped in ** markup, which is added outside K so that it is not
        // escaped.
        b.IkiSutun(sol => sol.Kutu("Hisse", k => k.TanimTablosu(new[]
        {
            ("Hisse no", K(kayit.Metin("hisse_no"))),
            ("Konut tipi / katsayı", Sfk.Etiket(Sfk.KonutTipleri, kayit["konut_tipi"]) + " / " + Tr.SayiKisa(kayit["katsayi"], 3)),
            ("Sahip", K(sahip?.Metin("ad_soyad") ?? "— boş / yedek —")),
            ("TCKN", K(Sfk.Maske(sahip?.Metin("tckn")))),
            ("Mevcut sahiplik", sinir.Length > 0 ? Tr.TarihBicim(sinir) + " tarihinden beri" : "—"),
        })),
            sag => sag.Kutu("Özet (" + Tr.TarihBicim(bugun) + ")", k => k.TanimTablosu(new[]
            {
                ("Toplam tahakkuk", Tr.ParaBicim(oz.Tahakkuk)),
                ("Ödenen", Tr.ParaBicim(oz.Odenen)),
                ("Kalan (planlanan dahil)", Tr.ParaBicim(oz.Kalan)),
                ("Vadesi geçmiş", "**" + Tr.ParaBicim(oz.VadesiGecmis) + "**"),
                ("Avans", Tr.ParaBicim(oz.Avans)),
            })));

        // The previous-owner section appears only if some entry predates sinir, and the main
        // heading then changes to mark the current period.
        if (onceki.Count > 0)
        {
            b.Bolum("Önceki sahip dönemi (" + Tr.TarihBicim(sinir) + " öncesi)");
            HareketTablosu(b, onceki);
        }
        b.Bolum(onceki.Count > 0 ? "Mevcut sahip dönemi" : "Hesap hareketleri");
        if (mevcut.Count > 0) HareketTablosu(b, mevcut);
        else b.Paragraf("Hareket yok.");

        // Only the first 12 planned installments are listed, and the rest are counted in an italic
        // line. Example: 15 planned installments give 12 rows plus "… ve 3 taksit daha."
        if (planli.Count > 0)
        {
            b.Bolum("Ödeme planı (vadesi gelmemiş)");
            b.Tablo(["Vade", "Açıklama", "Tutar", "Ödenmemiş"],
                planli.Take(12).Select(s => (IReadOnlyList<string>)[Tr.TarihBicim(s.Tarih), K(s.Aciklama), Tr.ParaBicim(s.Borc), Tr.ParaBicim(s.Kalan)]),
                right: [2, 3]);
            if (planli.Count > 12) b.Paragraf("… ve " + (planli.Count - 12) + " taksit daha.", i: true);
        }

        b.Kutu("Ödeme bilgisi", k => k.TanimTablosu(new[]
        {
            ("Banka / IBAN", banka.Length > 0 ? K(banka) : "—"),
            ("Ödeme kodu", "**" + K(kayit.Metin("odeme_kodu")) + "** (havale/EFT açıklamasına yazınız)"),
        }));

        // Transfer lines follow the query's date-then-id order, and names come from the local
        // OrtakAdi. The joined chain is escaped once as a whole.
        var devir = new List<string>();
        foreach (var h in app.Db.Satirlar("SELECT * FROM `ortaklik_hareketi` WHERE `hisse_id` = ? ORDER BY `tarih` ASC, `id` ASC", hid))
            devir.Add(Tr.TarihBicim(h["tarih"]) + " " + app.Goster("ortaklik_hareketi", "tur", h["tur"]) + ": "
                + OrtakAdi(h["devreden_id"]) + " → " + OrtakAdi(h["devralan_id"]));
        if (devir.Count > 0) b.Not("**Devir zinciri:** " + K(string.Join(" · ", devir)));
        b.Not("Borç ve ödemeler hisseye bağlıdır; devirde geçmiş hareketler hissede kalır. Ödemeler vade sırasıyla en eski borca mahsup edilir. Yapı kooperatiflerinde ortak ödemeleri banka aracılığıyla yapılır.");

        // This local function is declared after its use, which C# allows. It reads the captured
        // gizle and kayit.
        string OrtakAdi(object oid)
        {
            if (Cevir.Bos(oid)) return "—";
            // Portal: önceki sahibin kimliği gizlenir (KVKK); yalnız mevcut sahibin adı görünür.
            if (gizle && Cevir.Tam(oid) != kayit.Tam("ortak_id")) return "Önceki ortak";
            return Sfk.OrtakAdi(app, oid);
        }
    }

    /// <summary>
    /// Tur 0 marks a debt and Tur 1 a payment. Kalan is set only for debts and is 0 for payments.
    /// </summary>
    private sealed record EkstreSatiri(string Tarih, int Tur, string Aciklama, decimal Borc, decimal Alacak, decimal Kalan)
    { public decimal Bakiye { get; set; } }

    // === Ödeme makbuzu ========================================================

    public static void Makbuz(BelgeYazici b, Kayit t, Uygulama app)
    {
        // hisse may be null, so every later access to it uses ?. with an empty-string or null
        // fallback.
        var hisse = Sfk.Hisse(app, t.Tam("hisse_id"));
        // The payer is the explicit odeyen_id when one is set, otherwise the share's current
        // owner.
        string odeyen = !t.Bos("odeyen_id") ? Sfk.OrtakAdi(app, t["odeyen_id"]) : Sfk.OrtakAdi(app, hisse?["ortak_id"]);
        string yol = app.Goster("tahsilat", "odeme_yolu", t["odeme_yolu"]);
        // A cancelled receipt gets its banner before every other block.
        if (!t.Bos("iptal")) b.Not("**İPTAL EDİLMİŞTİR.** Neden: " + K(t.Metin("iptal_nedeni")));

        b.IkiSutun(
            sol => sol.Kutu("Makbuz", k => k.TanimTablosu(new[]
            {
                ("Makbuz no", "**" + K(t.Metin("makbuz_no")) + "**"),
                ("Tarih", Tr.TarihBicim(t["tarih"])),
                ("Ödeme yolu", yol),
                ("Banka referansı", t.Bos("banka_referans") ? "—" : K(t.Metin("banka_referans"))),
            })),
            sag => sag.Kutu("Ödeyen", k => k.TanimTablosu(new[]
            {
                ("Hisse", K(hisse?.Metin("hisse_no") ?? "") + " · " + Sfk.Etiket(Sfk.KonutTipleri, hisse?["konut_tipi"])),
                ("Ad soyad", K(odeyen)),
                ("Ödeme kodu", K(hisse?.Metin("odeme_kodu") ?? "")),
            })));

        b.Kutu("Tutar", k =>
        {
            k.Paragraf("**" + Tr.ParaBicim(t["tutar"]) + "**", buyuk: 15);
            k.Paragraf("Yalnız " + Tr.Yaziyla(t.Ondalik("tutar")));
        });

        // Sfk.DagitimDokumu supplies, for each debt the payment was applied to, the debt row and
        // the amount deducted from it (Dusen).
        var satirlar = Sfk.DagitimDokumu(app, t)
            .Select(d => (IReadOnlyList<string>)[d.Borc.Metin("donem"), Sfk.Etiket(Sfk.BorcTurleri, d.Borc["tur"]),
                Tr.TarihBicim(d.Borc["vade_tarihi"]), Tr.ParaBicim(d.Borc["tutar"]), Tr.ParaBicim(d.Dusen)])
            .ToList();
        // Any excess moved to the advance balance becomes an extra row with only the first and
        // last cells filled.
        if (t.Ondalik("avansa_aktarilan") > 0) satirlar.Add(["Avans bakiyesine aktarılan (sonraki taksitlerden mahsup edilir)", "", "", "", Tr.ParaBicim(t["avansa_aktarilan"])]);
        // A placeholder row keeps the table from being printed empty.
        if (satirlar.Count == 0) satirlar.Add(["Dağıtım yok.", "", "", "", ""]);
        b.Kutu("Borçlara dağıtım", k => k.Tablo(["Dönem", "Borç türü", "Vade", "Borç tutarı", "Düşülen"], satirlar, right: new[] { 3, 4 }));

        // The cash note names the decision that allowed the cash payment, or a dash when none is
        // linked.
        if (t.Metin("odeme_yolu") == "nakit")
            b.Not("**Nakit tahsilat.** Yapı kooperatiflerinde ortak ödemelerinin banka aracılığıyla yapılması esastır; bu tahsilat " + K(t.Bos("nakit_karar_id") ? "—" : app.GorunumAdi("toplanti_karar", t.Tam("nakit_karar_id"))) + " kararına dayanır.");
        b.Not("Ödemeler, hissenin açık borçlarına vade sırasıyla (en eski borçtan başlayarak) mahsup edilir. Dağıtım, sonradan iptal ya da düzeltme olursa yeniden hesaplanır; güncel durum için hesap ekstresine bakınız.");

        // The collector signature uses the logged-in user's name, and the payer signature uses the
        // resolved payer.
        b.Imzalar([
            new Imza("Tahsil eden", app.Kimlik.KullaniciAdSoyad),
            new Imza("Ödeyen", odeyen)]);
    }

    // === Pay kura tutanağı / ilan listesi =====================================

    public static void KuraTutanagi(BelgeYazici b, Kayit k, Uygulama app)
    {
        string tip = Sfk.Etiket(Sfk.KonutTipleri, k["konut_tipi"], null);
        // Status "hazirlik" selects the draft announcement list; any other status prints the drawn
        // record.
        bool taslak = k.Metin("durum") == "hazirlik";
        b.Kutu(taslak ? "Kura ilan listesi" : "Kura tutanağı", x => x.TanimTablosu(new[]
        {
            ("Kura no", K(k.Metin("kura_no"))),
            ("Kura grubu", tip),
            ("Zaman / yer", Tr.TarihSaatBicim(k["tarih_saat"]) + (k.Bos("yer") ? "" : " · " + K(k.Metin("yer")))),
            ("Noter", (k.Metin("noter") + (k.Bos("noter_yevmiye_no") ? "" : " · yevmiye " + k.Metin("noter_yevmiye_no"))).Trim() is { Length: > 0 } n ? K(n) : "—"),
            ("Dayanak karar", k.Bos("dayanak_karar_id") ? "—" : K(app.GorunumAdi("toplanti_karar", k.Tam("dayanak_karar_id")))),
            ("Uygunluk koşulu", "Aktif, tahsissiz ve vadesi geçmiş borcu " + Tr.ParaBicim(k["borc_toleransi"]) + " tutarını aşmayan hisseler" + (k.Bool("oncelik_alt_kurasi") ? "; engelli önceliği olan hisseler önce engelliye uygun bölümler arasında çekilir" : "")),
        }));

        if (taslak)
        {
            // f provides the eligible shares, the excluded shares with their reasons, and the
            // units that are ready for the draw.
            var f = Sfk.KuraGirdi(app, k);
            // Rows are numbered from 1 and formatted with Sfk.Inv, so the numbering does not
            // depend on the current culture.
            Bolum("Kuraya girecek hisseler (" + f.Uygun.Count + ")", f.Uygun.Select((x, i) => (string[])[(i + 1).ToString(Sfk.Inv), x.Metin("hisse_no"), Sfk.OrtakAdi(app, x["ortak_id"]), x.Metin("kura_onceligi") == "engelli" ? "Engelli önceliği" : ""]).ToList(), ["Sıra", "Hisse", "Ortak", "Öncelik"]);
            Bolum("Kuraya alınmayan hisseler", f.Disarida.Select(d => (string[])[d.Hisse.Metin("hisse_no"), Sfk.OrtakAdi(app, d.Hisse["ortak_id"]), d.Neden]).ToList(), ["Hisse", "Ortak", "Neden"]);
            Bolum("Kuraya hazır bağımsız bölümler (" + f.Bolumler.Count + ")", f.Bolumler.Select((x, i) => (string[])[(i + 1).ToString(Sfk.Inv), x.Metin("bolum_kodu"), x.Metin("blok") + " / " + x.Metin("kat") + " / " + x.Metin("daire_no"), Tr.SayiKisa(x["brut_m2"], 1) + " m²", x.Tam("engelli_uygun") == 1 ? "Engelliye uygun" : ""]).ToList(), ["Sıra", "Bölüm", "Blok / kat / daire", "Brüt", ""]);
            b.Not("Bu liste kuradan önce ilan edilir. Listelere itiraz kura gününe kadar yönetim kuruluna yapılır. Kura günü salonda belirlenecek tohum ile SK-KURA-1 yöntemi uygulanacaktır.");
            // Returning here means the draft shows no verification data, results or signatures.
            return;
        }

        // gir may be null, and then the input-list note is skipped; sonuc is used directly.
        var gir = Sfk.KuraGirdiListeleri(k["girdi_json"]);
        var sonuc = Sfk.KuraSonucListesi(k["sonuc_json"]);
        // The reproduction line depends on Sfk.KuraDogrula checking the stored record, and both
        // hashes are split by Bol for printing.
        b.Kutu("Doğrulama bilgileri", x => x.TanimTablosu(new[]
        {
            ("Tohum", "**" + K(k.Metin("tohum")) + "**"),
            ("Algoritma", K(k.Metin("algoritma_surumu")) + " (SHA-256 tabanlı Fisher-Yates)"),
            ("Girdi özet değeri", Bol(k.Metin("girdi_hash"))),
            ("Sonuç özet değeri", Bol(k.Metin("sonuc_hash"))),
            ("Çekim zamanı", Tr.TarihSaatBicim(k["cekim_zamani"])),
            ("Yeniden üretim", Sfk.KuraDogrula(k) ? "Kayıtlı girdilerle sonuç yeniden üretildi; özet değerler tutarlı." : "TUTARSIZ — sonuç yeniden üretilemedi!"),
        }));
        if (gir is not null)
            b.Not("**Girdi listeleri.** Hisseler: " + K(string.Join(", ", gir.Hisseler)) + ". Bölümler: " + K(string.Join(", ", gir.Bolumler)) + "."
                + (gir.Oncelikli.Count > 0 ? " Öncelikli hisseler: " + K(string.Join(", ", gir.Oncelikli)) + "; engelliye uygun bölümler: " + K(string.Join(", ", gir.EngelliBolumler)) + "." : ""));
        // An empty unit means the share received no unit and is shown as reserve order. The owner
        // is looked up by share number when the document is printed.
        Bolum("Kura sonucu", sonuc.Select(e => (string[])[e.Sira.ToString(Sfk.Inv), e.Hisse, HisseSahibi(e.Hisse), string.IsNullOrEmpty(e.Bolum) ? "Yedek sıra" : e.Bolum, e.Oncelikli != 0 ? "Öncelik alt kurası" : ""]).ToList(), ["Sıra", "Hisse", "Ortak", "Bağımsız bölüm", ""]);
        b.Not("Yöntem: hisse numaraları artan, bölüm kodları blok-kat-daire sırasıyla dizilir. j = n−1 … 1 için r = (sha256(\"tohum:j\") değerinin ilk 12 onaltılık hanesi) mod (j+1) ve j. ile r. hisse yer değiştirir; i. sıradaki hisse i. bölüme eşlenir. Aynı girdi listeleri ve tohumla herkes sonucu yeniden üretebilir. Durum: " + app.Goster("kura", "durum", k["durum"]) + ".");
        b.Imzalar(["Noter / kura heyeti", "Yönetim kurulu başkanı"]);

        // Every cell is escaped with K. An empty list yields one row of a dash plus blanks, so it
        // matches the header width; with 3 columns that row is ["—", "", ""].
        void Bolum(string baslik, List<string[]> satirlar, string[] sutunlar)
        {
            var x = satirlar.Count > 0
                ? satirlar.Select(s => (IReadOnlyList<string>)s.Select(K).ToArray()).ToList()
                : new List<IReadOnlyList<string>> { new[] { "—" }.Concat(Enumerable.Repeat("", sutunlar.Length - 1)).ToArray() };
            b.Bolum(baslik);
            b.Tablo(sutunlar, x);
        }
        // This returns an empty string when no share has that number or its owner id is empty.
        string HisseSahibi(string hisseNo) => app.Db.Deger("SELECT `ortak_id` FROM `hisse` WHERE `hisse_no` = ?", hisseNo) is var o && !Cevir.Bos(o) ? Sfk.OrtakAdi(app, o) : "";
    }
}
