/*
 * Holds an RGB colour as three floats and prints it as a "#RRGGBB" string, each channel converted
 * by Palette.Byte.
 */
namespace WeekendMarketMod;

/// <summary>A plain RGB colour that prints as a hex code.</summary>
public struct ColorRgb
{
    public float R;
    public float G;
    public float B;

    public ColorRgb(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    public override string ToString()
        => $"#{Palette.Byte(R):X2}{Palette.Byte(G):X2}{Palette.Byte(B):X2}";
}
