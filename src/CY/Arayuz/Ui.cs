/*
 * Builds WPF layout, text, badges, buttons, charts, tables and form fields in code, all coloured
 * through Tema's cached brushes. Containers come from two private panels. Yigin adds spacing
 * before each added child after the first. IzgaraPaneli picks a column count from the available
 * width and gives each row the height of its tallest child. Buttons share one lazily built flat
 * template, and Tablo lays out header, data, empty and total rows as bordered cells in a single
 * Grid, which GenisTablo wraps in a scroller that only scrolls horizontally.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfaların, raporların ve kayıt gövdelerinin kod ile kurulan WPF yapı taşları.</summary>
public static class Ui
{
    /// <summary>
    /// Built on the first Dugme call and then shared by all later buttons.
    /// </summary>
    private static ControlTemplate? dugmeSablonu;

    // ---- Yerleşim ----------------------------------------------------------

    public static StackPanel Dikey(double bosluk, params UIElement[] ogeler) => Doldur(new Yigin(bosluk), ogeler);

    /// <summary>
    /// Same as Dikey but horizontal, so the spacing goes to the left of every element after the
    /// first.
    /// </summary>
    public static StackPanel Yatay(double bosluk, params UIElement[] ogeler) =>
        Doldur(new Yigin(bosluk) { Orientation = Orientation.Horizontal }, ogeler);

    /// <summary>
    /// Adds the elements in order and returns the same panel as its concrete type, so callers can
    /// keep setting its properties.
    /// </summary>
    private static T Doldur<T>(T p, IEnumerable<UIElement> ogeler) where T : Panel
    {
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Eşit sütunlu ızgara; minGenislik verilirse dar alanda sütun sayısı azalır.</summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 12, double minGenislik = 0) =>
        Doldur(new IzgaraPaneli(sutun, bosluk, minGenislik, false), ogeler);

    /// <summary>
    /// Uses as many columns as there are elements, so four cards start in one row and IzgaraPaneli
    /// cuts them down in even steps when space is short.
    /// </summary>
    public static FrameworkElement DengeliIzgara(params UIElement[] ogeler) => DengeliIzgara(ogeler, ogeler.Length);

    /// <summary>Dar alanda satırlar eşit dolacak biçimde (4 → 2 × 2) sütun azaltan ızgara.</summary>
    public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun) =>
        Doldur(new IzgaraPaneli(sutun, 12, 210, true), ogeler);

    /// <summary>
    /// Wraps content in a card with 16 padding; a header row is added only when a title or an
    /// action is given.
    /// </summary>
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        if (baslik != null || aksiyon != null)
        {
            // The Auto column holds the title and the star column takes the rest of the width, so
            // the action can sit at the right edge.
            var ust = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            ust.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ust.ColumnDefinitions.Add(new());
            // An action without a title still gets an empty title block in column 0, which keeps
            // the action in column 1.
            var b = Yazi(baslik ?? "", true, 15);
            b.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(b);
            // Alignment is forced only on framework elements. A text block action also gets right
            // text alignment so its lines align to the right.
            if (aksiyon is FrameworkElement a)
            {
                a.HorizontalAlignment = HorizontalAlignment.Right;
                a.VerticalAlignment = VerticalAlignment.Center;
                a.Margin = new Thickness(16, 0, 0, 0);
                if (a is TextBlock t) t.TextAlignment = TextAlignment.Right;
            }
            // Any UIElement is placed here, including one that is not a FrameworkElement and so
            // kept its own alignment.
            if (aksiyon != null)
            {
                Grid.SetColumn(aksiyon, 1);
                ust.Children.Add(aksiyon);
            }
            // Header and content are stacked with zero spacing because the header grid already
            // carries a bottom margin of 12.
            icerik = Dikey(0, ust, icerik);
        }
        return Cerceve(icerik, 16);
    }

    /// <summary>
    /// Shared rounded surface of cards and stat boxes; bosluk is the inner padding on all sides.
    /// </summary>
    private static Border Cerceve(UIElement icerik, double bosluk) => new()
    {
        Child = icerik, Background = Tema.Firca("SurfaceBrush"), BorderBrush = Tema.Firca("BorderBrush"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(bosluk),
    };

    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Dikey(8, Yazi(baslik, true, 14), icerik);

    /// <summary>
    /// A line one pixel high in the border colour; ust and alt set the space above and below it.
    /// </summary>
    public static FrameworkElement Ayrac(double ust, double alt) =>
        new Border { Height = 1, Background = Tema.Firca("BorderBrush"), Margin = new Thickness(0, ust, 0, alt) };

    /// <summary>Üç sütunlu form: UcteBir alanlar yan yana dizilir, Tam alan yeni satırı kaplar.</summary>
    public static FrameworkElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid();
        for (var i = 0; i < 3; i++) g.ColumnDefinitions.Add(new());
        // sutun starts at 3 and satir at -1, so the first field always opens row 0.
        int satir = -1, sutun = 3;
        foreach (var (alan, genislik) in alanlar)
        {
            var tam = genislik == AlanGenisligi.Tam;
            // A new row opens for a full-width field or once all three columns of the current row
            // are used. For example, UcteBir, UcteBir, Tam, UcteBir puts the first two in row 0
            // (columns 0 and 1), the Tam field across row 1 and the last field in row 2, column 0.
            if (tam || sutun == 3)
            {
                g.RowDefinitions.Add(new() { Height = GridLength.Auto });
                (satir, sutun) = (satir + 1, 0);
            }
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            if (tam) Grid.SetColumnSpan(alan, 3);
            // After a Tam field sutun becomes 3, so the next field always starts a new row.
            sutun = tam ? 3 : sutun + 1;
            // The right and bottom margin spaces the fields; it replaces any margin the field
            // already had.
            if (alan is FrameworkElement f) f.Margin = new Thickness(0, 0, 12, 10);
            g.Children.Add(alan);
        }
        return g;
    }

    /// <summary>Sekme şeridi; seçili öğe beyaz zeminde vurgulu.</summary>
    public static FrameworkElement Segment(params (string Metin, bool Secili, Action Tikla)[] ogeler)
    {
        var y = Yatay(4);
        foreach (var (metin, secili, tikla) in ogeler)
        {
            // Built through Dugme rather than Buton, so the colours set below are the only
            // styling.
            var d = Dugme(metin, null, tikla);
            d.Background = secili ? Tema.Firca("SurfaceBrush") : Brushes.Transparent;
            d.Foreground = Tema.Firca(secili ? "ana" : "TextBrush");
            d.FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal;
            y.Children.Add(d);
        }
        // The gray strip behind the segments makes the white selected segment stand out.
        return new Border
        {
            Child = y, Background = Tema.Firca("#E6EAF0"), CornerRadius = new CornerRadius(8), Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    // ---- Yazı ----------------------------------------------------------------

    /// <summary>soluk: ikincil renk; sar: satır kaydırır.</summary>
    public static TextBlock Yazi(string metin, bool kalin = false, double yazi = 13, bool soluk = false, bool sar = false) => new()
    {
        Text = metin, FontSize = yazi, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Tema.Firca(soluk ? "MutedBrush" : "TextBrush"),
        TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    public static TextBlock Kalin(string metin) => Yazi(metin, true);

    public static TextBlock Ipucu(string metin) => Yazi(metin, false, 12, true, true);

    public static TextBlock UstBaslik(string metin) => Yazi(metin, true, 12, true);

    /// <summary>Parçalar: metin ya da (metin, kalın) ikilisi.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        // Starts empty with wrapping on; all content goes into Inlines.
        var t = Yazi("", sar: true);
        // A (string, bool) tuple becomes a run whose weight follows the bool. Any other value,
        // including other tuple shapes, becomes a plain run through Cevir.Metin.
        foreach (var p in parcalar)
            t.Inlines.Add(p is (string m, bool k) ? new Run(m) { FontWeight = k ? FontWeights.SemiBold : FontWeights.Normal } : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>Üstte metin, altta küçük ikinci satır; altRengi renk adı ya da fırça anahtarı.</summary>
    public static StackPanel IkiSatir(string ust, string? alt, bool kalin = false, string? altRengi = null)
    {
        // The second line is added only for a non-empty alt, so null or empty gives a single line.
        // altRengi replaces the muted colour of that line.
        var y = Dikey(1, Yazi(ust, kalin));
        if (!string.IsNullOrEmpty(alt))
        {
            var a = Yazi(alt, false, 11.5, true);
            if (altRengi != null) a.Foreground = Tema.Firca(altRengi);
            y.Children.Add(a);
        }
        return y;
    }

    // ---- Bildirim ve rozetler -----------------------------------------------

    /// <summary>tur: bilgi, uyari, hata, basari.</summary>
    public static FrameworkElement Uyari(string metin, string tur = "uyari")
    {
        // Any tur other than bilgi, hata or basari, including a misspelled one, gets the yellow
        // warning style.
        var (renk, ikon) = tur switch
        {
            "bilgi" => ("mavi", "bilgi"),
            "hata" => ("kirmizi", "hata"),
            "basari" => ("yesil", "onay"),
            _ => ("sari", "uyari"),
        };
        // The icon is aligned to the top with a small offset so it sits beside the first line of
        // wrapped text.
        var s = Tema.Simge(ikon, 15);
        s.Foreground = Tema.Firca(renk);
        s.VerticalAlignment = VerticalAlignment.Top;
        s.Margin = new Thickness(0, 2, 10, 0);
        // The icon is docked left and the text fills the rest, so long messages wrap next to the
        // icon.
        var d = new DockPanel();
        DockPanel.SetDock(s, Dock.Left);
        d.Children.Add(s);
        d.Children.Add(Yazi(metin, sar: true));
        // The background uses the default light tint of the colour; the border uses a stronger
        // tint with alpha 0x55.
        return new Border
        {
            Child = d, Background = Tema.Acik(renk), BorderBrush = Tema.Acik(renk, 0x55), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
        };
    }

    /// <summary>Boş durum: büyük simge ve ortalı metin.</summary>
    public static FrameworkElement Bos(string metin, string ikon)
    {
        // Muted 30-point icon centred above centred, wrapping muted text, with outer margin so the
        // empty state does not touch its container.
        var s = Tema.Simge(ikon, 30);
        s.Foreground = Tema.Firca("MutedBrush");
        s.HorizontalAlignment = HorizontalAlignment.Center;
        var y = Yazi(metin, false, 13, true, true);
        y.TextAlignment = TextAlignment.Center;
        var d = Dikey(10, s, y);
        d.Margin = new Thickness(12, 20, 12, 20);
        return d;
    }

    /// <summary>Renkli etiket; renk adı (kirmizi, sari, yesil, mavi, mor, turuncu, gri, ana).</summary>
    public static FrameworkElement Rozet(string metin, string renk, bool kucuk) => new Border
    {
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11.5 : 12.5, FontWeight = FontWeights.SemiBold, Foreground = Tema.Firca(renk) },
        Background = Tema.Acik(renk), CornerRadius = new CornerRadius(10),
        Padding = kucuk ? new Thickness(7, 1, 7, 2) : new Thickness(9, 2, 9, 3),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Seçim alanı değerinin şemadaki etiketi, seçeneğin rengiyle (yoksa gri).</summary>
    public static FrameworkElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        // An empty value returns a dash at once, so no schema lookup happens for it.
        if (Cevir.Metin(deger).Length == 0) return Yazi("—");
        // Finds the option whose Deger equals the value's text. A missing table, field or option
        // leaves s null and the badge falls back to gray, while the label still comes from
        // app.Goster.
        var s = app.Sema.TabloBul(tablo)?.Alan(alan)?.Secenekler.Find(x => x.Deger == Cevir.Metin(deger));
        return Rozet(app.Goster(tablo, alan, deger), s?.Renk ?? "gri", true);
    }

    // ---- Düğmeler ------------------------------------------------------------

    /// <summary>stil: ana (dolu), ikincil (çerçeveli), hayalet (yalnız yazı).</summary>
    public static Button Buton(string metin, string stil, string ikon, Action tikla)
    {
        // The foreground is set first for every style. ana then replaces the background and text
        // colour, ikincil adds a surface background with a one-pixel border, and hayalet or any
        // other value stays transparent with text in the primary colour.
        var d = Dugme(metin, ikon, tikla);
        d.Foreground = Tema.Firca(stil == "ikincil" ? "TextBrush" : "ana");
        if (stil == "ana") (d.Background, d.Foreground) = (Tema.Firca("ana"), Brushes.White);
        if (stil == "ikincil") (d.Background, d.BorderBrush, d.BorderThickness) = (Tema.Firca("SurfaceBrush"), Tema.Firca("BorderBrush"), new Thickness(1));
        return d;
    }

    /// <summary>
    /// The icon is added only for a non-empty name, so Segment buttons show text only.
    /// </summary>
    private static Button Dugme(string metin, string? ikon, Action tikla)
    {
        var icerik = Yatay(6);
        if (!string.IsNullOrEmpty(ikon)) icerik.Children.Add(Tema.Simge(ikon, 12));
        icerik.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center });
        // The shared template is created on first use through ??=. Background and BorderThickness
        // start transparent and zero, so callers set only what their style needs.
        var d = new Button
        {
            Content = icerik, Template = dugmeSablonu ??= DugmeSablonu(), Padding = new Thickness(12, 6, 12, 6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        };
        // The event arguments are ignored; tikla runs on every click.
        d.Click += (_, _) => tikla();
        return d;
    }

    // A flat rounded template; the default chrome ignores Background on hover.
    private static ControlTemplate DugmeSablonu()
    {
        // The Border template-binds Background, BorderBrush, BorderThickness and Padding, so
        // values set on the Button by Buton and Segment reach the visible surface.
        var b = new FrameworkElementFactory(typeof(Border));
        b.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        b.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        b.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        b.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        b.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var c = new FrameworkElementFactory(typeof(ContentPresenter));
        c.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        c.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        b.AppendChild(c);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = b };
        // Hover and disabled states change only the opacity (0.85 and 0.5), so caller colours stay
        // in place in both states.
        t.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        t.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
        return t;
    }

    /// <summary>
    /// A Hyperlink has to live inside a text container, so it is wrapped in a TextBlock; setting
    /// TextDecorations to null removes the underline.
    /// </summary>
    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin)) { Foreground = Tema.Firca("ana"), TextDecorations = null };
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    // ---- Göstergeler -----------------------------------------------------------

    /// <summary>Özet kutusu: başlık, büyük değer, alt metin ve sağda renkli simge; tikla verilirse tıklanır.</summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null, Action? tikla = null)
    {
        var s = Tema.Simge(ikon, 16);
        s.Foreground = Tema.Firca(renk);
        s.HorizontalAlignment = HorizontalAlignment.Center;
        // A 36 × 36 border with corner radius 18 draws a circle that holds the icon on a light
        // tint of the colour.
        var daire = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Tema.Acik(renk), Child = s,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 0, 0),
        };
        var metinler = Dikey(2, Yazi(baslik, false, 12, true, true), Yazi(deger, true, 20));
        if (!string.IsNullOrEmpty(alt)) metinler.Children.Add(Yazi(alt, false, 11.5, true, true));
        var d = new DockPanel();
        // The circle is docked right and added before the texts, so the texts, as the last child,
        // fill the width to its left.
        DockPanel.SetDock(daire, Dock.Right);
        d.Children.Add(daire);
        d.Children.Add(metinler);
        var k = Cerceve(d, 14);
        // A hand cursor and a left-button-up handler are added only when tikla is given.
        if (tikla != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, _) => tikla();
        }
        return k;
    }

    /// <summary>Etiket / değer listesi; değer metin ya da öğe.</summary>
    public static FrameworkElement TanimListesi(params (string Etiket, object Deger)[] satirlar)
    {
        // An Auto label column and a star value column with one auto-height row per pair, so
        // labels line up and values take the remaining width.
        var g = new Grid();
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new());
        for (var i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var e = Yazi(satirlar[i].Etiket, false, 13, true);
            e.Margin = new Thickness(0, 4, 16, 4);
            // Values go through Hucre with wrapping on, so a long text value wraps.
            var d = Hucre(satirlar[i].Deger, true);
            d.Margin = new Thickness(0, 4, 0, 4);
            d.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(e, i);
            Grid.SetRow(d, i);
            Grid.SetColumn(d, 1);
            g.Children.Add(e);
            g.Children.Add(d);
        }
        return g;
    }

    /// <summary>
    /// An element is used as it is. Anything else, including null, becomes a text block through
    /// Cevir.Metin with ellipsis trimming.
    /// </summary>
    private static FrameworkElement Hucre(object? x, bool sar) => x as FrameworkElement
        ?? new TextBlock
        {
            Text = Cevir.Metin(x), Foreground = Tema.Firca("TextBrush"),
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>oran 0..1 arası dolu çubuk.</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk)
    {
        // Clamping keeps both star widths non-negative. For example, 0.3 gives stars 0.3 and 0.7,
        // so the bar fills 30% of the width, and 1.4 becomes a full bar.
        oran = Math.Clamp(oran, 0, 1);
        var g = new Grid { Height = 8 };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1 - oran, GridUnitType.Star) });
        // The filled border has no column set, so it stays in column 0, the oran part.
        g.Children.Add(new Border { Background = Tema.Firca(renk), CornerRadius = new CornerRadius(4) });
        return new Border { Child = g, Background = Tema.Firca("BorderBrush"), CornerRadius = new CornerRadius(4) };
    }

    /// <summary>Dikey çubuk grafik; bicim "para" (₺, kuruşsuz), "yuzde" ya da sayı; vurgu çubuk rengi.</summary>
    public static FrameworkElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veri, string bicim, double yukseklik = 200, string? vurgu = null)
    {
        var liste = veri.ToList();
        // The scale is the largest value, floored at 1e-9. An empty list or only non-positive
        // values give 1e-9, which keeps the height division finite.
        var enBuyuk = Math.Max(1e-9, liste.Select(x => x.Deger).DefaultIfEmpty(0).Max());
        var g = new Grid();
        // The bar area plus 20 for the value text above the tallest bar; the second row holds the
        // labels under the bars.
        g.RowDefinitions.Add(new() { Height = new GridLength(yukseklik + 20) });
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            g.ColumnDefinitions.Add(new());
            // "para" shows no decimals with the lira sign, "yuzde" one decimal after a percent
            // sign, and any other bicim uses Tr.SayiKisa's default.
            var metin = bicim switch
            {
                "para" => Tr.SayiKisa(deger, 0) + " ₺",
                "yuzde" => "%" + Tr.SayiKisa(deger, 1),
                _ => Tr.SayiKisa(deger),
            };
            var d = Yazi(metin, false, 11, true);
            d.HorizontalAlignment = HorizontalAlignment.Center;
            // Height is proportional to the largest value. With yukseklik 200, enBuyuk 500 and a
            // value of 125 the bar is 50 high, and zero or negative values still get a 2-pixel
            // stub.
            var cubuk = new Border
            {
                Height = Math.Max(2, yukseklik * Math.Max(0, deger) / enBuyuk), Background = Tema.Firca(vurgu ?? "mavi"),
                CornerRadius = new CornerRadius(4, 4, 0, 0), Margin = new Thickness(8, 0, 8, 0), ToolTip = etiket + ": " + metin,
            };
            var sutun = Dikey(3, d, cubuk);
            // Aligning each value-and-bar stack to the bottom makes all bars grow up from a common
            // baseline.
            sutun.VerticalAlignment = VerticalAlignment.Bottom;
            var e = Yazi(etiket, false, 11.5, true, true);
            e.TextAlignment = TextAlignment.Center;
            e.Margin = new Thickness(2, 6, 2, 0);
            Grid.SetColumn(sutun, i);
            Grid.SetColumn(e, i);
            Grid.SetRow(e, 1);
            g.Children.Add(sutun);
            g.Children.Add(e);
        }
        return g;
    }

    // ---- Tablo -------------------------------------------------------------------

    /// <summary>
    /// Satırlı tablo: başlık, satırlar (hücre metin ya da öğe), ekSatir (toplam satırı), satır tıklaması,
    /// boş metni, zebra ve satirRengi (satır sırasına göre renk adı).
    /// </summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? ekSatir = null, Action<int>? siraSecildi = null, string? bos = null, bool zebra = false, Func<int, string?>? satirRengi = null)
    {
        // Column widths: "*" is a star column, a number in invariant format such as "120" is a
        // fixed pixel width, and any other text is an auto column. MinGenislik applies to all
        // three kinds.
        var s = sutunlar.ToList();
        var g = new Grid();
        foreach (var c in s)
            g.ColumnDefinitions.Add(new()
            {
                MinWidth = c.MinGenislik,
                Width = c.Genislik == "*" ? new GridLength(1, GridUnitType.Star)
                    : double.TryParse(c.Genislik, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? new GridLength(px) : GridLength.Auto,
            });
        // Without a fill column the rows would stop at the content width; an empty one stretches them.
        if (s.All(c => c.Genislik != "*")) g.ColumnDefinitions.Add(new());
        // n includes the extra fill column, so every row draws a cell there too and the row's
        // bottom border runs across the full width.
        var n = g.ColumnDefinitions.Count;
        var baslikZemini = Tema.Firca("HeaderBrush");

        // Each call appends one auto-height row and one bordered cell per column. Missing trailing
        // cells are drawn empty, and cells beyond n are ignored.
        void Satir(IEnumerable<object?> hucreler, Brush zemin, bool baslik, Action? tikla)
        {
            var r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var liste = hucreler.ToList();
            for (var k = 0; k < n; k++)
            {
                var x = k < liste.Count ? liste[k] : null;
                // Alignment and wrapping come from the column definition; the extra fill column
                // has none, so it stays left-aligned and unwrapped.
                var sag = k < s.Count && s[k].Sag;
                // Header cells are muted bold text from Cevir.Metin; body cells go through Hucre,
                // so elements are placed as they are.
                var ic = baslik ? Yazi(Cevir.Metin(x), true, 12, true) : Hucre(x, k < s.Count && s[k].Sar);
                ic.VerticalAlignment = VerticalAlignment.Center;
                if (sag)
                {
                    ic.HorizontalAlignment = HorizontalAlignment.Right;
                    if (ic is TextBlock t) t.TextAlignment = TextAlignment.Right;
                }
                var b = new Border
                {
                    Child = ic, Background = zemin, BorderBrush = Tema.Firca("BorderBrush"), BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(8, 7, 8, 7),
                };
                // The handler is attached to every cell of the row, so a click anywhere on the row
                // reports it.
                if (tikla != null)
                {
                    b.Cursor = Cursors.Hand;
                    b.MouseLeftButtonUp += (_, _) => tikla();
                }
                Grid.SetRow(b, r);
                Grid.SetColumn(b, k);
                g.Children.Add(b);
            }
        }

        // The header row is drawn first with the header background and no click action.
        Satir(s.Select(c => c.Baslik), baslikZemini, true, null);
        var i = 0;
        foreach (var satir in satirlar)
        {
            // j is captured per iteration, so each row's lambda reports its own index, counting
            // from 0 at the first data row and not the header.
            var j = i++;
            var renk = satirRengi?.Invoke(j);
            // Precedence: a satirRengi colour becomes a light tint; otherwise odd rows get the
            // zebra brush when zebra is on; else the row is transparent. With zebra on and no
            // satirRengi, the second data row (j = 1) is striped.
            Satir(satir, renk != null ? Tema.Acik(renk) : zebra && j % 2 == 1 ? Tema.Firca("ZebraBrush") : Brushes.Transparent, false,
                siraSecildi == null ? null : () => siraSecildi(j));
        }
        // With no data rows, one message spanning all columns is shown between the header and any
        // total row.
        if (i == 0)
        {
            var y = Yazi(bos ?? "Kayıt yok.", false, 13, true, true);
            y.Margin = new Thickness(10, 14, 10, 14);
            // The row index is read before the row is added, so it points at the new row.
            Grid.SetRow(y, g.RowDefinitions.Count);
            Grid.SetColumnSpan(y, n);
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            g.Children.Add(y);
        }
        // The total row reuses the header background but has normal body cells and no click
        // action.
        if (ekSatir != null) Satir(ekSatir, baslikZemini, false, null);
        return g;
    }

    /// <summary>Tabloyu en az minGenislik genişlikte tutar; dar alanda yatay kaydırılır.</summary>
    public static FrameworkElement GenisTablo(UIElement tablo, double minGenislik = 0)
    {
        // Vertical scrolling is disabled so the table's full height flows into the outer page.
        var k = new YatayKaydirici
        {
            Content = tablo, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Star columns need a finite width to share; the viewer would measure its content unbounded.
        if (tablo is FrameworkElement f) k.SizeChanged += (_, e) => f.Width = Math.Max(minGenislik, e.NewSize.Width);
        return k;
    }

    // ---- Form alanları ---------------------------------------------------------------

    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> secenekler, string? secili = null, string? bosMetin = null) =>
        new(etiket, secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bosMetin);

    /// <summary>
    /// The key/value overload maps each pair to SecimOgesi(key, value) and then builds the field
    /// the same way as this one.
    /// </summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosMetin = null) =>
        new(etiket, ogeler, secili, bosMetin);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>
    /// Thin factories that pass their arguments straight to the field constructors; defaults such
    /// as zero decimal places and no limits are set here.
    /// </summary>
    public static SayiAlani Sayi(string etiket, decimal? deger, int basamak = 0, decimal? min = null, decimal? maks = null) =>
        new(etiket, deger, basamak, min, maks);

    public static ParaAlani Para(string etiket, decimal? deger, bool zorunlu = false, string? yardim = null) => new(etiket, deger, zorunlu, yardim);

    public static MetinAlani Metin(string etiket, string? deger, string? ipucu = null) => new(etiket, deger, ipucu);

    public static UzunMetinAlani UzunMetin(string etiket, string? deger, string? ipucu = null, bool zorunlu = false, string? yardim = null) =>
        new(etiket, deger, ipucu, zorunlu, yardim);
}

/// <summary>Öğeler arasına bosluk koyan yığın; sonradan eklenen öğelere de uygulanır.</summary>
file sealed class Yigin(double bosluk) : StackPanel
{
    /// <summary>
    /// Counts added FrameworkElement children so the first one added gets no spacing.
    /// </summary>
    private int sayi;

    protected override void OnVisualChildrenChanged(DependencyObject? eklenen, DependencyObject? cikan)
    {
        base.OnVisualChildrenChanged(eklenen, cikan);
        // Order matters: removals and non-framework additions return before sayi changes, and
        // sayi++ == 0 is true only for the first counted element.
        if (eklenen is not FrameworkElement f || sayi++ == 0) return;
        // Spacing is added on top of the child's own margin; a child with top margin 4 in a
        // Dikey(8) stack ends with 12.
        var m = f.Margin;
        f.Margin = Orientation == Orientation.Vertical
            ? new Thickness(m.Left, m.Top + bosluk, m.Right, m.Bottom)
            : new Thickness(m.Left + bosluk, m.Top, m.Right, m.Bottom);
    }
}

/// <summary>Eşit genişlikte sütunlar; bir satırdaki öğeler aynı yüksekliğe çekilir.</summary>
file sealed class IzgaraPaneli(int sutun, double bosluk, double minGenislik, bool dengeli) : Panel
{
    /// <summary>
    /// Starts from the requested count capped by the child count, with at least 1. With a
    /// minGenislik and a finite width it keeps only as many columns as fit: width 700, gap 12 and
    /// min 210 give 712 / 222 ≈ 3.2, so 3. When dengeli, it then drops columns until the children
    /// divide evenly: 4 children that fit 3 become 2 × 2, and 5 fall back to one column.
    /// </summary>
    private int Sutun(double genislik)
    {
        var n = Math.Max(1, Math.Min(sutun, InternalChildren.Count));
        if (minGenislik > 0 && !double.IsInfinity(genislik))
            n = Math.Clamp((int)((genislik + bosluk) / (minGenislik + bosluk)), 1, n);
        while (dengeli && n > 1 && InternalChildren.Count % n != 0) n--;
        return n;
    }

    /// <summary>
    /// Serves both layout passes. With diz false it measures each child at the column width with
    /// unbounded height; with diz true it arranges each child using the desired sizes from that
    /// measure. Every child in a row is arranged at the height of the row's tallest child.
    /// </summary>
    private Size Yerlestir(Size alan, bool diz)
    {
        var n = Sutun(alan.Width);
        // The column width splits the width minus the n − 1 gaps: 700 wide, gap 12 and 3 columns
        // give (700 − 24) / 3 ≈ 225.3. An unbounded width is passed on to the children.
        var w = double.IsInfinity(alan.Width) ? double.PositiveInfinity : Math.Max(0, (alan.Width - bosluk * (n - 1)) / n);
        double y = 0, enGenis = 0;
        for (var i = 0; i < InternalChildren.Count; i += n)
        {
            var son = Math.Min(i + n, InternalChildren.Count);
            double h = 0;
            for (var k = i; k < son; k++)
            {
                if (!diz) InternalChildren[k].Measure(new Size(w, double.PositiveInfinity));
                h = Math.Max(h, InternalChildren[k].DesiredSize.Height);
                enGenis = Math.Max(enGenis, InternalChildren[k].DesiredSize.Width);
            }
            if (diz)
                for (var k = i; k < son; k++) InternalChildren[k].Arrange(new Rect((k - i) * (w + bosluk), y, w, h));
            // The gap is added after every row and taken off once at the end.
            y += h + bosluk;
        }
        // With unbounded width the desired width is n times the widest child plus the gaps;
        // otherwise the panel claims the whole offered width.
        return new Size(double.IsInfinity(w) ? n * enGenis + bosluk * (n - 1) : alan.Width, Math.Max(0, y - bosluk));
    }

    protected override Size MeasureOverride(Size alan) => Yerlestir(alan, false);

    /// <summary>
    /// Returns the whole offered size; the row heights come from the desired sizes of the measure
    /// pass.
    /// </summary>
    protected override Size ArrangeOverride(Size alan)
    {
        Yerlestir(alan, true);
        return alan;
    }
}

/// <summary>Yalnız yatay kaydırır; fare tekerleğini dıştaki sayfa kaydırıcısına bırakır.</summary>
file sealed class YatayKaydirici : ScrollViewer
{
    /// <summary>
    /// Not calling base leaves the wheel event unhandled, so it keeps bubbling.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { }
}
