/*
 * Immutable record of one display; its last four fields are optional.
 */
namespace CydaLio.Core;

public sealed record DisplayInfo(string Name, double Inches, int Width, int Height, int Hz, bool Primary, bool Internal, string Short,
    string Device = "", int X = 0, int Y = 0, string MonitorId = "");
