/*
 * Screens generated from the table schema. Liste shows a searchable table with CSV export.
 * Goruntule shows one record with its child items or a registered detail view, plus print, edit
 * and delete actions. Form opens a modal dialog for the record and its item rows and saves
 * everything through app.Kaydet. Editor maps each field type to an input control and to a reader
 * that converts the input back into the stored form. Girdi tuples carry the field name, element
 * and reader from Girdiler into Kaydi, which assembles the Kayit to save.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using Girdi = (string Ad, System.Windows.UIElement Eleman, System.Func<object?> Oku);

namespace CY.Arayuz;

/// <summary>Şemadan kurulan kayıt ekranları: liste, kayıt görünümü ve düzenleme formu.</summary>
internal static class KayitEkranlari
{
    /// <summary>
    /// All conversions use the invariant culture, so stored text such as "12.5" reads the same
    /// under any interface language.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static object Liste(Uygulama app, string tablo)
    {
        var t = app.Sema.Tablo(tablo);
        var alanlar = t.Alanlar.Where(a => a.Liste).ToList();
        var kayitlar = app.Listele(tablo);
        // Display strings are computed once per record. Both the search and the CSV export use
        // this formatted text, so a search for "Evet" finds true booleans.
        var yazilar = kayitlar.Select(k => alanlar.Select(a => Yazi(app, tablo, a, k[a.Ad])).ToArray()).ToList();
        var ara = new TextBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        var kap = new Border();
        // Returns indices into kayitlar whose joined display text contains the trimmed search
        // text, case-insensitively; an empty search matches every row. Visible row j is record
        // sec[j].
        List<int> Secili() => Enumerable.Range(0, kayitlar.Count)
            .Where(i => string.Join(" ", yazilar[i]).Contains(ara.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
        void Doldur()
        {
            var sec = Secili();
            // Cells are built anew on every filter: a WPF element cannot sit in two tables.
            kap.Child = Ui.GenisTablo(Ui.Tablo(alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tur is "para" or "tam" or "ondalik" or "yuzde")),
                sec.Select(i => alanlar.Select((a, j) => a.Tur == "secim" && yazilar[i][j] != "" ? Ui.SecimRozeti(app, tablo, a.Ad, kayitlar[i][a.Ad]) : (object?)yazilar[i][j])),
                siraSecildi: j => Gezgin.Ac(tablo, kayitlar[sec[j]].Id), bos: "Kayıt yok.", satirRengi: j => app.SatirRengi(tablo, kayitlar[sec[j]])), alanlar.Count * 130);
        }
        ara.TextChanged += (_, _) => Doldur();
        Doldur();
        var icerik = new SayfaIcerigi(Ui.Dikey(12, AnaPencere.Etiketli("Ara", ara), Ui.Kart(kap))) { AltBaslik = kayitlar.Count + " kayıt" };
        icerik.Aksiyonlar.Add(Ui.Buton("Excel'e Aktar", "hayalet", "kaydet",
            () => KayitIslemleri.Dene(app, () => DisaAktar.Csv(app, alanlar.Select(a => a.Etiket), Secili().Select(i => yazilar[i]), t.Etiket))));
        if (app.Kimlik.Izin(tablo, "yaz"))
            icerik.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => { if (Form(app, tablo, null, []) is long id) Gezgin.Ac(tablo, id); }));
        return icerik;
    }

    internal static object Goruntule(Uygulama app, string tablo, long id)
    {
        var t = app.Sema.Tablo(tablo);
        if (app.Bul(tablo, id) is not { } k) return Ui.Uyari("Kayıt bulunamadı.", "hata");
        var govde = Ui.Dikey(16, Ui.Kart(Ui.TanimListesi(t.Alanlar.Select(a => (a.Etiket, Deger(app, tablo, a, k[a.Ad]))).ToArray())));
        // A registered detail renderer takes precedence; the default item table is shown only when
        // there is none.
        if (app.Davranis.Detay(tablo) is { } detay) govde.Children.Add(AnaPencere.Eleman(AnaPencere.Guvenli(() => detay(k, app))));
        else if (t.Kalemler is { } kt)
        {
            var kTablo = app.Sema.Tablo(kt);
            // Item columns leave out system fields and the field that links an item to its parent.
            var ka = kTablo.Alanlar.Where(a => !a.Sistem && a.Ad != kTablo.Ust).ToList();
            govde.Children.Add(Ui.Kart(Ui.Tablo(ka.Select(a => new TabloSutunu(a.Etiket)),
                app.Kalemler(tablo, id).Select(x => ka.Select(a => Deger(app, kt, a, x[a.Ad])))), kTablo.Etiket));
        }
        var icerik = new SayfaIcerigi(govde) { AltBaslik = app.GorunumAdi(tablo, id) };
        foreach (var b in t.Belgeler) icerik.Aksiyonlar.Add(Ui.Buton(b.Metin, "hayalet", "yazdir", () => Gezgin.Yazdir(tablo, id, b.Deger)));
        if (app.Kimlik.Izin(tablo, "yaz"))
        {
            icerik.Aksiyonlar.Add(Ui.Buton("Düzenle", "ikincil", "duzenle", () => Gezgin.Duzenle(tablo, id)));
            icerik.Aksiyonlar.Add(Ui.Buton("Sil", "hayalet", "sil", () =>
            {
                // Deleting is attempted only after confirmation, and nothing further happens when
                // the user declines or the delete fails.
                if (!Ileti.Sor(t.Tekil + " kaydı (" + app.GorunumAdi(tablo, id) + ") silinsin mi?", "Silme", "Sil")
                    || !KayitIslemleri.Dene(app, () => app.Sil(tablo, id))) return;
                KayitIslemleri.Duyur(tablo, id);
                Gezgin.Liste(tablo);
            }));
        }
        return icerik;
    }

    /// <summary>Yeni (id null) ya da var olan kaydın formu; kaydedilen id ya da vazgeçilirse null.</summary>
    internal static long? Form(Uygulama app, string tablo, long? id, Dictionary<string, object?> varsayilanlar)
    {
        var t = app.Sema.Tablo(tablo);
        var k = id is long i ? app.Bul(tablo, i) : null;
        // Initial values come from the existing record if there is one, otherwise from the
        // caller's defaults, otherwise from VarsayilanDeger.
        var girdiler = Girdiler(app, t, a => k != null ? k[a.Ad] : varsayilanlar.TryGetValue(a.Ad, out var v) ? v : Uygulama.VarsayilanDeger(a));
        var govde = Ui.Dikey(10, girdiler.Select(g => g.Eleman).ToArray());
        // Each item card keeps the id of the item it came from (0 for a new one) and its inputs,
        // so the save can tell existing items from new ones.
        var kalemler = new List<(long Id, List<Girdi> Girdiler, UIElement Kart)>();
        if (t.Kalemler is { } kt)
        {
            var kTablo = app.Sema.Tablo(kt);
            var panel = Ui.Dikey(10);
            void Ekle(Kayit? x)
            {
                var g = Girdiler(app, kTablo, a => x != null ? x[a.Ad] : Uygulama.VarsayilanDeger(a));
                // The card is declared first so that the Kaldır closure can refer to the card it
                // belongs to.
                FrameworkElement kart = null!;
                kart = Ui.Kart(Ui.Dikey(8, g.Select(y => y.Eleman).ToArray()), null, Ui.Buton("Kaldır", "hayalet", "sil", () =>
                {
                    panel.Children.Remove(kart);
                    // A removed card leaves both the panel and kalemler, so its item is absent
                    // from the list sent to Kaydet.
                    kalemler.RemoveAll(z => z.Kart == kart);
                }));
                kalemler.Add((x?.Id ?? 0, g, kart));
                panel.Children.Add(kart);
            }
            if (id is long pid) foreach (var x in app.Kalemler(tablo, pid)) Ekle(x);
            govde.Children.Add(Ui.Bolum(kTablo.Etiket, Ui.Dikey(10, panel, Ui.Buton("Kalem ekle", "ikincil", "ekle", () => Ekle(null)))));
        }

        long? sonuc = null;
        Window w = null!;
        var kaydet = Ui.Buton("Kaydet", "ana", "onay", () =>
        {
            var kayit = Kaydi(varsayilanlar, girdiler);
            // Null when the table has no item table; otherwise a list, possibly empty, built from
            // the remaining cards.
            var kalemKayitlari = t.Kalemler == null ? null : kalemler.Select(x =>
            {
                var r = Kaydi([], x.Girdiler);
                // Only items loaded from the database carry an "id"; new items are sent without
                // one.
                if (x.Id > 0) r["id"] = x.Id;
                return r;
            }).ToList();
            long yeni = 0;
            // When Dene reports a failure, the dialog stays open with its input intact.
            if (!KayitIslemleri.Dene(app, () => yeni = app.Kaydet(tablo, kayit, id, kalemKayitlari))) return;
            sonuc = yeni;
            w.DialogResult = true;
            // Announced after the dialog has been told to close, with the id Kaydet returned.
            KayitIslemleri.Duyur(tablo, yeni);
        });
        w = AnaPencere.Diyalog(t.Tekil + (id == null ? " · yeni kayıt" : " · düzenle"), 640, govde,
            Ui.Yatay(8, kaydet, Ui.Buton("Vazgeç", "hayalet", "kapat", () => w.Close())));
        // Blocks until the dialog closes; sonuc stays null after Vazgeç or closing the window.
        w.ShowDialog();
        return sonuc;
    }

    /// <summary>Alan türüne göre giriş öğesi ve değerini saklama biçimine çeviren okuyucu.</summary>
    internal static (UIElement Eleman, Func<object?> Oku) Editor(Uygulama app, AlanTanimi a, object? v)
    {
        // Every stored value is first turned into invariant text and, where possible, a decimal:
        // 12.5m gives "12.5" and 12.5, while "abc" gives a null number.
        var m = Convert.ToString(v, Inv) ?? "";
        decimal? s = decimal.TryParse(m, NumberStyles.Float, Inv, out var x) ? x : null;
        switch (a.Tur)
        {
            case "uzun_metin": { var e = Ui.UzunMetin(a.Etiket, m, null, a.Zorunlu); return (e, () => Bosa(e.Deger)); }
            case "para": { var e = Ui.Para(a.Etiket, s, a.Zorunlu); return (e, () => e.Deger); }
            // The decimal-to-long cast drops the fraction, so 3.7 is stored as 3.
            case "tam": { var e = Ui.Sayi(a.Etiket, s); return (e, () => (long?)e.Deger); }
            case "ondalik" or "yuzde": { var e = Ui.Sayi(a.Etiket, s, a.Basamak ?? 2); return (e, () => e.Deger); }
            case "tarih":
            {
                var e = Ui.Tarih(a.Etiket, DateTime.TryParse(m, Inv, DateTimeStyles.None, out var g) ? g : null);
                return (e, () => e.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            // Checked when the value is a positive number or the text "True"; it is stored as 1 or
            // 0.
            case "bool": { var e = new CheckBox { Content = a.Etiket, IsChecked = s > 0 || m == "True" }; return (e, () => e.IsChecked == true ? 1L : 0L); }
            case "secim":
            {
                var e = Ui.Secim(a.Etiket, a.Secenekler.Select(o => new SecimOgesi(o.Deger, o.Metin)), m, "—");
                return (e, () => Bosa(e.SeciliDeger));
            }
            case "ref":
            {
                // Every row of the referenced table becomes an option whose value is its id as
                // text, and the reader parses that back to a long, so the blank option gives null.
                var e = Ui.Secim(a.Etiket, app.Listele(a.Ref!).Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(a.Ref!, r.Id))), m, "—");
                return (e, () => long.TryParse(e.SeciliDeger, out var id) ? id : null);
            }
            default:
            {
                // Date-times are edited as "yyyy-MM-dd HH:mm" and stored with seconds.
                var saat = a.Tur == "tarih_saat";
                // For date-time fields, a stored value longer than 16 characters is cut to its
                // first 16, which drops the seconds. The third argument is the format hint shown
                // in the empty box.
                var e = Ui.Metin(a.Etiket, saat && m.Length > 16 ? m[..16] : m, saat ? "yyyy-MM-dd HH:mm" : a.Tur == "ay" ? "yyyy-MM" : null);
                // A 16-character date-time input gets ":00" appended. Any other length is stored
                // trimmed as typed, and blank input becomes null.
                return (e, () => Bosa(e.Deger) is { Length: 16 } d && saat ? d + ":00" : Bosa(e.Deger));
            }
        }
    }

    /// <summary>
    /// Only fields the user can enter get an input: system fields, computed fields, automatic
    /// fields and the parent link are skipped.
    /// </summary>
    private static List<Girdi> Girdiler(Uygulama app, TabloTanimi t, Func<AlanTanimi, object?> deger) =>
        t.Alanlar.Where(a => !a.Sistem && a.Hesap == null && a.Otomatik == null && a.Ad != t.Ust)
            .Select(a => { var (e, oku) = Editor(app, a, deger(a)); return (a.Ad, e, oku); }).ToList();

    /// <summary>Çağıranın verdiği değerler (sistem alanları dahil), üstüne formdaki değerler.</summary>
    private static Kayit Kaydi(Dictionary<string, object?> varsayilanlar, List<Girdi> girdiler)
    {
        var k = new Kayit();
        // Caller values are copied first and form values overwrite them, so fields with no input,
        // such as system fields, keep the caller's value.
        foreach (var (ad, v) in varsayilanlar) k[ad] = v;
        foreach (var g in girdiler) k[g.Ad] = g.Oku();
        return k;
    }

    private static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Null or empty values show as an empty string; types without a case here are formatted by
    /// app.Goster.
    /// </summary>
    private static string Yazi(Uygulama app, string tablo, AlanTanimi a, object? v) => Convert.ToString(v, Inv) is null or "" ? "" : a.Tur switch
    {
        "para" => Tr.ParaBicim(v, "₺"),
        "tarih" => Tr.TarihBicim(v),
        "tarih_saat" => Tr.TarihSaatBicim(v),
        "ondalik" or "yuzde" => Tr.SayiKisa(v, a.Basamak ?? 2),
        "bool" => Cevir.Tam(v) != 0 ? "Evet" : "Hayır",
        _ => app.Goster(tablo, a.Ad, v),
    };

    /// <summary>
    /// Choice fields are returned as badge elements, and every other type as formatted text.
    /// </summary>
    private static object Deger(Uygulama app, string tablo, AlanTanimi a, object? v) =>
        a.Tur == "secim" ? Ui.SecimRozeti(app, tablo, a.Ad, v) : Yazi(app, tablo, a, v);
}
