/*
 * Renders a BelgeYazici's header and blocks into an A4 PDF with MigraDocCore. Yaz sets up fonts,
 * page and header, then Ekle turns each block into paragraphs or tables. Boxes, definition lists
 * and tables are flattened by Izgara, Satirlar and Genislikler into rows of Hucre cells on one
 * shared column grid, and Tablo turns those rows into a MigraDoc table. Yazi writes the bold
 * markup parsed by BelgeBicim. YaziTipi supplies the process-wide font resolver, which Kur must
 * install before rendering.
 */
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace CY.Belge;

/// <summary>Blokları MigraDocCore ile A4 PDF'e çevirir.</summary>
internal static class BelgePdf
{
    private const double Genislik = 17 / 2.54 * 72; // A4 width less 2 cm margins, in points
    /// <summary>
    /// Gap in points between the two halves of an IkiSutunBlok; the gap is given its own empty grid
    /// column.
    /// </summary>
    private const double Ara = 12;
    /// <summary>
    /// Cizgi is the cell border colour, Zemin the box title shading, Acik the shading of table
    /// headings and definition labels, and Gri the colour of secondary text.
    /// </summary>
    private static readonly Color Cizgi = new(150, 150, 150), Zemin = new(225, 225, 225), Acik = new(242, 242, 242), Gri = new(90, 90, 90);

    // MigraDoc cannot put a table inside a cell, so boxes and columns are flattened into the rows of one table:
    // each block gets whole grid columns (Yayilim) of a grid wide enough for every block in it.
    private enum Kenar { Yok, Tam, Yan, YanAlt }
    /// <summary>
    /// Yayilim is the number of grid columns the cell merges, Kenar picks which borders are drawn,
    /// and Renk is optional shading.
    /// </summary>
    private sealed record Hucre(string Metin, int Yayilim, Kenar Kenar = Kenar.Tam, Color? Renk = null, bool Kalin = false, bool Sag = false, bool Italik = false, double? Boyut = null);
    /// <summary>
    /// A Yukseklik of 0 leaves the row height automatic; any positive value becomes an exact height
    /// in points.
    /// </summary>
    private sealed record Satir(List<Hucre> Hucreler, double Yukseklik = 0);

    internal static void Yaz(BelgeYazici b, string yol)
    {
        // The resolver is global to PdfSharpCore, so it is installed before any font is measured.
        YaziTipi.Kur();
        var belge = new Document();
        var stil = belge.Styles["Normal"]!;
        stil.Font.Name = YaziTipi.Ad;
        stil.Font.Size = 9;
        var s = belge.AddSection();
        s.PageSetup = belge.DefaultPageSetup.Clone();
        s.PageSetup.PageFormat = PageFormat.A4;
        s.PageSetup.TopMargin = s.PageSetup.BottomMargin = s.PageSetup.LeftMargin = s.PageSetup.RightMargin = Unit.FromCentimeter(2);
        // The footer shows "page / pages", right-aligned, on every page.
        var alt = s.Footers.Primary.AddParagraph();
        alt.Format.Alignment = ParagraphAlignment.Right;
        alt.Format.Font.Size = 7;
        alt.AddPageField();
        alt.AddText(" / ");
        alt.AddNumPagesField();

        if (!string.IsNullOrEmpty(b.Firma)) Duz(s, b.Firma, 9, Gri);
        Duz(s, b.Baslik, 16).Format.Font.Bold = true;
        if (!string.IsNullOrEmpty(b.AltBaslik)) Duz(s, b.AltBaslik, 11);
        // The date line is always written, even when empty, because its bottom border is the rule
        // separating the header from the body.
        var t = Duz(s, b.Tarih ?? "", 8, Gri);
        t.Format.Alignment = ParagraphAlignment.Right;
        t.Format.Borders.Bottom.Width = 1;
        t.Format.SpaceAfter = 10;

        foreach (var blok in b.Bloklar) Ekle(s, blok);

        // true asks the renderer for Unicode text, which the Turkish letters need.
        var r = new PdfDocumentRenderer(true) { Document = belge };
        r.RenderDocument();
        r.Save(yol);
    }

