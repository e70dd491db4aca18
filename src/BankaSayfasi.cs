/*
 * Turns pasted bank-statement text into collection (tahsilat) records. Ciz rebuilds the page from
 * the context parameters. It parses the text with Sfk.BankaAyristir, scores each row against the
 * candidates and marks rows whose tekil_anahtar already exists in tahsilat. It then shows summary
 * totals and a table with a checkbox and share picker per new row. The save button passes the
 * current checkbox and picker states to Aktar, which writes the chosen rows in one database
 * transaction, announces the changes and reloads the page with the same text. OrnekEkstre builds
 * sample text from the candidates on request.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop
{
    /// <summary>
    /// Banka ekstresi içe aktarma: ekstre yapıştırılır → satırlar çözülür →
    /// hisse önerilir → seçilenler tahsilat olarak kaydedilir
    /// (tekil anahtar mükerrer aktarmayı önler).
    /// </summary>
    public static class BankaSayfasi
    {
        /// <summary>
        /// Invariant culture keeps ids and row numbers free of locale separators; picker values
        /// built with it are parsed back as plain numbers in Aktar.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // The null fallback means the Trim calls below never see null.
            var metin = b.Al("ekstre", null) ?? "";
            var adaylar = Sfk.EslesmeAdaylari(app);
            // Sample text replaces the input only when the box is empty and the "ornek" parameter
            // is "1", which the sample button sets.
            if (metin.Trim().Length == 0 && Sfk.Metin(b.Al("ornek", "")) == "1") metin = OrnekEkstre(adaylar);

            var kutu = Ui.UzunMetin("Ekstre satırları", metin,
                "Tarih;Tutar;Gönderen;Gönderen IBAN;Açıklama;Referans", false,
                yardim: "Bankanın Excel ekstresinden giriş (alacak) satırlarını kopyalayıp yapıştırın ya da CSV içeriğini yapıştırın. Sütun sırası: tarih, tutar, gönderen, gönderen IBAN, açıklama, referans (ayraç: noktalı virgül, virgül ya da sekme). Başlık ve çıkış satırları atlanır.");
            kutu.Kutu.FontFamily = new FontFamily("Consolas");
            kutu.Kutu.MinHeight = 150;

            // Each button clears every parameter before setting its own, so the pasted text and
            // the sample flag never reach the same redraw.
            var eslestir = Ui.Buton("Eşleştir", "ana", "ara", () => { b.Parametreler.Clear(); b.Parametreler["ekstre"] = kutu.Deger; b.Yenile(); });
            var ornek = Ui.Buton("Örnek ekstre doldur", "hayalet", "belge", () => { b.Parametreler.Clear(); b.Parametreler["ornek"] = "1"; b.Yenile(); });

            var govde = Ui.Dikey(16, Ui.Kart(Ui.Dikey(10, kutu, Ui.Yatay(8, eslestir, ornek)), "Ekstre"));

            // Empty text skips the parser entirely.
            var satirlar = metin.Trim().Length > 0 ? Sfk.BankaAyristir(metin) : new List<Sfk.BankaSatiri>();
            if (satirlar.Count == 0)
            {
                // The warning appears only when text was given but nothing parsed; an empty box
                // shows just the input card.
                if (metin.Trim().Length > 0)
                    govde.Children.Add(Ui.Uyari("Okunabilir giriş satırı bulunamadı; tarih ve pozitif tutar sütunlarını kontrol edin."));
                return govde;
            }

            // Option values are candidate ids as invariant strings, matching what the preselection
            // below builds and what Aktar parses.
            var ogeler = adaylar.Select(a => new SecimOgesi(a.Id.ToString(Inv), a.HisseNo + " · " + a.Ad)).ToList();
            var tabloSatirlari = new List<object[]>();
            var secimler = new List<(Sfk.BankaSatiri S, CheckBox Sec, SecimAlani Hisse)>();
            // Each row's amount is added to giris and to exactly one of the other four totals.
            decimal giris = 0, yuksek = 0, kontrol = 0, eksik = 0, mukerrer = 0;

            foreach (var s in satirlar)
            {
                giris += s.Tutar;
                // One query per row against the unique key decides whether the row was already
                // imported.
                var aktarildi = app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `tekil_anahtar` = ?", s.Anahtar) > 0;
                var so = Sfk.Eslesme(s, adaylar);
                UIElement puanR;

                CheckBox? sec = null;
                SecimAlani? hisse = null;
                if (!aktarildi)
                {
                    // Score bands: 85 goes to yuksek and is pre-checked; 60 goes to kontrol,
                    // unchecked but with its share preselected; 40 goes to eksik with no
                    // preselection.
                    if (so.Puan >= 80) yuksek += s.Tutar; else if (so.Puan >= 50) kontrol += s.Tutar; else eksik += s.Tutar;
                    var rozet = Ui.Rozet(so.Puan + " puan", so.Puan >= 80 ? "yesil" : so.Puan >= 50 ? "sari" : "kirmizi", true);
                    rozet.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    puanR = so.Neden.Count > 0 ? Ui.Dikey(3, rozet, Ui.Ipucu(string.Join(", ", so.Neden))) : rozet;
                    sec = new CheckBox { IsChecked = so.Puan >= 80, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Aktar" };
                    hisse = Ui.Secim(null, ogeler, so.Puan >= 50 && so.HisseId.HasValue ? so.HisseId.Value.ToString(Inv) : null, "— eşleşmedi / iade edilecek —");
                    hisse.MinWidth = 220;
                    // Only rows not yet imported enter secimler, so Aktar never receives the
                    // others.
                    secimler.Add((s, sec, hisse));
                }
                else
                {
                    mukerrer += s.Tutar;
                    puanR = Ui.Rozet("Daha önce aktarıldı", "gri", true);
                }

                // Cells follow the column order declared at the table below; a null checkbox
                // leaves the first column empty for imported rows.
                tabloSatirlari.Add(new object[]
                {
                    sec,
                    s.Sira.ToString(Inv),
                    Tr.TarihBicim(s.Tarih),
                    Ui.Kalin(Tr.ParaBicim(s.Tutar)),
                    SfkArayuz.IkiSatir(s.Gonderen, s.Iban.Length > 0 ? s.Iban : null),
                    Tr.Kisalt(s.Aciklama, 70),
                    (object?)hisse ?? "—",
                    puanR
                });
            }

            // The red card adds eksik and mukerrer, so the four cards together equal giris, as the
            // reconciliation hint states.
            govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Ekstre girişleri", Tr.ParaBicim(giris), "gelen", "mavi", satirlar.Count + " satır"),
                Ui.Istatistik("Toplu onaya hazır (≥ 80)", Tr.ParaBicim(yuksek), "onay", "yesil"),
                Ui.Istatistik("Kontrol edilecek (50-79)", Tr.ParaBicim(kontrol), "goz", "sari"),
                Ui.Istatistik("Eşleşmeyen / mükerrer", Tr.ParaBicim(eksik + mukerrer), "uyari", "kirmizi",
                    "Mükerrer: " + Tr.ParaBicim(mukerrer))
            }));

            UIElement? kaydet = null;
            // Without write permission on tahsilat the card gets no action button.
            if (app.Kimlik.Izin("tahsilat", "yaz"))
                kaydet = Ui.Buton("Seçilenleri tahsilata dönüştür", "ana", "onay",
                    () => Aktar(app, b, metin, secimler.Select(x => (x.S, x.Sec.IsChecked == true, x.Hisse.SeciliDeger)).ToList(), adaylar));

            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("", false, "34"),
                new TabloSutunu("#", false, "Auto"),
                new TabloSutunu("Tarih"),
                new TabloSutunu("Tutar", true),
                new TabloSutunu("Gönderen", false, "*", 160),
                new TabloSutunu("Açıklama", false, "*", 160, true),
                new TabloSutunu("Hisse"),
                new TabloSutunu("Eşleşme")
            }, tabloSatirlari);
            govde.Children.Add(Ui.Kart(Ui.GenisTablo(tablo), "Eşleştirme önerileri", kaydet));
            govde.Children.Add(Ui.Ipucu("Mutabakat: ekstre giriş toplamı = aktarılan + kontrol edilecek + eşleşmeyen + mükerrer. Eşleşmeyen satırlar için gönderenle iletişime geçin ya da iade edin; tahsilat yalnızca doğru hisseye kaydedilmelidir."));
            return govde;
        }

        static void Aktar(Uygulama app, SayfaBaglami b, string metin,
            List<(Sfk.BankaSatiri S, bool Al, string Hid)> secimler, List<Sfk.EslesmeAdayi> adaylar)
        {
            int olusan = 0, atlanan = 0; decimal toplam = 0;
            // Every insert runs inside one database transaction wrapped by KayitIslemleri.Dene;
            // when Dene returns false the method stops with no notice or refresh.
            if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var (s, al, hidMetin) in secimler)
                {
                    if (!al) continue;
                    // A missing or non-numeric picker value becomes 0 and the row is dropped
                    // silently, without counting it as skipped.
                    long hid = Cevir.SayisalMi(hidMetin) ? Cevir.Tam(hidMetin) : 0;
                    if (hid <= 0) continue;
                    // The key is checked again inside the transaction, so a row imported after the
                    // page was drawn is counted in atlanan instead of being inserted twice.
                    if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `tekil_anahtar` = ?", s.Anahtar) > 0) { atlanan++; continue; }
                    // The score is recomputed against the chosen candidate only, so a manually
                    // picked share stores its own score rather than the suggestion's.
                    var puan = Sfk.Eslesme(s, adaylar.Where(a => a.Id == hid)).Puan;
                    app.Kaydet("tahsilat", new Kayit
                    {
                        ["tarih"] = s.Tarih, ["hisse_id"] = hid, ["tutar"] = s.Tutar,
                        ["odeme_yolu"] = "havale_eft",
                        ["gonderen_ad"] = s.Gonderen.Length > 0 ? Tr.Kisalt(s.Gonderen, 250) : null,
                        ["gonderen_iban"] = s.Iban.Length > 0 && Tr.IbanGecerli(s.Iban) ? s.Iban : null,
                        ["banka_aciklama"] = s.Aciklama.Length > 0 ? s.Aciklama : null,
                        ["banka_referans"] = s.Referans.Length > 0 ? Tr.Kisalt(s.Referans, 250) : null,
                        ["eslesme_puani"] = puan, ["tekil_anahtar"] = s.Anahtar
                    }, secenek: KaydetSecenek.SessizSecenek);
                    // Called with the chosen share id and the row's sender IBAN, after the record
                    // is saved.
                    Sfk.IbanOgren(app, hid, s.Iban);
                    olusan++; toplam += s.Tutar;
                }
            })))
                return;
            // The message depends on the counts: created rows (with an optional duplicate note),
            // only duplicates, or nothing selected.
            app.Bildir(olusan > 0 ? "basari" : "uyari",
                olusan > 0
                    ? olusan + " satır tahsilata dönüştürüldü (" + Tr.ParaBicim(toplam) + ") ve borçlara FIFO ile dağıtıldı."
                      + (atlanan > 0 ? " " + atlanan + " mükerrer satır atlandı." : "")
                    : atlanan > 0 ? atlanan + " mükerrer satır atlandı; bu satırlar daha önce tahsilata aktarılmış."
                    : "Aktarılacak satır seçilmedi.");
            // When no row was created or skipped as a duplicate, no change events are raised and
            // the page is left as it is.
            if (olusan + atlanan == 0) return;
            // Both tahsilat and borc changes are announced.
            KayitIslemleri.Duyur("tahsilat", 0);
            KayitIslemleri.Duyur("borc", 0);
            // Reloading with the same text makes the rows just saved show as "Daha önce
            // aktarıldı".
            b.Parametreler.Clear(); b.Parametreler["ekstre"] = metin;
            b.Yenile();
            Gezgin.Liste("tahsilat");
        }

        static string OrnekEkstre(List<Sfk.EslesmeAdayi> adaylar)
        {
            // Amounts are formatted with two decimals.
            string Bicim(decimal x) { return Tr.SayiBicim(x, 2); }
            var bugun = Saat.Bugun.ToString("dd.MM.yyyy", Inv);
            var kod = Saat.Bugun.ToString("yyMMdd", Inv);
            var s = new List<string> { "Tarih;Tutar;Gönderen;Gönderen IBAN;Açıklama;Referans" };
            // Only candidates with open amounts are used, which keeps the Acik[0] lookups below in
            // range.
            var acik = adaylar.Where(a => a.Acik.Count > 0).ToList();
            var ibanli = acik.Where(a => a.Ibanlar.Count > 0).ToList();
            var secilen = new List<Sfk.EslesmeAdayi>();
            if (acik.Count > 0) secilen.Add(acik[0]);
            // Takes the second candidate that has an IBAN when there are several, otherwise the
            // first.
            var iban = ibanli.Count > 1 ? ibanli[1] : ibanli.FirstOrDefault();
            if (iban != null) secilen.Add(iban);
            // Fills up to four entries, adding only ids not already chosen.
            foreach (var a in acik) { if (secilen.Count >= 4) break; if (secilen.All(x => x.Id != a.Id)) secilen.Add(a); }
            int i = 0;
            foreach (var h in secilen)
            {
                i++;
                // For example, with Id 12 and i 1, the suffix is 12*7+1 = 85, padded to "000085"
                // after "EFT" and the yyMMdd code.
                var belgeNo = "EFT" + kod + (h.Id * 7 + i).ToString(Inv).PadLeft(6, '0');
                // Each position builds a different row shape: 1 uses the payment code and month, 2
                // the upper-case name with an IBAN, 3 the sum of the first two open amounts with
                // the name's last letter cut and the share number, and 4 half the first open
                // amount.
                if (i == 1) s.Add(bugun + ";" + Bicim(h.Acik[0]) + ";" + h.Ad + ";;" + h.OdemeKodu + " " + Tr.TrBuyuk(Sfk.AyMetni(Saat.Bugun.ToString("yyyy-MM", Inv))) + " TAKSIT;" + belgeNo);
                else if (i == 2) s.Add(bugun + ";" + Bicim(h.Acik[0]) + ";" + Tr.TrBuyuk(h.Ad) + ";" + h.Ibanlar.FirstOrDefault() + ";HAVALE;" + belgeNo);
                else if (i == 3) s.Add(bugun + ";" + Bicim(Sfk.Yuvarla(h.Acik.Take(2).Sum(), 2)) + ";" + Tr.TrBuyuk(h.Ad.Length > 0 ? h.Ad.Substring(0, h.Ad.Length - 1) : h.Ad) + ";;HISSE NO " + int.Parse(Sfk.HisseSayi(h.HisseNo), Inv) + " ODEME;" + belgeNo);
                else s.Add(bugun + ";" + Bicim(Sfk.Yuvarla(h.Acik[0] / 2, 2)) + ";" + Tr.TrBuyuk(h.Ad) + ";;AIDAT;" + belgeNo);
                if (i >= 4) break;
            }
            // A fixed extra row with its own reference, unrelated to any candidate.
            s.Add(bugun + ";7.500,00;ÖZGÜR YAPI MALZ. LTD;;IADE FATURA 2026/118;EFT" + kod + "999901");
            // Rows are joined with "\n", one statement line each.
            return string.Join("\n", s);
        }
    }
}
