/*
 * Wraps one SQLite connection to a database file and runs caller SQL in which each unquoted ? is
 * bound, in order, to the next argument. Every query path goes through Komut, which rewrites the
 * markers, attaches the open transaction if there is one, and converts each argument with
 * Saklanir. The read helpers return rows as Kayit maps keyed by column name, single values or
 * first-column lists, with database NULL turned into null. Islem keeps the one transaction in the
 * islem field; nested calls use numbered savepoints counted by derinlik, so an inner failure rolls
 * back only its own writes.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite erişimi: verilen SQL olduğu gibi çalışır, her <c>?</c> sırayla bir parametre olur.</summary>
public sealed class Veritabani : IDisposable
{
    /// <summary>
    /// Owned by this instance and closed in Dispose; the constructor opens it, so every method can
    /// assume it is open.
    /// </summary>
    private readonly SqliteConnection baglanti;
    /// <summary>
    /// Non-null only while an Islem call is running; Komut attaches it to each command.
    /// </summary>
    private SqliteTransaction? islem;
    /// <summary>
    /// Nesting depth of savepoints, used to give each open savepoint a distinct name.
    /// </summary>
    private int derinlik;

    internal Veritabani(string yol)
    {
        // With pooling off, disposing the connection closes the file instead of returning it to a
        // pool.
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        baglanti.Open();
        // Keeping the journal file (instead of creating and deleting it per commit) makes each save several times faster.
        Sorgu("PRAGMA journal_mode = PERSIST");
    }

    public void Dispose() => baglanti.Dispose();

    public List<Kayit> Satirlar(string sql, params object?[] parametreler) => Satirlar(sql, (IEnumerable<object?>)parametreler);
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> parametreler)
    {
        // Both the command and the reader are disposed when the method returns, so the returned
        // list holds copied values and no open reader.
        using var k = Komut(sql, parametreler);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            // Each column name becomes a key; NULL cells are stored as null rather than DBNull.
            for (var i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }
    public Kayit? Satir(string sql, params object?[] parametreler) => Satirlar(sql, parametreler).FirstOrDefault();
    public object? Deger(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        // ExecuteScalar gives null when there is no row and DBNull when the first cell is NULL;
        // both come back as null.
        var v = k.ExecuteScalar();
        return v is DBNull ? null : v;
    }
    public long DegerTam(string sql, params object?[] parametreler) => Cevir.Tam(Deger(sql, parametreler));
    public decimal DegerOndalik(string sql, params object?[] parametreler) => Cevir.Ondalik(Deger(sql, parametreler));
    /// <summary>
    /// A null result stays null instead of going to Cevir.Metin.
    /// </summary>
    public string? DegerMetin(string sql, params object?[] parametreler) => Deger(sql, parametreler) is { } v ? Cevir.Metin(v) : null;
    public List<object?> Kolon(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        using var r = k.ExecuteReader();
        var liste = new List<object?>();
        while (r.Read()) liste.Add(r.IsDBNull(0) ? null : r.GetValue(0));
        return liste;
    }
    public List<long> KolonTam(string sql, params object?[] parametreler) => [.. Kolon(sql, parametreler).Select(Cevir.Tam)];
    /// <summary>Etkilenen satır sayısını döner.</summary>
    public int Sorgu(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        return k.ExecuteNonQuery();
    }
    /// <summary>Yalnız verilen alanları günceller; davranış kancaları çalışmaz.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Alanlar.ToList();
        // With no fields to set, no statement is run, because SET needs at least one column.
        if (alanlar.Count == 0) return;
        // Parameter order matters: the field values fill the SET markers in order and id comes
        // last for the WHERE marker.
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }
    /// <summary>Yeni satır ekler, id'sini döner.</summary>
    internal long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Alanlar.ToList();
        // An empty Kayit inserts a row of column defaults.
        Sorgu(alanlar.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})",
            [.. alanlar.Select(a => degerler[a])]);
        // last_insert_rowid is per connection, so it returns the row just inserted by the
        // statement above.
        return DegerTam("SELECT last_insert_rowid()");
    }
    public void Islem(Action islem) => Islem(() => { islem(); return 0; });
    /// <summary>İşlem (transaction) içinde çalıştırır; iç içe çağrı dıştakine katılır (savepoint), hata hepsini geri alır.</summary>
    public T Islem<T>(Func<T> govde)
    {
        if (islem != null)
        {
            // Nested call: a savepoint, so an inner failure that the caller catches leaves no partial writes.
            var ad = "n" + ++derinlik;
            islem.Save(ad);
            try
            {
                var sonuc = govde();
                islem.Release(ad);
                return sonuc;
            }
            catch
            {
                islem.Rollback(ad);
                // After the rollback the savepoint is released too; otherwise it would stay open
                // inside the outer transaction.
                islem.Release(ad);
                throw;
            }
            finally { derinlik--; }
        }
        // Only the outermost call starts a real transaction; every call nested inside it takes the
        // savepoint branch above.
        islem = baglanti.BeginTransaction();
        try
        {
            var sonuc = govde();
            islem.Commit();
            return sonuc;
        }
        catch
        {
            islem.Rollback();
            throw;
        }
        finally
        {
            islem.Dispose();
            // Clearing the field after disposal makes the next Islem call start a new transaction
            // instead of nesting into a finished one.
            islem = null;
        }
    }

    private SqliteCommand Komut(string sql, IEnumerable<object?>? parametreler)
    {
        var k = baglanti.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command that does not carry the connection's pending
        // transaction, so every command gets it.
        k.Transaction = islem;
        // Each ? outside quotes becomes @p0, @p1, ... in order.
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        var n = 0;
        foreach (var c in sql)
        {
            // A doubled quote inside a literal closes and reopens it, so in 'it''s ?' the ? stays
            // literal and is not numbered.
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("@p").Append(n++); continue; }
            sb.Append(c);
        }
        k.CommandText = sb.ToString();
        var i = 0;
        // Arguments are bound by position as @p0, @p1 and so on. A null list binds a single null
        // as @p0.
        foreach (var p in parametreler ?? [null]) k.Parameters.AddWithValue("@p" + i++, Saklanir(p));
        return k;
    }

    /// <summary>Değerin SQLite'a yazılacak biçimi: decimal → double, bool → 0/1, tarih → metin.</summary>
    internal static object Saklanir(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        string or long or double or byte[] => v,
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        float f => (double)f,
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateOnly g => g.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        int or short or byte or sbyte or ushort or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };
}
