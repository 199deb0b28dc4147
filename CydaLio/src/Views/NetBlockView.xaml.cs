using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Chặn Internet theo từng ứng dụng. Quy trình: anh dán đường dẫn (hoặc chọn file) → bấm Chặn →
/// cấp quyền Admin ở lệnh UAC hiện lên → danh sách bên dưới liệt kê những ứng dụng đang bị chặn.
/// Nhiều file chọn cùng lúc được gộp lại trong một lần cấp quyền.
/// </summary>
public partial class NetBlockView
{
    private readonly List<Row> _rows = new();

    public NetBlockView()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private bool AllowOthers => AllowOthersBox.IsChecked == true;

    private void Refresh()
    {
        // Both are cleared together so _rows always matches the checkboxes on screen.
        RulesHost.Children.Clear();
        _rows.Clear();

        IReadOnlyList<NetRule> rules;
        try { rules = NetBlock.ListRules(); }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc danh sách Chặn Internet");
            StatusText.Text = "Không đọc được danh sách chặn: " + ex.Message;
            // On a read failure the list shows as empty, and the error stays in StatusText because
            // nothing below overwrites it.
            rules = Array.Empty<NetRule>();
        }

        var owned = rules.Count(r => r.Owned);
        var active = rules.Count(r => !r.Paused);
        CountText.Text = rules.Count == 0
            ? "Chưa chặn ứng dụng nào"
            : $"{rules.Count} ứng dụng đang bị chặn Internet ({owned} do CydaLio, đang chặn {active})";

