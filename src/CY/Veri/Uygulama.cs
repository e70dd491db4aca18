/*
 * Opens the database, creates one table per schema table and then carries every record operation.
 * Kaydet, Listele, Bul, Sil and Kalemler run the behaviour hooks of Davranis around the SQL work
 * and fill virtual fields on rows they read. Kaydet and Sil also write an audit row stamped with
 * the current Kimlik. That identity starts as Kimlik.Sistem and changes only when GirisYap
 * succeeds, so calls made before login act with administrator rights. Kimlik answers permission
 * questions from the role on the user row and the schema's role and table settings.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CY.Veri;

public class Uygulama : IDisposable
{
    /// <summary>
    /// PBKDF2 iteration count for new passwords; it is written into each hash, and GirisYap reads
    /// the count back from there, so changing it affects only users created afterwards.
    /// </summary>
    private const int ParolaTekrar = 100_000;

    /// <summary>Veritabanını açar (yoksa oluşturur), şemadaki tabloları kurar; kimlik giriş yapılana dek yöneticidir.</summary>
    public Uygulama(string veritabaniYolu, Sema sema, Davranis davranis)
    {
        VeritabaniYolu = Path.GetFullPath(veritabaniYolu);
        Sema = sema;
        Davranis = davranis;
        // The folder must exist before the database file can be created in it.
        Directory.CreateDirectory(Path.GetDirectoryName(VeritabaniYolu)!);
        Db = new Veritabani(VeritabaniYolu);
        Kimlik = Kimlik.Sistem;
        // Creates an id column plus one column per non-virtual field: tam/bool/ref become INTEGER,
        // para/ondalik/yuzde REAL, everything else TEXT; a "hesap" field becomes a generated
        // column. Because of IF NOT EXISTS, fields added to the schema later do not reach tables
        // that already exist.
        foreach (var t in sema.Tablolar)
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{t.Ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT"
                + string.Concat(t.Alanlar.Where(a => !SanalMi(t.Ad, a.Ad)).Select(a => $", `{a.Ad}` " + (a.Tur switch
                {
                    "tam" or "bool" or "ref" => "INTEGER",
                    "para" or "ondalik" or "yuzde" => "REAL",
                    _ => "TEXT",
                }) + (a.Hesap != null ? $" GENERATED ALWAYS AS ({a.Hesap}) VIRTUAL" : "") + (a.Tekil ? " UNIQUE" : ""))) + ")");
    }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public string VeritabaniYolu { get; }
    /// <summary>Kullanıcı yoksa kurulum (firma adı + yönetici ya da demo) gerekir.</summary>
    public bool KurulumGerekli => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") == 0;
    /// <summary>
    /// Returns null when no row has that key.
    /// </summary>
    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);
    /// <summary>E-posta ve parola doğruysa kimliği o kullanıcıya çevirir.</summary>
    public bool GirisYap(string eposta, string parola)
    {
        // Matching is case-insensitive on the trimmed e-mail, and inactive users are never found.
        var k = Db.Satir("SELECT * FROM `kullanici` WHERE lower(`eposta`) = lower(?) AND `aktif` = 1", eposta.Trim());
        // The stored hash is "iterations.salt.digest" as KullaniciOlustur writes it; an unknown
        // user yields an empty array and is rejected on the next line.
        var p = k?.Metin("parola_hash").Split('.') ?? [];
        if (p.Length != 3 || !int.TryParse(p[0], out var tekrar)) return false;
        var ozet = Convert.FromBase64String(p[2]);
        // Recomputes the digest with the stored salt, iteration count and length, and compares in
        // constant time.
        if (!CryptographicOperations.FixedTimeEquals(ozet,
                Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[1]), tekrar, HashAlgorithmName.SHA256, ozet.Length))) return false;
        // The identity changes only on success; a failed attempt keeps whoever was signed in.
        Kimlik = new Kimlik(k!, Sema);
        return true;
    }
    /// <summary>Bildir ile gelen iletiler (pencere bunları gösterir).</summary>
    public event Action<string, string>? Bildirildi;
    /// <summary>
    /// Collects every message sent through Bildir; nothing here clears it.
    /// </summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = [];
    /// <summary>Sanal alanları doldurulmuş satırın renk adı (SatirRengi) ya da null.</summary>
    public string? SatirRengi(string tablo, Kayit kayit) => Davranis.Renkler.GetValueOrDefault(tablo)?.Invoke(kayit, this);
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; private set; }
    /// <summary>"sektor_" + anahtar ayarı; girilmemişse verilen varsayılan.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null) => Ayar("sektor_" + anahtar) is { Length: > 0 } v ? v : varsayilan;
    /// <summary>
    /// A missing or empty setting leaves the default null, so the fallback applies; for example
    /// "Evet" or " 1 " reads as true.
    /// </summary>
    public bool SektorAyarBool(string anahtar, bool varsayilan = false)
        => SektorAyar(anahtar) is string v ? v.Trim().ToLowerInvariant() is "1" or "true" or "evet" : varsayilan;
    public long SektorAyarTam(string anahtar, long varsayilan = 0) => SektorAyar(anahtar) is string v ? Cevir.Tam(v) : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0) => SektorAyar(anahtar) is string v ? Cevir.Ondalik(v) : varsayilan;
    /// <summary>Ayarı yazar; null siler.</summary>
    public void AyarYaz(string anahtar, string? deger)
    {
        // Updates first and inserts only when the update touched no row, so a key ends up with one
        // row.
        if (deger is null) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else if (Db.Sorgu("UPDATE `ayar` SET `deger` = ? WHERE `anahtar` = ?", deger, anahtar) == 0)
            Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, deger);
    }

    /// <summary>
    /// Kaydı ekler (id yoksa) ya da saklı satırın üzerine verilen alanları koyup günceller: varsayılanlar, KaydetOnce,
    /// şema denetimi, otomatik numara, kalemler, KaydetSonra ve işlem kaydı tek işlemde; hata hepsini geri alır.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kararlar = null, KaydetSecenek? secenek = null)
    {
        // Without options the save shows a notification and writes an audit row.
        secenek ??= new();
        var t = Sema.Tablo(tablo);
        // Every step below shares one Db.Islem, so a thrown Hata, DogrulamaHatasi or hook
        // exception undoes all the writes; the notification is sent only after the work succeeds.
        var sonuc = Db.Islem(() =>
        {
            // An id above zero means update and must exist; null or 0 means insert.
            var eski = id is > 0 ? Db.Satir($"SELECT * FROM `{t.Ad}` WHERE `id` = ?", id) ?? throw new Hata($"{TabloAdi(t)} kaydı bulunamadı (#{id}).") : null;
            var k = eski?.Kopya() ?? new Kayit();
            // The given fields are laid over a copy of the stored row, so fields the caller leaves
            // out keep their stored values; a given "id" is ignored.
            foreach (var a in kayit.Alanlar) if (a != "id") k[a] = kayit[a];
            if (eski is null)
            {
                // Defaults apply only on insert: behaviour defaults first, then schema defaults
                // for what is still empty, so a behaviour default wins; blank text counts as
                // empty.
                foreach (var v in Davranis.Varsayilanlar) if (v.Tablo == tablo && Yok(k[v.Alan])) k[v.Alan] = v.Deger(this);
                foreach (var a in t.Alanlar) if (a.Varsayilan != null && Yok(k[a.Ad])) k[a.Ad] = VarsayilanDeger(a);
            }
            // Stored items are read only when updating a table that has an item table.
            var sakli = eski != null && t.Kalemler != null ? Kalemler(tablo, eski.Id) : [];
            // An item given with its id reaches the hooks laid over its stored row, as the record itself does.
            var kalemler = kararlar?.Select(x =>
            {
                // An item whose id matches a stored item becomes a copy of that row with its given
                // fields laid over it; any other item passes as given. With no items given, the
                // hooks see the stored items.
                if (sakli.Find(s => x.Id > 0 && s.Id == x.Id)?.Kopya() is not { } c) return x;
                foreach (var a in x.Alanlar) c[a] = x[a];
                return c;
            }).ToList() ?? sakli;
            // Hooks run in order; each may return a replacement record, while null keeps the
            // current one.
            foreach (var o in Davranis.Onceler) if (o.Tablo == tablo) k = o.Once(k, eski, this, kalemler) ?? k;

            var hatalar = new Dictionary<string, string>();
            // Rejects fields the schema lacks unless they are virtual or already present on the
            // stored row.
            foreach (var a in k.Alanlar)
                if (a != "id" && t.Alan(a) is null && !SanalMi(tablo, a) && eski?.Iceriyor(a) != true)
                    hatalar[a] = $"\"{a}\" alanı {TabloAdi(t)} tablosunda yok.";
            // Auto-numbered and computed fields are exempt; a ref whose value converts to 0 counts
            // as empty.
            foreach (var a in t.Alanlar)
                if (a.Zorunlu && a.Otomatik == null && a.Hesap == null && (Yok(k[a.Ad]) || a.Tur == "ref" && Cevir.Tam(k[a.Ad]) == 0))
                    hatalar[a.Ad] = $"{a.Etiket} boş bırakılamaz.";
            // All errors are gathered first, so one exception reports every bad field.
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

            // Numbers are drawn after validation and only on insert, and a value the caller
            // supplied is kept.
            if (eski is null)
                foreach (var a in t.Alanlar) if (a.Otomatik != null && Yok(k[a.Ad])) k[a.Ad] = OtomatikNumara(t, a);
            // Only stored columns, and on update only the values that differ from the stored row.
            var saklanan = new Kayit();
            foreach (var a in t.Alanlar)
            {
                // Computed, absent and virtual fields are never written.
                if (a.Hesap != null || !k.Iceriyor(a.Ad) || SanalMi(tablo, a.Ad)) continue;
                // DateTime values are written as text in the field type's format ("tarih" date
                // only, "ay" year-month, else date and time), and blank strings are written as
                // null.
                var v = Veritabani.Saklanir(k[a.Ad] switch
                {
                    DateTime z => z.ToString(a.Tur switch { "tarih" => "yyyy-MM-dd", "ay" => "yyyy-MM", _ => "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture),
                    string s when s.Trim() == "" => null,
                    var x => x,
                });
                var yeni = v is DBNull ? null : v;
                // Equals also compares types, so a value equal in number but boxed as another type
                // counts as changed and is written again.
                if (eski is null || !Equals(yeni, eski[a.Ad])) saklanan[a.Ad] = yeni;
            }
            long kid;
            if (eski is null) kid = Db.Ekle(t.Ad, saklanan);
            else Db.Guncelle(t.Ad, saklanan, kid = eski.Id);
            // The record carries its id into the after-save hooks.
            k["id"] = kid;

            // Items are synced only when the caller passed a list; a null list leaves stored items
            // untouched.
            if (kararlar != null && t.Kalemler != null)
            {
                var kt = Sema.Tablo(t.Kalemler);
                var ust = kt.Ust ?? throw new Hata($"{kt.Ad} tablosunun üst alanı şemada yok.");
                var mevcut = Db.KolonTam($"SELECT `id` FROM `{kt.Ad}` WHERE `{ust}` = ?", kid);
                var silinecek = mevcut.ToHashSet();
                foreach (var kalem in kalemler)
                {
                    var c = kalem.Kopya();
                    c.Sil("id");
                    c[ust] = kid;
                    // Each item is saved with this record as parent, silently and without audit;
                    // it keeps its id only if that id already belongs to this parent, otherwise it
                    // is inserted. The new id is written back into the list entry, which is the
                    // caller's own object for items not matched earlier.
                    kalem["id"] = Kaydet(kt.Ad, c, mevcut.Contains(kalem.Id) ? kalem.Id : null, null, new() { Sessiz = true, Denetim = false });
                    silinecek.Remove(kalem.Id);
                }
                // Stored items absent from the given list are deleted.
                foreach (var s in silinecek) Db.Sorgu($"DELETE FROM `{kt.Ad}` WHERE `id` = ?", s);
            }
            // After-save hooks see the record with its id and the saved items.
            foreach (var s in Davranis.Sonralar) if (s.Tablo == tablo) s.Sonra(k, eski, this, kalemler);
            // The display name is read after the write so it reflects the new values.
            if (secenek.Denetim) KayitEkle(eski is null ? "ekle" : "guncelle", tablo, kid, GorunumAdi(tablo, kid));
            return kid;
        });
        if (!secenek.Sessiz) Bildir("basari", $"{TabloAdi(t)} kaydedildi.");
        return sonuc;
    }
    /// <summary>Kayıt (sanal alanları doldurulmuş) ya da null.</summary>
    public Kayit? Bul(string tablo, long id)
    {
        // An unknown table throws Hata before any query.
        var k = Db.Satir($"SELECT * FROM `{Sema.Tablo(tablo).Ad}` WHERE `id` = ?", id);
        if (k != null) SanalDoldur(tablo, k);
        return k;
    }
    /// <summary>Verilen koşul ve tablonun ListeKosul'u ile, şemadaki sırayla; sanal alanlar doldurulur.</summary>
    public List<Kayit> Listele(string tablo, Kosul? kosul = null, int limit = 0)
    {
        var t = Sema.Tablo(tablo);
        var sartlar = new List<string>();
        var degerler = new List<object?>();
        // The caller's condition and the table's behaviour condition are joined with AND.
        foreach (var ks in new[] { kosul, Davranis.ListeKosullari.GetValueOrDefault(tablo)?.Invoke(this) })
        {
            if (ks is null) continue;
            foreach (var (alan, deger) in ks.Ogeler)
            {
                // For Kimlik.Sistem, which has no user id, ":kullanici" becomes 0.
                var v = deger is ":kullanici" ? Kimlik.KullaniciId ?? 0 : deger;
                if (v is IEnumerable liste and not string)
                {
                    var l = liste.Cast<object?>().ToList();
                    // An empty list yields the always-false condition "0", so no row matches; [3,
                    // 5] yields "`alan` IN (?, ?)".
                    sartlar.Add(l.Count == 0 ? "0" : $"`{alan}` IN ({string.Join(", ", l.Select(_ => "?"))})");
                    degerler.AddRange(l);
                }
                else if (v is null) sartlar.Add($"`{alan}` IS NULL");
                else
                {
                    sartlar.Add($"`{alan}` = ?");
                    degerler.Add(v);
                }
            }
        }
        // The schema's sort text goes into SQL as written, else rows are ordered by id; a limit of
        // 0 or less means no limit.
        var satirlar = Db.Satirlar($"SELECT * FROM `{t.Ad}`" + (sartlar.Count > 0 ? " WHERE " + string.Join(" AND ", sartlar) : "")
            + " ORDER BY " + (string.IsNullOrWhiteSpace(t.Sira) ? "`id`" : t.Sira) + (limit > 0 ? " LIMIT " + limit : ""), degerler);
        foreach (var s in satirlar) SanalDoldur(tablo, s);
        return satirlar;
    }
    /// <summary>SilOnce kancaları, sonra kayıt kalemleriyle birlikte silinir; işlem kaydı yazılır.</summary>
    public void Sil(string tablo, long id)
    {
        var t = Sema.Tablo(tablo);
        Db.Islem(() =>
        {
            var k = Db.Satir($"SELECT * FROM `{t.Ad}` WHERE `id` = ?", id) ?? throw new Hata($"{TabloAdi(t)} kaydı bulunamadı (#{id}).");
            // A hook can throw to stop the delete; nothing has been removed yet.
            foreach (var s in Davranis.SilOnceler) if (s.Tablo == tablo) s.Once(k, this);
            // Taken before deleting, because afterwards the row is gone and the name would be "".
            var ad = GorunumAdi(tablo, id);
            // Items go together with their parent, inside the same transaction.
            if (t.Kalemler != null && Sema.Tablo(t.Kalemler) is var kt) Db.Sorgu($"DELETE FROM `{kt.Ad}` WHERE `{kt.Ust}` = ?", id);
            Db.Sorgu($"DELETE FROM `{t.Ad}` WHERE `id` = ?", id);
            KayitEkle("sil", tablo, id, ad);
        });
    }
    /// <summary>Kaydın kalemleri (tablonun kalem tablosunda üst alanı id olanlar), id sırasıyla.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        // Throws Hata when the table has no item table.
        var kt = Sema.Tablo(Sema.Tablo(tablo).Kalemler ?? throw new Hata($"{tablo} tablosunun kalemi yok."));
        var liste = Db.Satirlar($"SELECT * FROM `{kt.Ad}` WHERE `{kt.Ust}` = ? ORDER BY `id`", id);
        foreach (var s in liste) SanalDoldur(kt.Ad, s);
        return liste;
    }
    public void Bildir(string tur, string mesaj)
    {
        Bildirimler.Add((tur, mesaj));
        // The message is stored before listeners run, so it is kept even if a listener throws.
        Bildirildi?.Invoke(tur, mesaj);
    }
    /// <summary>İşlem kaydı (denetim izi) satırı.</summary>
    public void KayitEkle(string islem, string tablo, long id, string aciklama)
        => Db.Sorgu("INSERT INTO `islem_kaydi` (`zaman`, `kullanici_id`, `islem`, `tablo`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.KullaniciId, islem, tablo, id, aciklama);
    /// <summary>Kaydın şemadaki görünüm adı; kayıt yoksa "".</summary>
    public string GorunumAdi(string tablo, long id) => GorunumAdi(tablo, id, true);
    /// <summary>Seçim değerinin etiketi, başvurunun görünüm adı, yoksa değerin metni.</summary>
    public string Goster(string tablo, string alan, object? deger) => Goster(tablo, alan, deger, true);
    /// <summary>Yeni kullanıcı (parola tuzlu PBKDF2 özetiyle saklanır); id'sini döner.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol)
    {
        // Same trimmed, case-insensitive matching as GirisYap, so two users can never share a
        // login.
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE lower(`eposta`) = lower(?)", eposta.Trim()) > 0)
            throw new Hata($"{eposta} adresiyle kayıtlı bir kullanıcı zaten var.");
        var tuz = RandomNumberGenerator.GetBytes(16);
        // A 16-byte random salt and a 32-byte digest; the format stored below is what GirisYap
        // splits apart.
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, ParolaTekrar, HashAlgorithmName.SHA256, 32);
        return Db.Ekle("kullanici", new Kayit
        {
            ["ad_soyad"] = adSoyad, ["eposta"] = eposta.Trim(), ["rol"] = rol, ["aktif"] = 1,
            ["parola_hash"] = $"{ParolaTekrar}.{Convert.ToBase64String(tuz)}.{Convert.ToBase64String(ozet)}",
        });
    }
    /// <summary>Program testlerinin denetimi: koşul tutmazsa DogrulamaBasarisiz fırlatır.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        // Throws DogrulamaBasarisiz, not Hata, so callers can tell a failed check from a
        // business-rule error.
        if (!kosul) throw new DogrulamaBasarisiz(mesaj);
    }
    /// <summary>Saklı dosya adının tam yolu: veritabanının yanındaki "dosyalar" klasöründe.</summary>
    public string DosyaYolu(string dosya)
        => Path.IsPathRooted(dosya) ? dosya : Path.Combine(Path.GetDirectoryName(VeritabaniYolu)!, "dosyalar", dosya);
    public void Dispose() => Db.Dispose();

    /// <summary>
    /// Virtual fields are computed by behaviour code and have no column.
    /// </summary>
    private bool SanalMi(string tablo, string alan) => Davranis.Sanallar.Exists(s => s.Tablo == tablo && s.Alan == alan);
    private void SanalDoldur(string tablo, Kayit k)
    {
        // Each computation receives the row, so later ones can read values filled by earlier ones.
        foreach (var s in Davranis.Sanallar) if (s.Tablo == tablo) k[s.Alan] = s.Hesapla(k, this);
    }
    /// <summary>
    /// null and whitespace-only text count as empty; 0 and false do not.
    /// </summary>
    private static bool Yok(object? v) => v is null || v is string s && s.Trim() == "";
    /// <summary>
    /// Prefers the singular label, then the label, then the table name.
    /// </summary>
    private static string TabloAdi(TabloTanimi t) => t.Tekil is { Length: > 0 } ? t.Tekil : t.Etiket is { Length: > 0 } ? t.Etiket : t.Ad;
    /// <summary>Şemadaki varsayılanın değeri: "bugun"/"simdi" o günün tarihi/zamanı, sayı ve evet/hayır türüne çevrilmiş.</summary>
    internal static object? VarsayilanDeger(AlanTanimi a) => a.Varsayilan switch
    {
        "bugun" => a.Tur == "ay" ? Tr.Bugun()[..7] : Tr.Bugun(),
        "simdi" => Tr.Simdi(),
        var v => a.Tur switch
        {
            "bool" => v!.Trim().ToLowerInvariant() is "1" or "true" or "evet" ? 1L : 0L,
            "tam" or "ref" => Cevir.Tam(v),
            "para" or "ondalik" or "yuzde" => Cevir.Ondalik(v),
            _ => v,
        },
    };
    /// <summary>"H-{0000}" → önek + o tablodaki en büyük numara + 1, küme parantezi genişliğinde sıfırla doldurulmuş.</summary>
    private string OtomatikNumara(TabloTanimi t, AlanTanimi a)
    {
        // Splits the pattern into prefix, zero run and suffix; "H-{0000}" gives "H-", "0000" and
        // "".
        var m = Regex.Match(a.Otomatik!, @"^(.*?)\{(0+)\}(.*)$");
        // A pattern without a zero placeholder is used as the literal value.
        if (!m.Success) return a.Otomatik!;
        var onek = m.Groups[1].Value;
        // Takes the highest number after the prefix among rows that start with it; with "H-0041"
        // stored the result is 42, written "H-0042"; the zeros set a minimum width only.
        var sira = Db.DegerTam($"SELECT COALESCE(MAX(CAST(substr(`{a.Ad}`, ?) AS INTEGER)), 0) FROM `{t.Ad}` WHERE substr(`{a.Ad}`, 1, ?) = ?",
            onek.Length + 1, onek.Length, onek) + 1;
        return onek + sira.ToString(new string('0', m.Groups[2].Length), CultureInfo.InvariantCulture) + m.Groups[3].Value;
    }
    private string GorunumAdi(string tablo, long id, bool derin)
    {
        var t = Sema.Tablo(tablo);
        var k = Db.Satir($"SELECT * FROM `{t.Ad}` WHERE `id` = ?", id);
        // Fills each {field} in the display template, or "#{id}" when none is set.
        return k is null ? "" : Regex.Replace(t.Gorunum ?? "#{id}", @"\{(\w+)\}", m => Goster(tablo, m.Groups[1].Value, k[m.Groups[1].Value], derin));
    }
    private string Goster(string tablo, string alan, object? deger, bool derin)
    {
        // Unknown tables or fields fall through to the plain text of the value.
        var a = Sema.TabloBul(tablo)?.Alan(alan);
        var metin = Cevir.Metin(deger);
        return a?.Tur switch
        {
            "secim" => a.Secenekler.Find(s => s.Deger == metin)?.Metin ?? metin,
            "ref" when a.Ref != null => derin && !Cevir.Bos(deger) ? GorunumAdi(a.Ref, Cevir.Tam(deger), false) : "",
            _ => metin,
        };
    }
}

/// <summary>
/// Identity of whoever is acting: the Sistem administrator, or a user built from a user row after
/// login.
/// </summary>
public sealed class Kimlik
{
    /// <summary>
    /// Null for Sistem, which never needs it because administrators pass every check.
    /// </summary>
    private readonly Sema? sema;

    private Kimlik()
    {
        Yonetici = true;
        KullaniciAdSoyad = "Sistem";
    }
    internal Kimlik(Kayit kullanici, Sema sema)
    {
        this.sema = sema;
        Kullanici = kullanici;
        KullaniciId = kullanici.Id;
        Rol = kullanici.Metin("rol");
        KullaniciAdSoyad = kullanici.Metin("ad_soyad");
        // Only the "yonetici" role grants administrator rights to a user.
        Yonetici = Rol == "yonetici";
    }

    /// <summary>Oturum açılmadan çalışan kod (kurulum, demo, testler) için yönetici kimliği.</summary>
    public static Kimlik Sistem { get; } = new();

    public bool Yonetici { get; }
    public string? Rol { get; }
    /// <summary>Kullanıcının satırı (Kayit); Sistem için null.</summary>
    public object? Kullanici { get; }
    public long? KullaniciId { get; }
    public string KullaniciAdSoyad { get; }
    /// <summary>"yaz": yönetici ya da tabloyu yazabilen roller (sistem tabloları yalnız yönetici); "oku": portal rolü dışındaki herkes.</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Yonetici) return true;
        // Reading is refused only to roles marked as portal; a role missing from the schema may
        // read.
        if (islem == "oku") return sema?.Roller.Exists(r => r.Kod == Rol && r.Portal) != true;
        // Any operation other than "oku" counts as writing, which requires a non-system table that
        // lists the role.
        return sema?.TabloBul(tablo) is { Sistem: false } t && t.Yaz.Contains(Rol ?? "");
    }
}
