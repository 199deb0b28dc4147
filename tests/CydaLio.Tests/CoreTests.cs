using System.Net;
using System.Net.Sockets;
using System.Text;
using CydaLio.Core;
using Xunit;

namespace CydaLio.Tests;

public class SensorTests
{
    private static SensorSnapshot Snap(params (string Type, string Name, double Value)[] items) =>
        new(DateTime.UtcNow, items.Select(i => new SensorItem("CPU", i.Type, i.Name, i.Value)).ToList());

    [Fact]
    public void CpuTemperature_FollowsPreferenceOrder()
    {
        // A named package sensor wins over hotter cores and over later names in the list.
        Assert.Equal(70, SensorHost.CpuTemperature(Snap(("Temperature", "Core #1", 90), ("Temperature", "Core Max", 80),
            ("Temperature", "CPU Package", 70), ("Power", "Tdie", 5))));
        // Without a preferred name the hottest core is used; a non-temperature sensor never counts.
        Assert.Equal(91, SensorHost.CpuTemperature(Snap(("Temperature", "Core #1", 90), ("Temperature", "Core #2", 91),
            ("Power", "CPU Package", 30))));
        Assert.Null(SensorHost.CpuTemperature(Snap(("Temperature", "GPU Core", 60), ("Load", "Core #1", 50))));
    }
}

[Collection("UpdateSources")]
public class UpdateTests
{
    [Theory]
    [InlineData("2.0.1", true)]
    [InlineData("2.0.2", false)]
    [InlineData("bản lạ", false)]
    public void IsNewerThan(string current, bool expected)
    {
        var info = new UpdateInfo(new Version(2, 0, 2), "v2.0.2", "", null, "", null, null, 0, []);
        Assert.Equal(expected, info.IsNewerThan(current));
    }

    [Fact]
    public async Task CheckLatest_PicksHighestSkipsBadAndReportsAllFailing()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        string root = $"http://127.0.0.1:{port}/";
        var manifests = new Dictionary<string, string>
        {
            ["/a/version.json"] = """{"version":"2.0.1","file":"old.exe"}""",
            ["/bad/version.json"] = """{"version":"9.9.9"}""",
            ["/b/version.json"] = """{"version":"v2.1.0","file":"CydaLio 2.1.0.exe","sha256":"AB","notes":"mới"}""",
            ["/c/version.json"] = """{"version":"2.1.0","file":"CydaLio 2.1.0.exe","page":"http://127.0.0.1/p"}""",
        };
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                if (manifests.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });

        string[] saved = UpdateSources.BaseUrls.ToArray();
        try
        {
            string[] bases = [root + "a/", root + "bad/", root + "b/", root + "c/"];
            bases.CopyTo(UpdateSources.BaseUrls, 0);
            var ok = await UpdateChecker.CheckLatestAsync();
            Assert.Null(ok.Error);
            var info = ok.Info!;
            Assert.Equal(new Version(2, 1, 0), info.Version);
            Assert.Equal("v2.1.0", info.TagName);
            // The first source with the best version gives file, hash, notes and page; every such
            // source gets a download URL, in list order.
            Assert.Equal(root + "b/", info.PageUrl);
            Assert.Equal("AB", info.Sha256);
            Assert.Equal([root + "b/CydaLio%202.1.0.exe", root + "c/CydaLio%202.1.0.exe"], info.AssetUrls);

            for (int i = 0; i < UpdateSources.BaseUrls.Length; i++) UpdateSources.BaseUrls[i] = root + "none" + i + "/";
            var fail = await UpdateChecker.CheckLatestAsync();
            Assert.Null(fail.Info);
            Assert.StartsWith("Không kết nối được nguồn cập nhật nào", fail.Error);
        }
        finally
        {
            saved.CopyTo(UpdateSources.BaseUrls, 0);
            listener.Stop();
        }
    }
}

public class AppSettingsTests
{
    [Fact]
    public void PortableIni_ValueWithBackslashLineBreakAndVietnamese_ReadsBack()
    {
        // Portable mode keeps each value on one "key=value" line of settings.ini.
        const string value = "C:\\new\\\r\nThư mục: Tải về \\n";
        string line = AppSettings.Escape(value);
        Assert.DoesNotContain('\n', line);
        Assert.DoesNotContain('\r', line);
        Assert.Equal(value, AppSettings.Unescape(line));
    }
}
