// Stand-in for WPF-UI: Wpf.Ui.Controls.SymbolRegular.
// Only the names this repository uses (in code, XAML, IconHelper strings, NavCatalog/ToolCatalog
// icon names). Each value is the code point of a glyph documented for the Segoe Fluent Icons font
// (Segoe MDL2 Assets shares the code points); the name in the trailing comment is the glyph's
// documented name. Where no glyph of the same meaning is documented, a close one is used.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Alert24 = 0xEA8F,               // Ringer
    ArrowCircleRight24 = 0xE72A,    // Forward
    ArrowClockwise24 = 0xE72C,      // Refresh
    ArrowDownload24 = 0xE896,       // Download
    ArrowLeft24 = 0xE72B,           // Back
    ArrowMaximize24 = 0xE92D,       // ChromeFullScreen
    ArrowMinimize24 = 0xE92C,       // ChromeBackToWindow
    ArrowSwap24 = 0xE8AB,           // Switch
    ArrowSync24 = 0xE895,           // Sync
    ArrowUpload24 = 0xE898,         // Upload
    Battery624 = 0xE856,            // Battery6
    BatteryCharge24 = 0xE83E,       // BatteryCharging9
    Board24 = 0xE9F5,               // Processing
    Bug24 = 0xEBE8,                 // Bug
    Camera24 = 0xE722,              // Camera
    Chat24 = 0xE8F2,                // ChatBubbles
    CheckmarkCircle24 = 0xE930,     // Completed
    Clock24 = 0xE823,               // Recent
    Code24 = 0xE943,                // Code
    CursorClick24 = 0xE8B0,         // Click
    DataPie24 = 0xEB05,             // PieSingle
    Delete24 = 0xE74D,              // Delete
    Desktop24 = 0xE7F4,             // TVMonitor
    DesktopMac24 = 0xE7FB,          // DeviceMonitorNoPic
    DeveloperBoard24 = 0xE950,      // Component
    DeviceDesktop24 = 0xEC4E,       // ThisPC
    DocumentEdit24 = 0xE70F,        // Edit
    DocumentPdf24 = 0xEA90,         // PDF
    ErrorCircle24 = 0xE783,         // Error
    Flash24 = 0xE945,               // LightningBolt
    FlashOn24 = 0xE945,             // LightningBolt
    FullScreenMaximize24 = 0xE740,  // FullScreen
    FullScreenMinimize24 = 0xE73F,  // BackToWindow
    Gauge24 = 0xEC4A,               // SpeedHigh
    Globe24 = 0xE774,               // Globe
    HandRight24 = 0xE815,           // Touch
    Home24 = 0xE80F,                // Home
    Info24 = 0xE946,                // Info
    Key24 = 0xE8D7,                 // Permissions
    Keyboard24 = 0xE765,            // KeyboardClassic
    Laptop24 = 0xE7F8,              // DeviceLaptopNoPic
    LineHorizontal324 = 0xE700,     // GlobalNavButton
    LockClosed24 = 0xE72E,          // Lock
    Maximize24 = 0xE922,            // ChromeMaximize
    NumberSymbol24 = 0xE8EC,        // Tag
    Pause24 = 0xE769,               // Pause
    Person24 = 0xE77B,              // Contact
    Play24 = 0xE768,                // Play
    PlugConnected20 = 0xF0B9,       // Connected
    Power24 = 0xE7E8,               // PowerButton
    Prohibited24 = 0xECE4,          // Blocked2
    PulseSquare24 = 0xE9D9,         // Diagnostic
    Ram20 = 0xE963,                 // Smartcard
    Search24 = 0xE721,              // Search
    Settings24 = 0xE713,            // Settings
    Shield24 = 0xEA18,              // Shield
    Speaker224 = 0xE767,            // Volume
    Stop24 = 0xE71A,                // Stop
    Storage24 = 0xEDA2,             // HardDrive
    Temperature24 = 0xE957,         // Sensor
    TemperatureHigh24 = 0xECAD,     // Calories (flame)
    Toolbox24 = 0xEC7A,             // DeveloperTools
    UsbPlug24 = 0xE88E,             // USB
    UsbStick24 = 0xECF0,            // WiredUSB
    VideoClip24 = 0xE714,           // Video
    Warning24 = 0xE7BA,             // Warning
    Wifi124 = 0xE701,               // Wifi
    WindowMultiple24 = 0xE923,      // ChromeRestore
    Wrench24 = 0xE90F,              // Repair
}
