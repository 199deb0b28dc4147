using System.Xml.Linq;
using CydaLio.Core;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

public class HardwarePagesTests
{
    // A small powercfg /batteryreport /xml, entries deliberately out of order.
    const string Report = """
        <BatteryReport xmlns="http://schemas.microsoft.com/battery/2012">
          <Batteries>
            <Battery><Id>DELL 7FHJ</Id><Manufacturer>SMP</Manufacturer><Chemistry>LiP</Chemistry>
              <DesignCapacity>50000</DesignCapacity><FullChargeCapacity>42000</FullChargeCapacity><CycleCount>120</CycleCount></Battery>
          </Batteries>
          <RecentUsage>
            <UsageEntry LocalTimestamp="2026-12-10T10:00:00" Duration="PT3H" Ac="0" EntryType="ConnectedStandby" ChargeCapacity="33600" FullChargeCapacity="42000" />
            <UsageEntry LocalTimestamp="2026-12-10T08:00:00" Duration="PT1H" Ac="1" EntryType="Active" ChargeCapacity="21000" FullChargeCapacity="42000" />
            <UsageEntry LocalTimestamp="2026-12-10T09:00:00" Duration="PT1H" Ac="0" EntryType="Active" ChargeCapacity="42000" FullChargeCapacity="42000" />
            <UsageEntry LocalTimestamp="2026-12-10T11:00:00" Duration="PT30M" Ac="1" EntryType="Active" ChargeCapacity="29400" FullChargeCapacity="42000" />
            <UsageEntry LocalTimestamp="2026-12-10T11:30:00" Duration="PT2H" Ac="1" EntryType="ReportGenerated" ChargeCapacity="31500" FullChargeCapacity="42000" />
          </RecentUsage>
          <History>
            <HistoryEntry LocalStartDate="2026-12-08T00:00:00" LocalEndDate="2026-12-09T00:00:00" ActiveDcTime="PT2H" FullChargeCapacity="43000" DesignCapacity="50000" />
            <HistoryEntry LocalStartDate="2026-12-09T00:00:00" LocalEndDate="2026-12-10T00:00:00" ActiveDcTime="PT1H30M" />
            <HistoryEntry LocalStartDate="2026-12-09T00:00:00" LocalEndDate="2026-12-10T00:00:00" ActiveDcTime="PT5H" ActiveAcTime="PT1H" FullChargeCapacity="42000" />
          </History>
        </BatteryReport>
        """;

    static BatReport Parsed(string xml = Report)
    {
        var r = new BatReport();
        // Parse failures land in r.Error rather than throwing.
        r.Parse(XDocument.Parse(xml));
        return r;
    }

    static DateTime At(int h, int m = 0) => new(2026, 12, 10, h, m, 0);

    [Fact]
    public void Parse_ReadsBatteryAndCapsEachDurationAtTheNextEntry()
    {
        var r = Parsed();
        Assert.Null(r.Error);
        Assert.Equal(("DELL 7FHJ", 50000d, 42000d, 120), (r.Name, r.Design, r.FullCap, r.Cycles));
        // Recent is sorted by timestamp, whatever the order in the XML.
        Assert.Equal(new[] { At(8), At(9), At(10), At(11), At(11, 30) }, r.Recent.Select(e => e.Time));
        // 3 h reported, next entry an hour later; the report marker covers no time.
        Assert.Equal(TimeSpan.FromHours(1), r.Recent[2].Dur);
        // The ReportGenerated marker is capped to zero.
        Assert.Equal(TimeSpan.Zero, r.Recent[4].Dur);
        // 33600 / 42000 = 80 %.
        Assert.Equal(80, r.Recent[2].Pct);
    }

