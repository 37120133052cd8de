/*
 * Holds the export settings, with defaults for scale, interpolation and frame rate.
 */
using System.Drawing;

class ExportOpts { public int Format; public bool All; public int Scale = 1; public bool Interp = true;
    public Color? Bg; public double Fps = 30; public string SpineVer = "4.1.24"; }
