/*
 * Lets the user block programs by executable file name. The page lists the current rules and adds
 * new ones from a file picker or a typed path. Rules can be paused, resumed or removed one at a
 * time or by checkbox selection. Every change goes through Run, which passes an operation word and
 * the names to Elevation.RunAsync under "app-block", shows the returned message, then rebuilds the
 * list with Refresh. Refresh refills _rows each time, and the selection buttons read only _rows.
 * Inputs are reduced by ToExeName to a bare .exe file name, and .lnk shortcuts are resolved to
 * their target first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using CydaLio.Core;
using Wpf.Ui.Controls;

namespace CydaLio.Views;

/// Chặn ứng dụng cụ thể chạy. Danh sách là nền dùng chung (AppBlock.ListRules).
public partial class AppBlockView : UserControl
{
    /// <summary>
    /// Pairs each row's checkbox with the rule it was built from, so the selection handlers read
    /// the rule's name and paused state directly.
    /// </summary>
    private sealed record Row(CheckBox Box, BlockRule Rule);
    private readonly List<Row> _rows = new();

    public AppBlockView()
    {
        InitializeComponent();
        // Reads the list on every load rather than once in the constructor, so returning to the
        // page shows current rules.
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // Both are cleared together because _rows must match the rows in RulesHost, or the
        // selection counts would include discarded checkboxes.
        RulesHost.Children.Clear();
        _rows.Clear();

        IReadOnlyList<BlockRule> rules;
        try { rules = AppBlock.ListRules(); }
        catch (Exception ex)
        {
            // A failed read is logged and shown, then treated as an empty list, so the page still
            // renders the hint row with the selection buttons disabled.
            CrashLog.Write(ex, "Đọc danh sách App Block");
            StatusText.Text = $"Không đọc được danh sách chặn: {ex.Message}";
            rules = System.Array.Empty<BlockRule>();
        }

        // Example: three rules with one paused report three in the list and two being blocked.
        int active = rules.Count(r => !r.Paused);
        CountText.Text = rules.Count == 0
            ? "Chưa chặn ứng dụng nào"
            : $"{rules.Count} ứng dụng trong danh sách, đang chặn {active}";

        if (rules.Count == 0)
        {
            RulesHost.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Bấm Chọn file hoặc nhập đường dẫn ở trên để bắt đầu.",
                Margin = new Thickness(16), Opacity = 0.7,
            });
        }
        else
        {
            foreach (var rule in rules) RulesHost.Children.Add(MakeRow(rule));
        }

        UpdateButtons();
    }

    private FrameworkElement MakeRow(BlockRule rule)
    {
        var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        box.Checked += (_, _) => UpdateButtons();
        box.Unchecked += (_, _) => UpdateButtons();
        _rows.Add(new Row(box, rule));

        var grid = new Grid { Margin = new Thickness(16, 10, 16, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(box);

        var name = new System.Windows.Controls.TextBlock
        {
            Text = rule.Paused ? $"{rule.Name}  (đang ngừng chặn)" : rule.Name,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = rule.Paused ? 0.6 : 1,
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var toggle = new Wpf.Ui.Controls.Button
        {
            Content = rule.Paused ? "Chặn" : "Ngừng chặn",
            Icon = new SymbolIcon { Symbol = rule.Paused ? SymbolRegular.Play24 : SymbolRegular.Pause24 },
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The operation is fixed from rule.Paused when the row is built; this stays correct
        // because every Run ends in Refresh, which rebuilds the row with its new state.
        toggle.Click += async (_, _) => await Run(rule.Paused ? "resume" : "pause", rule.Name);
        Grid.SetColumn(toggle, 2);
        grid.Children.Add(toggle);

        var remove = new Wpf.Ui.Controls.Button { Content = "Xóa", Icon = new SymbolIcon { Symbol = SymbolRegular.Delete24 } };
        remove.Click += async (_, _) => await Run("unblock", rule.Name);
        Grid.SetColumn(remove, 3);
        grid.Children.Add(remove);

        return new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = (System.Windows.Media.Brush)FindResource("CardStrokeColorDefaultBrush"),
            Child = grid,
        };
    }

    private void UpdateButtons()
    {
        var chosen = _rows.Count(r => r.Box.IsChecked == true);
        RemoveSelectedButton.IsEnabled = chosen > 0;
        RemoveSelectedButton.Content = chosen > 0 ? $"Xóa đã chọn ({chosen})" : "Xóa đã chọn";
        // The label switches to deselect only when every row is checked; with no rows the button
        // is disabled.
        SelectAllButton.Content = _rows.Count > 0 && chosen == _rows.Count ? "Bỏ chọn tất cả" : "Chọn tất cả";
        SelectAllButton.IsEnabled = _rows.Count > 0;

        // Đổi trạng thái các mục đã chọn: đang chặn thì ngừng chặn, đang ngừng thì chặn lại — hoặc cả hai
        var chosenRules = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule).ToList();
        // paused counts checked rules that will be resumed and willRun those that will be paused;
        // e.g. two active and one paused chosen gives the swap label with count 3.
        int paused = chosenRules.Count(r => r.Paused);
        int willRun = chosenRules.Count - paused;
        ToggleSelectedButton.IsEnabled = chosenRules.Count > 0;
        if (chosenRules.Count == 0)
        {
            ToggleSelectedButton.Content = "Ngừng chặn đã chọn";
            ToggleSelectedButton.Icon = new SymbolIcon { Symbol = SymbolRegular.Pause24 };
        }
        else if (paused == 0)
        {
            ToggleSelectedButton.Content = $"Ngừng chặn đã chọn ({willRun})";
            ToggleSelectedButton.Icon = new SymbolIcon { Symbol = SymbolRegular.Pause24 };
        }
        else if (willRun == 0)
        {
            ToggleSelectedButton.Content = $"Chặn đã chọn ({paused})";
            ToggleSelectedButton.Icon = new SymbolIcon { Symbol = SymbolRegular.Play24 };
        }
        else
        {
            ToggleSelectedButton.Content = $"Đổi trạng thái đã chọn ({chosenRules.Count})";
            ToggleSelectedButton.Icon = new SymbolIcon { Symbol = SymbolRegular.ArrowSwap24 };
        }
    }

    private async void ToggleSelected_Click(object sender, RoutedEventArgs e)
    {
        var rules = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule).ToList();
        string[] toPause = rules.Where(r => !r.Paused).Select(r => r.Name).ToArray();
        string[] toResume = rules.Where(r => r.Paused).Select(r => r.Name).ToArray();
        // Active and paused selections go out as two separate elevated calls, pause first. The
        // first Run's Refresh clears the checkboxes, but both name arrays were taken beforehand,
        // so the second call still has its list.
        if (toPause.Length > 0) await Run("pause", toPause);
        if (toResume.Length > 0) await Run("resume", toResume);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // If every row is checked this unchecks all, otherwise it checks all; each assignment
        // raises Checked or Unchecked and so re-runs UpdateButtons.
        bool allChosen = _rows.Count > 0 && _rows.All(r => r.Box.IsChecked == true);
        foreach (var row in _rows) row.Box.IsChecked = !allChosen;
    }

    private async void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        var names = _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Rule.Name).ToArray();
        if (names.Length == 0) return;
        await Run("unblock", names);
    }

    private async Task Run(string op, params string[] names)
    {
        StatusText.Text = "Chờ anh xác nhận quyền Admin...";
        // The arguments are the operation followed by the names, e.g. "unblock", "a.exe", "b.exe".
        var r = await Elevation.RunAsync("app-block", new[] { op }.Concat(names).ToArray());
        StatusText.Text = r.Message;
        // Refresh runs whatever the result, so the list shows the state after the call.
        Refresh();
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn file để chặn",
            Filter = "Ứng dụng hoặc lối tắt (*.exe;*.lnk)|*.exe;*.lnk|Ứng dụng (*.exe)|*.exe",
            Multiselect = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        // Non-.exe picks, unreadable shortcuts and case-insensitive duplicates are dropped here;
        // if nothing survives, no elevated call is made.
        var names = NamesFrom(dialog.FileNames);
        if (names.Length == 0) { StatusText.Text = "Không đọc được file .exe từ lựa chọn của anh."; return; }
        await Run("block", names);
    }

    private async void BlockByName_Click(object sender, RoutedEventArgs e)
    {
        await BlockFromInput();
    }

    private async void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter as handled keeps it from reaching other handlers.
        e.Handled = true;
        await BlockFromInput();
    }

    private async Task BlockFromInput()
    {
        string? name = ToExeName(NameBox.Text);
        if (name is null)
        {
            StatusText.Text = "Nhập đường dẫn file .exe hoặc lối tắt .lnk. Ví dụ: C:\\Games\\game.exe";
            return;
        }
        await Run("block", name);
        // The box is cleared once the call returns, regardless of its result.
        NameBox.Text = "";
    }

    /// Lấy tên file từ danh sách đầu vào — bỏ trùng lặp.
    private static string[] NamesFrom(IEnumerable<string> inputs) =>
        inputs.Select(ToExeName).Where(n => n is not null).Select(n => n!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// Chuẩn hóa đầu vào: chỉ nhận file .exe hoặc lối tắt .lnk (trả đích của lối tắt).
    private static string? ToExeName(string input)
    {
        // Example: `  "C:\Games\game.exe" ` trims to C:\Games\game.exe, and the method returns
        // only game.exe, not the full path.
        string path = input.Trim().Trim('"').Trim();
        if (path.Length == 0) return null;
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            path = ResolveShortcut(path) ?? string.Empty;

        string name = Path.GetFileName(path);
        // A name of four characters or fewer is rejected, so ".exe" alone fails, as does a
        // shortcut whose target is not an .exe.
        if (name.Length <= ".exe".Length || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        return name;
    }

    /// Đích thực của một lối tắt Windows (.lnk), qua WScript.Shell — null nếu không đọc được.
    private static string? ResolveShortcut(string lnkPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            // Late-bound COM through dynamic; any failure, including a missing member at run time,
            // is caught and logged below.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            string? target = shortcut.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc đích của lối tắt");
            return null;
        }
    }
}
