// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which the registry doesn't
// serve. The real library reads sensors through a ring-0 driver; this one has no driver, so its
// Computer finds no hardware. Only the surface SensorHost.cs uses is here.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Network
}

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, Energy, Noise
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IElement
{
    void Accept(IVisitor visitor);
    void Traverse(IVisitor visitor);
}

public interface IComputer : IElement
{
    IList<IHardware> Hardware { get; }
}

public interface IHardware : IElement
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public interface ISensor : IElement
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IParameter : IElement
{
}

/// <summary>Stand-in: opens no driver, so it lists no hardware.</summary>
public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() { }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hw in _hardware.ToArray())
        {
            hw.Accept(visitor);
        }
    }
}
