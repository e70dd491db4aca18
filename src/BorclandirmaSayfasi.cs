/*
 * Renders a three-tab page for charging debts to shares; the "sekme" parameter picks the tab.
 * Every tab rebuilds its inputs from the page parameters, clamping or replacing bad values. Every
 * button writes the chosen values back through Git, which clears the parameters and refreshes, so
 * state lives only in those parameters. The interest tab previews rows from Sfk.FaizHesapla and
 * can run Sfk.FaizOlustur once per month. The financing tab turns Sfk.Finansman's gap into
 * Sfk.EkTaksit figures, prints them and saves a draft batch. The batch tab builds one record,
 * previews it with Sfk.PartiPlan and saves a copy only when no row is a duplicate.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop;

public static class BorclandirmaSayfasi
{
    /// <summary>
    /// Month keys and numeric parameters are written with the invariant culture. That keeps
    /// "yyyy-MM" zero-padded and decimal points fixed, so ordinal month comparisons and round-trips
    /// through the parameters give the same result in every locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // =====================================================================
    // ORTAK YARDIMCILAR
    // =====================================================================

    private static string GelecekAy() => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(1).ToString("yyyy-MM", Inv);

    /// <summary>
    /// Moves to day 1 of the current month with AddDays(1 - Day), then one month back, and formats
    /// as "yyyy-MM". GelecekAy does the same but one month forward. These give the default months
    /// of the interest tab and the other two tabs.
    /// </summary>
    private static string GecenAy() => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM", Inv);

    /// <summary>
    /// Appends "-01" and parses exactly, which throws on anything that isn't "yyyy-MM". Every
    /// caller validates the month with Sfk.AyGecerli, or falls back, before building a box from it.
    /// </summary>
    private static DateTime AyTarihi(string ay) => DateTime.ParseExact(ay + "-01", "yyyy-MM-dd", Inv);

    /// <summary>Ay seçme kutusu.</summary>
    private static TarihAlani AyKutusu(string etiket, string ay, double genislik = 0)
    {
        var kutu = Ui.Tarih(etiket, AyTarihi(ay));
        // A width of zero or less, the default, leaves the width unset, as in the batch form where
        // the form layout sizes the boxes.
        if (genislik > 0) kutu.Width = genislik;
        return kutu;
    }

    /// <summary>
    /// Keeps only year and month of the picked date, so any day in a month gives the same key. With
    /// nothing picked it returns yedek, the month already in effect, so pressing a button with an
    /// empty box keeps the current month.
    /// </summary>
    private static string AyOku(TarihAlani t, string yedek) => t.Deger?.ToString("yyyy-MM", Inv) ?? yedek;

    /// <summary>Alanları yan yana; her birine düzenli aralık ve ortak dikey hizalama verir.</summary>
    private static UIElement Satir(params UIElement[] ogeler)
    {
        var pano = new WrapPanel();
        foreach (var o in ogeler)
        {
            // Only FrameworkElement children get the margin and centring, and any margin they had
            // is overwritten. Other UIElements are added unchanged.
            if (o is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 4, 10, 4);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            pano.Children.Add(o);
        }
        return pano;
    }

    /// <summary>"**" ile işaretli metni kalın, diğerlerini normal yazı olarak döndürür.</summary>
    private static UIElement KalemHucresi(string s)
    {
        // Ordinal prefix check, so culture can't affect the match. Trim('*') strips every asterisk
        // at both ends, not just two, so "**Toplam**" becomes "Toplam".
        if (!s.StartsWith("**", StringComparison.Ordinal))
            return Ui.Yazi(s, false, 13, false, true);
        return Ui.Kalin(s.Trim('*'));
    }

    /// <summary>
    /// Each tab button passes only "sekme" to Git, so switching tabs drops every other parameter
    /// and the new tab opens with its defaults.
    /// </summary>
    private static UIElement Sekmeler(SayfaBaglami b, string sekme) => Ui.Segment(
        ("Borçlandır", sekme == "borc", () => Git(b, new() { ["sekme"] = "borc" })),
        ("Ay sonu gecikme faizi", sekme == "faiz", () => Git(b, new() { ["sekme"] = "faiz" })),
        ("Finansman açığı ve ek taksit", sekme == "finansman", () => Git(b, new() { ["sekme"] = "finansman" })));

    /// <summary>
    /// Values that are null or empty are left out entirely, so the next render's b.Al falls back to
    /// its default. For example, clearing the decision selector drops "karar" and makes it 0. The
    /// clear must come first, or keys from the earlier state would survive.
    /// </summary>
    private static void Git(SayfaBaglami b, Dictionary<string, string?> p)
    {
        b.Parametreler.Clear();
        foreach (var (k, v) in p) if (!string.IsNullOrEmpty(v)) b.Parametreler[k] = v;
        b.Yenile();
    }

    // =====================================================================
    // SAYFA
    // =====================================================================

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var sekme = Sfk.Metin(b.Al("sekme", "borc"));
        // Any unknown tab value becomes "borc", which also matches the switch's default arm below.
        if (sekme is not ("borc" or "faiz" or "finansman")) sekme = "borc";
        var nav = Sekmeler(b, sekme);

        return sekme switch
        {
            "faiz" => Faiz(app, b, nav),
            "finansman" => Finansman(app, b, nav),
            _ => Borc(app, b, nav),
        };
    }

    // ---- AY SONU GECİKME FAİZİ (ön izleme → işlet) -------------------

    private static object Faiz(Uygulama app, SayfaBaglami b, UIElement nav)
    {
        var ay = Sfk.Metin(b.Al("ay", GecenAy()));
        // A missing or malformed month falls back to the previous month, so AyKutusu below never
        // gets text that AyTarihi can't parse.
        if (!Sfk.AyGecerli(ay)) ay = GecenAy();

        var ayKutu = AyKutusu(null, ay, 160);
        var hes = Ui.Buton("Hesapla", "ikincil", "hesap", () => Git(b,
            new() { ["sekme"] = "faiz", ["ay"] = AyOku(ayKutu, ay) }));

        var filtre = Ui.Kart(Satir(Ui.Yazi("Ay sonu", false, 13, true, false), ayKutu, hes));

        var v = Ui.Dikey(16, nav, filtre);
        // Only the exact setting "kanuni_yillik" selects the yearly wording. Any other value,
        // including the default "aylik_oran", shows the monthly formula. This line picks only the
        // text of the note; the interest itself comes from Sfk.FaizHesapla.
        bool gunYontem = Cevir.Metin(app.SektorAyar("faiz_yontemi", "aylik_oran")) == "kanuni_yillik";
        v.Children.Add(Ui.Uyari($"Yöntem: {(gunYontem ? "yıllık oran × gün / 365" : "aylık oran × gün / 30")} · oran %{Tr.SayiKisa(app.SektorAyar("gecikme_oran", 2), 2)} · " +
            $"tolerans {app.SektorAyarTam("gecikme_tolerans_gun", 5)} gün. Faiz yalnızca anapara türlerine işletilir (faize faiz yok); başlangıç vade ya da son faiz tarihidir. Ayarlar'dan değiştirilebilir.", "bilgi"));

        // AYNI AY İÇİN MÜKERRER ENGELİ
        var varOlan = app.Db.Satir("SELECT `id`, `tahakkuk_no` FROM `tahakkuk` WHERE `tur` = 'gecikme_faizi' AND `durum` <> 'iptal' AND `donem_bas` = ?", ay + "-01");
        // varOlan is a non-cancelled interest batch whose donem_bas is the first day of the chosen
        // month. When one exists, the warning is shown and no run button is built below, but the
        // preview is still computed so the figures stay visible.
        if (varOlan != null)
            v.Children.Add(Ui.Uyari($"{Sfk.AyMetni(ay)} için faiz zaten işletildi: {varOlan.Metin("tahakkuk_no")}. " +
                "Yeniden işletmek için önce o partiyi iptal edin.", "uyari"));

        var satirlar = Sfk.FaizHesapla(app, ay);
        // With no rows the page returns here, with no table, total or action.
        if (satirlar.Count == 0)
        {
            v.Children.Add(Ui.Kart(Ui.Bos("Bu ay sonu için faiz işletilecek gecikmiş anapara yok.", "hesap")));
            return new SayfaIcerigi(v) { AltBaslik = Sfk.AyMetni(ay) + " sonu" };
        }

        var toplam = 0m;
        var veri = new List<object[]>();
        foreach (var s in satirlar)
        {
            var borc = s.Borc;
            // hid is a fresh local in each iteration, so each row's link opens its own share. Each
            // row also runs its own query for the partner id.
            long hid = borc.Tam("hisse_id");
            toplam += s.Faiz;
            veri.Add(new object[]
            {
                Ui.Baglanti(borc.Metin("hisse_no"), () => Gezgin.Ac("hisse", hid)),
                Sfk.OrtakAdi(app, app.Db.Deger("SELECT `ortak_id` FROM `hisse` WHERE `id` = ?", hid)),
                (borc.Metin("donem") + " " + Sfk.Etiket(Sfk.BorcTurleri, borc["tur"], "")).Trim(),
                Tr.TarihBicim(borc["vade_tarihi"]), Tr.TarihBicim(s.Bas), s.Gun.ToString(Inv),
                Tr.ParaBicim(s.Kalan), Ui.Kalin(Tr.ParaBicim(s.Faiz))
            });
        }

        UIElement? aksiyon = null;
        // Without permission, or with an existing batch for the month, aksiyon stays null and the
        // card shows only the preview.
        if (varOlan == null && app.Kimlik.Izin("tahakkuk", "yaz"))
            aksiyon = Ui.Buton($"Faizi işlet ({satirlar.Count} satır)", "ana", "onay", () =>
            {
                long tid = 0;
                // tid is set inside the delegate. When Dene reports failure the handler stops, so
                // no success message, refresh or navigation follows a failed run. Both "tahakkuk"
                // and "borc" are announced because running interest also writes debt rows.
                if (!KayitIslemleri.Dene(app, () => tid = Sfk.FaizOlustur(app, ay))) return;
                app.Bildir("basari", Sfk.AyMetni(ay) + " sonu gecikme faizi işletildi; faiz satırları ilgili hisselere yazıldı ve avanslar mahsup edildi.");
                KayitIslemleri.Duyur("tahakkuk");
                KayitIslemleri.Duyur("borc");
                b.Yenile();
                Gezgin.Ac("tahakkuk", tid);
            });

        // Eight columns. Each data row and the footer also carry eight cells, with the total in
        // the last, so all three must change together.
        var tablo = Ui.Tablo(
            new TabloSutunu[]
            {
                new TabloSutunu("Hisse"), "Ortak", "Borç",
                new TabloSutunu("Vade"), new TabloSutunu("Faiz başlangıcı"), new TabloSutunu("Gün", true),
                new TabloSutunu("Kalan anapara", true), new TabloSutunu("Faiz", true)
            },
            veri, new object[] { Ui.Kalin("Toplam"), "", "", "", "", "", "", Ui.Kalin(Tr.ParaBicim(toplam)) });

        v.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 980), "Önizleme", aksiyon));
        return new SayfaIcerigi(v) { AltBaslik = Sfk.AyMetni(ay) + " sonu" };
    }

    // ---- FİNANSMAN AÇIĞI → EK TAKSİT ----------------------------------

    private static object Finansman(Uygulama app, SayfaBaglami b, UIElement nav)
    {
        var emniyetMetni = b.Al("emniyet", null);
        // The safety margin is clamped to 0–100 and defaults to 10 only when the parameter is
        // absent; "150" becomes 100. The instalment count is clamped to 1–36 and defaults to 6
        // when the parameter isn't numeric.
        var emniyet = Math.Max(0m, Math.Min(100m, emniyetMetni != null ? Sfk.Sayi(emniyetMetni) : 10m));
        var taksit = (int)Math.Max(1, Math.Min(36, Cevir.SayisalMi(b.Al("taksit")) ? Cevir.Tam(b.Al("taksit")) : 6));
        var bas = Sfk.Metin(b.Al("bas", GelecekAy()));
        if (!Sfk.AyGecerli(bas)) bas = GelecekAy();

        var f = Sfk.Finansman(app);
        var e = Sfk.EkTaksit(app, f.Acik, emniyet, taksit);
        // son is the last instalment month, counted inclusively: 6 instalments from month M end at
        // M+5.
        var son = AyTarihi(bas).AddMonths(taksit - 1).ToString("yyyy-MM", Inv);

        // The cost rows carry positive amounts, while cash and expected collections are negated so
        // they read as deductions. The breakdown text in each label comes from the same f values.
        var kalemler = new (string k, decimal t)[]
        {
            ($"Kalan inşaat maliyeti (bütçe {Tr.ParaBicim(f.ButceInsaat)} − gerçekleşen {Tr.ParaBicim(f.GerceklesenInsaat)})", f.KalanMaliyet),
            ($"Kalan genel yönetim gideri (bütçe {Tr.ParaBicim(f.ButceYonetim)} − gerçekleşen {Tr.ParaBicim(f.GerceklesenYonetim)})", f.KalanYonetim),
            ("Onaylanmış / bekleyen, henüz ödenmemiş giderler", f.OdenmemisGider),
            ($"− Nakit ve banka (açılış + tahsilat {Tr.ParaBicim(f.Tahsilat)} − ödenen gider {Tr.ParaBicim(f.OdenenGider)} − iade {Tr.ParaBicim(f.Iade)})", -f.Nakit),
            ($"− Beklenen tahsilat (vadesi gelmemiş {Tr.ParaBicim(f.VadesiGelmemis)} × %{Tr.SayiKisa(f.OranGelmemis * 100, 0)} + vadesi geçmiş {Tr.ParaBicim(f.VadesiGecmis)} × %{Tr.SayiKisa(f.OranGecmis * 100, 0)})", -f.Beklenen)
        };

        var aylikBaslik = $"Aylık ({taksit} taksit)";
        var dagitimNotu = $"Dağıtım: pay = T × hisse katsayısı / Σ katsayı ({Tr.SayiKisa(e.KatsayiToplami, 3)}). " +
            $"Aktif hisselere düşen {Tr.ParaBicim(e.TAktif)} {Sfk.AyMetni(bas)} – {Sfk.AyMetni(son)} arasında borçlandırılır; " +
            $"boş hisselerin payı ({Tr.ParaBicim(e.TBos)}) yeni ortak kabulünde giriş farkına eklenir.";

        // "**" ile sarılı hücreler kalın gösterilir.
        List<string[]> KalemSatirlari() => kalemler
            .Select(k => new[] { k.k, Tr.ParaBicim(k.t) })
            .Append(new[] { "**Finansman açığı**", "**" + Tr.ParaBicim(f.Acik) + "**" })
            .Append(new[] { $"Emniyet payı %{Tr.SayiKisa(emniyet, 1)} ile ek taksit ihtiyacı (T)", "**" + Tr.ParaBicim(e.T) + "**" })
            .ToList();

        // Both local functions rebuild their rows on every call. The screen tables and Yazdir call
        // them separately, so the printout shows the same figures and "**"-marked strings as the
        // screen.
        List<string[]> TipSatirlari() => e.Satirlar
            .Select(s => new[] { Sfk.Etiket(Sfk.KonutTipleri, s.Tip, null), Tr.SayiKisa(s.Katsayi, 3),
                s.AktifSayi.ToString(Inv), s.BosSayi.ToString(Inv), Tr.ParaBicim(s.Pay), "**" + Tr.ParaBicim(s.Aylik) + "**" })
            .ToList();

        // Every cell goes through KalemHucresi, so the "**"-wrapped gap and T rows come out
        // through Ui.Kalin with their asterisks stripped.
        var dokumTablo = Ui.Tablo(
            new TabloSutunu[] { new TabloSutunu("Kalem", false, "*", 0, true), new TabloSutunu("Tutar", true) },
            KalemSatirlari().Select(r => r.Select(x => (object)KalemHucresi(x)).ToArray()).ToList(), null);

        var tipTablo = Ui.Tablo(
            new TabloSutunu[]
            {
                "Konut tipi", new TabloSutunu("Katsayı", true), new TabloSutunu("Aktif hisse", true),
                new TabloSutunu("Boş hisse", true), new TabloSutunu("Hisse başı ek taksit", true), new TabloSutunu(aylikBaslik, true)
            },
            TipSatirlari().Select(r => r.Select(x => x.StartsWith("**", StringComparison.Ordinal) ? Ui.Kalin(x.Trim('*')) : (object)x).ToArray()).ToList(), null);

        // The box limits repeat the clamps applied when the parameters are read, so the input and
        // the parsing agree on ranges.
        var emniyetKutu = Ui.Sayi("Emniyet payı %", emniyet, 1, min: 0, maks: 100);
        emniyetKutu.SabitBasamak = false;
        emniyetKutu.Width = 130;
        var taksitKutu = Ui.Sayi("Taksit sayısı", taksit, min: 1, maks: 36);
        taksitKutu.Width = 120;
        var basKutu = AyKutusu("İlk taksit ayı", bas, 170);

        // Empty boxes fall back to the values in effect. The instalment count is cast to long, so
        // a fractional entry such as 6.7 is sent as "6".
        void Parametreler() => Git(b, new()
        {
            ["sekme"] = "finansman",
            ["emniyet"] = (emniyetKutu.Deger ?? emniyet).ToString(Inv),
            ["taksit"] = ((long)(taksitKutu.Deger ?? taksit)).ToString(Inv),
            ["bas"] = AyOku(basKutu, bas)
        });

        var filtre = Ui.Kart(Satir(
            emniyetKutu, taksitKutu, basKutu,
            Ui.Buton("Hesapla", "ikincil", "hesap", () => Parametreler())));

        var v = Ui.Dikey(16, nav, filtre);
        v.Children.Add(Ui.DengeliIzgara(
            Ui.Istatistik("Kalan maliyet", Tr.ParaBicim(f.KalanMaliyet + f.KalanYonetim + f.OdenmemisGider), "baret", "turuncu",
                "Bütçe + ödenmemiş gider"),
            Ui.Istatistik("Nakit ve banka", Tr.ParaBicim(f.Nakit), "cuzdan", "mavi"),
            Ui.Istatistik("Beklenen tahsilat", Tr.ParaBicim(f.Beklenen), "gelen", "yesil"),
            Ui.Istatistik("Finansman açığı", Tr.ParaBicim(f.Acik), "uyari", f.Acik > 0 ? "kirmizi" : "yesil",
                f.Acik > 0 ? $"Ek taksit: {Tr.ParaBicim(e.T)}" : "Açık yok")));

        void Yazdir()
        {
            // Builds the document, adds both tables, the distribution note, a dated footnote and
            // two signature blocks, then exports a PDF whose file name ends with Tr.Bugun().
            var bel = BelgeServisi.Yazici(app, "Ek taksit gerekçe tablosu", Sfk.Metin(app.SektorAyar("proje_adi", "")), null, Saat.Bugun, false);
            bel.Kutu("Ek taksit gerekçe tablosu", k =>
            {
                k.Tablo(new[] { "Kalem", "Tutar" }, KalemSatirlari(), new[] { 1 });
                k.Bosluk(8);
                k.Tablo(new[] { "Konut tipi", "Katsayı", "Aktif hisse", "Boş hisse", "Hisse başı ek taksit", aylikBaslik },
                    TipSatirlari(), new[] { 1, 2, 3, 4, 5 });
                k.Paragraf(dagitimNotu);
            });
            bel.Not($"Bu tablo genel kurula sunulmak üzere {Tr.TarihUzun(Tr.Bugun())} tarihli kayıtlardan hazırlanmıştır. Ek taksit genel kurul kararıyla kesinleşir.");
            bel.Imzalar("Yönetim kurulu başkanı", "Muhasebe");
            DisaAktar.Pdf(app, bel, "ek-taksit-gerekce-" + Tr.Bugun());
        }

        Action? ekle = null;
        // The button exists only when the active shares' part TAktif is positive and the user may
        // write batches.
        if (e.TAktif > 0 && app.Kimlik.Izin("tahakkuk", "yaz"))
            ekle = () =>
            {
                if (e.TAktif <= 0) { app.Bildir("uyari", "Finansman açığı yok; ek taksit gerekmiyor."); return; }
                long id = 0;
                // Saves the batch as a draft with only the active shares' total TAktif and
                // distribution by coefficient. The empty shares' part is mentioned only in the
                // description. The due day is fixed at 15. As the message says, no debt rows are
                // written at this stage.
                if (!KayitIslemleri.Dene(app, () => id = app.Kaydet("tahakkuk", new Kayit
                    {
                        ["tur"] = "ek_taksit",
                        ["donem_bas"] = bas + "-01",
                        ["donem_bit"] = son + "-01",
                        ["vade_gunu"] = 15,
                        ["dagitim"] = "toplam_tutar_katsayi",
                        ["toplam_tutar"] = e.TAktif,
                        ["hedef"] = "tum_aktif",
                        ["durum"] = "taslak",
                        ["aciklama"] = $"Finansman açığı {Tr.ParaBicim(f.Acik)} + %{Tr.SayiKisa(emniyet, 1)} emniyet payı; " +
                            $"boş hisselerin payı ({Tr.ParaBicim(e.TBos)}) giriş farkında birikir."
                    })))
                    return;
                app.Bildir("basari", "Ek taksit partisi taslak olarak oluşturuldu. Genel kurul kararını \"Dayanak karar\" alanına bağlayıp durumu \"Oluşturuldu\" yapınca borçlar yazılır.");
                KayitIslemleri.Duyur("tahakkuk");
                // The editor opens on the new draft, and the second announcement runs only when
                // Gezgin.Duzenle returns true.
                if (Gezgin.Duzenle("tahakkuk", id))
                    KayitIslemleri.Duyur("tahakkuk");
            };

        var araclar = Ui.Yatay(8,
            Ui.Buton("Gerekçe tablosunu yazdır", "hayalet", "yazdir", Yazdir));
        if (ekle != null) araclar.Children.Add(Ui.Buton("Ek taksit partisi taslağı oluştur", "ana", "ekle", ekle));

        v.Children.Add(Ui.Kart(Ui.Dikey(14, dokumTablo, Ui.GenisTablo(tipTablo, 720), Ui.Ipucu(dagitimNotu)), "Ek taksit hesabı", araclar));
        return new SayfaIcerigi(v);
    }

    // ---- TOPLU BORÇLANDIRMA (parti akışı) -----------------------------

    private static object Borc(Uygulama app, SayfaBaglami b, UIElement nav)
    {
        var v = Ui.Dikey(16, nav);
        // Parti sayfası borçlandırma dışı türde açılmışsa öntanımlıya dön.
        var tur = Sfk.Metin(b.Al("tur", "insaat_taksidi"));
        // The same filter feeds the type selector below, so every type the form offers passes this
        // check, and interest or entry-difference types can't be set by hand.
        if (Sfk.BorcTurleri.Where(kv => kv.Key is not ("gecikme_faizi" or "giris_farki")).All(kv => kv.Key != tur))
            tur = "insaat_taksidi";
        var bas = Sfk.Metin(b.Al("bas", GelecekAy()));
        if (!Sfk.AyGecerli(bas)) bas = GelecekAy();
        var bit = Sfk.Metin(b.Al("bit", ""));
        // An invalid end month, or one before the start, collapses the period to the single start
        // month. Ordinal comparison works because both are zero-padded "yyyy-MM".
        if (!Sfk.AyGecerli(bit) || string.CompareOrdinal(bit, bas) < 0) bit = bas;
        // The due day is clamped to 1–28, a day that exists in every month, and defaults to 10.
        var vadeGunu = (int)Math.Max(1, Math.Min(28, Cevir.SayisalMi(b.Al("vade_gunu")) ? Cevir.Tam(b.Al("vade_gunu")) : 10));
        var dagitim = Sfk.Metin(b.Al("dagitim", "katsayi"));
        if (dagitim is not ("katsayi" or "esit" or "toplam_tutar_katsayi")) dagitim = "katsayi";
        var baz = Sfk.Sayi(b.Al("baz", ""));
        var toplam = Sfk.Sayi(b.Al("toplam", ""));
        var hedef = Sfk.Metin(b.Al("hedef", "tum_aktif"));
        if (hedef is not ("tum_aktif" or "konut_tipi")) hedef = "tum_aktif";
        // Splitting an empty string gives one empty entry. Filtering through KonutTipleri drops it
        // and any unknown code, and keeps the dictionary's order.
        var tipler = Sfk.Metin(b.Al("tipler", "")).Split(',').ToHashSet();
        var tipSecim = Sfk.KonutTipleri.Keys.Where(tipler.Contains).ToList();
        var karar = Cevir.SayisalMi(b.Al("karar")) ? Cevir.Tam(b.Al("karar")) : 0L;
        var aciklama = Sfk.Metin(b.Al("aciklama", ""));

        // The one record drives both the preview (PartiPlan) and the save (a copy). The total
        // method stores baz_tutar 0 and the total. The other methods store the base and a null
        // total. Selected types are kept only when hedef is "konut_tipi".
        var parti = new Kayit
        {
            ["tur"] = tur,
            ["donem_bas"] = bas + "-01",
            ["donem_bit"] = bit + "-01",
            ["vade_gunu"] = vadeGunu,
            ["dagitim"] = dagitim,
            ["baz_tutar"] = dagitim == "toplam_tutar_katsayi" ? 0m : baz,
            ["toplam_tutar"] = dagitim == "toplam_tutar_katsayi" ? toplam : null,
            ["hedef"] = hedef,
            ["hedef_tipler"] = hedef == "konut_tipi" ? string.Join(",", tipSecim) : null
        };

        // --- FİLTRE / TUTAR FORMU ---
        var turSecim = Ui.Secim("Borç türü",
            Sfk.BorcTurleri.Where(kv => kv.Key is not ("gecikme_faizi" or "giris_farki")), tur);
        var basKutu = AyKutusu("Dönem başı", bas);
        var bitKutu = AyKutusu("Dönem sonu", bit);
        var dagitimSecim = Ui.Secim("Dağıtım yöntemi", new Dictionary<string, string>
        {
            ["katsayi"] = "Baz tutar × katsayı",
            ["esit"] = "Her hisseye eşit",
            ["toplam_tutar_katsayi"] = "Toplam tutar katsayıya göre"
        }, dagitim);
        // Non-positive amounts show as empty boxes rather than 0.
        var bazKutu = Ui.Para("Aylık baz tutar (₺)", baz > 0 ? baz : null, false, "katsayı / eşit yönteminde");
        var toplamKutu = Ui.Para("Dağıtılacak toplam (₺)", toplam > 0 ? toplam : null, false, "toplam tutar yönteminde");
        var vadeKutu = Ui.Sayi("Vade günü", vadeGunu, min: 1, maks: 28);
        var hedefSecim = Ui.Secim("Hedef", new Dictionary<string, string>
        {
            ["tum_aktif"] = "Tüm aktif hisseler",
            ["konut_tipi"] = "Seçili konut tipleri"
        }, hedef);
        var kararSecim = Ui.Secim("Dayanak karar",
            Sfk.KararSecenekleri(app, new[] { "aidat_taksit", "ek_taksit", "butce", "diger" }),
            karar != 0 ? karar.ToString(Inv) : null, "— seçiniz —");

        // Keeps each type code next to its checkbox so FormParametreleri can collect the ticked
        // codes in KonutTipleri order.
        var tipKutulari = new List<(string Kod, CheckBox Kutu)>();
        var tipPano = new WrapPanel();
        foreach (var (kod, ad) in Sfk.KonutTipleri)
        {
            var kutu = new CheckBox { Content = ad, IsChecked = tipSecim.Contains(kod), Margin = new Thickness(0, 4, 16, 4) };
            tipKutulari.Add((kod, kutu));
            tipPano.Children.Add(kutu);
        }
        var tipAlan = Ui.Dikey(4, Ui.UstBaslik("Konut tipleri (hedef \"seçili tipler\" ise)"), tipPano);

        var aciklamaKutu = Ui.Metin("Açıklama", aciklama);

        var form = Ui.Form(
            (turSecim, AlanGenisligi.UcteBir), (basKutu, AlanGenisligi.UcteBir), (bitKutu, AlanGenisligi.UcteBir), (dagitimSecim, AlanGenisligi.UcteBir),
            (bazKutu, AlanGenisligi.UcteBir), (toplamKutu, AlanGenisligi.UcteBir), (vadeKutu, AlanGenisligi.UcteBir), (hedefSecim, AlanGenisligi.UcteBir), (kararSecim, AlanGenisligi.UcteBir),
            (tipAlan, AlanGenisligi.Tam), (aciklamaKutu, AlanGenisligi.Tam));

        var onizle = Ui.Buton("Önizle", "ikincil", "goz", () => Git(b, FormParametreleri()));
        onizle.HorizontalAlignment = HorizontalAlignment.Left;

        var filtre = Ui.Kart(Ui.Dikey(12, form, onizle));

        // A local function, so the preview button's lambda can call it before its declaration.
        // Non-positive amounts and an unselected decision become null and are dropped by Git.
        // "onizle" = "1" makes the next render compute the preview.
        Dictionary<string, string?> FormParametreleri() => new()
        {
            ["sekme"] = "borc",
            ["tur"] = turSecim.SeciliDeger ?? tur,
            ["bas"] = AyOku(basKutu, bas),
            ["bit"] = AyOku(bitKutu, bit),
            ["vade_gunu"] = ((long)(vadeKutu.Deger ?? vadeGunu)).ToString(Inv),
            ["dagitim"] = dagitimSecim.SeciliDeger ?? dagitim,
            ["baz"] = bazKutu.Deger is > 0 ? bazKutu.Deger.Value.ToString(Inv) : null,
            ["toplam"] = toplamKutu.Deger is > 0 ? toplamKutu.Deger.Value.ToString(Inv) : null,
            ["hedef"] = hedefSecim.SeciliDeger ?? hedef,
            ["tipler"] = string.Join(",", tipKutulari.Where(x => x.Kutu.IsChecked == true).Select(x => x.Kod)),
            ["karar"] = kararSecim.SeciliDeger,
            ["aciklama"] = aciklamaKutu.Deger.Trim(),
            ["onizle"] = "1"
        };

        v.Children.Add(filtre);

        // Until Önizle is pressed only the form and an info note appear, and PartiPlan isn't
        // called.
        if (Sfk.Metin(b.Al("onizle", "")).Length == 0)
        {
            v.Children.Add(Ui.Uyari("Boş/yedek hisseler borçlandırılmaz; onların payı yeni ortak kabulünde giriş farkı olarak hesaplanır. " +
                "Aynı hisse, dönem ve türde ikinci borç yazılamaz (mükerrer engeli).", "bilgi"));
            return new SayfaIcerigi(v);
        }

        // The required amount depends on the method: the total for "toplam_tutar_katsayi", the
        // base otherwise. The "katsayi" method with no base therefore stops here with a warning.
        var tutarTamam = dagitim == "toplam_tutar_katsayi" ? toplam > 0 : baz > 0;
        if (!tutarTamam)
        {
            v.Children.Add(Ui.Uyari("Önizleme için tutar girin.", "uyari"));
            return new SayfaIcerigi(v);
        }

        var plan = Sfk.PartiPlan(app, parti);
        if (plan.Satirlar.Count == 0)
        {
            v.Children.Add(Ui.Kart(Ui.Bos("Hedefe uyan aktif hisse yok.", "anahtar")));
            return new SayfaIcerigi(v);
        }

        // ÖNİZLEME TABLOSU
        var tabloSatir = new List<object[]>();
        // Stores the indices that the rows will take in tabloSatir (its Count before the add). The
        // table's row callback colours these rows.
        var mukerrerSatirlar = new HashSet<int>();
        foreach (var s in plan.Satirlar)
        {
            var h = s.Hisse;
            var tutarlar = s.Tutarlar.Select(x => x.Tutar).ToList();
            if (s.Mukerrer.Count > 0) mukerrerSatirlar.Add(tabloSatir.Count);
            // The first month's amount is shown; a second line appears only when the months
            // differ, e.g. 333.33 for two months and 333.34 in the last, and tutarlar[^1] is then
            // the last month.
            var tutarHucre = SfkArayuz.IkiSatir(Tr.ParaBicim(tutarlar.FirstOrDefault()),
                tutarlar.Distinct().Count() > 1 ? $"son ay {Tr.ParaBicim(tutarlar[^1])}" : null);
            tutarHucre.HorizontalAlignment = HorizontalAlignment.Right;
            tabloSatir.Add(new object[]
            {
                SfkArayuz.IkiSatir(h.Metin("hisse_no"), s.Mukerrer.Count > 0 ? "Mükerrer: " + string.Join(", ", s.Mukerrer) : null, false, "DangerBrush"),
                Sfk.OrtakAdi(app, h["ortak_id"]),
                Sfk.Etiket(Sfk.KonutTipleri, h["konut_tipi"], ""),
                Tr.SayiKisa(h["katsayi"], 3),
                tutarHucre,
                plan.Taksit.ToString(Inv),
                Ui.Kalin(Tr.ParaBicim(s.Toplam))
            });
        }

        UIElement? aksiyon = null;
        // Any duplicate share-period blocks creation. No button is built, so the user must change
        // the period or target.
        if (plan.Mukerrer.Count > 0)
            v.Children.Add(Ui.Uyari($"{plan.Mukerrer.Count} hisse-dönem için bu türde borç zaten var (kırmızı satırlar). " +
                "Dönemi ya da hedefi değiştirin; mükerrer varken parti oluşturulamaz.", "hata"));
        else
        {
            if (app.Kimlik.Izin("tahakkuk", "yaz"))
                aksiyon = Ui.Buton("Borçları oluştur", "ana", "onay", () =>
                {
                    long id = 0;
                    // The copy lets the decision, description and "olusturuldu" status be added
                    // without changing parti. The save runs inside app.Db.Islem, and the record is
                    // reloaded to read its number, row count and total. If it can't be found, the
                    // message falls back to "Parti" and 0.
                    var veri = parti.Kopya();
                    veri["dayanak_karar_id"] = karar != 0 ? karar : null;
                    veri["aciklama"] = aciklama.Length > 0 ? aciklama : null;
                    veri["durum"] = "olusturuldu";
                    if (!KayitIslemleri.Dene(app, () => id = app.Db.Islem(() => app.Kaydet("tahakkuk", veri))))
                        return;
                    var t = app.Bul("tahakkuk", id);
                    app.Bildir("basari", $"{t?.MetinVeyaNull("tahakkuk_no") ?? "Parti"}: {t?.Tam("borc_sayisi") ?? 0L} borç satırı oluşturuldu " +
                        $"({Tr.ParaBicim(t?["olusan_toplam"] ?? 0)}). Avans bakiyeleri kendiliğinden mahsup edildi.");
                    KayitIslemleri.Duyur("tahakkuk");
                    KayitIslemleri.Duyur("borc");
                    b.Yenile();
                    Gezgin.Ac("tahakkuk", id);
                });
            // A missing decision only warns; the create button is still offered.
            if (karar == 0)
                v.Children.Add(Ui.Uyari("Dayanak karar seçilmedi. Genel kurulca belirlenmemiş taksit ve aidat ileride itiraz konusu olabilir.", "uyari"));
        }

        v.Children.Add(Ui.DengeliIzgara(
            Ui.Istatistik("Hisse", plan.Satirlar.Count.ToString(Inv), "anahtar", "mavi"),
            Ui.Istatistik("Ay", plan.Taksit.ToString(Inv), "takvim", "mor", $"{Sfk.AyMetni(bas)} – {Sfk.AyMetni(bit)}"),
            Ui.Istatistik("Borç satırı", (plan.Satirlar.Count * plan.Taksit).ToString(Inv), "liste", "turuncu"),
            Ui.Istatistik("Toplam", Tr.ParaBicim(plan.Toplam), "para", "yesil", $"Σ katsayı {Tr.SayiKisa(plan.KatsayiToplami, 3)}")));

        var tablo = Ui.Tablo(
            new TabloSutunu[]
            {
                new TabloSutunu("Hisse"), new TabloSutunu("Ortak", false, "*", 140), new TabloSutunu("Tip"),
                new TabloSutunu("Katsayı", true), new TabloSutunu("Aylık", true), new TabloSutunu("Ay", true),
                new TabloSutunu("Toplam", true)
            },
            tabloSatir,
            new object[] { Ui.Kalin("Toplam"), "", "", "", "", "", Ui.Kalin(Tr.ParaBicim(plan.Toplam)) },
            null, "Kayıt bulunamadı.", true,
            i => mukerrerSatirlar.Contains(i) ? "kirmizi" : null);

        v.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 760), $"Önizleme: {Sfk.Etiket(Sfk.BorcTurleri, tur, "")}", aksiyon));

        // The due day shown is the clamped value, which may differ from the raw parameter.
        v.Children.Add(Ui.Ipucu($"Vade: her ayın {vadeGunu}. günü. Katsayı yönteminde tutar = baz × katsayı (2 hane yuvarlanır); " +
            "toplam tutar yönteminde pay = T × katsayı / Σ katsayı, aylık = pay / ay sayısı, yuvarlama farkı son aya ve en büyük paylı hisseye eklenir."));

        return new SayfaIcerigi(v);
    }
}