    [Fact]
    public void Sessions_SplitByPowerStateWithDropsNewestFirst()
    {
        var r = Parsed();
        // The battery session runs from 9:00 (100 %) to 11:00 (29400/42000 = 70 %): active 9-10
        // from 100 to 80 %, standby 10-11 from 80 to 70 %.
        var bat = Assert.Single(r.Sessions(false));
        Assert.Equal((At(9), At(11), 100d, 70d), (bat.Start, bat.End, bat.StartPct, bat.EndPct));
        Assert.Equal((TimeSpan.FromHours(1), 20d, TimeSpan.FromHours(1), 10d), (bat.Active, bat.ActiveDrop, bat.Idle, bat.IdleDrop));
        Assert.False(bat.Ongoing);

        // On AC the drop fields hold the size of the change, here a gain: 50 to 100 gives 50, and
        // 70 to 75 gives 5. Sessions come newest first.
        var ac = r.Sessions(true);
        Assert.Equal(new[] { At(11), At(8) }, ac.Select(s => s.Start));
        // The last session ends at the report marker, so it is still ongoing.
        Assert.True(ac[0].Ongoing);
        Assert.Equal((At(11, 30), 5d), (ac[0].End, ac[0].ActiveDrop));
        Assert.Equal((At(9), 100d, 50d), (ac[1].End, ac[1].EndPct, ac[1].ActiveDrop));
    }

    [Fact]
    public void Parse_GroupsHistoryByStartKeepingFirstValues()
    {
        var days = Parsed().Days;
        Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 8) }, days.Select(d => d.Start));
        // The first 9 Dec entry wins ActiveDc (90 min, not 5 h). Fields it lacks are filled from
        // the later entry.
        Assert.Equal((TimeSpan.FromMinutes(90), TimeSpan.FromHours(1), 42000d), (days[0].ActiveDc, days[0].ActiveAc, days[0].Full));
        // No entry carries this field, so it stays null.
        Assert.Null(days[0].CsDc);
        Assert.Equal((TimeSpan.FromHours(2), 50000d), (days[1].ActiveDc, days[1].Design));
    }

    [Fact]
    public void Parse_ReportWithoutBatteryOrEntries_SetsError()
    {
        Assert.Equal("Không phát hiện pin trên máy này.", Parsed("<BatteryReport><Batteries /></BatteryReport>").Error);
    }

    [Fact]
    public void BatFmt_FormatsDurationsPercentAndState()
    {
        // Negative values clamp to zero and seconds are truncated (59.5 min shows 59). Hours do
        // not roll into days.
        Assert.Equal("0 giây", BatFmt.Dur(TimeSpan.FromSeconds(-5)));
        Assert.Equal("45 giây", BatFmt.Dur(TimeSpan.FromSeconds(45)));
        Assert.Equal("59 phút", BatFmt.Dur(TimeSpan.FromMinutes(59.5)));
        Assert.Equal("26 giờ 05 phút", BatFmt.Dur(TimeSpan.FromMinutes(26 * 60 + 5)));
        Assert.Equal("-", BatFmt.Dur((TimeSpan?)null));
        // -1 and NaN mean unknown and print "-".
        Assert.Equal("-", BatFmt.Pct(-1));
        Assert.Equal("-", BatFmt.Wh(double.NaN));
        Assert.Equal("Chờ - màn hình tắt", BatFmt.State(new BatEntry { Type = "ConnectedStandby" }));
    }
}