    private static Paragraph Duz(Section s, string metin, double boyut, Color? renk = null)
    {
        var p = s.AddParagraph();
        p.Format.Font.Size = boyut;
        if (renk is { } c) p.Format.Font.Color = c;
        p.AddText(metin);
        return p;
    }

    private static void Ekle(Section s, Blok blok)
    {
        switch (blok)
        {
            case ParagrafBlok p:
                Yazi(s.AddParagraph(), p.Metin, p.Italik, p.Boyut).Format.SpaceAfter = 4;
                break;
            case BolumBlok x:
                var b = Yazi(s.AddParagraph(), x.Baslik, boyut: 11, kalin: true);
                b.Format.SpaceBefore = 8;
                b.Format.SpaceAfter = 4;
                // KeepWithNext stops a section title from being left alone at the bottom of a
                // page.
                b.Format.KeepWithNext = true;
                break;
            case NotBlok n:
                var not = Yazi(s.AddParagraph(), n.Metin, boyut: 8);
                not.Format.Font.Color = Gri;
                not.Format.SpaceBefore = not.Format.SpaceAfter = 4;
                break;
            case BoslukBlok y:
                Bosluk(s, y.Yukseklik);
                break;
            case ImzaBlok i:
                Imzalar(s, i.Imzalar);
                break;
            case IkiSutunBlok iki:
                // Each side gets its own grid, so the halves may have different column counts; the
                // table's columns are the left grid, one gap column, then the right grid.
                int l = Izgara(iki.Sol), r = Izgara(iki.Sag);
                List<Satir> sol = Satirlar(iki.Sol, l), sag = Satirlar(iki.Sag, r);
                var yarim = (Genislik - Ara) / 2;
                // Row i of the table holds row i of each side; a fixed height only where no side has text there.
                double Y(List<Satir> x, int i) => i < x.Count ? x[i].Yukseklik : -1;
                // A side with fewer rows is padded with one borderless cell spanning its whole
                // grid. For example, a left spacer of 10 beside a right text row gives a min of 0,
                // so the height is automatic; the same spacer beside a missing right row (-1)
                // keeps 10.
                Tablo(s, [.. Genislikler(sol, l, yarim), Ara, .. Genislikler(sag, r, yarim)],
                    Enumerable.Range(0, Math.Max(sol.Count, sag.Count)).Select(i => new Satir(
                        [.. i < sol.Count ? sol[i].Hucreler : [new Hucre("", l, Kenar.Yok)], new Hucre("", 1, Kenar.Yok),
                         .. i < sag.Count ? sag[i].Hucreler : [new Hucre("", r, Kenar.Yok)]],
                        Math.Min(Y(sol, i), Y(sag, i)) == 0 ? 0 : Math.Max(Y(sol, i), Y(sag, i)))));
                break;
            default:
                // Remaining kinds (tables, definition lists, boxes) become one full-width table
                // each, on a grid just large enough for them.
                var c = Izgara([blok]);
                var satirlar = Satirlar([blok], c);
                var tablo = Tablo(s, Genislikler(satirlar, c, Genislik), satirlar);
                if (blok is TabloBlok) tablo.Rows[0].HeadingFormat = true; // repeated on every page
                break;
        }
    }

    /// <summary>
    /// A paragraph with exact line spacing acts as a vertical gap of that many points, independent
    /// of the font size.
    /// </summary>
    private static void Bosluk(Section s, double yukseklik)
    {
        var p = s.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = yukseklik;
    }

    /// <summary>
    /// The grid column count is the least common multiple of what each block needs, so every block
    /// divides it evenly. A 3-column table plus a definition list gives Ekok(Ekok(1,3),2) = 6,
    /// letting table cells span 2 columns and definition cells span 3.
    /// </summary>
    private static int Izgara(IEnumerable<Blok> bloklar) => bloklar.Aggregate(1, (c, b) => Ekok(c, b switch
    {
        TabloBlok t => Math.Max(1, t.Basliklar.Count),
        TanimBlok => 2,
        KutuBlok k => Izgara(k.Icerik),
        _ => 1,
    }));

