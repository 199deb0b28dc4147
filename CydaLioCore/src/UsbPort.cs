using System.Runtime.InteropServices;
using System.Text;

namespace CydaLio.Core
{
    /// <summary>
    /// Cổng USB vật lý của một thiết bị: loại đầu nối (Type-A / Type-C) và tốc độ
    /// kết nối, đọc bằng IOCTL gửi tới hub cha của thiết bị.
    ///
    /// <list type="bullet">
    ///   <item><b>IOCTL_PORT_CONNECTOR</b>: thuộc tính đầu nối của cổng (Type-A / Type-C).</item>
    ///   <item><b>IOCTL_CONN_INFO_EX_V2</b>: các giao thức/tốc độ mà cổng hỗ trợ.</item>
    ///   <item><b>IOCTL_CONN_INFO_EX</b>: tốc độ hiện tại của thiết bị.</item>
    /// </list>
    /// </summary>
    public static class UsbPort
    {
        // CM_Get_DevNode_Registry_PropertyW property:
        //   29 = CM_DRP_ADDRESS  (số cổng của thiết bị trên hub cha)
        private static readonly Guid GUID_HUB = new Guid("f18a0e88-c30c-11d0-8815-00a0c906bed8");
        private const uint IOCTL_CONN_INFO_EX = 0x220448, IOCTL_PORT_CONNECTOR = 0x220458, IOCTL_CONN_INFO_EX_V2 = 0x22045C;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern int CM_Locate_DevNodeW(out uint inst, string id, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern int CM_Get_Parent(out uint parent, uint inst, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern int CM_Get_Device_IDW(uint inst, StringBuilder buf, int len, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern int CM_Get_DevNode_Registry_PropertyW(uint inst, uint prop, out uint type, ref uint buf, ref uint len, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern int CM_Get_Device_Interface_List_SizeW(out uint len, ref Guid g, string id, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern int CM_Get_Device_Interface_ListW(ref Guid g, string id, char[] buf, uint len, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa, uint disp, uint flags, nint tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint code, byte[] inb, int inLen, byte[] outb, int outLen, out int ret, nint ovl);

        public class Result
        {
            /// <summary>true = thiết bị đang chạy chậm hơn mức cổng hỗ trợ (USB 2 trở xuống trên cổng USB 3).</summary>
            public bool Slow;
            /// <summary>'Type-A' / 'Type-C' / 'Không rõ'</summary>
            public string Type = "";
            /// <summary>Human-readable speed string, e.g. "USB 3.x • 10 Gbps trở lên".</summary>
            public string Speed = "";
            /// <summary>false khi hub báo đầu nối không phải Type-A / Type-C.</summary>
            public bool External = true;
        }

        /// <summary>Đọc loại đầu nối và tốc độ của cổng USB chứa thiết bị
        ///   <paramref name="instanceId"/>. Lỗi thì trả kết quả rỗng.</summary>
        public static Result Query(string instanceId)
        {
            var r = new Result();
            try
            {
                if (CM_Locate_DevNodeW(out var inst, instanceId, 0) != 0) return r;
                // Số cổng của thiết bị trên hub cha
                uint reg0 = 0, regT = 0, regLen = 4;
                if (CM_Get_DevNode_Registry_PropertyW(inst, 29 /* ADDRESS */, out regT, ref reg0, ref regLen, 0) != 0) return r;
                if (reg0 == 0) return r;
                if (CM_Get_Parent(out var parent, inst, 0) != 0) return r;
                var pid = new StringBuilder(512);
                if (CM_Get_Device_IDW(parent, pid, pid.Capacity, 0) != 0) return r;
                var parentId = pid.ToString();
                var g = GUID_HUB;
                if (CM_Get_Device_Interface_List_SizeW(out var len, ref g, parentId, 0) != 0 || len <= 1) return r;
                var buf = new char[len];
                if (CM_Get_Device_Interface_ListW(ref g, parentId, buf, len, 0) != 0) return r;
                var path = new string(buf).Split('\0')[0];
                if (path == "") return r;
                using var h = CreateFileW(path, 0x40000000, 2, 0, 3, 0, 0);
                if (h.IsInvalid) return r;
                int ret;
                bool ssCapable = false;

                // Thuộc tính đầu nối: flags ở offset 8 (0x08 = Type-C, 0x01 = Type-A).
                var conn = new byte[512]; BitConverter.GetBytes(reg0).CopyTo(conn, 0);
                if (DeviceIoControl(h, IOCTL_PORT_CONNECTOR, conn, conn.Length, conn, conn.Length, out ret, 0) && ret >= 12)
                {
                    uint flags = BitConverter.ToUInt32(conn, 8);
                    bool typeA = (flags & 0x01) != 0;
                    if ((flags & 0x08) != 0) r.Type = "Type-C";
                    else if (typeA) r.Type = "Type-A";
                    else { r.Type = "Không rõ"; r.External = false; }
                    // Giá trị 16 bit ở offset 14 khác 0 → coi như hỗ trợ SuperSpeed.
                    if (ret >= 16 && BitConverter.ToUInt16(conn, 14) > 0) ssCapable = true;
                }
                // IOCTL_CONN_INFO_EX_V2 — vào: số cổng, độ dài 16, các giao thức cần hỏi (7);
                // ra: cờ tốc độ ở offset 12 (0x4 = 10 Gbps, 0x1 = 5 Gbps).
                var v2in = new byte[16]; BitConverter.GetBytes(reg0).CopyTo(v2in, 0); BitConverter.GetBytes(16u).CopyTo(v2in, 4); BitConverter.GetBytes(7u).CopyTo(v2in, 8);
                uint v2Flags = 0; bool v2ok = false;
                if (DeviceIoControl(h, IOCTL_CONN_INFO_EX_V2, v2in, 16, v2in, 16, out ret, 0) && ret >= 16)
                {
                    v2ok = true;
                    if ((BitConverter.ToUInt32(v2in, 8) & 4) != 0) ssCapable = true;
                    v2Flags = BitConverter.ToUInt32(v2in, 12);
                }
                // IOCTL_CONN_INFO_EX — byte 23 là tốc độ hiện tại (0 = Low, 1 = Full, 2 = High, 3 = Super).
                var v1 = new byte[512]; BitConverter.GetBytes(reg0).CopyTo(v1, 0);
                int speed = -1;
                if (DeviceIoControl(h, IOCTL_CONN_INFO_EX, v1, v1.Length, v1, v1.Length, out ret, 0)
                    && ret >= 24) speed = v1[23];
                // Chuỗi tốc độ.
                if (v2ok && (v2Flags & 4) != 0) r.Speed = "USB 3.x • 10 Gbps trở lên";
                else if (v2ok && (v2Flags & 1) != 0 || speed == 3) r.Speed = "USB 3.x • 5 Gbps";
                else if (speed == 2) r.Speed = "USB 2.0 • 480 Mbps";
                else if (speed == 1) r.Speed = "USB 1.1 • 12 Mbps";
                else if (speed == 0) r.Speed = "USB 1.0 • 1.5 Mbps";
                // Thiết bị đang chạy USB 2 trở xuống trong khi chưa đạt tốc độ USB 3.
                if (v2ok && (v2Flags & 2) != 0 && (speed == 2 || speed == 1) && (v2Flags & 1) == 0)
                {
                    r.Slow = true;
                    r.Speed += ssCapable ? "  ⚠ thiết bị USB 3 chỉ chạy USB 2 (kiểm tra cổng / cáp)" : "  (cổng này chỉ là USB 2)";
                }
            }
            catch { }
            return r;
        }
    }
}
