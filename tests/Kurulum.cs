using CY.Veri;

namespace SeffafKoop.Tests;

/// <summary>
/// Programı Baslat'ın kurduğu gibi kurar (şema, sektör davranışları, yönetici kimliği) ve geçici bir
/// veritabanında açar. Demo bir kez yüklenir; isteyen her test onun kopyasıyla başlar.
/// </summary>
public static class Kurulum
{
    static readonly Lazy<string> DemoDosyasi = new(() =>
    {
        var yol = YeniYol();
        using var app = Ac(yol);
        app.Davranis.DemoYukleyici!(app);
        return yol;
    });

    public static Uygulama Ac(string yol)
    {
        var d = new Davranis();
        new SeffafKoopSektoru().Davranislar(d);
        return new Uygulama(yol, Sema.Varsayilan(), d);
    }

    public static Uygulama Bos() => Ac(YeniYol());

    public static Uygulama Demolu()
    {
        var yol = YeniYol();
        File.Copy(DemoDosyasi.Value, yol);
        return Ac(yol);
    }

    public static string YeniYol()
    {
        var klasor = Path.Combine(Path.GetTempPath(), "sfk-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        return Path.Combine(klasor, "koop.db");
    }
}