    // Grid columns share the width by their longest text (capped) among cells that fill exactly one column.
    private static List<double> Genislikler(List<Satir> satirlar, int c, double genislik)
    {
        // Each grid column's weight is its longest line length in characters, capped at 30 and
        // counted only from cells spanning exactly that column; j walks the grid by adding spans.
        var agirlik = new double[c];
        foreach (var satir in satirlar)
        {
            var j = 0;
            foreach (var h in satir.Hucreler)
            {
                if (h.Yayilim == 1) agirlik[j] = Math.Max(agirlik[j], Math.Min(30, BelgeBicim.Duz(h.Metin).Split('\n').Max(x => x.Length)));
                j += h.Yayilim;
            }
        }
        // A floor of 4 keeps columns with no single-column text from collapsing to zero. For
        // example, weights 10 and 4 over 100 points give about 71.4 and 28.6.
        for (var j = 0; j < c; j++) agirlik[j] = Math.Max(agirlik[j], 4);
        return [.. agirlik.Select(a => genislik * a / agirlik.Sum())];
    }

    private static int Ekok(int a, int b)
    {
        // Euclid's loop leaves the greatest common divisor in x, and dividing before multiplying
        // keeps the intermediate small: Ekok(4,6) gives x=2, then 4/2*6 = 12.
        int x = a, y = b;
        while (y != 0) (x, y) = (y, x % y);
        return a / x * b;
    }

    private static List<Satir> Satirlar(IEnumerable<Blok> bloklar, int c, bool kutuda = false) =>
        bloklar.SelectMany(b => Satirlar(b, c, kutuda)).ToList();

    private static IEnumerable<Satir> Satirlar(Blok b, int c, bool kutuda)
    {
        // Inside a box, text and spacer rows draw only side borders so consecutive rows read as
        // one framed area; outside a box they have no borders.
        var kenar = kutuda ? Kenar.Yan : Kenar.Yok;
        // Only the kinds handled below produce rows; any other block passed here yields nothing.
        switch (b)
        {
            case TabloBlok t:
                // Izgara makes c a multiple of n, so each of the n cells spans c/n columns. Data
                // rows shorter than n are padded with empty cells, and longer ones are cut to n.
                int n = Math.Max(1, t.Basliklar.Count), y = c / n;
                yield return new([.. t.Basliklar.Select((h, i) => new Hucre(h, y, Renk: Acik, Kalin: true, Sag: t.Sag.Contains(i)))]);
                foreach (var s in t.Satirlar)
                    yield return new([.. Enumerable.Range(0, n).Select(i => new Hucre(i < s.Count ? s[i] : "", y, Sag: t.Sag.Contains(i)))]);
                break;
            case TanimBlok t:
                // Each pair becomes a shaded label cell and a value cell, each spanning half the
                // grid; Izgara makes c even whenever a definition list is present.
                foreach (var (e, d) in t.Satirlar) yield return new([new Hucre(e, c / 2, Renk: Acik), new Hucre(d, c / 2)]);
                break;
            case KutuBlok k:
                // The box title spans the whole grid with full borders. Inner blocks use the same
                // c columns with kutuda set, and nested boxes pass it down as well.
                yield return new([new Hucre(k.Baslik, c, Renk: Zemin, Kalin: true)]);
                var ic = Satirlar(k.Icerik, c, true);
                // Text rows in a box draw only the sides; the last one closes the frame.
                if (ic.Count > 0 && ic[^1].Hucreler[0].Kenar == Kenar.Yan) ic[^1] = ic[^1] with { Hucreler = [ic[^1].Hucreler[0] with { Kenar = Kenar.YanAlt }] };
                foreach (var s in ic) yield return s;
                break;
            case ParagrafBlok p:
                yield return new([new Hucre(p.Metin, c, kenar, Italik: p.Italik, Boyut: p.Boyut)]);
                break;
            case BoslukBlok x:
                // A spacer becomes an empty full-width cell whose exact row height is the spacer's
                // height.
                yield return new([new Hucre("", c, kenar)], x.Yukseklik);
                break;
        }
    }

