/*
 * Builds a read-only information page entirely in code. The constructor stacks a series of styled
 * cards into one left-aligned column and wraps it in a scroll viewer. The static helpers Card,
 * Title and Hint pull named styles from application resources, and Section and Row combine them
 * into titled paragraph blocks and key/value lines. Live values such as the app version, the OS
 * and .NET versions, the elevation state and the storage root are read once, when the view is
 * created, and copied into text. Application.Current must already hold the TiCard, TiCardTitle and
 * TiCardHint styles before construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CydaLio.Views;

/// <summary>Giới thiệu CydaLio: tính năng và điều khoản sử dụng.</summary>
public sealed class AboutView : UserControl
{
    public AboutView()
    {
        // MaxWidth caps the column at 760 units on wide windows. Left alignment keeps it from
        // centering, and the right and bottom margins leave space beside and below the last card.
        var root = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 16, 24) };

        // ── Giới thiệu ──
        var intro = Card();
        // Two-column header: an Auto column sized to the logo, and a star column that gives the
        // title and hint lines all the remaining width.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Top alignment pins the 101-unit logo to the first line of the text column when that
        // column grows taller than the image.
        var logo = new Image { Width = 101, Height = 101, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Top, Source = new BitmapImage(new Uri("pack://application:,,,/Assets/app_concept3_fluent_256.png")) };
        header.Children.Add(logo);
        var headerText = new StackPanel();
        headerText.Children.Add(new TextBlock { Text = "CydaLio", FontSize = 26, FontWeight = FontWeights.SemiBold });
        // Shows whatever CrashLog.AppVersion returns at construction time.
        headerText.Children.Add(Hint($"Phiên bản {CydaLio.Core.CrashLog.AppVersion}"));
        headerText.Children.Add(Hint("Bộ công cụ kiểm tra và xử lý máy tính Windows dành cho kỹ thuật viên."));
        // Without SetColumn the text panel would default to column 0 and overlap the logo.
        Grid.SetColumn(headerText, 1);
        header.Children.Add(headerText);
        intro.Child = header;
        root.Children.Add(intro);

        // Each string passed to Section becomes its own wrapped paragraph under the title, so
        // adding a paragraph means adding one more argument.
        root.Children.Add(Section("Giới thiệu",
            "CydaLio giúp kỹ thuật viên kiểm tra nhanh tình trạng phần cứng, đo hiệu năng, chạy các bài kiểm tra ổn định và xử lý các lỗi thường gặp của Windows, tất cả trong một ứng dụng.",
            "Các bài kiểm tra ghi nhận số liệu theo thời gian thực, xuất báo cáo văn bản và CSV khi cần, và không thay đổi hệ thống nếu người dùng không chủ động thực hiện."));

        root.Children.Add(Section("Tính năng chính",
            "Máy tính: tổng quan cấu hình, bàn phím, màn hình, loa và micro, camera, touchpad, ổ cứng (SMART), pin, USB và sạc.",
            "Hiệu năng: cảm biến nhiệt độ và quạt, đo hiệu năng CPU / RAM / GPU / SSD, ép tải VGA & VRAM, ép tải RAM.",
            "Công cụ: cài lại Windows, tạo WinPE, driver, Wi-Fi, khóa driver, bảo mật, kích hoạt, phân tích dung lượng, tinh chỉnh.",
            "Tiện ích: TiDownload (tải file và torrent), quét macro Excel.",
            "Hệ thống: nhật ký sự kiện, cập nhật và cài đặt."));

        // ── Môi trường chạy ──
        var env = Card();
        var envPanel = new StackPanel();
        envPanel.Children.Add(Title("Hệ thống đang chạy"));
        envPanel.Children.Add(Row("Windows", Environment.OSVersion.VersionString));
        envPanel.Children.Add(Row(".NET", Environment.Version.ToString()));
        envPanel.Children.Add(Row("Quyền", CydaLio.Core.Elevation.IsAdmin ? "Quản trị (Administrator)" : "Người dùng thường"));
        // TiDirs.Root is shown as given. A long path wraps inside Row's value column rather than
        // being trimmed.
        envPanel.Children.Add(Row("Thư mục lưu", CydaLio.Core.TiDirs.Root));
        env.Child = envPanel;
        root.Children.Add(env);

        // ── Điều khoản sử dụng ──
        root.Children.Add(Section("Điều khoản sử dụng",
            "Nghiêm cấm dịch ngược (decompile, disassemble), phân tích để trích xuất mã nguồn, dữ liệu, liên kết hay khóa bên trong CydaLio, kể cả khi dùng công cụ tự động hoặc trí tuệ nhân tạo; nghiêm cấm gỡ bỏ, vô hiệu hóa hay vượt qua các cơ chế bảo vệ, kiểm tra bản quyền hoặc giới hạn của phần mềm.",
            "Nghiêm cấm chỉnh sửa, đóng gói lại, gắn thêm phần mềm khác, thay đổi tên hoặc thương hiệu, hay phát hành lại CydaLio (toàn bộ hoặc một phần, miễn phí hay có thu phí) dưới bất kỳ hình thức nào khi chưa có sự đồng ý bằng văn bản của TellaRix. Chỉ tải CydaLio từ nguồn chính thức của TellaRix.",
            "Nghiêm cấm sao chép, sử dụng mã nguồn, tài liệu, hình ảnh và dữ liệu của CydaLio cho mục đích thương mại hoặc để làm sản phẩm khác khi chưa có sự đồng ý bằng văn bản của TellaRix.",
            "Khi phát hiện vi phạm các điều trên, TellaRix có quyền chấm dứt quyền sử dụng phần mềm của người vi phạm, từ chối hỗ trợ và yêu cầu xử lý theo quy định của pháp luật về sở hữu trí tuệ.",
            "CydaLio được cung cấp \"nguyên trạng\", không có bảo đảm nào, rõ ràng hay ngầm định, về việc phù hợp với một mục đích cụ thể hay không có lỗi.",
            "TellaRix không chịu trách nhiệm về bất kỳ thiệt hại nào phát sinh từ việc sử dụng hoặc không thể sử dụng phần mềm, bao gồm mất dữ liệu, hỏng phần cứng, gián đoạn công việc hoặc các thiệt hại gián tiếp khác.",
            "Các thao tác thay đổi hệ thống (cài lại Windows, xóa dữ liệu, chỉnh sửa tệp, ép tải phần cứng) do người dùng quyết định và tự chịu trách nhiệm. Hãy sao lưu dữ liệu quan trọng trước khi thực hiện.",
            "Các bài kiểm tra chỉ cung cấp số liệu tham khảo để hỗ trợ đánh giá. Kết quả không thay thế việc chẩn đoán chuyên môn hay bảo hành của nhà sản xuất.",
            "Chỉ sử dụng CydaLio trên thiết bị do bạn sở hữu hoặc được ủy quyền. Người dùng chịu trách nhiệm tuân thủ pháp luật hiện hành tại nơi sử dụng.",
            "Số liệu sử dụng ẩn danh: khi có kết nối mạng, CydaLio gửi về máy chủ của TellaRix một mã máy ngẫu nhiên (tạo trên máy, không gắn với danh tính), phiên bản CydaLio và phiên bản Windows, khi mở phần mềm và định kỳ 12 giờ một lần nếu phần mềm đang chạy. Máy chủ suy ra khu vực (quốc gia, tỉnh/thành, quận/huyện hoặc phường nếu có) từ kết nối mạng và không lưu địa chỉ IP. CydaLio không lấy vị trí GPS, không gửi tên máy, tên người dùng, số serial, tệp tin hay nội dung nào trên máy.",
            "Số liệu này chỉ dùng để thống kê số lượng và khu vực người dùng nhằm cải thiện phần mềm, không bán hay chia sẻ cho bên thứ ba. Tính năng được bật sẵn; bạn có thể tắt bất cứ lúc nào trong Cài đặt → Gửi số liệu sử dụng ẩn danh. Việc tiếp tục sử dụng CydaLio khi tính năng đang bật được xem là đồng ý với việc thu thập nêu trên.",
            "Báo lỗi / góp ý: chỉ gửi khi bạn bấm Gửi trong cửa sổ \"Gửi báo lỗi / góp ý\". Phiếu gồm nội dung và thông tin liên hệ bạn tự nhập, file bạn tự đính kèm, mã máy ngẫu nhiên (dùng để chặn gửi dồn), phiên bản CydaLio và Windows; nếu để tick \"Gửi kèm thông tin máy và nhật ký lỗi\" thì thêm hãng / model máy, CPU, RAM, độ phân giải màn hình và phần cuối nhật ký lỗi của CydaLio (xem trước được trước khi gửi). Máy chủ lưu quốc gia theo kết nối, không lưu địa chỉ IP. Phiếu chỉ dùng để sửa lỗi và cải thiện phần mềm, không chia sẻ cho bên thứ ba; file đính kèm tự xóa sau 90 ngày.",
            "TellaRix có quyền cập nhật nội dung điều khoản này. Việc tiếp tục sử dụng phần mềm sau khi cập nhật được xem là đồng ý với điều khoản mới.",
            "Mọi quyền sở hữu trí tuệ đối với CydaLio thuộc về TellaRix."));

        // ── Bản quyền ──
        var cr = Card();
        var crPanel = new StackPanel();
        crPanel.Children.Add(Title("Bản quyền"));
        crPanel.Children.Add(Hint("© 2026 TellaRix. Mọi quyền được bảo lưu."));
        crPanel.Children.Add(Hint("Thành phần bên thứ ba: WPF UI (MIT), .NET (MIT), NAudio (MIT), LibreHardwareMonitor (MPL-2.0), driver đọc cảm biến PawnIO của namazso (GPL-2.0, bộ cài chính thức có chữ ký số)."));
        cr.Child = crPanel;
        root.Children.Add(cr);

        // The scroll viewer is the view's only direct content, so the whole stack scrolls
        // vertically. The scroll bar appears only when the cards exceed the available height.
        Content = new Wpf.Ui.Controls.DynamicScrollViewer { Content = root, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Returns a card whose first child is the styled title, followed by one TextBlock per
    /// paragraph. Because of params, callers can pass any number of paragraphs; passing none yields
    /// a card holding only the title.
    /// </summary>
    private static Border Section(string title, params string[] paragraphs)
    {
        var b = Card();
        var panel = new StackPanel();
        panel.Children.Add(Title(title));
        foreach (var p in paragraphs)
        {
            // The 6-unit top margin spaces each paragraph from the title and from the previous
            // paragraph. The fixed LineHeight of 22 keeps line spacing the same however long the
            // text wraps.
            var t = new TextBlock { Text = p, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), LineHeight = 22 };
            // SetResourceReference looks the brush up by key instead of copying its current value.
            // As a result, the text colour follows any runtime swap of TextFillColorPrimaryBrush,
            // such as a theme change.
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            panel.Children.Add(t);
        }
        b.Child = panel;
        return b;
    }

    /// <summary>
    /// Builds a two-column key/value line: a fixed key column (140 units unless given) so values
    /// line up across rows, and a star column that takes the remaining width.
    /// </summary>
    internal static Grid Row(string key, string value, double keyWidth = 140)
    {
        // Uses the same 6-unit top spacing as Section paragraphs, so rows and paragraphs stack
        // evenly inside a card.
        var g = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The key uses the hint style and stays in column 0 by default. The value wraps inside the
        // star column, so a long value makes the row taller instead of wider. For example, in a
        // 600-unit-wide grid with the default keyWidth of 140, the value gets the remaining 460
        // units.
        var k = Hint(key);
        var v = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        v.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        Grid.SetColumn(v, 1);
        g.Children.Add(k);
        g.Children.Add(v);
        return g;
    }

    /// <summary>
    /// FindResource searches the application's resources and throws if the key is missing, so a
    /// missing style fails when the view is constructed. The cast assumes each key maps to a Style.
    /// </summary>
    private static Border Card() => new() { Style = (Style)Application.Current.FindResource("TiCard") };
    /// <summary>
    /// Title and Hint differ only in their style key. Each call returns a new TextBlock, since a
    /// WPF element can have only one parent.
    /// </summary>
    private static TextBlock Title(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("TiCardTitle") };
    private static TextBlock Hint(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("TiCardHint") };
}
