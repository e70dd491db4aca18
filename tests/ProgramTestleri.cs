using CY.Veri;
using Xunit;

namespace SeffafKoop.Tests;

/// <summary>Programın kendi testleri (SfkTestler, d.Test ile kayıtlı): her biri demo veritabanının bir kopyasında.</summary>
public class ProgramTestleri
{
    public static TheoryData<string> Adlar()
    {
        var d = new Davranis();
        new SeffafKoopSektoru().Davranislar(d);
        return new TheoryData<string>(d.Testler.Select(t => t.Ad));
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void Gecer(string ad)
    {
        var app = Kurulum.Demolu();
        app.Davranis.Testler.Single(t => t.Ad == ad).Govde(app);
    }
}
