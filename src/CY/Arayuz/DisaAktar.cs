using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>Pencere açıkken yazılan dosyayı açan eylem (Baslat atar); null ise yalnız yazılır.</summary>
    public static Action<string>? Ac { get; set; }

    /// <summary>Belgeyi Belgeler/ŞeffafKoop klasörüne PDF olarak yazar, açar ve kullanıcıya bildirir.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi) => Yaz(app, dosyaAdi + ".pdf", "PDF", belge.PdfYaz);

    /// <summary>Satırları Excel'in açtığı CSV olarak (noktalı virgül, UTF-8 BOM) aynı klasöre yazar, açar ve bildirir.</summary>
    public static void Csv(Uygulama app, IEnumerable<string> basliklar, IEnumerable<IEnumerable<string>> satirlar, string dosyaAdi)
    {
        static string Hucre(string v) => v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        var metin = string.Concat(satirlar.Prepend(basliklar).Select(r => string.Join(";", r.Select(Hucre)) + "\r\n"));
        Yaz(app, dosyaAdi + ".csv", "Excel dosyası", yol => File.WriteAllText(yol, metin, new UTF8Encoding(true)));
    }

    private static void Yaz(Uygulama app, string dosyaAdi, string tur, Action<string> yaz)
    {
        var kok = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var klasor = Path.Combine(kok.Length > 0 ? kok : Path.GetTempPath(), "ŞeffafKoop");
        Directory.CreateDirectory(klasor);
        // Characters Windows forbids in file names are replaced on every platform.
        var yol = Path.Combine(klasor, string.Concat(dosyaAdi.Select(c => c < ' ' || "\\/:*?\"<>|".Contains(c) ? '_' : c)));
        yaz(yol);
        Ac?.Invoke(yol);
        app.Bildir("basari", tur + " kaydedildi: " + yol);
    }
}
