/*
 * Shows a page that lists USB devices and detects plug and unplug events, plus a panel that polls
 * battery data over WMI to show charging state and estimate charger output. A window hook on
 * WM_DEVICECHANGE restarts a short one-shot timer, and that timer triggers a background Plug and
 * Play snapshot. The snapshot is compared with the previous one on the UI thread, and new or
 * vanished USB parent devices become rows in the list. A second timer calls ReadCharge every two
 * seconds. ReadCharge averages battery drain while unplugged and adds it to the charge rate while
 * plugged in. Start and Stop, driven by Loaded and Unloaded, reset and gate all of this through
 * the active flag.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Management; using System.Runtime.InteropServices; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using System.Windows.Shapes; using System.Windows.Threading; using CydaLio.Core;

namespace CydaLio.Views;

// USB & Sạc: hiện loại cổng + tốc độ thiết bị cắm vào, cảnh báo cổng chậm, đếm cổng đã cắm,
// và theo dõi trạng thái/công suất sạc. Các thẻ dùng Fluent Card; chữ & nền lấy theme.
public class UsbChargeView : UserControl {
    /// <summary>
    /// TextBrush swaps Black, Ink and Muted for theme brushes, so only the status colours (Good,
    /// Warn, Bad) keep fixed RGB values on screen.
    /// </summary>
    static readonly Color Good=Color.FromRgb(0,130,60), Warn=Color.FromRgb(200,120,0), Bad=Color.FromRgb(200,30,30), Muted=Color.FromRgb(100,110,125), Ink=Color.FromRgb(30,41,59),
        Canvas=Color.FromRgb(243,245,249), Line=Color.FromRgb(226,232,240), GoodTint=Color.FromRgb(228,244,236), InfoTint=Color.FromRgb(225,236,250);
    static readonly Color[] Accent={ Color.FromRgb(37,99,235), Color.FromRgb(16,150,110), Color.FromRgb(217,119,6) };
    /// <summary>
    /// chg holds one value TextBlock per label in the constructor's rows array, in the same order,
    /// so the SetChg indexes 0 to 7 follow that array.
    /// </summary>
    readonly ListView lvUsb; readonly TextBlock lblPorts; readonly TextBlock[] chg;
    /// <summary>
    /// tChg repeats every 2 s; tUsb works as a one-shot debounce that stops itself in its Tick
    /// before scanning.
    /// </summary>
    readonly DispatcherTimer tChg, tUsb; readonly TextBox chgLog;
    /// <summary>
    /// Keyed by PNPDeviceID without regard to case, with the value [Name, PNPClass]; null means the
    /// next scan only records a baseline and reports no changes.
    /// </summary>
    Dictionary<string,string[]>? snapshot;
    /// <summary>
    /// Holds each distinct port location, or the parent device ID when no location is known; its
    /// count is the number shown in lblPorts.
    /// </summary>
    readonly HashSet<string> portsSeen=new();
    /// <summary>
    /// Prevents overlapping background snapshots; it is set and cleared only on the UI thread.
    /// </summary>
    bool scanning;
    /// <summary>
    /// Lowercase substrings matched with Contains, so a short entry such as "port" or "composite"
    /// rejects any name that contains it.
    /// </summary>
    static readonly string[] Generic={ "usb composite device","usb input device","hid-compliant","usb mass storage device","usb root hub","generic usb hub","usb hub","hid keyboard device","hid-compliant mouse","generic volume","usb attached scsi","composite","port" };
    bool active;
    /// <summary>
    /// -1 means no battery reading since Start; otherwise it holds 1 for on mains power or 0 for on
    /// battery.
    /// </summary>
    int lastOnline=-1;
    /// <summary>
    /// Start does not reset sysDraw, maxEst or draws, so the measured drain and the peak estimate
    /// carry across Stop and Start.
    /// </summary>
    long maxRate; double sysDraw, maxEst; DateTime sysDrawAt;
    /// <summary>
    /// Rolling window of up to 8 drain samples in watts, filled only while running on battery.
    /// </summary>
    readonly Queue<double> draws=new();
    System.Windows.Interop.HwndSource? src;

    /// <summary>
    /// Builds the whole layout but starts no timer; OnLoaded calls Start. With showUsb false the
    /// USB card is collapsed and the charge card and log are stacked in one column.
    /// </summary>
    public UsbChargeView(bool showUsb=true){
        Background=T("ApplicationBackgroundBrush"); FontFamily=new FontFamily("Segoe UI"); FontSize=13;

        var grid=new Grid{Margin=new Thickness(20)};
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(340)});
        grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(450)});

        // ===== Thẻ: Thiết bị USB =====
        var usbCol=new DockPanel();
        var h1=new StackPanel(); h1.Children.Add(Title("Thiết bị USB",Accent[0]));
        h1.Children.Add(Hint("Cắm lần lượt 1 thiết bị (nên dùng USB 3.0) vào TỪNG cổng. Hiện loại cổng (Type-C / Type-A, do BIOS hãng khai báo) và tốc độ thực tế."));
        DockPanel.SetDock(h1,Dock.Top); usbCol.Children.Add(h1);
        lblPorts=new TextBlock{Text="Chưa cắm thiết bị nào",FontWeight=FontWeights.SemiBold,Foreground=T("TextFillColorSecondaryBrush")};
        var portsBox=new Border{Background=T("ControlFillColorDefaultBrush"),CornerRadius=new CornerRadius(8),Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,12,0,0),Child=lblPorts};
        DockPanel.SetDock(portsBox,Dock.Bottom); usbCol.Children.Add(portsBox);
        lvUsb=new ListView{Margin=new Thickness(0,12,0,0),BorderThickness=new Thickness(0),Background=Brushes.Transparent};
        // Bases the container style on the theme's ListViewItem style so its look is kept, then
        // adds overrides on top.
        lvUsb.ItemContainerStyle=new Style(typeof(ListViewItem),(Style?)Application.Current.TryFindResource(typeof(ListViewItem)));
        // Each row's foreground binds to UsbRow.Fg, which is how AddRow gives a row its status
        // colour.
        lvUsb.ItemContainerStyle.Setters.Add(new Setter(Control.ForegroundProperty,new Binding("Fg")));
        lvUsb.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(4,5,4,5)));
        lvUsb.ItemContainerStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));
        var hoverTrig=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true}; hoverTrig.Setters.Add(new Setter(Control.BackgroundProperty,T("SubtleFillColorSecondaryBrush"))); lvUsb.ItemContainerStyle.Triggers.Add(hoverTrig);
        // A selected row switches to the primary text brush, which hides the row's status colour
        // while it stays selected.
        var actTrig=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true}; actTrig.Setters.Add(new Setter(Control.BackgroundProperty,T("ControlFillColorSecondaryBrush"))); actTrig.Setters.Add(new Setter(Control.ForegroundProperty,T("TextFillColorPrimaryBrush"))); lvUsb.ItemContainerStyle.Triggers.Add(actTrig);
        var gv=new GridView();
        gv.Columns.Add(Col("Giờ","Time",70)); gv.Columns.Add(Col("Sự kiện","Ev",100)); gv.Columns.Add(Col("Thiết bị","Name",300));
        gv.Columns.Add(Col("Loại cổng","Type",95)); gv.Columns.Add(Col("Tốc độ","Speed",170)); gv.Columns.Add(Col("Vị trí","Loc",110));
        lvUsb.View=gv; lvUsb.Foreground=T("TextFillColorPrimaryBrush");
        var hs=new Style(typeof(GridViewColumnHeader));
        hs.Setters.Add(new Setter(Control.ForegroundProperty,T("TextFillColorPrimaryBrush")));
        hs.Setters.Add(new Setter(Control.BackgroundProperty,T("ControlFillColorDefaultBrush")));
        hs.Setters.Add(new Setter(Control.BorderBrushProperty,T("CardStrokeColorDefaultBrush")));
        hs.Setters.Add(new Setter(Control.TemplateProperty,HeaderTemplate()));
        lvUsb.Resources.Add(typeof(GridViewColumnHeader),hs);
        // Redirects the system highlight keys inside the list only, so selection and hover use
        // theme brushes instead of system colours.
        lvUsb.Resources[SystemColors.HighlightBrushKey]=T("SubtleFillColorSecondaryBrush");
        lvUsb.Resources[SystemColors.HighlightTextBrushKey]=T("TextFillColorPrimaryBrush");
        lvUsb.Resources[SystemColors.ControlLightBrushKey]=T("SubtleFillColorSecondaryBrush");
        usbCol.Children.Add(lvUsb);
        var usbCard=Card(usbCol); usbCard.Margin=new Thickness(0,0,0,16);
        // In the two-column layout the USB card spans both columns of the first row.
        Grid.SetRow(usbCard,0); Grid.SetColumnSpan(usbCard,2); grid.Children.Add(usbCard);

        // ===== Thẻ: Sạc =====
        var chgCol=new DockPanel();
        var h2=new StackPanel(); h2.Children.Add(Title("Sạc & công suất",Accent[1]));
        h2.Children.Add(Hint("RÚT sạc khoảng 15 giây để đo mức máy tiêu thụ, rồi CẮM lại. CydaLio ước tính công suất sạc đang cấp."));
        DockPanel.SetDock(h2,Dock.Top); chgCol.Children.Add(h2);
        var rows=new[]{"Cắm sạc","Trạng thái","Mức pin","Công suất nạp vào pin","Máy đang tiêu thụ","Ước tính sạc đang cấp","Cao nhất (ước tính)","Điện áp pin"};
        chg=new TextBlock[rows.Length];
        var cg=new Grid{Margin=new Thickness(0,12,0,0)};
        cg.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        cg.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        // Two boxes per row, rounding up: the 8 labels give (8+1)/2 = 4 rows.
        for(int ri=0; ri<(rows.Length+1)/2; ri++) cg.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        for(int i=0;i<rows.Length;i++){
            chg[i]=new TextBlock{Text="...",FontSize=16,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,0)};
            var inner=new StackPanel();
            inner.Children.Add(new TextBlock{Text=rows[i],Foreground=T("TextFillColorSecondaryBrush"),FontSize=12});
            inner.Children.Add(chg[i]);
            var box=new Border{Background=T("ControlFillColorDefaultBrush"),CornerRadius=new CornerRadius(8),Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,8,6),Child=inner};
            // Index i goes to row i/2 and column i%2; for example, box 5 lands in row 2, column 1.
            Grid.SetRow(box,i/2); Grid.SetColumn(box,i%2); cg.Children.Add(box);
        }
        var chgFoot=new StackPanel(); chgFoot.Children.Add(cg);
        chgFoot.Children.Add(new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=T("TextFillColorSecondaryBrush"),Margin=new Thickness(0,4,0,0),FontSize=12,
            Text="Ước tính = nạp vào pin + máy đang tiêu thụ, chỉ để tham khảo (Windows không cho đọc số W của củ sạc). Test chuẩn nhất khi pin dưới 70% (pin gần đầy máy tự sạc chậm). Ước tính thấp hơn nhiều so với số W ghi trên củ sạc thì sạc yếu, không đúng chuẩn, hoặc cổng sạc có vấn đề."});
        DockPanel.SetDock(chgFoot,Dock.Top); chgCol.Children.Add(chgFoot);
        var chgCard=Card(chgCol); chgCard.Margin=new Thickness(0,0,16,0);

        var logCol=new DockPanel();
        var logTitle=Title("Nhật ký sạc",Accent[2]); DockPanel.SetDock(logTitle,Dock.Top); logCol.Children.Add(logTitle);
        chgLog=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,8,0,0),BorderThickness=new Thickness(0),Background=T("ControlFillColorDefaultBrush"),Padding=new Thickness(10)};
        logCol.Children.Add(chgLog);
        var logCard=Card(logCol);
        Grid.SetRow(chgCard,1); Grid.SetColumn(chgCard,0); Grid.SetRow(logCard,1); Grid.SetColumn(logCard,1);
        grid.Children.Add(chgCard); grid.Children.Add(logCard);

        // ===== Chế độ Sạc (showUsb=false): ẩn thẻ USB, thẻ Sạc chiếm full =====
        if(!showUsb){
            usbCard.Visibility=Visibility.Collapsed;
            // Row 0 sizes to the charge card and the log gets a fixed 300; column 1 is zeroed so
            // both cards use the full width.
            grid.RowDefinitions[0].Height=GridLength.Auto; grid.RowDefinitions[1].Height=new GridLength(300);
            grid.ColumnDefinitions[1].Width=new GridLength(0);
            Grid.SetRow(chgCard,0); Grid.SetColumn(chgCard,0);    // thẻ Sạc đầy chiều ngang
            Grid.SetRow(logCard,1); Grid.SetColumn(logCard,0);    // nhật ký chiếm hàng dưới
        }

        // Horizontal scrolling is disabled, so the star columns shrink to the viewport width
        // instead of growing.
        Content=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=grid};

        tChg=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(2000)};
        tChg.Tick+=(s,e)=>ReadCharge();
        tUsb=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(900)};
        // Stopping first makes each debounce fire only once, even though DispatcherTimer repeats
        // by default.
        tUsb.Tick+=(s,e)=>{tUsb.Stop();ScanUsb(false);};
        Loaded+=OnLoaded; Unloaded+=OnUnloaded;
    }

    static Border Card(UIElement content){
        return new Border{ Background=T("CardBackgroundFillColorDefaultBrush"), CornerRadius=new CornerRadius(12),
            BorderBrush=T("CardStrokeColorDefaultBrush"), BorderThickness=new Thickness(1), Padding=new Thickness(18), Child=content };
    }
    /// <summary>
    /// Card heading with a coloured dot taken from Accent in front of the title text.
    /// </summary>
    static UIElement Title(string text, Color accent){
        var dot=new Ellipse{Width=10,Height=10,Fill=Brush(accent),Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center};
        var t=new TextBlock{Text=text,FontSize=17,FontWeight=FontWeights.SemiBold,Foreground=T("TextFillColorPrimaryBrush")};
        return new StackPanel{Orientation=Orientation.Horizontal,Children={dot,t}};
    }
    static TextBlock Hint(string text){
        return new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Foreground=T("TextFillColorSecondaryBrush"),FontSize=12,Margin=new Thickness(0,4,0,0)};
    }
    // Màu chữ/nền lấy từ theme hệ thống (Fluent)
    static Brush T(string key){ return (Brush)Application.Current.FindResource(key); }

    // Header giữ theme: đè template để không lộ nền/đường viền trắng của Fluent
    static ControlTemplate HeaderTemplate(){
        var border=new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=RelativeSource.TemplatedParent});
        border.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=RelativeSource.TemplatedParent});
        // Draws only right and bottom lines, so neighbouring headers share one separator.
        border.SetValue(Border.BorderThicknessProperty,new Thickness(0,0,1,1));
        var grid=new FrameworkElementFactory(typeof(Grid));
        var cp=new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty,HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty,VerticalAlignment.Center);
        cp.SetValue(ContentPresenter.MarginProperty,new Thickness(6,4,10,4));
        cp.SetBinding(ContentPresenter.ContentProperty,new Binding("Content"){RelativeSource=RelativeSource.TemplatedParent});
        grid.AppendChild(cp);
        var grip=new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Thumb),"PART_HeaderGripper");
        grip.SetValue(FrameworkElement.WidthProperty,8.0); grip.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Right);
        grip.SetValue(FrameworkElement.CursorProperty,Cursors.SizeWE);
        var thumbTpl=new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb));
        var bg=new FrameworkElementFactory(typeof(Border)); bg.SetValue(Border.BackgroundProperty,Brushes.Transparent);
        thumbTpl.VisualTree=bg; grip.SetValue(Control.TemplateProperty,thumbTpl);
        grid.AppendChild(grip);
        border.AppendChild(grid);
        return new ControlTemplate(typeof(GridViewColumnHeader)) { VisualTree=border };
    }
    // Màu chữ đen/xám -> chữ theo theme; các màu trạng thái giữ nguyên
    static Brush TextBrush(Color c){
        if(c==Colors.Black || c==Ink) return T("TextFillColorPrimaryBrush");
        if(c==Muted) return T("TextFillColorSecondaryBrush");
        return Brush(c);
    }
    /// <summary>
    /// Frozen brushes are immutable and can be shared freely between rows.
    /// </summary>
    static Brush Brush(Color c){ var b=new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// The binding path must match a UsbRow property name, such as "Time" or "Speed".
    /// </summary>
    static GridViewColumn Col(string header,string path,double width){ return new GridViewColumn{Header=header,Width=width,DisplayMemberBinding=new Binding(path)}; }

    /// <summary>
    /// Clears the USB list, ports, snapshot and log, then takes a baseline scan and a first battery
    /// reading. tUsb is started only later by Hook, when device messages arrive.
    /// </summary>
    public void Start(){
        active=true;
        lvUsb.Items.Clear(); portsSeen.Clear(); snapshot=null; chgLog.Clear(); lastOnline=-1;
        ScanUsb(true);
        ReadCharge();
        tChg.Start();
    }
    public void Stop(){ active=false; tChg.Stop(); tUsb.Stop(); }

    /// <summary>
    /// Every WM_DEVICECHANGE restarts the 900 ms timer, so one scan runs after the last message of
    /// a burst. It returns zero and leaves handled false, so the message still reaches the window.
    /// </summary>
    nint Hook(nint hwnd,int msg,nint wParam,nint lParam,ref bool handled){
        const int WM_DEVICECHANGE=0x0219;
        if(msg==WM_DEVICECHANGE && active){ tUsb.Stop(); tUsb.Start(); } // debounce: gom loạt sự kiện cắm
        return IntPtr.Zero;
    }
    static bool IsGeneric(string n){ var l=n.ToLowerInvariant(); foreach(var g in Generic) if(l.Contains(g)) return true; return false; }

    // Liệt kê toàn bộ thiết bị PnP (PNPDeviceID -> tên, lớp)
    static Dictionary<string,string[]> Snapshot(){
        string q="SELECT PNPDeviceID, Name, PNPClass FROM Win32_PnPEntity";
        var d=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        foreach(ManagementObject mo in Q("root\\cimv2",q)){
            var id=S(mo,"PNPDeviceID"); if(id=="") continue;
            d[id]=new[]{S(mo,"Name"),S(mo,"PNPClass")}; // 0=Name, 1=PNPClass
        }
        return d;
    }
    /// <summary>
    /// Keeps only USB device nodes with a vendor ID; entries with &amp;MI_ are interface children,
    /// so a composite device counts once.
    /// </summary>
    static bool IsUsbParent(string id){ var u=id.ToUpperInvariant(); return u.StartsWith("USB\\VID_") && !u.Contains("&MI_"); }
    // Vị trí logic trên hub/cổng từ registry Enum: LocationInformation -> "Cổng 7 • Hub 3"
    static string Location(string id){
        try{
            using var k=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\"+id); if(k==null) return "";
            var li=k.GetValue("LocationInformation") as string ?? "";
            var m=System.Text.RegularExpressions.Regex.Match(li,@"Port_#0*(\d+)\.Hub_#0*(\d+)");
            return m.Success? "Cổng "+m.Groups[1].Value+" • Hub "+m.Groups[2].Value : li;
        }catch{ return ""; }
    }

    /// <summary>
    /// Must be called on the UI thread, because the continuation is scheduled on the current
    /// synchronization context, where it touches fields and controls.
    /// </summary>
    void ScanUsb(bool first){
        if(!active) return;
        // A scan is already running, so the timer is rearmed and another attempt is made 900 ms
        // later.
        if(scanning){ tUsb.Stop(); tUsb.Start(); return; }   // đang quét nền thì gọi lại theo chu kỳ sau
        scanning=true;
        Task.Run(Snapshot).ContinueWith(t=>{
            scanning=false;
            // On failure the old snapshot is kept, so the next successful scan diffs against it
            // and still reports the change.
            if(!active || t.IsFaulted) return;
            var cur=t.Result;
            // The baseline path lists currently attached parent devices that UsbPort.Query marks
            // External, with no timestamp, and stores cur without diffing.
            if(first||snapshot==null){
                snapshot=cur;
                int shown=0;
                foreach(var kv in cur) if(IsUsbParent(kv.Key)){ var pi=UsbPort.Query(kv.Key); if(!pi.External) continue;
                    AddRow("—","Đang cắm",kv.Value[0],pi,Location(kv.Key),Colors.Black); shown++; }
                // Placeholder row shown when no external device was found at baseline.
                if(shown==0) AddRow("—","","Chưa có thiết bị USB nào cắm ngoài",null,"",Muted);
                return;
            }
            // Diffs only by device ID: keys new in cur count as added, keys missing from cur count
            // as removed.
            var added=new List<string>(); var removed=new List<string>();
            foreach(var kv in cur) if(!snapshot.ContainsKey(kv.Key)) added.Add(kv.Key);
            foreach(var kv in snapshot) if(!cur.ContainsKey(kv.Key)) removed.Add(kv.Key);
            Report(added,cur,"Cắm vào",Good);
            // Removed IDs are looked up in the old snapshot because they no longer exist in cur.
            Report(removed,snapshot,"Rút ra",Muted);
            snapshot=cur;
        },TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Does nothing unless at least one ID is a USB parent. The display name comes from the child
    /// entries. A Volume or WPD name wins at once, a DiskDrive name overrides an earlier pick, and
    /// otherwise the first name that is neither empty nor generic is kept.
    /// </summary>
    void Report(List<string> ids,Dictionary<string,string[]> src,string ev,Color c){
        var parents=new List<string>(); foreach(var id in ids) if(IsUsbParent(id)) parents.Add(id);
        if(parents.Count==0) return;
        string friendly="";
        foreach(var id in ids){
            // For example, the names "HID-compliant mouse", "Kingston DataTraveler" (DiskDrive)
            // and "USB DISK" (Volume) give "USB DISK".
            var n=src[id][0]; if(n=="" || IsGeneric(n)) continue;
            if(src[id][1]=="Volume" || src[id][1]=="WPD"){ friendly=n; break; }
            if(friendly=="" || src[id][1]=="DiskDrive") friendly=n;
        }
        foreach(var pid in parents){
            var name=friendly!=""?friendly:src[pid][0];
            // Location and port details are looked up only for plug-in events, so removal rows
            // leave Type, Speed and Loc empty.
            var loc=ev=="Cắm vào"?Location(pid):"";
            var pi=ev=="Cắm vào"?UsbPort.Query(pid):null;
            // Because portsSeen is a set, plugging into the same location twice does not raise the
            // count.
            if(ev=="Cắm vào" && loc!="") portsSeen.Add(loc);   // chỉ đếm khi có vị trí logic Port_#/Hub_# thật
            if(ev=="Cắm vào" && loc=="") portsSeen.Add(pid);   // máy không khai báo -> đếm theo cây thiết bị
            // A port result marked Slow turns the row Warn regardless of the event colour.
            AddRow(DateTime.Now.ToString("HH:mm:ss"),ev,name,pi,loc, pi!=null&&pi.Slow?Warn:c);
            if(friendly!="") friendly="";
        }
        // Rewritten after every reported event, removals included; the count only grows until
        // Start clears it.
        lblPorts.Text="Đã nhận thiết bị ở "+portsSeen.Count+" vị trí cổng khác nhau"; lblPorts.Foreground=Brush(Good);
        if(ev=="Cắm vào") System.Media.SystemSounds.Asterisk.Play();
    }

    /// <summary>
    /// Property names here are the binding paths used by the columns (Time to Loc) and by the
    /// container style (Fg).
    /// </summary>
    public class UsbRow {
        public string Time{get;set;}=""; public string Ev{get;set;}=""; public string Name{get;set;}=""; public string Type{get;set;}=""; public string Speed{get;set;}=""; public string Loc{get;set;}="";
        public Brush? Fg {get;set;}
    }
    /// <summary>
    /// Inserts at index 0, so the newest event is at the top.
    /// </summary>
    void AddRow(string time,string ev,string name,UsbPort.Result? pi,string loc,Color c){
        lvUsb.Items.Insert(0,new UsbRow{ Time=time,Ev=ev,Name=name,
            Type=pi!=null?pi.Type:"", Speed=pi!=null?pi.Speed:"", Loc=loc, Fg=TextBrush(c) });
    }

    void SetChg(int i,string text,Color c){ chg[i].Text=text; chg[i].Foreground=TextBrush(c); }
    /// <summary>
    /// Called on the dispatcher thread by tChg and Start, so all three WMI queries here run
    /// synchronously every 2 s.
    /// </summary>
    void ReadCharge(){
        var bs=Q("root\\wmi","SELECT * FROM BatteryStatus").FirstOrDefault();
        // With no BatteryStatus object every box shows a placeholder and lastOnline is left
        // unchanged, so the log records nothing.
        if(bs==null){ SetChg(0,"Không có pin / không đọc được",Muted); for(int i=1;i<chg.Length;i++) SetChg(i,"-",Muted); return; }
        bool online=B(bs,"PowerOnline"), charging=B(bs,"Charging"), discharging=B(bs,"Discharging");
        // Rates and voltage are treated as milliwatts and millivolts and divided by 1000 for
        // display; L returns -1 when a value is absent.
        long chargeRate=L(bs,"ChargeRate"), dischRate=L(bs,"DischargeRate"), volt=L(bs,"Voltage");
        long fullCapacity=L(Q("root\\wmi","SELECT * FROM BatteryFullChargedCapacity").FirstOrDefault(),"FullChargedCapacity");
        long cur=L(bs,"RemainingCapacity");

        SetChg(0, online?"CÓ (đang cắm sạc)":"Không (đang chạy pin)",online?Good:Warn);
        // Percent is cur over fullCapacity, rounded and capped at 100. For
        // example, 42000 and 50000 give 84. A failed read yields -1 from L, which leads to the
        // Win32_Battery fallback.
        int pct=fullCapacity>0 && cur>=0 ? (int)Math.Min(100,Math.Round(cur*100.0/fullCapacity)) : -1;
        if(pct<0){ int e=(int)L(Q("root\\cimv2","SELECT EstimatedChargeRemaining FROM Win32_Battery").FirstOrDefault(),"EstimatedChargeRemaining"); if(e>=0) pct=e; }
        // When plugged in but not charging, 95% or more reads as full (Good); anything lower,
        // including an unknown -1, reads as not charging (Bad).
        SetChg(1, charging?"Đang sạc": online? (pct>=95?"Đã đầy":"Cắm sạc nhưng KHÔNG sạc") : discharging?"Đang xả":"-", charging?Good:online?(pct>=95?Good:Bad):Colors.Black);
        SetChg(2, pct>=0 ? pct+"%" : "-", Colors.Black);

        // A ChargeRate of 45000 is shown as "45.0 W".
        if(charging && chargeRate>0){ maxRate=Math.Max(maxRate,chargeRate); SetChg(3,(chargeRate/1000.0).ToString("0.0",CultureInfo.InvariantCulture)+" W",Good); }
        else SetChg(3,"0 W",Muted);

        // Drain is sampled only on battery, because on mains power DischargeRate no longer shows
        // what the machine uses. Eight samples at 2 s span about 16 s; samples of 10, 12 and 14
        // average 12.0 W.
        if(!online && discharging && dischRate>0){ // đo lúc máy KHÔNG cắm sạc (máy chỉ dùng bao nhiêu) -> trung bình 8 mẫu liên tiếp cho đỡ nhiễu
            draws.Enqueue(dischRate/1000.0); while(draws.Count>8) draws.Dequeue();
            double s=0; foreach(var v in draws) s+=v; sysDraw=s/draws.Count; sysDrawAt=DateTime.Now;
        }
        // The last average stays in place after plugging back in, with the time it was measured.
        if(sysDraw>0) SetChg(4, sysDraw.ToString("0.0",CultureInfo.InvariantCulture)+" W   (đo lúc "+sysDrawAt.ToString("HH:mm:ss")+")", Colors.Black);
        else SetChg(4, online?"Chưa đo, rút sạc ~15 giây để đo":"Đang đo...", Muted);

        // The estimate is charge power plus the stored drain; for example, 30000 mW charging plus
        // 12 W drain gives "≈ 42 W", and maxEst keeps the highest value seen.
        if(charging && chargeRate>0 && sysDraw>0){ double est=chargeRate/1000.0+sysDraw; maxEst=Math.Max(maxEst,est); SetChg(5,"≈ "+est.ToString("0",CultureInfo.InvariantCulture)+" W",Good); }
        else if(online && !charging && pct>=95) SetChg(5,"Pin đầy, không ước tính được",Muted);
        else if(charging && sysDraw<=0) SetChg(5,"Cần đo mức tiêu thụ trước",Muted);
        else SetChg(5,"-",Muted);
        SetChg(6, maxEst>0 ? "≈ "+maxEst.ToString("0",CultureInfo.InvariantCulture)+" W" : "-", Colors.Black);
        SetChg(7, volt>0 ? (volt/1000.0).ToString("0.00",CultureInfo.InvariantCulture)+" V" : "-", Colors.Black);

        int onl=online?1:0;
        // A change in mains state logs a plug or unplug line and plays a sound; the first reading
        // after Start logs only a starting line.
        if(lastOnline>=0 && onl!=lastOnline){
            chgLog.AppendText(DateTime.Now.ToString("HH:mm:ss")+"   "+(online?"► Đã CẮM sạc":"◄ Đã RÚT sạc")+Environment.NewLine);
            System.Media.SystemSounds.Asterisk.Play();
        } else if(lastOnline==-1) chgLog.AppendText(DateTime.Now.ToString("HH:mm:ss")+"   Bắt đầu: "+(online?"đang cắm sạc":"đang chạy pin")+Environment.NewLine);
        lastOnline=onl;
    }

    // --- WMI helpers: bọc COMException/ManagementException để không văng chương trình ---
    static List<ManagementObject> Q(string ns,string wql){
        var all=new List<ManagementObject>();
        try{ using var s=new ManagementObjectSearcher(new ManagementScope(ns),new ObjectQuery(wql)); foreach(ManagementObject mo in s.Get()) all.Add(mo); }
        catch(ManagementException){} catch(COMException){} catch(UnauthorizedAccessException){}
        return all;
    }
    /// <summary>
    /// A null object or missing value gives "", and the result is trimmed.
    /// </summary>
    static string S(ManagementBaseObject? o,string p){ try{ return o?[p]?.ToString()?.Trim()??""; }catch(ManagementException){return "";} }
    /// <summary>
    /// True only when the value is a boxed bool set to true; null or another type gives false.
    /// </summary>
    static bool B(ManagementBaseObject? o,string p){ try{ var v=o?[p]; return v is bool && (bool)v; }catch(ManagementException){return false;} }
    /// <summary>
    /// Returns -1 for a null object or value, or when conversion fails, and callers treat -1 as
    /// unknown.
    /// </summary>
    static long L(ManagementBaseObject? o,string p){ try{ var v=o?[p]; return v==null?-1L:Convert.ToInt64(v); }catch(Exception e) when (e is ManagementException||e is FormatException||e is InvalidCastException||e is OverflowException){return -1L;} }
    void OnChargeTick(object s, EventArgs e) { ReadCharge(); }
    void OnUsbTick(object s, EventArgs e) { tUsb.Stop(); ScanUsb(false); }
    /// <summary>
    /// Hooks the hosting window's messages to catch device changes. If no HwndSource is found,
    /// Start still runs but later plug events are not detected.
    /// </summary>
    void OnLoaded(object s, RoutedEventArgs e) { src=PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource; if(src!=null) src.AddHook(Hook); Start(); }
    /// <summary>
    /// Removes the hook before stopping, so a detached view no longer restarts tUsb.
    /// </summary>
    void OnUnloaded(object s, RoutedEventArgs e) { if(src!=null) src.RemoveHook(Hook); Stop(); }
}
