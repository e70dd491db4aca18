/*
 * Maps colour names, brush keys and icon names to frozen brushes and glyphs for the interface
 * built in code. Firca resolves a name through Renkler, or takes a literal "#..." code, and caches
 * the frozen brush in Onbellek under the name it was asked for, so Acik, Kaynaklar and the Ui
 * helpers reuse the same instances. Glif and Simge turn an icon name into a character of the
 * symbol font and fall back to a dot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Tek tema: renk adları ve anahtarlı fırçalar, simge adları (Segoe MDL2 Assets).</summary>
public static class Tema
{
    /// <summary>
    /// Plain colour names and *Brush resource keys share this table, so Kaynaklar exports both
    /// kinds as application resources.
    /// </summary>
    private static readonly Dictionary<string, string> Renkler = new()
    {
        ["ana"] = "#1D4E89", ["mavi"] = "#2563EB", ["yesil"] = "#15803D", ["kirmizi"] = "#DC2626",
        ["sari"] = "#B45309", ["turuncu"] = "#EA580C", ["mor"] = "#7C3AED", ["gri"] = "#6B7280",
        ["TextBrush"] = "#1F2937", ["MutedBrush"] = "#6B7280", ["BorderBrush"] = "#E2E8F0", ["BackgroundBrush"] = "#F4F6F9",
        ["SurfaceBrush"] = "#FFFFFF", ["HeaderBrush"] = "#F5F7FA", ["ZebraBrush"] = "#FAFBFC", ["AccentBrush"] = "#1D4E89",
        ["DangerBrush"] = "#DC2626", ["SuccessBrush"] = "#15803D", ["WarningBrush"] = "#B45309", ["InfoBrush"] = "#2563EB",
    };

    private static readonly Dictionary<string, string> Simgeler = new()
    {
        ["ara"] = "\uE721", ["belge"] = "\uE8A5", ["onay"] = "\uE73E", ["hesap"] = "\uE8EF", ["yazdir"] = "\uE749",
        ["ekle"] = "\uE710", ["goz"] = "\uE890", ["hedef"] = "\uE7C1", ["kalkan"] = "\uEA18", ["kullanici"] = "\uE77B",
        ["gelen"] = "\uE896", ["uyari"] = "\uE7BA", ["baret"] = "\uE90F", ["cuzdan"] = "\uE8C7", ["anahtar"] = "\uE8D7",
        ["takvim"] = "\uE787", ["liste"] = "\uE8FD", ["para"] = "\uE825", ["fis"] = "\uE7C3", ["bina"] = "\uE80F",
        ["kitap"] = "\uE736", ["bilgi"] = "\uE946", ["hata"] = "\uE783", ["duzenle"] = "\uE70F", ["sil"] = "\uE74D",
        ["kaydet"] = "\uE74E", ["geri"] = "\uE72B", ["ayar"] = "\uE713", ["yenile"] = "\uE72C", ["kapat"] = "\uE711",
        ["kilit"] = "\uE72E", ["kisiler"] = "\uE716",
    };

    /// <summary>
    /// Keyed by the name as passed, so a "#RRGGBB" code and a colour name that give the same colour
    /// get separate entries.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Onbellek = new();

    public const string SimgeFontu = "Segoe MDL2 Assets";

    /// <summary>Renk adı ("kirmizi"), fırça anahtarı ("DangerBrush") ya da "#RRGGBB" için donmuş fırça; bilinmeyen ad gri.</summary>
    public static SolidColorBrush Firca(string? ad)
    {
        ad ??= "gri";
        if (Onbellek.TryGetValue(ad, out var f)) return f;
        // Lookup order is a known name, then any text starting with '#' handed to ColorConverter,
        // else the gray code. For example "xyz" resolves to gray but is cached under "xyz". A
        // malformed '#' code is not caught here.
        var kod = Renkler.TryGetValue(ad, out var r) ? r : ad.StartsWith('#') ? ad : Renkler["gri"];
        f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kod));
        // Freezing makes the shared cached brush immutable, so no caller can change the colour for
        // every other user of it.
        f.Freeze();
        return Onbellek[ad] = f;
    }

    /// <summary>Rengin saydam tonu (rozet, uyarı ve satır zemini).</summary>
    public static SolidColorBrush Acik(string? ad, byte alfa = 0x1F)
    {
        // Builds a new, uncached brush on each call. It keeps the RGB of the resolved colour and
        // replaces the alpha; the default 0x1F is 31 of 255, about 12% opaque.
        var c = Firca(ad).Color;
        var f = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        f.Freeze();
        return f;
    }

    /// <summary>Application.Resources'a eklenecek fırçalar (renk adları ve *Brush anahtarları).</summary>
    public static ResourceDictionary Kaynaklar()
    {
        var d = new ResourceDictionary();
        foreach (var k in Renkler.Keys) d[k] = Firca(k);
        return d;
    }

    /// <summary>Simge adının glifi; bilinmeyen ad için düz bir nokta.</summary>
    public static string Glif(string? ad) => ad != null && Simgeler.TryGetValue(ad, out var g) ? g : "•";

    /// <summary>
    /// Segoe UI Symbol follows in the family list as the fallback font.
    /// </summary>
    public static TextBlock Simge(string? ad, double boyut = 14) => new()
    {
        Text = Glif(ad), FontFamily = new FontFamily(SimgeFontu + ", Segoe UI Symbol"), FontSize = boyut,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