        if (rules.Count == 0)
        {
            RulesHost.Children.Add(new TextBlock
            {
                Text = "Bấm Chọn file hoặc dán đường dẫn ở trên để bắt đầu.",
                Margin = new Thickness(16),
                Opacity = 0.7
            });
        }
        else
        {
            foreach (var rule in rules)
                RulesHost.Children.Add(MakeRow(rule));
        }
        UpdateButtons();
    }

    // ---------- Dòng trong danh sách ----------

    private FrameworkElement MakeRow(NetRule rule)
    {
        // True when this row can be acted on. CydaLio rules always can; other rules only while the
        // allow-others box is ticked. Only these rows get a checkbox and enter _rows, so bulk
        // actions never reach view-only rules.
        var editable = rule.Owned || AllowOthers;  // dòng của CydaLio luôn được thao tác

        var grid = new Grid { Margin = new Thickness(16, 10, 16, 10) };
        // The columns are checkbox, name and path (star width), badges, inbound button, toggle and
        // remove. Auto columns with no child collapse to zero.
        for (var i = 0; i < 6; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });

        if (editable)
        {
            var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            box.Checked += (_, _) => UpdateButtons();
            box.Unchecked += (_, _) => UpdateButtons();
            _rows.Add(new Row(box, rule));
            grid.Children.Add(box);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Opacity = rule.Paused ? 0.6 : 1 };
        text.Children.Add(new TextBlock
        {
            Text = rule.Paused ? Path.GetFileName(rule.Path) + "  (đang ngừng chặn)" : Path.GetFileName(rule.Path),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        });
        var pathText = new TextBlock
        {
            Text = rule.Path,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // A resource reference keeps the secondary text colour in step with theme changes.
        pathText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        text.Children.Add(pathText);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        if (rule.Outbound) badges.Children.Add(Badge("Chặn ra"));
        if (rule.Inbound) badges.Children.Add(Badge("Chặn vào"));
        if (!rule.Owned) badges.Children.Add(Badge(editable ? "Luật khác" : "Luật khác (chỉ xem)"));
        Grid.SetColumn(badges, 2);
        grid.Children.Add(badges);

        if (editable)
        {
            if (rule.Owned && !rule.Inbound)
            {
                var inBtn = new Wpf.Ui.Controls.Button
                {
                    Content = "Chặn vào",
                    Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowCircleRight24 },
                    Margin = new Thickness(12, 0, 0, 0)
                };
                inBtn.Click += async (_, _) => await Run("add-in", inbound: false, others: false, rule.Path);
                Grid.SetColumn(inBtn, 3);
                grid.Children.Add(inBtn);
            }

            var toggleBtn = new Wpf.Ui.Controls.Button
            {
                Content = rule.Paused ? "Chặn" : "Ngừng chặn",
                Icon = new Wpf.Ui.Controls.SymbolIcon
                {
                    Symbol = rule.Paused ? Wpf.Ui.Controls.SymbolRegular.Play24 : Wpf.Ui.Controls.SymbolRegular.Pause24
                },
                Margin = new Thickness(12, 0, 8, 0)
            };
            // rule.Paused is captured when the row is built. This stays correct because every
            // action rebuilds all rows.
            toggleBtn.Click += async (_, _) =>
                await Run(rule.Paused ? "resume" : "pause", inbound: false, others: !rule.Owned, rule.Path);
            Grid.SetColumn(toggleBtn, 4);
            grid.Children.Add(toggleBtn);

            var removeBtn = new Wpf.Ui.Controls.Button
            {
                Content = "Xóa",
                Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Delete24 }
            };
            removeBtn.Click += async (_, _) => await Run("unblock", inbound: false, others: !rule.Owned, rule.Path);
            Grid.SetColumn(removeBtn, 5);
            grid.Children.Add(removeBtn);
        }

        return new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = (Brush)FindResource("CardStrokeColorDefaultBrush"),
            Child = grid
        };
    }

    private Border Badge(string text) => new()
    {
        Style = (Style)FindResource("TiBadgeWarn"),
        Child = new TextBlock { Text = text },
        Margin = new Thickness(6, 0, 0, 0)
    };

    private void UpdateButtons()
    {
        var selected = _rows.Count(r => r.Box.IsChecked == true);
        RemoveSelectedButton.IsEnabled = selected > 0;
        RemoveSelectedButton.Content = selected > 0 ? $"Xóa đã chọn ({selected})" : "Xóa đã chọn";
        // The label flips only when every selectable row is ticked. With no rows it stays "Chọn
        // tất cả" and the button is disabled.
        SelectAllButton.Content = _rows.Count > 0 && selected == _rows.Count ? "Bỏ chọn tất cả" : "Chọn tất cả";
        SelectAllButton.IsEnabled = _rows.Count > 0;

        // Cái nút đổi trạng thái nói rõ nó sẽ đổi những gì, để anh không phải đoán
        var chosen = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule).ToList();
        // This counts selected rules that are paused, which the button would resume. The next line
        // counts the rest, which it would pause. For example, 2 paused and 3 active gives "Đổi
        // trạng thái đã chọn (5)".
        var pausedCount = chosen.Count(r => r.Paused);
        var activeCount = chosen.Count - pausedCount;
        ToggleSelectedButton.IsEnabled = chosen.Count > 0;
        if (chosen.Count == 0 || pausedCount == 0)
        {
            ToggleSelectedButton.Content = chosen.Count == 0 ? "Ngừng chặn đã chọn" : $"Ngừng chặn đã chọn ({activeCount})";
            ToggleSelectedButton.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Pause24 };
        }
        else if (activeCount == 0)
        {
            ToggleSelectedButton.Content = $"Chặn đã chọn ({pausedCount})";
            ToggleSelectedButton.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Play24 };
        }
        else
        {
            ToggleSelectedButton.Content = $"Đổi trạng thái đã chọn ({chosen.Count})";
            ToggleSelectedButton.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowSwap24 };
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // If every row is ticked this unticks all, otherwise it ticks all. Each change fires
        // UpdateButtons through the checkbox handlers.
        var all = _rows.All(r => r.Box.IsChecked == true);
        foreach (var row in _rows)
            row.Box.IsChecked = !all;
    }

    private async void ToggleSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule).ToList();
        // Mỗi lần cấp quyền chỉ đổi được một loại trạng thái, nên tách làm hai lần: ngừng chặn trước, chặn lại sau
        await RunSplit("pause", selected.Where(r => !r.Paused).ToList());
        await RunSplit("resume", selected.Where(r => r.Paused).ToList());
    }

    private async void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule).ToList();
        await RunSplit("unblock", selected);
    }

    /// <summary>
    /// Chạy thao tác cho cả luật của CydaLio lẫn luật của Windows/phần mềm khác: chúng được tách
    /// sang hai lần gọi quyền Admin để luôn rõ là đang sửa cái nào.
    /// </summary>
    private async Task RunSplit(string op, List<NetRule> rules)
    {
        if (rules.Count == 0) return;
        var own = rules.Where(r => r.Owned).Select(r => r.Path).ToArray();
        var others = rules.Where(r => !r.Owned).Select(r => r.Path).ToArray();
        // Own rules go first without a prompt. Other rules follow in their own elevated call, and
        // that call asks for confirmation.
        if (own.Length > 0) await Run(op, inbound: false, others: false, own);
        if (others.Length > 0) await Run(op, inbound: false, others: true, others);
    }

    private async Task Run(string op, bool inbound, bool others, params string[] paths)
    {
        // Declining returns before any UAC prompt, and the status and list stay unchanged.
        if (others && !ConfirmOthers()) return;

        StatusText.Text = "Chờ anh xác nhận quyền Admin...";
        // The elevated arguments are the op, then "1" or "0" for inbound, then the paths. For
        // example, blocking two files with inbound ticked sends ["block", "1", "C:\\a.exe",
        // "C:\\b.exe"].
        var result = await Elevation.RunAsync(others ? "net-block-other" : "net-block",
            new[] { op, inbound ? "1" : "0" }.Concat(paths).ToArray());
        StatusText.Text = result.Message;
        // The list refreshes whatever the result, so selections are cleared after every action.
        Refresh();
    }

    private bool ConfirmOthers() => MessageBox.Show(
        Window.GetWindow(this),
        "Thao tác này sửa luật tường lửa do Windows hoặc phần mềm khác tạo. Sửa nhầm có thể làm mất Internet hoặc làm phần mềm đó lỗi. Anh có chắc muốn tiếp tục?",
        "Xác nhận sửa luật khác",
        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void AllowOthers_Changed(object sender, RoutedEventArgs e)
    {
        // Bật mà không hỏi vẫn ổn (mỗi thao tác sau đó đều hỏi lại), nhưng hỏi một câu để anh thấy rõ
        if (AllowOthersBox.IsChecked == true &&
            MessageBox.Show(Window.GetWindow(this),
                "Bật chế độ này cho phép sửa hoặc xóa luật tường lửa do Windows và phần mềm khác tạo. Mỗi thao tác vẫn sẽ hỏi xác nhận lại. Anh có muốn bật không?",
                "Bật sửa luật khác", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // Unticking raises Unchecked, which re-enters this handler and refreshes from there.
            // Returning here avoids a second refresh.
            AllowOthersBox.IsChecked = false;
            return;
        }
        // Rows must be rebuilt because the allow-others setting decides which rows get checkboxes
        // and action buttons.
        Refresh();
    }

    // ---------- Nhập đường dẫn ----------

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn file để chặn Internet",
            Filter = "Ứng dụng hoặc lối tắt (*.exe;*.lnk)|*.exe;*.lnk|Ứng dụng (*.exe)|*.exe",
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        // Unreadable picks are dropped, and duplicates are removed ignoring case. For example, a
        // shortcut and the exe it points to count once.
        var paths = dialog.FileNames.Select(ToExePath).Where(p => p != null).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0)
        {
            StatusText.Text = "Không đọc được file .exe từ lựa chọn của anh.";
            return;
        }
        await Run("block", InboundBox.IsChecked == true, others: false, paths);
    }

    private async void BlockByPath_Click(object sender, RoutedEventArgs e) => await BlockFromInput();

    private async void PathBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Return) return;
        // Marking the key handled stops Enter from also reaching other handlers.
        e.Handled = true;
        await BlockFromInput();
    }

    private async Task BlockFromInput()
    {
        var path = ToExePath(PathBox.Text);
        if (path == null)
        {
            StatusText.Text = "Nhập đường dẫn file .exe hoặc lối tắt .lnk. Ví dụ: C:\\Games\\game.exe";
            return;
        }
        await Run("block", InboundBox.IsChecked == true, others: false, path);
        // The box is cleared after the attempt whether or not the block succeeded.
        PathBox.Text = "";
    }

    /// <summary>
    /// Chuẩn hóa đường dẫn: bỏ dấu ngoặc kép khi anh chép đường dẫn từ Explorer, và đổi lối tắt .lnk
    /// sang file .exe đích, vì chặn thẳng file .lnk trong tường lửa sẽ không có tác dụng gì.
    /// </summary>
    private static string? ToExePath(string input)
    {
        // The trims run as outer spaces, then quotes, then spaces that were inside the quotes. For
        // example, ` "C:\a.exe " ` becomes `C:\a.exe`.
        var path = input.Trim().Trim('"').Trim();
        if (path.Length == 0) return null;

        // Lối tắt: chặn file .lnk không chặn được ứng dụng nào cả. Đọc đích của nó rồi
        // chặn thẳng file .exe đó, để anh không cần nhấp chuột phải → Thuộc tính để lấy đường dẫn.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            path = ResolveShortcut(path) ?? string.Empty;

        // Only .exe paths pass. A shortcut whose target is a folder or a document yields null.
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>Đọc đường dẫn .exe mà một lối tắt .lnk trỏ tới, qua WScript.Shell. Không đọc được thì trả về null.</summary>
    private static string? ResolveShortcut(string lnkPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return null;
            // dynamic late-binds the COM object, so no interop assembly is needed.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(lnkPath);
            string target = link.TargetPath;
            // The target is trimmed so the .exe suffix check in ToExePath is not defeated by stray
            // whitespace.
            return string.IsNullOrWhiteSpace(target) ? null : target.Trim();
        }
        catch (Exception ex)
        {
            // Failures are logged and turned into null so a bad shortcut is reported as unreadable
            // instead of throwing.
            CrashLog.Write(ex, "Đọc đích của lối tắt");
            return null;
        }
    }

    private sealed record Row(CheckBox Box, NetRule Rule);
}
