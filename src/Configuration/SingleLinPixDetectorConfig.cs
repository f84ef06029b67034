/*
 * Holds one detector's settings as read from JSON. Each level defaults to 2048, the midpoint of
 * the 12-bit range.
 */
namespace LINPixCtrlMulti.Configuration;

public class SingleLinPixDetectorConfig
{
    public bool PhotoCathode = false;
    public string Description = "LINPix B431-A234";
    public ushort HighVoltage = 2048;
    public ushort ZeroCross = 2048;
    public ushort Threshold = 2048;
    public string Label = "";
}
