/*
 * Declares positional records, nested in the static partial class, that carry decimal amounts and
 * counts between calculations; they only hold values and compute nothing.
 */
using System.Collections.Generic;

namespace SeffafKoop;

public static partial class Sfk
{
    public sealed record FinansmanOzeti(
        decimal ButceInsaat, decimal ButceYonetim, decimal GerceklesenInsaat, decimal GerceklesenYonetim,
        decimal KalanMaliyet, decimal KalanYonetim, decimal OdenmemisGider, decimal Tahsilat, decimal OdenenGider,
        decimal Iade, decimal Nakit, decimal VadesiGelmemis, decimal VadesiGecmis, decimal OranGelmemis,
        decimal OranGecmis, decimal Beklenen, decimal Acik);

    public sealed record EkTaksitGrubu(
        string Tip, decimal Katsayi, int AktifSayi, int BosSayi, decimal Pay, decimal Aylik);

    /// <summary>
    /// Satirlar stays a mutable list, and record equality compares it by reference, not contents.
    /// </summary>
    public sealed record EkTaksitHesabi(
        decimal T, decimal TAktif, decimal TBos, decimal KatsayiToplami, List<EkTaksitGrubu> Satirlar, int Taksit);
}
