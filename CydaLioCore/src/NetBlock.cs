namespace CydaLio.Core;

/// <summary>
/// Chặn Internet theo đường dẫn ứng dụng bằng luật chặn của Windows Firewall, qua đối tượng COM
/// HNetCfg.FwPolicy2 (late bound, không cần interop). Luật do CydaLio tạo mang nhóm
/// <see cref="Group"/>; các luật chặn khác chỉ bị sửa khi bên gọi cho phép (others).
/// </summary>
public static class NetBlock
{
    /// <summary>Nhóm luật (Grouping) đánh dấu luật do CydaLio tạo.</summary>
    public const string Group = "CydaLio - Chặn Internet";

    // Hằng số của netfw.h
    private const int DirIn = 1, DirOut = 2, ActionBlock = 0, ProfilesAll = 0x7FFFFFFF;

    private static dynamic Policy() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new InvalidOperationException("Không mở được Windows Firewall."))!;

    /// <summary>Một luật chặn có đường dẫn ứng dụng, đọc một lần từ Firewall.</summary>
    private sealed record FwRule(dynamic Com, string Path, bool Inbound, bool Enabled, bool Owned);

    private static List<FwRule> BlockRules(dynamic policy)
    {
        var list = new List<FwRule>();
        foreach (dynamic r in policy.Rules)
        {
            // Chỉ luật chặn có gắn đường dẫn chương trình
            if ((int)r.Action != ActionBlock) continue;
            string? app = r.ApplicationName;
            if (string.IsNullOrWhiteSpace(app)) continue;
            string? group = r.Grouping;
            list.Add(new FwRule(r, app, (int)r.Direction == DirIn, (bool)r.Enabled, group == Group));
        }
        return list;
    }

    /// <summary>
    /// Windows ghi nhiều luật dạng %ProgramFiles%\..., nên so sánh sau khi mở biến môi trường,
    /// không phân biệt hoa thường.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Environment.ExpandEnvironmentVariables(a), Environment.ExpandEnvironmentVariables(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mỗi đường dẫn một dòng (luật của CydaLio và luật khác cho cùng đường dẫn tách riêng):
    /// có luật chặn ra / vào hay không, tạm dừng khi không luật nào của nó đang bật.
    /// </summary>
    public static IReadOnlyList<NetRule> ListRules()
    {
        List<FwRule> rules = BlockRules(Policy());
        var result = new List<NetRule>();
        foreach (var g in rules.GroupBy(r => (Path: Environment.ExpandEnvironmentVariables(r.Path).ToLowerInvariant(), r.Owned)))
        {
            var first = g.First();
            result.Add(new NetRule(first.Path,
                Outbound: g.Any(r => !r.Inbound),
                Inbound: g.Any(r => r.Inbound),
                Paused: !g.Any(r => r.Enabled),
                Owned: g.Key.Owned));
        }
        return result.OrderBy(r => !r.Owned).ThenBy(r => System.IO.Path.GetFileName(r.Path), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Thao tác của trang Chặn Internet: block (chặn ra, thêm chặn vào khi inbound), add-in (thêm
    /// chặn vào), pause, resume, unblock. Chỉ đụng vào luật của CydaLio, hoặc luật khác khi others.
    /// </summary>
    public static ElevatedResult Apply(string op, bool inbound, List<string> paths, bool others)
    {
        dynamic policy = Policy();
        List<FwRule> rules = BlockRules(policy);
        List<FwRule> Mine(string path) => rules.Where(r => r.Owned != others && SamePath(r.Path, path)).ToList();

        int done = 0;
        foreach (var path in paths)
        {
            var mine = Mine(path);
            switch (op)
            {
                case "block":
                    Ensure(policy, mine, path, DirOut);
                    if (inbound) Ensure(policy, mine, path, DirIn);
                    break;
                case "add-in":
                    Ensure(policy, mine, path, DirIn);
                    break;
                case "pause":
                case "resume":
                    foreach (var r in mine) r.Com.Enabled = op == "resume";
                    break;
                case "unblock":
                    // Rules.Remove chỉ nhận tên, mà nhiều luật có thể trùng tên: đổi sang tên
                    // riêng rồi xóa đúng luật đó.
                    foreach (var r in mine)
                    {
                        string temp = "CydaLio-remove-" + Guid.NewGuid().ToString("N");
                        r.Com.Name = temp;
                        policy.Rules.Remove(temp);
                    }
                    break;
                default:
                    return new ElevatedResult(false, $"Thao tác không hợp lệ: {op}");
            }
            done++;
        }

        string verb = op switch
        {
            "block" => inbound ? "Đã chặn Internet (ra và vào)" : "Đã chặn Internet",
            "add-in" => "Đã chặn thêm chiều vào cho",
            "pause" => "Đã ngừng chặn",
            "resume" => "Đã chặn lại",
            _ => "Đã xóa khỏi danh sách chặn",
        };
        return new ElevatedResult(true, $"{verb} {done} ứng dụng.");
    }

    /// <summary>Bật luật của CydaLio theo hướng đã có, chưa có thì tạo mới.</summary>
    private static void Ensure(dynamic policy, List<FwRule> mine, string path, int direction)
    {
        var existing = mine.Where(r => r.Inbound == (direction == DirIn)).ToList();
        if (existing.Count > 0)
        {
            foreach (var r in existing) r.Com.Enabled = true;
            return;
        }
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule")
            ?? throw new InvalidOperationException("Không tạo được luật Firewall."))!;
        rule.Name = $"CydaLio chặn {System.IO.Path.GetFileName(path)} ({(direction == DirIn ? "vào" : "ra")})";
        rule.Description = path;
        rule.ApplicationName = path;
        rule.Direction = direction;
        rule.Action = ActionBlock;
        rule.Profiles = ProfilesAll;
        rule.Grouping = Group;
        rule.Enabled = true;
        policy.Rules.Add(rule);
    }
}
