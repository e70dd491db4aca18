using System.IO;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>Pencere açıkken yazılan dosyayı açan eylem (Baslat atar); null ise yalnız yazılır.</summary>
    public static Action<string>? Ac { get; set; }

    /// <summary>Belgeyi Belgeler/ŞeffafKoop klasörüne PDF olarak yazar, açar ve kullanıcıya bildirir.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var kok = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var klasor = Path.Combine(kok.Length > 0 ? kok : Path.GetTempPath(), "ŞeffafKoop");
        Directory.CreateDirectory(klasor);
        // Characters Windows forbids in file names are replaced on every platform.
        var yol = Path.Combine(klasor, string.Concat(dosyaAdi.Select(c => c < ' ' || "\\/:*?\"<>|".Contains(c) ? '_' : c)) + ".pdf");
        belge.PdfYaz(yol);
        Ac?.Invoke(yol);
        app.Bildir("basari", "PDF kaydedildi: " + yol);
    }
}
