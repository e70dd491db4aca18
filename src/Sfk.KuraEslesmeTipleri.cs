/*
 * Declares sealed positional records nested in the static partial class Sfk. They only hold data,
 * with init-only properties, value equality and no methods.
 */
using System.Collections.Generic;
using CY.Veri;

namespace SeffafKoop
{
    public static partial class Sfk
    {

        /// <summary>
        /// Record equality compares the Eslesme list by reference, so two results whose lists hold
        /// the same items still differ.
        /// </summary>
        public sealed record KuraSonucu(
        KuraGirdisi Girdi,
        List<KuraEslesmesi> Eslesme,
        string GirdiHash,
        string SonucHash);

        /// <summary>
        /// Disarida pairs each excluded Kayit with a reason string as a named value tuple.
        /// </summary>
        public sealed record KuraUygunlugu(
        List<Kayit> Uygun,
        List<(Kayit Hisse, string Neden)> Disarida,
        List<Kayit> Bolumler);

        public sealed record BankaSatiri(
        int Sira,
        string Tarih,
        decimal Tutar,
        string Gonderen,
        string Iban,
        string Aciklama,
        string Referans,
        string Anahtar);

        public sealed record EslesmeAdayi(
        long Id,
        string HisseNo,
        string OdemeKodu,
        string Ad,
        List<string> Ibanlar,
        List<decimal> Acik);

        /// <summary>
        /// HisseId is nullable, so a result can carry a score and reasons without any id.
        /// </summary>
        public sealed record EslesmeSonucu(
        long?  HisseId,
        int Puan,
        List<string> Neden);

        public sealed record HisseOzeti(
    decimal Tahakkuk,
    decimal Odenen,
    decimal Kalan,
    decimal VadesiGecmis,
    int GecikmisTaksit,
    int EnEskiGun,
    decimal Avans);
    }
}