public class DiskSmartTests
{
    [Fact]
    public void ParseNvme_ReadsTheHealthLogFields()
    {
        var log = new byte[512];
        // 310 K - 273.15 = 36.85 °C, shown rounded as "37 °C".
        log[1] = 310 & 0xFF; log[2] = 310 >> 8;          // 310 K
        log[3] = 5; log[4] = 10; log[5] = 12;            // spare 5% at its 10% threshold or below, 12% used
        BitConverter.GetBytes(1000L).CopyTo(log, 32);     // read, in units of 512,000 bytes
        BitConverter.GetBytes(2_000_000L).CopyTo(log, 48);
        BitConverter.GetBytes(345L).CopyTo(log, 112);
        BitConverter.GetBytes(6789L).CopyTo(log, 128);
        BitConverter.GetBytes(7L).CopyTo(log, 144);
        BitConverter.GetBytes(1L).CopyTo(log, 160);

        var d = DiskSmartReader.ParseNvme(1, log, "NVMe Health Log");
        // 100 - 12 % used = 88.
        Assert.Equal(88, d.HealthPercent);
        Assert.Equal(36.85, d.TempC!.Value, 6);
        Assert.Equal((345L, 6789L), (d.PowerCycles!.Value, d.PowerOnHours!.Value));
        // Data units × 512,000 bytes / 2^40 gives TB.
        Assert.Equal(2_000_000 * 512000.0 / 1099511627776.0, d.WrittenTb!.Value, 9);
        Assert.Equal(1000 * 512000.0 / 1099511627776.0, d.ReadTb!.Value, 9);
        // The warning comes from spare 5 being at or below threshold 10, and from the nonzero
        // count at offset 160, shown as "1 !".
        Assert.True(d.Warning);
        Assert.Equal(new[] { "Không có", "37 °C", "12%", "5% !", "1 !", "7" }, d.Attrs.Select(a => a.Value + (a.Warn ? " !" : "")));
    }

    [Fact]
    public void Ata_FormatsValuesAndWarnsOnRawCountsOrLowLife()
    {
        // Only the lowest raw byte (0x28 = 40) is the temperature.
        Assert.Equal("40 °C", DiskSmartReader.FormatAta(194, 0x2300_0028));
        Assert.Equal("123 giờ", DiskSmartReader.FormatAta(9, 123));
        // 2^31 units give 1 TB, i.e. 512-byte units against 2^40.
        Assert.Equal("1 TB", DiskSmartReader.FormatAta(241, 1L << 31));
        // Raw count 197 warns only when nonzero. 231 warns at value 5 but not at 0. 194 at raw 60
        // does not warn.
        Assert.Equal(new[] { true, false, true, false, false }, new[]
        {
            DiskSmartReader.IsWarnAta(197, 100, 2), DiskSmartReader.IsWarnAta(197, 100, 0),
            DiskSmartReader.IsWarnAta(231, 5, 0), DiskSmartReader.IsWarnAta(231, 0, 0), DiskSmartReader.IsWarnAta(194, 100, 60),
        });
    }
}

public class MachineInfoTests
{
    [Fact]
    public void ToText_AlignsKeysPerSection()
    {
        var m = new MachineInfo { Title = "Dell Latitude 7490" };
        m.Sections.Add(new("Hệ thống", "Laptop24", [("Hãng", "Dell"), ("Service Tag", "ABC1234")]));
        var gpu = new List<MachineSection> { new("GPU", "VideoClip24", [("Card", "RTX 3050"), ("  VRAM", "4 GB")]) };
        string nl = Environment.NewLine, bar = new('=', 70);

        string text = m.ToText();
        Assert.Contains(" · Thông tin máy · ", text.Split(nl)[0]);
        // Keys are padded to the longest key in their section ("Service Tag", 11 characters),
        // after a two-space indent.
        Assert.EndsWith(string.Join(nl, bar, "Dell Latitude 7490", "", "[Cấu hình]", "", "[Hệ thống]",
            "  Hãng        : Dell", "  Service Tag : ABC1234", ""), text);

        text = HardwareDetails.ToText(m, gpu);
        Assert.Contains(" · Chi tiết phần cứng · ", text.Split(nl)[0]);
        // Leading spaces in "  VRAM" count toward the key width, so "Card" is padded to 6.
        Assert.EndsWith(string.Join(nl, bar, "Dell Latitude 7490", "", "[Card đồ họa]", "  Card   : RTX 3050", "    VRAM : 4 GB", ""), text);
    }
}