    private static Table Tablo(Section s, List<double> genislikler, IEnumerable<Satir> satirlar)
    {
        var t = s.AddTable();
        t.LeftPadding = t.RightPadding = 4;
        t.TopPadding = t.BottomPadding = 2;
        t.Rows.LeftIndent = 0; // by default MigraDoc puts the borders a padding left of the margin
        foreach (var g in genislikler) t.AddColumn(g);
        foreach (var satir in satirlar)
        {
            var r = t.AddRow();
            if (satir.Yukseklik > 0)
            {
                r.Height = satir.Yukseklik;
                r.HeightRule = RowHeightRule.Exactly;
            }
            var i = 0;
            foreach (var h in satir.Hucreler)
            {
                // Cells[i] is indexed by grid position, so i advances by each cell's span, and
                // MergeRight joins the following Yayilim-1 grid cells into this one.
                var hucre = r.Cells[i];
                hucre.MergeRight = h.Yayilim - 1;
                i += h.Yayilim;
                if (h.Renk is { } renk) hucre.Shading.Color = renk;
                if (h.Kenar != Kenar.Yok)
                {
                    // Width and colour apply to all four sides. The top then shows only for Tam
                    // and the bottom for Tam or YanAlt, leaving Yan cells with sides only.
                    hucre.Borders.Width = 0.5;
                    hucre.Borders.Color = Cizgi;
                    hucre.Borders.Top.Visible = h.Kenar == Kenar.Tam;
                    hucre.Borders.Bottom.Visible = h.Kenar is Kenar.Tam or Kenar.YanAlt;
                }
                var p = Yazi(hucre.AddParagraph(), h.Metin, h.Italik, h.Boyut, h.Kalin);
                if (h.Sag) p.Format.Alignment = ParagraphAlignment.Right;
            }
        }
        // A 6-point gap after every table keeps consecutive tables from touching.
        Bosluk(s, 6);
        return t;
    }

    private static void Imzalar(Section s, Imza[] imzalar)
    {
        Bosluk(s, 18);
        var t = s.AddTable();
        // There is one equal-width column per signature across the full text width.
        foreach (var _ in imzalar) t.AddColumn(Genislik / imzalar.Length);
        var r = t.AddRow();
        for (var i = 0; i < imzalar.Length; i++)
        {
            var hucre = r.Cells[i];
            hucre.Format.Alignment = ParagraphAlignment.Center;
            hucre.AddParagraph(imzalar[i].Baslik).Format.Font.Bold = true;
            if (imzalar[i].Ad is { Length: > 0 } ad) hucre.AddParagraph(ad);
            // The top border of the "İmza" caption is the signing line. It sits 36 points below
            // the name and is indented 20 points on each side, so it is shorter than the cell.
            var cizgi = hucre.AddParagraph("İmza");
            cizgi.Format.SpaceBefore = 36;
            cizgi.Format.LeftIndent = cizgi.Format.RightIndent = 20;
            cizgi.Format.Borders.Top.Width = 0.5;
            cizgi.Format.Font.Size = 7;
            cizgi.Format.Font.Color = Gri;
        }
    }

