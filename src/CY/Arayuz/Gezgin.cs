/*
 * Static entry points other code uses to move between screens. Every call goes through Pencere,
 * which the AnaPencere constructor assigns, so calls made before the main window exists fail on
 * the null-forgiving access. Ac and Liste replace the main content area, YeniKayit and Duzenle
 * open modal forms from KayitEkranlari, and Yazdir builds a document through BelgeServisi and
 * exports it as PDF, with errors reported by Dene.
 */
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekranlar arası gezinme (yalnız pencere açıkken; ana pencere kurar).</summary>
public static class Gezgin
{
    internal static AnaPencere? Pencere;
    private static Uygulama App => Pencere!.App;

    public static void Sayfa(string ad, object? parametre = null) => Pencere!.SayfaAc(ad, parametre);
    public static void Ac(string tablo, long id) =>
        Pencere!.Goster(App.Sema.Tablo(tablo).Tekil, tablo, () => KayitEkranlari.Goruntule(App, tablo, id));
    /// <summary>Yeni kayıt formu; kaydedilirse yeni id (long), vazgeçilirse null.</summary>
    public static object? YeniKayit(string tablo, object? varsayilanlar = null) =>
        KayitEkranlari.Form(App, tablo, null, AnaPencere.Ozellikler(varsayilanlar));
    /// <summary>
    /// Returns true only when the form was saved; Vazgeç or closing the window gives false.
    /// </summary>
    public static bool Duzenle(string tablo, long id) => KayitEkranlari.Form(App, tablo, id, []) != null;
    public static void Liste(string tablo) =>
        Pencere!.Goster(App.Sema.Tablo(tablo).Etiket, tablo, () => KayitEkranlari.Liste(App, tablo));
    public static void Yazdir(string tablo, long id, string belge) =>
        KayitIslemleri.Dene(App, () => DisaAktar.Pdf(App, BelgeServisi.Olustur(App, tablo, id, belge), belge + "-" + id));
}
