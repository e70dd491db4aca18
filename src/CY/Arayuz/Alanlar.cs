/*
 * WPF form fields and the table-column descriptor that the rest of the interface builds screens
 * from. FormAlani lays out a label, an input box and optional help text, and gives a placeholder
 * hint to text boxes. SecimAlani wraps a ComboBox of value/text pairs. TarihAlani wraps a
 * DatePicker. SayiAlani, ParaAlani, MetinAlani and UzunMetinAlani wrap TextBoxes. The numeric
 * fields read their text back through Coz, which accepts both Turkish-style and invariant number
 * text, so each field's Deger property converts between the box and a typed value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ui.Tablo sütunu; metinden de oluşur: "Başlık", "Başlık:sag" (sağa yaslı), "Başlık:dolgu" (kalan genişlik, sarar).</summary>
public sealed class TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool sar = false)
{
    public string Baslik { get; } = baslik;
    public bool Sag { get; } = sag;
    /// <summary>"Auto", "*" ya da piksel ("34").</summary>
    public string Genislik { get; } = genislik;
    public double MinGenislik { get; } = minGenislik;
    public bool Sar { get; } = sar;

    /// <summary>
    /// Splits on ':' and takes the first part as the title; "sag" and "dolgu" are looked for among
    /// the parts. For example, "Tutar:sag" gives a right-aligned column titled "Tutar" with Auto
    /// width and no wrapping. "Açıklama:dolgu" gives a "*" width column that wraps.
    /// </summary>
    public static implicit operator TabloSutunu(string tanim)
    {
        var p = tanim.Split(':');
        var dolgu = p.Contains("dolgu");
        return new(p[0], p.Contains("sag"), dolgu ? "*" : "Auto", 0, dolgu);
    }
}

public sealed record SecimOgesi(string Deger, string Metin)
{
}

public enum AlanGenisligi { UcteBir, Tam }

/// <summary>Etiketli form alanı: üstte etiket, altta kutu ve isteğe bağlı yardım metni.</summary>
public abstract class FormAlani : Decorator
{
    protected void Kur(string? etiket, Control kutu, string? yardim = null, string? ipucu = null)
    {
        // These values overwrite whatever the caller set on the box beforehand, so a box that
        // needs to be taller must set MinHeight after Kur returns, as UzunMetinAlani does.
        kutu.Padding = new Thickness(6, 4, 6, 4);
        kutu.MinHeight = 30;
        var y = Ui.Dikey(4);
        if (!string.IsNullOrEmpty(etiket)) y.Children.Add(Ui.UstBaslik(etiket));
        y.Children.Add(kutu);
        if (!string.IsNullOrEmpty(yardim)) y.Children.Add(Ui.Ipucu(yardim));
        // WPF has no placeholder text: an empty box shows the hint as its background.
        if (kutu is TextBox t && !string.IsNullOrEmpty(ipucu))
        {
            // Stretch None keeps the hint at its natural size, and the translation offsets it so
            // that it sits roughly where typed text would start.
            var fon = new VisualBrush(new TextBlock { Text = ipucu, Foreground = Tema.Firca("MutedBrush") })
                { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top, Transform = new TranslateTransform(8, 6) };
            // Boya runs on every text change and once immediately, so text already present when
            // Kur is called hides the hint from the start.
            void Boya() => t.Background = t.Text.Length == 0 ? fon : Brushes.White;
            t.TextChanged += (_, _) => Boya();
            Boya();
        }
        // Child is replaced on each call, so a field is built by calling Kur exactly once from its
        // constructor.
        Child = y;
    }

    /// <summary>"1.234,56", "1.200" (binlik noktalı) ve "1234.56" okunur; boş ya da bozuk metin null.</summary>
    protected static decimal? Coz(string s)
    {
        // Trace: "₺ 1.234,56" becomes "1.234,56", then "1234.56", then 1234.56. "1.200" matches
        // the thousands pattern and parses as 1200. "1.5" and "1.2345" do not match it and stay
        // decimals. Empty or non-numeric text fails TryParse and returns null.
        s = s.Replace("₺", "").Replace(" ", "");
        if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
        else if (Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$")) s = s.Replace(".", "");
        return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}

public class SecimAlani : FormAlani
{
    /// <summary>
    /// DisplayMemberPath shows only Metin; the selected item itself is the whole SecimOgesi, which
    /// the getter reads Deger from.
    /// </summary>
    private readonly ComboBox kutu = new() { DisplayMemberPath = nameof(SecimOgesi.Metin) };
    private readonly List<SecimOgesi> ogeler;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin)
    {
        this.ogeler = ogeler.ToList();
        // The optional blank entry has an empty Deger, which the getter reports as null, so
        // choosing it reads the same as having no selection.
        if (bosMetin != null) this.ogeler.Insert(0, new SecimOgesi("", bosMetin));
        kutu.ItemsSource = this.ogeler;
        // The initial selection is applied before SelectionChanged is subscribed, so constructing
        // the field never raises Degisti.
        SeciliDeger = secili;
        kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Kur(etiket, kutu);
    }

    /// <summary>Seçili değer; boş seçenek ya da seçimsiz null.</summary>
    public string? SeciliDeger
    {
        get => kutu.SelectedItem is SecimOgesi { Deger.Length: > 0 } o ? o.Deger : null;
        // A null value looks for the empty-Deger entry, so it selects the blank option when one
        // exists. A value with no match sets SelectedItem to null and clears the box. When values
        // are duplicated, the first match wins.
        set => kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Deger == (value ?? ""));
    }

    public event EventHandler? Degisti;
}

public class TarihAlani : FormAlani
{
    private readonly DatePicker kutu = new();

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        kutu.SelectedDate = deger;
        Kur(etiket, kutu);
    }

    public DateTime? Deger { get => kutu.SelectedDate; set => kutu.SelectedDate = value; }
}

public class SayiAlani : FormAlani
{
    private readonly TextBox kutu = new() { TextAlignment = TextAlignment.Right };
    private readonly int basamak;
    private readonly decimal? min, maks;
    private bool sabit = true;

    internal SayiAlani(string etiket, decimal? deger, int basamak, decimal? min, decimal? maks)
    {
        (this.basamak, this.min, this.maks) = (basamak, min, maks);
        // The fields are assigned first because the Deger setter formats with basamak.
        Deger = deger;
        Kur(etiket, kutu);
    }

    /// <summary>Okunan sayı, min/maks sınırına çekilir.</summary>
    public decimal? Deger
    {
        // Clamping happens only on read, and the box text is not rewritten. With min 0, a box
        // showing "-5" reads as 0 but still displays "-5".
        get => Coz(kutu.Text) is decimal d ? Math.Clamp(d, min ?? decimal.MinValue, maks ?? decimal.MaxValue) : null;
        // A null value empties the box. Otherwise SabitBasamak selects which Tr formatter renders
        // the value.
        set => kutu.Text = value is decimal d ? (sabit ? Tr.SayiBicim(d, basamak) : Tr.SayiKisa(d, basamak)) : "";
    }

    /// <summary>true: her zaman basamak kadar kesir; false: sondaki sıfırlar atılır.</summary>
    public bool SabitBasamak
    {
        get => sabit;
        // Reads the current, already clamped value before switching mode and writes it back, so
        // toggling reformats the text and also replaces an out-of-range entry with its clamped
        // value.
        set { var d = Deger; sabit = value; Deger = d; }
    }
}

public class ParaAlani : FormAlani
{
    private readonly TextBox kutu = new() { TextAlignment = TextAlignment.Right };

    internal ParaAlani(string etiket, decimal? deger, bool zorunlu, string? yardim)
    {
        Deger = deger;
        // A required field only gets " *" appended to its label; nothing here rejects an empty
        // value.
        Kur(zorunlu ? etiket + " *" : etiket, kutu, yardim);
    }

    /// <summary>
    /// Always shown with two fractional digits; reading goes through Coz with no clamping.
    /// </summary>
    public decimal? Deger { get => Coz(kutu.Text); set => kutu.Text = value is decimal d ? Tr.SayiBicim(d, 2) : ""; }
}

public class MetinAlani : FormAlani
{
    private readonly TextBox kutu = new();

    internal MetinAlani(string etiket, string? deger, string? ipucu)
    {
        kutu.Text = deger ?? "";
        Kur(etiket, kutu, null, ipucu);
    }

    public string Deger { get => kutu.Text; set => kutu.Text = value; }
}

public class UzunMetinAlani : FormAlani
{
    internal UzunMetinAlani(string etiket, string? deger, string? ipucu, bool zorunlu, string? yardim)
    {
        Kutu.Text = deger ?? "";
        Kur(zorunlu ? etiket + " *" : etiket, Kutu, yardim, ipucu);
        // Set after Kur because Kur forces MinHeight to 30.
        Kutu.MinHeight = 80;
    }

    /// <summary>
    /// Exposed publicly. The property initializer runs before the constructor body, so Kutu already
    /// exists when the constructor fills it.
    /// </summary>
    public TextBox Kutu { get; } = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 320,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top,
    };

    public string Deger { get => Kutu.Text; set => Kutu.Text = value; }
}