    /// <summary>Söz dizimli metni paragrafa yazar: <c>**kalın**</c> ve satır sonları.</summary>
    private static Paragraph Yazi(Paragraph p, string metin, bool italik = false, double? boyut = null, bool kalin = false)
    {
        p.Format.Font.Italic = italik;
        p.Format.Font.Bold = kalin;
        if (boyut is { } b) p.Format.Font.Size = b;
        // Each bold or plain part from BelgeBicim.Parcala is split at newlines. A line break goes
        // before every piece after the first, and empty pieces still break, so "a\n\nb" yields a
        // blank line.
        foreach (var (yazi, k) in BelgeBicim.Parcala(metin))
        {
            var satirlar = yazi.Split('\n');
            for (var i = 0; i < satirlar.Length; i++)
            {
                if (i > 0) p.AddLineBreak();
                if (satirlar[i].Length == 0) continue;
                if (k) p.AddFormattedText(satirlar[i], TextFormat.Bold);
                else p.AddText(satirlar[i]);
            }
        }
        return p;
    }
}

/// <summary>PdfSharpCore'a kurulu bir TrueType yazı tipini verir (Türkçe harfler ve ₺ için).</summary>
internal sealed class YaziTipi : IFontResolver
{
    /// <summary>
    /// Ad is the family name given to MigraDoc; every family request is answered with the same
    /// chosen files.
    /// </summary>
    internal const string Ad = "Belge";
    /// <summary>
    /// Guards the check-and-set in Kur when several threads render at once.
    /// </summary>
    private static readonly object Kilit = new();

    // Regular, bold, italic, bold italic file names of the preferred families, in order.
    private static readonly string[][] Aileler =
    [
        ["dejavusans.ttf", "dejavusans-bold.ttf", "dejavusans-oblique.ttf", "dejavusans-boldoblique.ttf"],
        ["liberationsans-regular.ttf", "liberationsans-bold.ttf", "liberationsans-italic.ttf", "liberationsans-bolditalic.ttf"],
        ["notosans-regular.ttf", "notosans-bold.ttf", "notosans-italic.ttf", "notosans-bolditalic.ttf"],
        ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
        ["segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"],
    ];

    /// <summary>
    /// Font file paths are indexed as bold + 2 × italic, matching the column order of Aileler; a
    /// null entry means that style was not found.
    /// </summary>
    private readonly string?[] dosyalar;

    private YaziTipi()
    {
        var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] klasorler =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(ev, ".fonts"), Path.Combine(ev, ".local", "share", "fonts"),
        ];
        // Scans system and per-user font folders recursively. Files are keyed by lower-case file
        // name, and when one name appears in several folders, the first found is used.
        var secenek = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        var bulunan = klasorler.Where(k => k.Length > 0 && Directory.Exists(k))
            .SelectMany(k => Directory.EnumerateFiles(k, "*.ttf", secenek))
            .GroupBy(f => Path.GetFileName(f).ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        // The first listed family whose regular file exists is chosen; its other styles may still
        // be null.
        var aile = Aileler.FirstOrDefault(a => bulunan.ContainsKey(a[0]));
        // Without any listed family, one file is taken, preferring names containing "sans" and
        // then alphabetical order, and only the regular slot is filled; finding no .ttf at all
        // throws.
        dosyalar = aile is not null
            ? [.. aile.Select(bulunan.GetValueOrDefault)]
            : [bulunan.OrderBy(x => !x.Key.Contains("sans")).ThenBy(x => x.Key).Select(x => x.Value).FirstOrDefault()
                ?? throw new InvalidOperationException("PDF için yazı tipi (.ttf) bulunamadı."), null, null, null];
    }

    internal static void Kur()
    {
        // A new resolver is installed only when a different kind is in place, so the folder scan
        // runs once per process unless something replaces the resolver.
        lock (Kilit)
            if (GlobalFontSettings.FontResolver is not YaziTipi) GlobalFontSettings.FontResolver = new YaziTipi();
    }

    public string DefaultFontName => Ad;

    /// <summary>
    /// The face name handed out by ResolveTypeface is the file path itself, so it is read directly.
    /// </summary>
    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

    /// <summary>
    /// A missing style falls back to the regular file with bold/italic flags, which asks
    /// PdfSharpCore to simulate the style.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        dosyalar[(isBold ? 1 : 0) + (isItalic ? 2 : 0)] is { } yol ? new(yol) : new(dosyalar[0]!, isBold, isItalic);
}
