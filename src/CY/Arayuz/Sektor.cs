/*
 * Describes a sector as data the interface reads. A subclass must supply its Marka and fill a
 * Davranis through Davranislar. It may override the login texts and the screenshot scenarios,
 * which default to empty text, "Firma", "Demo" and no scenarios.
 */
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sektör tanımı: marka, giriş metinleri, davranış kayıtları ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo";
    /// <summary>
    /// Abstract, so every sector subclass has to register its behaviours on the given Davranis.
    /// </summary>
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; set; } = "";
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#1d4e89";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>Giriş ekranındaki "ikon|metin" satırları.</summary>
    public string[] GirisMaddeleri { get; set; } = [];
}

/// <summary>Ekran görüntüsü senaryosu: Hedef "s:sayfa", Parametreler anonim nesne.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);
