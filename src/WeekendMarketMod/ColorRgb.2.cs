/*
 * Holds a colour as three float channels and prints it as a hex string, each channel passed
 * through Palette.Byte first.
 */
namespace WeekendMarketMod;

internal struct ColorRgb
{
    public float Red;
    public float Green;
    public float Blue;

    public ColorRgb(float r, float g, float b)
    {
        Red = r;
        Green = g;
        Blue = b;
    }

    public override string ToString() =>
        $"#{Palette.Byte(Red):X2}{Palette.Byte(Green):X2}{Palette.Byte(Blue):X2}";
}
