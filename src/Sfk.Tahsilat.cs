/*
 * Shared static helpers for a cooperative's collections. Pasted bank statement text is parsed into
 * lines whose hashes stay the same when the statement is pasted again. Each line is scored against
 * every share by payment code, registered IBAN, share number, sender name and amount, and a
 * confirmed match can store the sender's IBAN on the member. Payment codes come from the share
 * number plus a Luhn check digit, so the same code is printed for members and recognised in
 * free-text descriptions. Dagit rebuilds how a share's payments cover its debts and writes paid
 * amounts, statuses and the advance balance, which HisseOzet summarises for IhtarOnce's checks and
 * stage changes on a default-notice proceeding.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace SeffafKoop;

/// <summary>Şeffaf Koop — ortak çekirdek: eşleşme, mahsup önceliği, ödeme kodları, ihtar süreci.</summary>
public static partial class Sfk
{
    // =====================================================================
    //  Eşleşme motoru (banka satırı ↔ ortak/hisse)
    // =====================================================================

    /// <summary>Benzerlik 0-1: normalize + kelime sırası bağımsız + yazım farkına toleranslı.</summary>
    public static double Benzerlik(string a, string b)
    {
        a = Normal(a);
        b = Normal(b);
        // If either text is empty after normalization, such as punctuation only, the result is 0
        // and no distance is computed.
        if (a.Length == 0 || b.Length == 0) return 0;
        // Sorting the words removes word order, so "YILMAZ AHMET" and "AHMET YILMAZ" both become
        // "AHMET YILMAZ" and score 1.
        string Sirali(string s) => string.Join(" ", s.Split(' ').OrderBy(x => x, StringComparer.Ordinal));
        // Levenshtein için her iki metin en fazla 255 karaktere kesilir.
        static string Kes(string s) => s.Length > 255 ? s.Substring(0, 255) : s;
        // The ratio is one minus the edit distance over the longer length: "KITAP" against "KITAB"
        // has distance 1 over 5, giving 0.8. The divisor uses the untruncated lengths.
        double Oran(string x, string y) => 1 - (double)Levenshtein(Kes(x), Kes(y)) / Math.Max(1, Math.Max(x.Length, y.Length));
        // The better of the raw and the word-sorted comparison wins, so a reordered name loses
        // nothing while a typo still costs points.
        return Math.Max(Oran(a, b), Oran(Sirali(a), Sirali(b)));
    }

    /// <summary>Düzenleme uzaklığı: ekleme, silme ve değiştirme birer adım sayılır.</summary>
    public static int Levenshtein(string a, string b)
    {
        // One row of the distance table is kept; `sol` holds the previous row's value on the
        // diagonal.
        var d = Enumerable.Range(0, b.Length + 1).ToArray();
        // After row i, d[j] holds the distance between the first i characters of a and the first j
        // of b.
        for (int i = 1; i <= a.Length; i++)
        {
            int sol = d[0];
            d[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int ust = d[j];
                // Coming from the cell above or to the left costs one step, and the diagonal adds
                // one only when the two characters differ.
                d[j] = Math.Min(Math.Min(ust, d[j - 1]) + 1, sol + (a[i - 1] == b[j - 1] ? 0 : 1));
                // The old value above becomes the diagonal for the next column.
                sol = ust;
            }
        }
        // The last cell is the distance between the whole strings; an empty a returns b's length.
        return d[b.Length];
    }

    /// <summary>Yapıştırılan ekstreden giriş satırları: tarih, tutar, gönderen, gönderen IBAN, açıklama, referans.
    /// Başlık, tarihi okunamayan ve tutarı pozitif olmayan satırlar atlanır.</summary>
    public static List<BankaSatiri> BankaAyristir(string metin)
    {
        // Carriage returns are dropped so Windows line endings split like Unix ones, and blank
        // lines never reach parsing.
        var satirlar = metin.Replace("\r", "").Split('\n').Where(s => s.Trim().Length > 0).ToList();
        // Turkish amounts contain commas, so a comma separates columns only when no line has a tab
        // or a semicolon.
        string ayrac = satirlar.Any(s => s.Contains('\t')) ? "\t" : satirlar.Any(s => s.Contains(';')) ? ";" : ",";
        var sonuc = new List<BankaSatiri>();
        var gorulen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var s in satirlar)
        {
            // Separators inside double quotes do not split, as in CSV.
            var p = Regex.Split(s, Regex.Escape(ayrac) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(x => x.Trim().Trim('"').Trim()).ToList();
            // An unquoted "7.500,00" in comma-separated text arrives as "7.500" and "00".
            if (ayrac == "," && p.Count > 2 && Regex.IsMatch(p[1], @"^[+-]?[\d.]+$") && Regex.IsMatch(p[2], @"^\d{1,2}$"))
            {
                // After the merge the amount reads "7.500,00", which Sayi turns into 7500, and the
                // later columns move back into place.
                p[1] += "," + p[2];
                p.RemoveAt(2);
            }
            while (p.Count < 6) p.Add("");
            // Only the text before the first space is read as the date, so a trailing time is
            // ignored. Header rows and any other row not in one of the three formats are skipped
            // here.
            if (!DateTime.TryParseExact(p[0].Split(' ')[0], new[] { "d.M.yyyy", "d/M/yyyy", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out var t)) continue;
            decimal tutar = Sayi(p[1]);
            // Zero, negative and unreadable amounts are skipped (Sayi gives 0 for unreadable
            // text), so outgoing payments never become collection lines.
            if (tutar <= 0) continue;
            string tarih = t.ToString("yyyy-MM-dd", Inv);
            // The key is the same whenever the same statement is pasted again. Identical lines in
            // one statement are told apart by how many times the line has already appeared.
            string anahtar = string.Join("|", tarih, Yuvarla(tutar).ToString("0.00", Inv), p[5], Normal(p[2]), p[4]);
            // gorulen counts how often each key has appeared so far in this call.
            gorulen[anahtar] = gorulen.GetValueOrDefault(anahtar) + 1;
            // The line number counts only kept rows, starting at 1. Two identical rows hash key|1
            // and key|2, and pasting the same statement again reproduces both hashes.
            sonuc.Add(new(sonuc.Count + 1, tarih, tutar, p[2], p[3].Replace(" ", "").ToUpperInvariant(), p[4], p[5],
                Sha1(anahtar + "|" + gorulen[anahtar].ToString(Inv))));
        }
        return sonuc;
    }

    /// <summary>Eşleşme adayları (ödenmemiş borçlarıyla).</summary>
    public static List<EslesmeAdayi> EslesmeAdaylari(Uygulama app)
    {
        var adaylar = new List<EslesmeAdayi>();
        foreach (var h in app.Db.Satirlar(
                     "SELECT h.`id`, h.`hisse_no`, h.`odeme_kodu`, o.`ad_soyad`, o.`kayitli_ibanlar` FROM `hisse` h "
                     + "JOIN `ortak` o ON o.`id` = h.`ortak_id` ORDER BY h.`hisse_no` ASC"))
        {
            // Stored IBANs may be separated by whitespace, newlines (as IbanOgren writes them),
            // commas or semicolons; empty pieces and a lone "0" are dropped.
            var ibanlar = Regex.Split(h.Metin("kayitli_ibanlar"), @"[\s,;]+")
                .Select(x => x.Replace(" ", "").ToUpperInvariant()).Where(x => x.Length > 0 && x != "0").ToList();
            // Up to six open or partly paid debts per share are read as remaining amounts, oldest
            // due first. Eslesme's running-total test depends on this order.
            var acik = app.Db.Kolon(
                "SELECT `tutar` - COALESCE(`odenen`,0) FROM `borc` WHERE `hisse_id` = ? AND `durum` IN ('acik','kismi') ORDER BY `vade_tarihi` ASC, `id` ASC LIMIT 6",
                h.Id).Select(Cevir.Ondalik).ToList();
            // Candidates keep the share-number order of the outer query, and that order decides
            // ties in Eslesme.
            adaylar.Add(new(h.Id, h.Metin("hisse_no"), h.Metin("odeme_kodu"), h.Metin("ad_soyad"), ibanlar, acik));
        }
        return adaylar;
    }

    /// <summary>Bir banka satırı için en iyi aday ve puanı.</summary>
    public static EslesmeSonucu Eslesme(BankaSatiri satir, IEnumerable<EslesmeAdayi> adaylar)
    {
        // KodlariBul returns only codes that pass the check-digit test.
        var kodlar = KodlariBul(satir.Aciklama);
        // On the normalized description this accepts forms such as "H 12", "HISSE 0012" or "NO12";
        // leading zeros fall outside the captured number.
        var noM = Regex.Match(Normal(satir.Aciklama), @"\b(?:H|HISSE|HISSENO|NO)\s?0*(\d{1,4})\b");
        int? hisseNo = noM.Success ? int.Parse(noM.Groups[1].Value, Inv) : null;
        EslesmeSonucu en = new(null, 0, new List<string>());
        foreach (var h in adaylar)
        {
            int puan = 0;
            var nedenler = new List<string>();
            // Points are 60 for payment code, 40 for registered IBAN, 25 for share number, 20 for
            // a sender name at least 0.8 similar and 15 for amount; the total is capped at 100
            // below.
            if (h.OdemeKodu.Length > 0 && kodlar.Contains(h.OdemeKodu)) { puan += 60; nedenler.Add("ödeme kodu"); }
            if (satir.Iban.Length > 0 && h.Ibanlar.Contains(satir.Iban)) { puan += 40; nedenler.Add("kayıtlı IBAN"); }
            // HisseSayi always yields four digits, so the parse succeeds; a share "AB-12" and a
            // description "HISSE 0012" both give 12.
            if (hisseNo != null && hisseNo == int.Parse(HisseSayi(h.HisseNo), Inv)) { puan += 25; nedenler.Add("hisse no"); }
            if (Benzerlik(satir.Gonderen, h.Ad) >= 0.8) { puan += 20; nedenler.Add("gönderen adı"); }
            decimal birikim = 0;
            // The amount earns points when it equals the running total of the oldest open debts.
            // With remainders 500, 500 and 750, a transfer of 1000 matches after the second one,
            // while 750 matches none.
            foreach (var a in h.Acik)
            {
                birikim = Yuvarla(birikim + a);
                if (Math.Abs(birikim - satir.Tutar) < 0.01m) { puan += 15; nedenler.Add("tutar"); break; }
            }
            puan = Math.Min(100, puan);
            // Only a strictly higher score replaces the best, so the earlier candidate wins a tie.
            // If every score is 0, the result keeps a null share id.
            if (puan > en.Puan) en = new(h.Id, puan, nedenler);
        }
        return en;
    }

    /// <summary>Onaylanan eşleşmede gönderenin IBAN'ını hissenin ortağına öğren (bir daha tahmin gerekmez).</summary>
    public static void IbanOgren(Uygulama app, long hisseId, string iban)
    {
        iban = iban.Replace(" ", "").ToUpperInvariant();
        // An empty IBAN, or one Tr.IbanGecerli rejects, is ignored without error.
        if (iban.Length == 0 || !Tr.IbanGecerli(iban)) return;
        var o = app.Db.Satir("SELECT o.`id`, o.`kayitli_ibanlar` FROM `ortak` o JOIN `hisse` h ON h.`ortak_id` = o.`id` WHERE h.`id` = ?", hisseId);
        // A missing share or member, or an IBAN already in the space-stripped list, leaves the
        // record as it is, so confirming the same match twice adds nothing.
        if (o is null || o.Metin("kayitli_ibanlar").Replace(" ", "").ToUpperInvariant().Contains(iban)) return;
        // Each new IBAN goes on its own line; Trim drops the leading newline when the list was
        // empty.
        app.Db.Guncelle("ortak", new Kayit { ["kayitli_ibanlar"] = (o.Metin("kayitli_ibanlar") + "\n" + iban).Trim() }, o.Id);
    }

    // =====================================================================
    //  Görünüm / biçim desteği
    // =====================================================================

    public static string Etiket(Dictionary<string, string> sozluk, object? anahtar, string? yoksa = null)
    {
        string a = Cevir.Metin(anahtar);
        // A missing key falls back to the given default, and without one to the key text itself.
        return sozluk.TryGetValue(a, out string? v) ? v : yoksa ?? a;
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where banker's
    /// rounding would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak = 2) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps the first ten characters, the date part of a "yyyy-MM-dd ..." value; shorter text is
    /// returned as is and null becomes "".
    /// </summary>
    public static string Gun(string s) => string.IsNullOrEmpty(s) ? "" : (s.Length >= 10 ? s.Substring(0, 10) : s);

    /// <summary>null-güvenli metin (kırpılmış).</summary>
    public static string Metin(object? x) => x is null || x is DBNull ? "" : Cevir.Metin(x).Trim();

    /// <summary>TR biçimli sayı metnini ondalığa çevir ("1.234,56 ₺" → 1234.56).</summary>
    public static decimal Sayi(object? x)
    {
        if (x is decimal d) return d;
        // Numeric types are converted directly, without the text rules below.
        if (x is double || x is float || x is int || x is long) return Cevir.Ondalik(x!);
        string s = Metin(x).Replace(" ", "").Replace("₺", "").Replace("TL", "").Replace("tl", "");
        if (s.Length == 0) return 0m;
        // With a comma present, dots are thousand separators and the comma is the decimal point:
        // "1.234,56" becomes 1234.56.
        if (s.Contains(',')) { s = s.Replace(".", "").Replace(',', '.'); }
        else if (Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$")) { s = s.Replace(".", ""); }
        // Without a comma, dots count as thousand separators only in whole groups of three, so
        // "1.234" is 1234 but "12.5" stays 12.5. Unparseable text yields 0.
        return decimal.TryParse(s, NumberStyles.Float, Inv, out decimal r) ? r : 0m;
    }

    public static bool Bayrak(string ad, bool? deger = null)
    {
        // Passing a value sets the flag first; a flag never set reads as false.
        var d = Bayraklar.Value!;
        if (deger != null) d[ad] = deger.Value;
        return d.TryGetValue(ad, out bool v) && v;
    }

    public static T Ic<T>(Func<T> fn, string bayrak = "ic")
    {
        // The previous value is saved so a nested call restores the outer state instead of
        // clearing it.
        bool onceki = Bayrak(bayrak);
        Bayrak(bayrak, true);
        // finally restores the flag even when fn throws.
        try { return fn(); }
        finally { Bayrak(bayrak, onceki); }
    }

    public static void Ic(Action fn, string bayrak = "ic") => Ic(() => { fn(); return 0; }, bayrak);

    /// <summary>SQL IN (...) için güvenli dize listesi.</summary>
    public static string In(IEnumerable<string> degerler) =>
        string.Join(",", degerler.Select(d => "'" + Regex.Replace(d, "[^a-z0-9_]", "") + "'"));

    /// <summary>Para işlerine yetkili rol ya da yönetici mi?</summary>
    public static bool ParaRolu(Uygulama app) => app.Kimlik.Yonetici || ParaRolleri.Contains(app.Kimlik.Rol ?? "");

    public static string AyMetni(string ay)
    {
        var p = ay.Split('-');
        if (p.Length < 2) return ay;
        int i = Cevir.SayisalMi(p[1]) ? (int)Cevir.Tam(p[1]) : 0;
        // For "yyyy-MM" text, month 3 gives Aylar[2] followed by the year. A non-numeric or
        // out-of-range month keeps the raw text, and input without a dash is returned unchanged.
        return (i is >= 1 and <= 12 ? Aylar[i - 1] : p[1]) + " " + p[0];
    }

    /// <summary>Ad eşleştirme için: Türkçe büyük harf, sadeleşik harfler, yalnızca harf+rakam+tek boşluk.</summary>
    public static string Normal(string s)
    {
        // Turkish upper-casing runs first so that dotted and dotless i become the right capitals
        // before letters are folded to ASCII.
        var sb = new StringBuilder(Tr.TrBuyuk(s ?? ""));
        sb.Replace('Ç', 'C').Replace('Ğ', 'G').Replace('İ', 'I').Replace('Ö', 'O')
          .Replace('Ş', 'S').Replace('Ü', 'U').Replace('Â', 'A').Replace('Î', 'I').Replace('Û', 'U');
        // Every run of other characters becomes one space: "Çağrı Öz-Şen" gives "CAGRI OZ SEN".
        return Regex.Replace(sb.ToString(), @"[^A-Z0-9]+", " ").Trim();
    }

    /// <summary>TCKN maskelemesi (KVKK): 12345678901 → 123******01</summary>
    public static string Maske(string tckn)
    {
        tckn ??= "";
        // Values shorter than six characters are returned unmasked.
        if (tckn.Length < 6) return tckn;
        // The first three and last two characters stay and the rest become stars, so 11 digits
        // give 3 + 6 + 2 characters.
        return tckn.Substring(0, 3) + new string('*', tckn.Length - 5) + (tckn.Length >= 6 ? tckn.Substring(tckn.Length - 2) : "");
    }

    // ---- DB yardımcıları ---------------------------------------------------

    public static Kayit? Hisse(Uygulama app, long id) => id > 0 ? app.Db.Satir("SELECT * FROM `hisse` WHERE `id` = ?", id) : null;

    /// <summary>
    /// An empty id gives "" without a query, and a missing member also gives "".
    /// </summary>
    public static string OrtakAdi(Uygulama app, object? id) =>
        !Cevir.Bos(id) ? (app.Db.DegerMetin("SELECT `ad_soyad` FROM `ortak` WHERE `id` = ?", Cevir.Tam(id)) ?? "") : "";

    /// <summary>Bağlantı verilebilir kararlar (türe göre filtreli).</summary>
    public static List<KeyValuePair<string, string>> KararSecenekleri(Uygulama app, IReadOnlyCollection<string>? turler = null)
    {
        string sql = "SELECT k.`id`, k.`madde_no`, k.`konu`, k.`karar_turu`, t.`toplanti_no`, t.`tarih_saat` FROM `toplanti_karar` k "
                   + "JOIN `toplanti` t ON t.`id` = k.`toplanti_id` WHERE k.`sonuc` = ?";
        // Types pass through In, which keeps only lowercase letters, digits and underscores; a
        // null or empty list adds no filter.
        if (turler is { Count: > 0 }) sql += " AND k.`karar_turu` IN (" + In(turler) + ")";
        // Only accepted ("kabul") decisions are offered, newest meeting first. The label joins
        // meeting number, item number and the subject shortened to 60 characters.
        return app.Db.Satirlar(sql + " ORDER BY t.`tarih_saat` DESC, k.`madde_no` ASC", "kabul")
            .Select(r => new KeyValuePair<string, string>(r.Id.ToString(Inv), r.Metin("toplanti_no") + " m." + r.Metin("madde_no") + " — " + Tr.Kisalt(r.Metin("konu"), 60)))
            .ToList();
    }

    /// <summary>Karar türü/sonuç denetimi — türe bağlı aşamalar için.</summary>
    public static Kayit KararKontrol(Uygulama app, object? kararId, string[] turler, string ne)
    {
        // The checks run in order: the decision must exist, have one of the given types and be
        // accepted. The first failure throws Hata naming ne; otherwise the row is returned.
        var k = Cevir.Bos(kararId) ? null : app.Db.Satir("SELECT * FROM `toplanti_karar` WHERE `id` = ?", Cevir.Tam(kararId));
        if (k is null) throw new Hata(ne + " için dayanak YK kararı seçilmelidir.");
        if (!turler.Contains(k.Metin("karar_turu"))) throw new Hata("Seçilen kararın türü uygun değil; " + ne + " için \""
            + string.Join("\" ya da \"", turler.Select(t => Etiket(KararTurleri, t))) + "\" türünde karar gerekir.");
        if (k.Metin("sonuc") != "kabul") throw new Hata("Seçilen karar kabul edilmemiş (sonuç: " + Etiket(KararSonuc, k["sonuc"]) + ").");
        return k;
    }

    // =====================================================================
    //  Ödeme kodu — hisse bazlı: kod hisse numarasından türetilir,
    //  ortak değiştirilince hissenin kodu değişmez.
    // =====================================================================

    public static int Luhn(string rakamlar)
    {
        int toplam = 0;
        bool ikili = true;
        // Doubling starts at the rightmost digit because the check digit is appended after it, and
        // doubled values over 9 lose 9. For "0012": 2 doubles to 4, plus 1, total 5.
        for (int i = rakamlar.Length - 1; i >= 0; i--)
        {
            int d = rakamlar[i] - '0';
            if (ikili) { d *= 2; if (d > 9) d -= 9; }
            toplam += d;
            ikili = !ikili;
        }
        // The outer modulo turns a total already divisible by 10 into 0 instead of 10, so "0012"
        // gets check digit 5.
        return (10 - toplam % 10) % 10;
    }

    /// <summary>Hisse numarasının anlamlı son (en fazla) 4 rakamı, 4 haneye sola sıfır dolgulu —
    /// ödeme kodu ile numara eşleştirme ("4" ile "0004" aynı sayı sayılır).</summary>
    public static string HisseSayi(string hisseNo)
    {
        // Only digits are kept and the last four used: "AB-77-0012" gives "0012", "4" gives
        // "0004", and text without digits gives "0000".
        string sayi = Regex.Replace(hisseNo ?? "", @"\D", "");
        if (sayi.Length > 4) sayi = sayi.Substring(sayi.Length - 4);
        if (sayi.Length == 0) sayi = "0";
        return sayi.PadLeft(4, '0');
    }

    public static string KisaKod(Uygulama app)
    {
        // The "kisa_kod" setting is normalized and reduced to letters, at most six: "Yeşil Vadi"
        // becomes "YESILV". If nothing is left, "KOOP" is used.
        string k = Regex.Replace(Normal(Metin(app.SektorAyar("kisa_kod", "KOOP"))), @"[^A-Z]", "");
        if (k.Length == 0) k = "KOOP";
        return k.Length > 6 ? k.Substring(0, 6) : k;
    }

    /// <summary>DV'li ödeme kodu formatı: KISAKOD-NNNN-C (NNNN hisse numarası, Luhn DV).</summary>
    public static string OdemeKodu(Uygulama app, string hisseNo)
    {
        string n = HisseSayi(hisseNo);
        // Share "0012" under KOOP gives "KOOP-0012-5"; the code depends only on the share number,
        // not on who owns the share.
        return KisaKod(app) + "-" + n + "-" + Luhn(n).ToString(Inv);
    }

    public static bool OdemeKoduGecerli(string kod)
    {
        // Only two to six upper-case letters, four digits and one digit pass, and the last digit
        // must equal the Luhn digit of the four.
        var m = Regex.Match(kod ?? "", @"^[A-Z]{2,6}-(\d{4})-(\d)$");
        return m.Success && Luhn(m.Groups[1].Value) == m.Groups[2].Value[0] - '0';
    }

    /// <summary>Serbest metinden tüm geçerli ödeme kodlarını ayıkla (DV ile).</summary>
    public static List<string> KodlariBul(string metin)
    {
        var sonuc = new List<string>();
        // Normalizing turns dashes and lower case into spaced upper case, so "koop-0012-5" and
        // "KOOP00125" both match and are rebuilt with dashes.
        var n = Normal(metin);
        foreach (Match m in Regex.Matches(n, @"\b([A-Z]{2,6}) ?(\d{4}) ?(\d)\b"))
        {
            string k = m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value;
            // Candidates with a wrong check digit are dropped, which filters out chance runs of
            // digits; a code written twice is listed twice.
            if (OdemeKoduGecerli(k)) sonuc.Add(k);
        }
        return sonuc;
    }

    // ---- Hisse özeti (vade önceliği) --------------------------------------

    public static HisseOzeti HisseOzet(Uygulama app, long hisseId)
    {
        // A non-positive id returns BosOzet without querying.
        if (hisseId <= 0) return BosOzet;
        string bugun = Tr.Bugun();
        // The tolerance boundary is today minus the "gecikme_tolerans_gun" setting, 5 days by
        // default.
        string toleransSiniri = Tr.TarihEkle(bugun, -(int)Cevir.Tam(app.SektorAyar("gecikme_tolerans_gun", 5)), "day");
        // Cancelled debts are left out. The overdue amount sums remainders due before today. The
        // late-instalment count takes only Anapara types with more than 0.004 left and due before
        // the boundary, so one due three days ago is overdue but not yet late.
        var r = app.Db.Satir(
            "SELECT COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(COALESCE(`odenen`,0)),0) AS o, "
            + "COALESCE(SUM(CASE WHEN `vade_tarihi` < ? THEN `tutar` - COALESCE(`odenen`,0) ELSE 0 END),0) AS vg, "
            + "COALESCE(SUM(CASE WHEN `vade_tarihi` < ? AND `tur` IN (" + In(Anapara) + ") AND `tutar` - COALESCE(`odenen`,0) > 0.004 THEN 1 ELSE 0 END),0) AS gs, "
            + "MIN(CASE WHEN `tutar` - COALESCE(`odenen`,0) > 0.004 AND `vade_tarihi` < ? THEN `vade_tarihi` END) AS eski "
            + "FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal'",
            bugun, toleransSiniri, bugun, hisseId) ?? new();
        decimal avans = app.Db.DegerOndalik("SELECT COALESCE(`avans_bakiye`,0) FROM `hisse` WHERE `id` = ?", hisseId);
        decimal toplam = Yuvarla(r.Ondalik("t")), odenen = Yuvarla(r.Ondalik("o"));
        string eski = r.Metin("eski");
        // The overdue amount is clamped at zero, and the day count runs from the oldest unpaid due
        // date to today, 0 when there is none.
        return new(toplam, odenen, Yuvarla(toplam - odenen), Math.Max(0, Yuvarla(r.Ondalik("vg"))), (int)r.Tam("gs"), eski.Length > 0 ? Tr.GunFarki(eski, bugun) : 0, Yuvarla(avans));
    }

    /// <summary>Hissenin bugünden itibaren vadesi gelmemiş en yakın vadesi (yoksa null).</summary>
    public static (string vade, decimal kalan)? Siradaki(Uygulama app, long hisseId)
    {
        // Debts sharing the earliest due date on or after today are summed together; if no such
        // date exists the result is null.
        var s = app.Db.Satir(
            "SELECT `vade_tarihi`, SUM(`tutar` - COALESCE(`odenen`,0)) AS tutar FROM `borc` WHERE `hisse_id` = ? AND `durum` IN ('acik','kismi') "
            + "AND `vade_tarihi` >= ? GROUP BY `vade_tarihi` ORDER BY `vade_tarihi` ASC LIMIT 1", hisseId, Tr.Bugun());
        return s is null ? null : (s.Metin("vade_tarihi"), Yuvarla(s.Ondalik("tutar")));
    }

    // ---- Mahsup: vade önceliğiyle otomatik dağılım (hissenin tüm borçları) --

    /// <summary>Sayıyı JSON metni olarak üret (InvariantCulture; tam sayılar ".0" ile).</summary>
    internal static string JsonSayi(decimal d)
    {
        // Whole values get ".0" (150 becomes "150.0"), so Dagit renders the same numbers the same
        // way each run and its text comparison with the stored dump holds.
        return d == decimal.Truncate(d) ? decimal.Truncate(d).ToString(Inv) + ".0" : Cevir.OndalikMetin(d);
    }

    public static void Dagit(Uygulama app, long hisseId)
    {
        // Non-positive ids are ignored, and nothing runs while the "toplu" flag is set, for
        // example inside Ic(..., "toplu").
        if (hisseId <= 0 || Bayrak("toplu")) return;
        var db = app.Db;
        // Cancelled debts lose any paid amount, since the rebuild below fills only non-cancelled
        // ones.
        db.Sorgu("UPDATE `borc` SET `odenen` = 0, `kalan` = `tutar` WHERE `hisse_id` = ? AND `durum` = 'iptal' AND `odenen` <> 0", hisseId);
        var borc = db.Satirlar(
            "SELECT `id`, `tur`, `tutar`, `odenen`, `durum`, `vade_tarihi` FROM `borc` WHERE `hisse_id` = ? AND `durum` <> 'iptal'", hisseId);
        // Any setting other than "once_anapara" keeps interest first.
        bool onceFaiz = Cevir.Metin(app.SektorAyar("mahsup_sirasi", "once_faiz")) != "once_anapara";
        borc.Sort((a, b) =>
        {
            bool aF = a.Metin("tur") == "gecikme_faizi", bF = b.Metin("tur") == "gecikme_faizi";
            // With principal first, every late-interest debt sorts after all other debts, whatever
            // its due date.
            if (!onceFaiz && aF != bF) return aF ? 1 : -1;
            // Otherwise due date decides (ordinal order suits yyyy-MM-dd text). On the same date
            // interest comes before principal, and then id keeps the order stable.
            int c = string.CompareOrdinal(a.Metin("vade_tarihi"), b.Metin("vade_tarihi"));
            if (c != 0) return c;
            if (aF != bF) return aF ? -1 : 1;
            return a.Id.CompareTo(b.Id);
        });
        // Every debt starts at zero; previously stored paid amounts are ignored and rebuilt from
        // the payments.
        var dagilan = borc.ToDictionary(b => b.Id, _ => 0m);
        // bi only moves forward, so a later payment never skips an unfilled earlier debt.
        int bi = 0, bn = borc.Count;
        decimal avansToplam = 0;
        // Payments are replayed oldest first by date, then id, and cancelled ones are skipped.
        foreach (var t in db.Satirlar("SELECT `id`, `tutar`, `dagitim_dokumu`, `avansa_aktarilan` FROM `tahsilat` WHERE `hisse_id` = ? AND COALESCE(`iptal`, 0) = 0 ORDER BY `tarih` ASC, `id` ASC", hisseId))
        {
            decimal kalan = Yuvarla(t.Ondalik("tutar"));
            var dokum = new List<(long bId, decimal tutar)>();
            // Each payment fills debts in sorted order until it is used up or no debt is left.
            // With debts A and B of 1000 each and payments 600 then 1500, the first gives
            // [[A,600.0]], and the second gives 400 to A and 1000 to B, leaving 100 for the
            // advance.
            while (kalan > 0.004m && bi < bn)
            {
                var bor = borc[bi];
                decimal bos = Yuvarla(bor.Ondalik("tutar") - dagilan[bor.Id]);
                // A full debt is passed and never revisited.
                if (bos <= 0.004m) { bi++; continue; }
                decimal a = Math.Min(bos, kalan);
                dagilan[bor.Id] = Yuvarla(dagilan[bor.Id] + a);
                kalan = Yuvarla(kalan - a);
                dokum.Add((bor.Id, a));
            }
            // What remains after all debts becomes this payment's advance; a negative payment
            // leaves 0.
            kalan = Math.Max(0, kalan);
            avansToplam = Yuvarla(avansToplam + kalan);
            // The dump is a JSON list of debt-id and amount pairs, or null when nothing was
            // distributed.
            string? dz = dokum.Count > 0 ? "[" + string.Join(",", dokum.Select(d => "[" + d.bId.ToString(Inv) + "," + JsonSayi(d.tutar) + "]")) + "]" : null;
            // The row is written only when the dump text or the advance actually changed.
            if (dz != t.MetinVeyaNull("dagitim_dokumu") || Math.Abs(t.Ondalik("avansa_aktarilan") - kalan) > 0.004m)
                db.Guncelle("tahsilat", new Kayit { ["dagitim_dokumu"] = dz, ["avansa_aktarilan"] = kalan }, t.Id);
        }
        foreach (var bor in borc)
        {
            decimal od = dagilan[bor.Id], ana = Yuvarla(bor.Ondalik("tutar"));
            // Status uses a 0.004 tolerance: nothing paid is "acik", within that of the full
            // amount is "kapandi", and anything between is "kismi".
            string dh = od <= 0.004m ? "acik" : od >= ana - 0.004m ? "kapandi" : "kismi";
            if (Math.Abs(bor.Ondalik("odenen") - od) > 0.004m || bor.Metin("durum") != dh)
                db.Guncelle("borc", new Kayit { ["odenen"] = od, ["kalan"] = Yuvarla(ana - od), ["durum"] = dh }, bor.Id);
        }
        // The advance balance is overwritten with the sum of this run's leftovers.
        db.Guncelle("hisse", new Kayit { ["avans_bakiye"] = avansToplam }, hisseId);
    }

    // ---- Özet fonksiyonları -------------------------------------------------

    /// <summary>UTF-8 metnin küçük harf onaltılık SHA-256 özeti.</summary>
    public static string Sha256(string s)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    /// <summary>UTF-8 metnin küçük harf onaltılık SHA-1 özeti.</summary>
    public static string Sha1(string s)
    {
        // BankaAyristir uses this digest for statement line hashes; Convert.ToHexString returns
        // upper case, hence the lower-casing.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    // ---- İhtar süreci: aşama sırası, süre hesapları ve otomatik aşama geçişleri ----

    /// <summary>İhtar kaydının kaydetme öncesi denetimi: açılış koşulları, süre bitişi ve itiraz son tarihi
    /// hesabı, aşama sırası ile süresi dolan ya da ödemeyle kapanan süreçlerin aşamasının güncellenmesi.</summary>
    public static Kayit IhtarOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A missing share throws before anything else. The HisseOzet summary drives both the
        // opening checks and the automatic stage changes.
        var hisse = Hisse(app, k.Tam("hisse_id")) ?? throw new Hata("Hisse bulunamadı.");
        string bugun = Tr.Bugun();
        var ozet = HisseOzet(app, hisse.Id);
        // A null eski means the proceeding is being created.
        if (eski is null)
        {
            // A share may have only one proceeding whose stage is in IhtarAcik.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `ihtar` WHERE `hisse_id` = ? AND `asama` IN (" + In(IhtarAcik) + ")", hisse.Id) > 0)
                throw new Hata("Bu hisse için açık bir ihtar süreci zaten var.");
            if (hisse.Bos("ortak_id")) throw new Hata("Sahipsiz hisse için ihtar süreci açılamaz.");
            if (ozet.VadesiGecmis <= 0.004m) throw new Hata("Hissenin vadesi geçmiş borcu yok; ihtar süreci açılamaz.");
            // The member, overdue debt and late-instalment count are fixed at opening, and a
            // closed stage chosen at creation is reset to "aday".
            k["ortak_id"] = hisse.Tam("ortak_id");
            k["acilis_borcu"] = ozet.VadesiGecmis;
            k["gecikmis_taksit"] = ozet.GecikmisTaksit;
            k["kapanis_tarihi"] = null;
            if (KapaliAsamalar.Contains(k.Metin("asama"))) k["asama"] = "aday";
        }
        else if (eski.Tam("hisse_id") != k.Tam("hisse_id")) throw new Hata("Süreç başka hisseye taşınamaz.");
        // A zero duration takes the "ihtar_sure_gun" setting, 30 days by default.
        long sure = k.Tam("sure_gun");
        if (sure == 0) sure = app.SektorAyarTam("ihtar_sure_gun", 30);
        k["sure_gun"] = sure;
        // The notice deadline is the service date plus the duration, so with 30 days it has passed
        // from day 31; without a service date it is cleared.
        string? sureBitis = k.Bos("teblig_tarihi") ? null : Tr.TarihEkle(k.Metin("teblig_tarihi"), (int)sure, "day");
        k["sure_bitis"] = sureBitis;
        // The objection deadline is the expulsion service date plus "itiraz_sure_ay" months (3 by
        // default), and it is cleared when that date is empty.
        string? itSon = k.Bos("ihrac_teblig_tarihi") ? null : Tr.TarihEkle(k.Metin("ihrac_teblig_tarihi"), (int)app.SektorAyarTam("itiraz_sure_ay", 3), "month");
        k["itiraz_son_tarih"] = itSon;
        string asama = k.Metin("asama");
        if (asama == "noter_ihtari" && k.Bos("teblig_tarihi")) throw new Hata("Noter ihtarı aşaması için tebliğ tarihi girilmelidir (süre tebliğden başlar).");
        // A served notice moves to "sure_doldu" once today is strictly after its deadline while
        // overdue debt remains. This runs before the expulsion check, so the new stage is checked
        // too.
        if (asama == "noter_ihtari" && sureBitis != null && string.CompareOrdinal(bugun, sureBitis) > 0 && ozet.VadesiGecmis > 0.004m) asama = "sure_doldu";
        if (IhracAsamalari.Contains(asama))
        {
            // Expulsion stages need a deadline strictly before today and an accepted decision of
            // type "ihrac"; KararKontrol throws otherwise.
            if (sureBitis is null || string.CompareOrdinal(sureBitis, bugun) >= 0) throw new Hata("İhtar süresi dolmadan ihraç aşamasına geçilemez" + (sureBitis != null ? " (süre bitişi: " + Tr.TarihBicim(sureBitis) + ")." : " (önce noter ihtarı tebliğ tarihi girilmelidir)."));
            KararKontrol(app, k["ihrac_karar_id"], new[] { "ihrac" }, "İhraç aşaması");
        }
        if ((asama == "ihrac_teblig" || asama == "kesinlesti") && k.Bos("ihrac_teblig_tarihi")) throw new Hata("İhraç tebliğ tarihi girilmelidir (itiraz süresi tebliğden başlar).");
        // After the objection deadline passes, "ihrac_teblig" becomes "kesinlesti"; choosing
        // "kesinlesti" any earlier throws on the next line.
        if (asama == "ihrac_teblig" && itSon != null && string.CompareOrdinal(bugun, itSon) > 0) asama = "kesinlesti";
        if (asama == "kesinlesti" && itSon != null && string.CompareOrdinal(bugun, itSon) <= 0) throw new Hata("İtiraz süresi (" + Tr.TarihBicim(itSon) + ") dolmadan ihraç kesinleşmiş sayılamaz.");
        // Only an existing proceeding whose stage is in IhtarOdemeyleKapanir closes as paid, once
        // the overdue debt is 0.004 or less.
        if (eski is not null && IhtarOdemeyleKapanir.Contains(asama) && ozet.VadesiGecmis <= 0.004m) asama = "odendi_kapandi";
        k["asama"] = asama;
        // A closed stage gets today as closing date unless one is set; k is changed in place and
        // returned.
        if (KapaliAsamalar.Contains(asama) && k.Bos("kapanis_tarihi")) k["kapanis_tarihi"] = bugun;
        return k;
    }
}
