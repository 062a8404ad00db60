using System.Collections;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// SQLite erişimi. SQL '?' yer tutucularıyla yazılır; liste olan bir değişken, öğe sayısı kadar yer
/// tutucuyu doldurur. Tam sayılar long, ondalıklar decimal okunur.
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection baglanti;
    private int derinlik;

    public Db(string yol)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA journal_mode = WAL");
        Sorgu("PRAGMA synchronous = NORMAL");
    }

    public void Dispose()
    {
        baglanti.Dispose();
        SqliteConnection.ClearAllPools();
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var sonuc = new List<Kayit>();
        while (okuyucu.Read())
        {
            var kayit = new Kayit();
            for (int i = 0; i < okuyucu.FieldCount; i++)
                kayit[okuyucu.GetName(i)] = Oku(okuyucu.GetValue(i));
            sonuc.Add(kayit);
        }
        return sonuc;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    /// <summary>First column of the first row; 0 when there is no row.</summary>
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    /// <summary>First column of the first row; null when there is no row or the value is null.</summary>
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d ? Cevir.Metin(d) : null;

    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    public List<object?> Kolon(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var sonuc = new List<object?>();
        while (okuyucu.Read()) sonuc.Add(Oku(okuyucu.GetValue(0)));
        return sonuc;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    /// <summary>Runs a statement and returns the number of rows it changed.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Writes the given columns of one row, bypassing every hook.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        if (degerler.Count == 0) return;
        var atamalar = string.Join(", ", degerler.Keys.Select(a => Ad(a) + " = ?"));
        Sorgu("UPDATE " + Ad(tablo) + " SET " + atamalar + " WHERE `id` = ?", [.. degerler.Values, id]);
    }

    /// <summary>Inserts one row and returns its id.</summary>
    public long Ekle(string tablo, Kayit degerler)
    {
        var sql = degerler.Count == 0
            ? "INSERT INTO " + Ad(tablo) + " DEFAULT VALUES"
            : "INSERT INTO " + Ad(tablo) + " (" + string.Join(", ", degerler.Keys.Select(Ad)) + ") VALUES ("
              + string.Join(", ", degerler.Keys.Select(_ => "?")) + ")";
        Sorgu(sql, [.. degerler.Values]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void SilId(string tablo, long id) => Sorgu("DELETE FROM " + Ad(tablo) + " WHERE `id` = ?", id);

    /// <summary>One transaction; a nested call joins the outer one, and a failure inside it undoes only its own work before passing on.</summary>
    public void Islem(Action islem) => Islem<object?>(() => { islem(); return null; });

    public T Islem<T>(Func<T> islem)
    {
        var ad = "k" + (++derinlik);
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = islem();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally
        {
            derinlik--;
        }
    }

    /// <summary>Quotes a table or column name.</summary>
    public static string Ad(string ad) => "`" + ad.Replace("`", "``") + "`";

    private SqliteCommand Komut(string sql, object?[] p)
    {
        // A list argument fills as many placeholders as it has items.
        var degerler = new List<object?>();
        foreach (var d in p)
            if (d is IEnumerable liste and not string and not byte[]) degerler.AddRange(liste.Cast<object?>());
            else degerler.Add(d);
        var komut = baglanti.CreateCommand();
        var metin = new StringBuilder();
        char? tirnak = null;
        int sira = 0;
        foreach (var c in sql)
        {
            if (tirnak is null && c == '?')
            {
                metin.Append("@p").Append(sira++);
                continue;
            }
            if (c is '\'' or '"' or '`') tirnak = tirnak is null ? c : tirnak == c ? null : tirnak;
            metin.Append(c);
        }
        if (sira != degerler.Count)
            throw new InvalidOperationException($"SQL {sira} değer bekliyor, {degerler.Count} verildi: {sql}");
        komut.CommandText = metin.ToString();
        for (int i = 0; i < degerler.Count; i++)
            komut.Parameters.AddWithValue("@p" + i, Yaz(degerler[i]));
        return komut;
    }

    private object? Deger(string sql, object?[] p)
    {
        using var komut = Komut(sql, p);
        return Oku(komut.ExecuteScalar());
    }

    private static object Yaz(object? d) => d switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        DateTime t => Cevir.Metin(t),
        _ => d,
    };

    private static object? Oku(object? d) => d switch
    {
        null or DBNull => null,
        double r => (decimal)r,
        _ => d,
    };
}
