using System.Windows;

namespace CY.Arayuz;

/// <summary>Sayfaya verilen bağlam: parametreler (kopya) ve sayfayı yeniden çizen eylem.</summary>
public sealed class SayfaBaglami(IDictionary<string, string>? parametreler, Action yenile)
{
    public Dictionary<string, string> Parametreler { get; } = new(parametreler ?? new Dictionary<string, string>());

    /// <summary>Parametrenin değeri; yoksa ya da boşsa varsayilan.</summary>
    public string? Al(string ad, string? varsayilan = null) =>
        Parametreler.TryGetValue(ad, out var d) && !string.IsNullOrEmpty(d) ? d : varsayilan;

    public void Yenile() => yenile();
}

/// <summary>Sayfanın içeriği; pencere alt başlığı ve aksiyon düğmelerini sayfa başlığında gösterir.</summary>
public sealed class SayfaIcerigi(UIElement icerik)
{
    public UIElement Icerik { get; } = icerik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}
