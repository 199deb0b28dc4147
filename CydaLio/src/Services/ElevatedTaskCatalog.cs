/*
 * Registers named tasks with ElevatedTasks, each mapping a string argument array to an
 * ElevatedResult. RegisterAll has to run before a task can be looked up by its name. Handlers that
 * get too few arguments return a failed result with a message instead of calling their service.
 */
using System.Text.Json;
using CydaLio.Core;

namespace CydaLio.Services;

public static class ElevatedTaskCatalog
{
    public static void RegisterAll()
    {
        ElevatedTasks.Register("self-test", _ =>
            new ElevatedResult(Elevation.IsAdmin,
                Elevation.IsAdmin
                    ? $"Tiến trình quản trị hoạt động (PID {Environment.ProcessId}, quyền Admin: có)."
                    : "Tiến trình phụ đã chạy nhưng không có quyền Admin.", false));

        ElevatedTasks.Register("dell-probe", _ =>
        {
            var path = Path.Combine(TiDirs.Report("BaoCao"), $"DoSac_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            DellProbe.Run(path);
            return new ElevatedResult(true, path, false);
        });

        // The first argument goes alone and every later argument forms the list, so at least one
        // list entry is required.
        ElevatedTasks.Register("app-block", a =>
            a.Length >= 2 ? AppBlock.Apply(a[0], a.Skip(1).ToList()) : new ElevatedResult(false, "Thiếu tham số cho App Block.", false));

        // Only the exact string "1" in a[1] turns the flag on. The net-block-other task is
        // identical except that it passes true as the last argument.
        ElevatedTasks.Register("net-block", a =>
            a.Length >= 3 ? NetBlock.Apply(a[0], a[1] == "1", a.Skip(2).ToList(), false)
                          : new ElevatedResult(false, "Thiếu tham số cho Chặn Internet.", false));

        ElevatedTasks.Register("net-block-other", a =>
            a.Length >= 3 ? NetBlock.Apply(a[0], a[1] == "1", a.Skip(2).ToList(), true)
                          : new ElevatedResult(false, "Thiếu tham số cho Chặn Internet.", false));

        ElevatedTasks.Register("disk-smart", a =>
        {
            // Each argument is expected as "number|text". For example "0|C:" is read as disk 0 and
            // "C:", while "x|C:" or "0" is dropped silently. The readings are returned as a JSON
            // array in the message.
            var list = a.Select(x => x.Split('|'))
                .Where(p => p.Length == 2 && int.TryParse(p[0], out _))
                .Select(p => DiskSmartReader.Read(int.Parse(p[0]), p[1])).ToList();
            return new ElevatedResult(true, JsonSerializer.Serialize(list), false);
        });
    }
}
