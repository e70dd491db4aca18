/*
 * Supplies the program's current date and current local time.
 */
namespace CY.Veri;

/// <summary>Programın saat kaynağı.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}
