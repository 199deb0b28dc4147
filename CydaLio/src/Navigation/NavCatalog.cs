/*
 * Defines the fixed navigation tree: titled groups of NavItem entries, an empty footer list, and a
 * hidden list of entries that sit in no group. Each entry pairs a key, a Vietnamese title, an icon
 * name, a factory lambda and a description. A view is constructed only when its lambda is invoked,
 * not when the catalog is built. Icon names are SymbolRegular names, except "vector:gpu-card",
 * which IconHelper.Create draws as a path outline; an unknown symbol name falls back to the
 * default symbol.
 */
#nullable enable
using System.Collections.Generic;
using System.Windows;
using CydaLio.Views;

namespace CydaLio.Navigation;

public static class NavCatalog
{
    /// <summary>
    /// Equals the key of the first entry in the first group. It is a plain string with no
    /// compile-time link to that entry, so renaming the "overview" key means changing this constant
    /// as well.
    /// </summary>
    public const string StartKey = "overview";

    private static NavItem Todo(string key, string title, string icon, string description)
        => new(key, title, icon, () => new PlaceholderView(title, icon, null), description);

    /// <summary>
    /// Built once when the type is first used. The NavItem records and their lambdas are created
    /// then, but no view exists until Create is called. Groups and items keep the order written
    /// here. Keys are plain strings, and nothing here checks that they are unique across Groups,
    /// Footer and Hidden. The "vector:" prefix on the GPU stress icon selects the path branch in
    /// IconHelper.Create rather than a font symbol.
    /// </summary>
    public static IReadOnlyList<NavGroup> Groups { get; } = new[]
    {
        new NavGroup("Máy tính", new[]
        {
            new NavItem("overview", "Tổng quan", "Home24", () => new OverviewView(),
                "Cấu hình chính của máy: hãng, model, service tag, CPU, RAM, ổ đĩa, màn hình."),
            new NavItem("keyboard", "Bàn phím", "Keyboard24", () => new KeyboardTestView(),
                "Bấm lần lượt từng phím: phím sáng xanh là tốt. Phát hiện phím liệt, phím dính và phím chập (1 lần bấm ra 2 lần)."),
            new NavItem("screen", "Màn hình", "Desktop24", () => new ScreenTestView(),
                "Kiểm tra điểm chết, hở sáng, độ đều màu, bóng mờ và cảm ứng (nếu có)."),
            new NavItem("speaker-mic", "Loa / Micro", "Speaker224", () => new SpeakerMicView(),
                "Phát âm thanh trái/phải, chơi thử piano và thu thử micro."),
            new NavItem("cam-mic", "Camera / Micro", "Camera24", () => new CamMicView(),
                "Xem hình camera và thu thử micro (ghi 5 giây rồi phát lại)."),
            new NavItem("touchpad", "Touchpad", "CursorClick24", () => new TouchpadView(),
                "Đọc vị trí ngón tay trên Precision Touchpad, test click, nhấp đúp, cuộn và cử chỉ 2-4 ngón."),
            new NavItem("disk-health", "Ổ cứng", "Storage24", () => new DiskHealthView(),
                "Đọc SMART: sức khỏe, nhiệt độ, giờ chạy, dữ liệu đã ghi, cảnh báo lỗi."),
            new NavItem("battery", "Pin", "Battery624", () => new BatteryView(),
                "Dung lượng thiết kế, dung lượng thực, số lần sạc và độ chai pin."),
            new NavItem("usb-charge", "USB / Sạc", "UsbPlug24", () => new UsbChargeView(true),
                "Xem thiết bị USB cắm/rút, loại cổng và tốc độ thực tế. Đo công suất sạc ước tính."),
        }),

        new NavGroup("Hiệu năng", new[]
        {
            new NavItem("gpu-stress", "Stress GPU", "vector:gpu-card", () => new GpuStressView(),
                "Cho GPU chạy tải nặng để kiểm tra nhiệt và độ ổn định."),
            new NavItem("stress-ram", "Stress RAM", "DeveloperBoard24", () => new StressRamView(),
                "Kiểm tra độ ổn định và lỗi bộ nhớ RAM khi tải nặng, tùy chọn mức tải theo %."),
            new NavItem("stress-cpu", "Stress CPU", "Board24", () => new StressCpuView(),
                "Kiểm tra độ ổn định và phát hiện lỗi tính toán CPU khi tải nặng, từng nhân và nhiệt độ."),
            new NavItem("perf", "Chạy ổn định", "PulseSquare24", () => new PerfView(),
                "Chạy tải CPU, RAM, GPU lâu dài để kiểm tra độ ổn định, chia thành các đoạn ngẫu nhiên, không đo điểm."),
        }),

        new NavGroup("Tiện ích", new[]
        {
            new NavItem("tidownload", "TiDownload", "ArrowDownload24", () => new DownloadView(),
                "Tải file và torrent, lưu vào <ổ>\\CydaLio\\Download."),
            new NavItem("excel-macro", "Quét Macro Excel", "Bug24", () => new ExcelMacroView(),
                "Quét file Excel (.xls, .xlsm, .xlam) có macro và xóa macro. Luôn sao lưu file gốc trước."),
        }),

        new NavGroup("Công cụ", new[]
        {
            new NavItem("tools", "Công cụ", "Toolbox24", () => new ToolsView(),
                "Cài đặt Windows, driver, mạng, bảo mật và chẩn đoán. Công cụ có nhãn Admin sẽ hỏi quyền khi bấm."),
        }),

        new NavGroup("Hệ thống", new[]
        {
            new NavItem("security", "Bảo mật", "Shield24", () => new SecurityView(),
                "Trạng thái Defender, Firewall, BitLocker, Secure Boot."),
            new NavItem("tweaks", "Tinh chỉnh", "Wrench24", () => new TweaksView(),
                "Các tinh chỉnh Windows thường dùng."),
        }),
    };

    /// <summary>
    /// Array.Empty returns a shared cached instance, so an empty footer allocates nothing. Callers
    /// see a list with Count 0, never null.
    /// </summary>
    public static IReadOnlyList<NavItem> Footer { get; } = System.Array.Empty<NavItem>();

    /// <summary>
    /// These entries have the same NavItem shape as grouped ones but appear in neither Groups nor
    /// Footer, so code that walks only Groups will not list them. Their keys still have to differ
    /// from every grouped key to avoid ambiguity.
    /// </summary>
    public static IReadOnlyList<NavItem> Hidden { get; } = new[]
    {
        new NavItem("hardware", "Chi tiết phần cứng", "DeveloperBoard24", () => new HardwareDetailView(),
            "Toàn bộ thông tin máy theo nhóm. Gõ để tìm nhanh, bấm vào một dòng để sao chép giá trị."),
        new NavItem("update", "Cập nhật", "ArrowSync24", () => new UpdateView(),
            "Kiểm tra và cài phiên bản CydaLio mới."),
        new NavItem("settings", "Cài đặt", "Settings24", () => new SettingsView(),
            "Giao diện, thư mục lưu file."),
        new NavItem("about", "Thông tin phần mềm", "Info24", () => new AboutView(),
            "Giới thiệu CydaLio, tính năng, thông tin hệ thống và bản quyền."),
    };
}
