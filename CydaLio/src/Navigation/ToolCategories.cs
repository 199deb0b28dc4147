/*
 * Builds a fixed, read-only catalogue of tools for the navigation to draw from. Each ToolInfo
 * pairs a key, text, icon name and group with flags for administrator rights and system changes,
 * plus an optional factory for its page. The main tools fall into four groups, and a separate set
 * of device tests falls into three more. Everything is static and built once when the class is
 * first used, so consumers only read the lists. A page is built only when a caller invokes a
 * tool's Create delegate, which returns a new view on each call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;

namespace CydaLio.Navigation;

/// <summary>
/// Một nhóm chức năng — hiện trên sidebar và thẻ hiển thị.
/// </summary>
public sealed record ToolGroup(string Title, WpfColor Color);

/// <summary>
/// Một chức năng — một thẻ hiển thị trên Domain Gallery và một mục trên sidebar.
///
/// <para><b>MenuKey</b>: gán mục này vào một mục menu của Navigation.</para>
///
/// <para><b>Create</b>: tạo trang của chức năng. Null khi chức năng chưa có trang.</para>
/// </summary>
public sealed record ToolInfo(
	string Key,
	string Title,
	string Description,
	string Icon,
	ToolGroup Group,
	bool NeedsAdmin = false,
	bool ChangesSystem = false,
	string? MenuKey = null,
	Func<FrameworkElement>? Create = null);

/// <summary>
/// Cùng một bộ chức năng cho cả hai nơi hiển thị: trang Domain Gallery và taskbar.
/// </summary>
public static class ToolCatalog
{
	/// <summary>
	/// Static initializers run in textual order, so these group fields must stay above Groups and
	/// Tools; if they were moved below them, every tool would capture a null Group. FromRgb gives
	/// fully opaque colors.
	/// </summary>
	public static readonly ToolGroup Setup = new("Cài đặt hệ thống", WpfColor.FromRgb(0, 120, 212));
	public static readonly ToolGroup Drivers = new("Driver & phần cứng", WpfColor.FromRgb(16, 137, 62));
	public static readonly ToolGroup Network = new("Mạng & bảo mật", WpfColor.FromRgb(202, 80, 16));
	public static readonly ToolGroup Diag = new("Chẩn đoán", WpfColor.FromRgb(135, 100, 184));

	/// <summary>
	/// Holds the same instances that the tools reference, so a tool's Group can be matched against
	/// this list by reference as well as by record value equality.
	/// </summary>
	public static IReadOnlyList<ToolGroup> Groups { get; } = [Setup, Drivers, Network, Diag];

	/// <summary>
	/// Every entry states its flags and sets MenuKey to null explicitly. All entries in Setup,
	/// Drivers and Network need administrator rights, and the Diag entries do not. ChangesSystem is
	/// true only for reinstall, WinPE, activation, OS lock and driver lock.
	/// </summary>
	public static IReadOnlyList<ToolInfo> Tools { get; } =
		[
		new("reinstall-windows", "Cài lại Windows", "Cài lại Windows trên ổ hệ thống từ file ISO.", "ArrowClockwise24", Setup, NeedsAdmin: true, ChangesSystem: true, MenuKey: null,
			Create: () => new CydaLio.Views.ReinstallView()),
		new("winpe", "Tạo phân vùng WinPE", "Tạo phân vùng WinPE từ file ISO trên ổ SSD.", "Storage24", Setup, NeedsAdmin: true, ChangesSystem: true, MenuKey: null,
			Create: () => new CydaLio.Views.WinPEView()),
		new("activate", "Kích hoạt Windows", "Kích hoạt bằng key gốc OEM lưu trong BIOS.", "Key24", Setup, NeedsAdmin: true, ChangesSystem: true, MenuKey: null,
			Create: () => new CydaLio.Views.ActivationView()),
		new("os-lock", "Khóa hệ điều hành", "Tự dò phiên bản Windows hiện tại (ví dụ 21H2) và khóa máy ở bản đó, không cho nâng cấp lên bản tính năng mới. Có nút mở khóa.", "LockClosed24", Setup, NeedsAdmin: true, ChangesSystem: true, MenuKey: null,
			Create: () => new CydaLio.Views.OsLockView()),
		new("drivers", "Driver", "Sao lưu và cài lại driver.", "DeveloperBoard24", Drivers, NeedsAdmin: true, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.DriverView()),
		new("wifi", "WiFi", "Xuất/nhập cấu hình WiFi, sửa driver WiFi.", "Wifi124", Drivers, NeedsAdmin: true, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.WifiView()),
		new("driver-lock", "Khóa driver", "Giữ phiên bản driver, chặn Windows tự cập nhật driver.", "LockClosed24", Drivers, NeedsAdmin: true, ChangesSystem: true, MenuKey: null,
			Create: () => new CydaLio.Views.DriverLockView()),
		new("net-block", "Chặn Internet ứng dụng", "Chặn ứng dụng truy cập Internet bằng Windows Firewall. Có thể ngừng chặn tạm thời hoặc xóa khỏi danh sách.", "Globe24", Network, NeedsAdmin: true, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.NetBlockView()),
		new("hosts", "Host Editor", "Sửa file hosts của Windows.", "DocumentEdit24", Network, NeedsAdmin: true, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.HostsView()),
		new("app-block", "App Block", "Chặn ứng dụng không cho mở theo tên file .exe. Có thể ngừng chặn tạm thời hoặc xóa khỏi danh sách.", "Prohibited24", Network, NeedsAdmin: true, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.AppBlockView()),
		new("disk-usage", "Phân tích dung lượng", "Xem thư mục nào chiếm nhiều dung lượng, bấm đúp để đi sâu.", "DataPie24", Diag, NeedsAdmin: false, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.DiskUsageView()),
		new("crash-log", "Nhật ký sự cố", "Lỗi, màn hình xanh, tắt máy đột ngột, ứng dụng crash: sự kiện gần đây trong nhật ký Windows.", "ErrorCircle24", Diag, NeedsAdmin: false, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.EventLogView()),
		new("sensors-tool", "Cảm biến phần cứng", "Nhiệt độ, quạt, điện áp, tải, xung nhịp theo thời gian thực.", "Temperature24", Diag, NeedsAdmin: false, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.SensorsView()),
		new("simulator", "Giả lập người dùng", "Mô phỏng người dùng: xem video, gõ Word/Excel, chơi game, ép tải CPU/RAM/VGA.", "Person24", Diag, NeedsAdmin: false, ChangesSystem: false, MenuKey: null,
			Create: () => new CydaLio.Views.SimulatorView()),
		];

	// ---- Thiết bị đầu vào & cổng ----

	public static readonly ToolGroup Input = new("Nhập liệu", WpfColor.FromRgb(0, 120, 212));
	/// <summary>
	/// Input, AV and Ports reuse the RGB values of Setup, Diag and Drivers, but their titles
	/// differ, so the records are not equal to those groups.
	/// </summary>
	public static readonly ToolGroup AV = new("Hiển thị & âm thanh", WpfColor.FromRgb(135, 100, 184));
	public static readonly ToolGroup Ports = new("Cổng kết nối", WpfColor.FromRgb(16, 137, 62));

	/// <summary>
	/// Follows Input, AV and Ports in the text, so those fields are already set when this list is
	/// built; reordering would put nulls into it.
	/// </summary>
	public static IReadOnlyList<ToolGroup> DeviceGroups { get; } = [Input, AV, Ports];

	/// <summary>
	/// Device tests rely on the constructor defaults: no administrator rights, no system changes,
	/// no menu key and no Create factory, so none of them yields a page through this catalogue.
	/// </summary>
	public static IReadOnlyList<ToolInfo> DeviceTests { get; } =
		[
		new("keyboard", "Bàn phím", "Bấm từng phím để tìm phím liệt, phím dính.", "Keyboard24", Input),
		new("touchpad", "Touchpad", "Kiểm tra di chuột, nhấn trái/phải và cử chỉ nhiều ngón.", "CursorClick24", Input),
		new("touch", "Màn hình cảm ứng", "Vẽ lên màn hình để tìm vùng cảm ứng không nhận.", "HandRight24", Input),
		new("screen", "Màn hình", "Kiểm tra điểm chết, hở sáng và độ đều màu.", "Desktop24", AV),
		new("speaker", "Loa & Piano", "Phát âm thanh trái/phải và chơi thử piano.", "Speaker224", AV),
		new("cam-mic", "Camera & Micro", "Xem hình camera và mức thu âm của micro.", "Camera24", AV),
		new("usb-charge", "USB sạc", "Kiểm tra từng cổng USB và dòng sạc.", "UsbPlug24", Ports),
		];
}
