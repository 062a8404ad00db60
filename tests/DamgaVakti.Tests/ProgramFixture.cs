using System.IO;
using CY.Arayuz;
using DamgaVakti;

namespace DamgaVakti.Tests;

/// <summary>
/// The program as Baslat builds it, minus WPF: the sector, its behaviours, a database with the owner
/// logged in and the demo loaded. Tests that change data run through GeriAlarak so the next test sees
/// the demo as loaded.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    private readonly string klasor = Path.Combine(Path.GetTempPath(), "dv-test-" + Guid.NewGuid().ToString("N"));

    public ProgramFixture()
    {
        Directory.CreateDirectory(klasor);
        Sektor = new DamgaVaktiSektoru();
        App = TestKosucu.Hazirla(Sektor, Path.Combine(klasor, "dv.db"));
        Sahip = App.Kimlik.Kullanici!;
        Gezgin.Uygulama = App;
        DisaAktar.Klasor = Path.Combine(klasor, "disa");
        App.Bildirim += (tur, mesaj) => Bildirimler.Add((tur, mesaj));
        Ileti.Acici = hedef => { Acilanlar.Add(hedef); return true; };
    }

    public DamgaVaktiSektoru Sektor { get; }
    public Uygulama App { get; }
    public Kayit Sahip { get; }
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = [];
    public List<string> Acilanlar { get; } = [];

    /// <summary>Runs the test body and undoes its changes (also its login), whatever it returns.</summary>
    public void GeriAlarak(Action<Uygulama> govde)
    {
        Bildirimler.Clear();
        Acilanlar.Clear();
        try
        {
            App.Db.Islem(() =>
            {
                govde(App);
                throw new GeriAl();
            });
        }
        catch (GeriAl)
        {
        }
        finally
        {
            App.Kimlik.OturumAc(Sahip);
        }
    }

    public void Dispose()
    {
        App.Dispose();
        Directory.Delete(klasor, true);
    }

    private sealed class GeriAl : Exception;
}

[CollectionDefinition("program")]
public sealed class ProgramKoleksiyonu : ICollectionFixture<ProgramFixture>;
