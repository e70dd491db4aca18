using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

public static class KayitIslemleri
{
    /// <summary>Duyur ile yayılan değişiklik (tablo, id); açık listeler dinler.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>İşlemi çalıştırır; Hata ya da DogrulamaHatasi iletisini gösterip false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            MessageBox.Show(h.Hatalar is { Count: > 0 } ? string.Join("\n", h.Hatalar.Values) : h.Message, "Kaydedilemedi",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Hata h)
        {
            MessageBox.Show(h.Message, "İşlem yapılamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return false;
    }

    public static void Duyur(string tablo, long id = 0) => Degisti?.Invoke(tablo, id);
}

public static class Ileti
{
    /// <summary>Evet/Hayır sorusu; evetMetni düz ileti kutusunda gösterilmez.</summary>
    public static bool Sor(string mesaj, string baslik, string evetMetni) =>
        MessageBox.Show(mesaj, baslik, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
