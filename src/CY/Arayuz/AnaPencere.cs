/*
 * Main application window. The left sidebar menu is built from the schema, the signed-in user's
 * role and permissions, and the registered pages and reports. A notification strip sits at the
 * top, and one content area shows the current screen. Navigation stores the current title, table
 * and drawing function in mevcut. Yenile rebuilds the screen by calling that function again, both
 * on demand and when a record-change event concerns the shown table. The static helpers at the
 * bottom cover page lookup, labels, parameter conversion, error-tolerant drawing, page layout and
 * dialog creation. They are shared with the screenshot path in Baslat and with KayitEkranlari.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencere: role göre menü, bildirim şeridi ve seçilen ekran.</summary>
internal sealed class AnaPencere : Window
{
    internal readonly Uygulama App;
    private readonly Border alan = new();
    private readonly StackPanel bildirimler = new() { Margin = new Thickness(24, 12, 24, 0) };
    /// <summary>
    /// The current screen. Ciz is rerun on every refresh, so screens are rebuilt from scratch
    /// rather than updated. Tablo is null for screens that are not tied to one table.
    /// </summary>
    private (string Baslik, string? Tablo, Func<object> Ciz) mevcut;

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        App = app;
        // Set before any menu item can be clicked, because every Gezgin call and the owner lookup
        // in Diyalog go through it.
        Gezgin.Pencere = this;
        Title = sektor.Marka.Ad + " · " + app.Ayar("firma_adi");
        Width = 1360;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Tema.Firca("BackgroundBrush");

        var menu = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        TextBlock Yazi(string metin, double boyut, double donuk, Thickness bosluk) =>
            new() { Text = metin, FontSize = boyut, Opacity = donuk, Margin = bosluk, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        void Oge(string metin, Action tikla)
        {
            var b = Ui.Buton(metin, "hayalet", "", tikla);
            (b.Foreground, b.HorizontalAlignment, b.Margin) = (Brushes.White, HorizontalAlignment.Left, new Thickness(8, 0, 8, 0));
            menu.Children.Add(b);
        }
        void Grup(string metin) => menu.Children.Add(Yazi(metin, 11, 0.6, new Thickness(20, 14, 8, 4)));
        menu.Children.Add(Yazi(sektor.Marka.Ad, 20, 1, new Thickness(20, 20, 8, 0)));
        menu.Children.Add(Yazi(app.Ayar("firma_adi") ?? "", 12, 0.8, new Thickness(20, 2, 8, 0)));
        menu.Children.Add(Yazi(app.Kimlik.KullaniciAdSoyad, 12, 0.6, new Thickness(20, 2, 8, 8)));

        Oge("Pano", () => Goster("Pano", null, Pano));
        // A user whose role is a portal role gets only Pano and the portal entry: no tables,
        // pages, reports or settings.
        if (app.Sema.Roller.Any(r => r.Portal && r.Kod == app.Kimlik.Rol))
            Oge(Etiket("portal"), () => Gezgin.Sayfa("portal"));
        else
        {
            // Only grouped tables the user may read are listed. GroupBy keeps groups in order of
            // first appearance in the schema, and tables without a Grup never appear in the menu.
            foreach (var g in app.Sema.Tablolar.Where(t => t.Grup != null && app.Kimlik.Izin(t.Ad, "oku")).GroupBy(t => t.Grup!))
            {
                Grup(g.Key);
                // Each foreach iteration has its own t, so every button opens its own table.
                foreach (var t in g) Oge(t.Etiket, () => Gezgin.Liste(t.Ad));
            }
            Grup("İşlemler");
            foreach (var s in app.Davranis.Sayfalar) Oge(Etiket(s.Ad), () => Gezgin.Sayfa(s.Ad));
            Grup("Raporlar");
            foreach (var s in app.Davranis.Raporlar) Oge(Etiket(s.Ad), () => Gezgin.Sayfa(s.Ad));
            Grup("Sistem");
            Oge("Ayarlar", () => Goster("Ayarlar", null, Ayarlar));
            if (app.Kimlik.Yonetici) Oge("Kullanıcılar", () => Goster("Kullanıcılar", null, Kullanicilar));
        }

        // DockPanel gives the remaining space to its last child. The sidebar is added before the
        // notification strip so that it spans the full height, while notifications appear only
        // above the content area.
        var sol = new ScrollViewer { Content = menu, Width = 240, Background = Tema.Firca(sektor.Marka.Renk), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var kok = new DockPanel();
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(bildirimler, Dock.Top);
        kok.Children.Add(sol);
        kok.Children.Add(bildirimler);
        kok.Children.Add(alan);
        Content = kok;

        app.Bildirildi += Bildirim;
        // A change redraws the screen when it concerns the shown table. It also redraws any
        // table-less screen, such as Pano or a page, on every record change.
        KayitIslemleri.Degisti += (tablo, _) => { if (tablo == mevcut.Tablo || mevcut.Tablo is null) Yenile(); };
        Goster("Pano", null, Pano);
    }

    internal void Goster(string baslik, string? tablo, Func<object> ciz)
    {
        mevcut = (baslik, tablo, ciz);
        Yenile();
    }

    /// <summary>
    /// Guvenli turns an exception thrown while drawing into a warning inside the normal layout,
    /// instead of an empty area.
    /// </summary>
    internal void Yenile() => alan.Child = Gorunum(mevcut.Baslik, Guvenli(mevcut.Ciz));

    internal void SayfaAc(string ad, object? parametre)
    {
        // SayfaBul uses First, so an unknown page name throws InvalidOperationException here,
        // before anything changes on screen.
        var ciz = SayfaBul(App, ad);
        // The page receives its parameters as invariant strings and Yenile as its refresh
        // callback. Its Tablo is null, so any record change also redraws it.
        var b = new SayfaBaglami(Parametreler(parametre), Yenile);
        Goster(Etiket(ad), null, () => ciz(App, b));
    }

    private void Bildirim(string tur, string mesaj)
    {
        var e = Ui.Uyari(mesaj, tur);
        bildirimler.Children.Add(e);
        // Each notification has its own timer. The timer stops on its first tick so it removes
        // only its own message, six seconds after it appeared.
        var zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        zamanlayici.Tick += (_, _) => { zamanlayici.Stop(); bildirimler.Children.Remove(e); };
        zamanlayici.Start();
    }

    /// <summary>
    /// Each dashboard item is drawn inside its own Guvenli, so one failing item becomes a warning
    /// while the others still render.
    /// </summary>
    private object Pano() =>
        Ui.Dikey(16, App.Davranis.PanoOgeleri.Select(p => Eleman(Guvenli(() => p.Ciz(App)))).ToArray());

    /// <summary>Şemadaki sektör ayarları; her biri "sektor_" + kod anahtarıyla yazılır.</summary>
    private object Ayarlar()
    {
        var alanlar = App.Sema.Ayarlar.Select(x =>
        {
            var a = new AlanTanimi { Ad = x.Kod, Etiket = x.Etiket, Tur = x.Tur };
            a.Secenekler.AddRange(x.Secenekler);
            // The stored value under the "sektor_" key is used when present; otherwise the
            // schema's Varsayilan is shown.
            return (x.Kod, Girdi: KayitEkranlari.Editor(App, a, App.Ayar("sektor_" + x.Kod) ?? x.Varsayilan));
        }).ToList();
        var icerik = new SayfaIcerigi(Ui.Kart(Ui.Dikey(10, alanlar.Select(x => x.Girdi.Eleman).ToArray())));
        // Only administrators get a Kaydet button; other users see the inputs but have no way to
        // save them.
        if (App.Kimlik.Yonetici)
            icerik.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "onay", () =>
            {
                // All settings are written inside a single App.Db.Islem call, and the success
                // message appears only when Dene returns true.
                if (KayitIslemleri.Dene(App, () => App.Db.Islem(() =>
                {
                    // An empty input writes null. Other values are written as invariant text, so a
                    // decimal 12.5 is stored as "12.5".
                    foreach (var (kod, g) in alanlar) App.AyarYaz("sektor_" + kod, g.Oku() is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null);
                }))) App.Bildir("basari", "Ayarlar kaydedildi.");
            }));
        return icerik;
    }

    private object Kullanicilar()
    {
        var roller = App.Sema.Roller.ToDictionary(r => r.Kod, r => r.Etiket);
        // Users are listed by name. A role code not in the schema is shown as the raw code through
        // the GetValueOrDefault fallback.
        var satirlar = App.Db.Satirlar("SELECT * FROM `kullanici` ORDER BY `ad_soyad`").Select(k => new object?[]
        {
            k.Metin("ad_soyad"), k.Metin("eposta"), roller.GetValueOrDefault(k.Metin("rol"), k.Metin("rol")), k.Bool("aktif") ? "Aktif" : "Pasif",
            Ui.Buton(k.Bool("aktif") ? "Pasifleştir" : "Etkinleştir", "hayalet", "kullanici", () =>
            {
                // Flips aktif between 1 and 0 using the value read when the list was drawn, then
                // redraws so the button text and status follow.
                App.Db.Guncelle("kullanici", new Kayit { ["aktif"] = k.Bool("aktif") ? 0L : 1L }, k.Id);
                Yenile();
            }),
        });
        var ad = Ui.Metin("Ad soyad", null);
        var eposta = Ui.Metin("E-posta", null);
        var parola = new PasswordBox();
        var rol = Ui.Secim("Rol", roller, null, "— seçiniz —");
        var ekle = Ui.Buton("Kullanıcı ekle", "ana", "ekle", () =>
        {
            // With no role chosen, an empty string is passed, which KullaniciOlustur rejects with
            // its Hata; Dene reports it and the form stays filled.
            if (KayitIslemleri.Dene(App, () => KullaniciOlustur(App, ad.Deger, eposta.Deger, parola.Password, rol.SeciliDeger ?? ""))) Yenile();
        });
        return Ui.Dikey(16, Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Ad soyad", "E-posta", "Rol", "Durum", "" }, satirlar), "Kullanıcılar"),
            Ui.Kart(Ui.Dikey(10, ad, eposta, Etiketli("Parola", parola), rol, ekle), "Yeni kullanıcı"));
    }

    // ---- Ortak yardımcılar (ekran görüntüsü de kullanır) ----------------

    internal static long KullaniciOlustur(Uygulama app, string ad, string eposta, string parola, string rol) =>
        new[] { ad, eposta, parola, rol }.Any(string.IsNullOrWhiteSpace)
            ? throw new Hata("Ad soyad, e-posta, parola ve rol girilmelidir.")
            : app.KullaniciOlustur(ad.Trim(), eposta.Trim(), parola, rol);

    /// <summary>
    /// Pages are searched before reports, so when a name exists in both, the page wins; an unknown
    /// name makes First throw.
    /// </summary>
    internal static Func<Uygulama, SayfaBaglami, object> SayfaBul(Uygulama app, string ad) =>
        app.Davranis.Sayfalar.Concat(app.Davranis.Raporlar).First(s => s.Ad == ad).Ciz;

    /// <summary>
    /// Known page names map to Turkish display labels; any other name is returned unchanged and
    /// shown as is.
    /// </summary>
    internal static string Etiket(string ad) => ad switch
    {
        "borclandirma" => "Borçlandırma", "banka" => "Banka ekstresi", "kura-cekimi" => "Kura çekimi", "portal" => "Ortak portalı",
        "borc-durumu" => "Borç durumu", "ihtar-takip" => "İhtar takibi", "koopbis" => "KOOPBİS", "butce" => "Bütçe",
        _ => ad,
    };

    /// <summary>null, sözlük ya da anonim nesne → alan/değer.</summary>
    internal static Dictionary<string, object?> Ozellikler(object? p) => p switch
    {
        null => new(),
        IEnumerable<KeyValuePair<string, string>> d => d.ToDictionary(x => x.Key, x => (object?)x.Value),
        IEnumerable<KeyValuePair<string, object?>> d => d.ToDictionary(x => x.Key, x => x.Value),
        _ => p.GetType().GetProperties().ToDictionary(x => x.Name, x => x.GetValue(p)),
    };

    /// <summary>
    /// Null values are dropped and the rest become invariant strings. For example, new { id = 5L,
    /// not = (string?)null } gives only id = "5".
    /// </summary>
    internal static Dictionary<string, string> Parametreler(object? p) =>
        Ozellikler(p).Where(x => x.Value != null).ToDictionary(x => x.Key, x => Convert.ToString(x.Value, CultureInfo.InvariantCulture)!);

    /// <summary>Çizim hatası pencereyi düşürmez, uyarı olarak gösterilir.</summary>
    internal static object Guvenli(Func<object> ciz)
    {
        // Only exceptions thrown during the call itself are caught. Exceptions from handlers that
        // run later, such as button clicks, fall to the dispatcher handler set up in Baslat.
        try { return ciz(); }
        catch (Exception e) { return Ui.Uyari(e.Message, "hata"); }
    }

    /// <summary>
    /// Anything that is not an element, including null, is shown as wrapping text; null gives an
    /// empty text.
    /// </summary>
    internal static UIElement Eleman(object? o) => o switch
    {
        SayfaIcerigi s => s.Icerik,
        UIElement e => e,
        _ => Ui.Yazi(Convert.ToString(o) ?? "", sar: true),
    };

    /// <summary>Başlık (SayfaIcerigi ise alt başlık ve aksiyonlar) ve kaydırılabilir gövde.</summary>
    internal static UIElement Gorunum(string baslik, object sonuc)
    {
        var s = sonuc as SayfaIcerigi;
        // A result that is not a SayfaIcerigi gets an empty action bar and a blank subtitle.
        var aksiyon = Ui.Yatay(8, s?.Aksiyonlar.ToArray() ?? []);
        aksiyon.VerticalAlignment = VerticalAlignment.Top;
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(aksiyon, Dock.Right);
        // The action bar is added before the title block so that it docks right and the title
        // takes the remaining width.
        ust.Children.Add(aksiyon);
        ust.Children.Add(Ui.Dikey(2, Ui.Yazi(baslik, true, 22), Ui.Yazi(s?.AltBaslik ?? "", soluk: true)));
        var kok = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);
        kok.Children.Add(Eleman(sonuc));
        return new ScrollViewer { Content = kok, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    internal static UIElement Etiketli(string etiket, UIElement e) => Ui.Dikey(2, Ui.UstBaslik(etiket), e);

    /// <summary>İçeriğe göre yükselen, kaydırılabilir iletişim penceresi.</summary>
    internal static Window Diyalog(string baslik, double genislik, UIElement icerik, UIElement? alt = null)
    {
        var kok = new DockPanel { Margin = new Thickness(24) };
        if (alt != null)
        {
            // The footer is docked and added before the scroll viewer, so the buttons stay visible
            // while long content scrolls. The window grows with its content up to MaxHeight.
            DockPanel.SetDock(alt, Dock.Bottom);
            kok.Children.Add(alt);
        }
        kok.Children.Add(new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var w = new Window
        {
            Title = baslik, Width = genislik, MaxHeight = 820, SizeToContent = SizeToContent.Height, Content = kok,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The main window becomes the owner only once it is loaded. Dialogs shown during setup or
        // login, before AnaPencere exists, have no owner.
        if (Gezgin.Pencere is { IsLoaded: true } p) w.Owner = p;
        return w;
    }
}
