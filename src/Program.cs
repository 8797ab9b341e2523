/*
 * A Windows tray application that pulls pending change events from a configured server, appends
 * them as rows to a local Excel workbook and then acknowledges them. Settings (workbook path,
 * server, device id, key, last sync time) are kept as JSON encrypted with DPAPI for the current
 * user, and they are loaded at startup. A sync runs at startup, from the menu, after a file is
 * chosen and once a day from the timer. Each run fetches events, backs up the workbook, appends
 * each event to a sheet chosen by its kind, saves, and only then posts the event ids back.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

ApplicationConfiguration.Initialize();
// Run blocks on the UI message loop until Exit calls Application.Exit.
System.Windows.Forms.Application.Run(new TrayApp());

sealed class TrayApp : System.Windows.Forms.ApplicationContext
{
    /// <summary>
    /// Property names become the JSON keys, so renaming one leaves that value null when an existing
    /// config file is read.
    /// </summary>
    private record Settings(string? Path, string? Server, string? DeviceId, string? Key, DateTime? Last);

    private readonly System.Windows.Forms.NotifyIcon tray;
    private readonly System.Windows.Forms.Timer timer;
    private readonly HttpClient http = new();
    private string? path, server, deviceId, key;
    private DateTime? last;
    /// <summary>
    /// In memory only, so after a restart past 16:59 the timer runs the same Turkey day's sync
    /// again.
    /// </summary>
    private DateTime? dailyRun;
    /// <summary>
    /// Sync sets this before its first await, so a second call made while the first is awaiting
    /// sees it and returns.
    /// </summary>
    private bool syncing;
    private string Config => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"PoliceTakip","desktop.json");

    public TrayApp()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        // Loaded before the menu and startup check, so Durum and the path test below see stored
        // values.
        LoadConfig();
        tray = new System.Windows.Forms.NotifyIcon{Icon=System.Drawing.SystemIcons.Shield,Visible=true,Text="Poliçe Takip yedekleme"};
        var menu=new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Excel dosyasını seç",null,(_,_)=>SelectFile());
        menu.Items.Add("Şimdi senkronize et",null,async(_,_)=>await Sync());
        menu.Items.Add("Durum",null,(_,_)=>System.Windows.Forms.MessageBox.Show(last==null?"Henüz senkronizasyon yapılmadı.":$"Son senkronizasyon: {last:dd.MM.yyyy HH:mm}"));
        menu.Items.Add("Çıkış",null,(_,_)=>Exit());
        tray.ContextMenuStrip=menu;
        timer=new System.Windows.Forms.Timer{Interval=60_000};
        // The timer ticks every 60 seconds. The first tick at or after 16:59 Turkey time runs that
        // Turkey day's sync, once.
        timer.Tick+=async(_,_)=>{var tr=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Turkey Standard Time");if((tr.Hour>16||tr.Hour==16&&tr.Minute>=59)&&dailyRun!=tr.Date){dailyRun=tr.Date;await Sync();}};
        timer.Start();
        // The constructor cannot await, so Sync is started without waiting; Sync catches its own
        // exceptions.
        if(string.IsNullOrWhiteSpace(path))SelectFile();else Sync();
    }
    private void LoadConfig()
    {
        if(!File.Exists(Config))return;
        // A file that cannot be decrypted or parsed, such as one written under another Windows
        // user, leaves every field null, so the constructor asks for a file.
        try{var s=JsonSerializer.Deserialize<Settings>(Unprotect(File.ReadAllBytes(Config)));path=s?.Path;server=s?.Server;deviceId=s?.DeviceId;key=s?.Key;last=s?.Last;}
        catch{}
    }
    /// <summary>
    /// Rewrites the whole file each time, encrypted with the current user's DPAPI key.
    /// </summary>
    private void SaveConfig(){var json=JsonSerializer.SerializeToUtf8Bytes(new Settings(path,server,deviceId,key,last));File.WriteAllBytes(Config,Protect(json));}
    static byte[] Protect(byte[] x)=>ProtectedData.Protect(x,null,DataProtectionScope.CurrentUser);
    static byte[] Unprotect(byte[] x)=>ProtectedData.Unprotect(x,null,DataProtectionScope.CurrentUser);
    private void SelectFile()
    {
        using var dlg=new System.Windows.Forms.SaveFileDialog{Filter="Excel dosyası (*.xlsx)|*.xlsx",FileName="police-takip.xlsx",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)};
        if(dlg.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
        path=dlg.FileName;
        // InputBox returns an empty string on cancel; an empty server or key makes Sync return at
        // its first check.
        server=Microsoft.VisualBasic.Interaction.InputBox("Sunucu adresi","Poliçe Takip","https://sync.server.example");
        deviceId=Microsoft.VisualBasic.Interaction.InputBox("Cihaz kimliği","Poliçe Takip");
        key=Microsoft.VisualBasic.Interaction.InputBox("Güvenli erişim anahtarı","Poliçe Takip");
        SaveConfig();Sync();
    }
    private async System.Threading.Tasks.Task Sync()
    {
        // The device id is not required; when it is null an empty stream_id is sent.
        if(string.IsNullOrWhiteSpace(path)||string.IsNullOrWhiteSpace(server)||string.IsNullOrWhiteSpace(key))return;
        // A sync that starts while another is still running does nothing.
        if(syncing)return;syncing=true;
        try
        {
            using var req=new HttpRequestMessage(HttpMethod.Get,server.TrimEnd('/')+"/api/v1/desktop-backup/sync?stream_id="+Uri.EscapeDataString(deviceId??""));
            req.Headers.Add("X-API-Key",key);
            using var resp=await http.SendAsync(req);resp.EnsureSuccessStatusCode();
            using var doc=JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var events=doc.RootElement.GetProperty("data").GetProperty("events");
            // With no events, the run counts as successful without opening or backing up the
            // workbook.
            if(events.GetArrayLength()==0){last=DateTime.Now;SaveConfig();return;}
            Directory.CreateDirectory(path+".backups");
            // The dated copy is taken before the workbook is opened, so a failure while appending
            // leaves the prior file recoverable.
            if(File.Exists(path))File.Copy(path,path+".backups\\"+DateTime.Now.ToString("yyyyMMdd-HHmmssfff")+".xlsx",true);
            // A missing workbook starts empty; Append then creates sheets and headers.
            using var wb=File.Exists(path)?new XLWorkbook(path):new XLWorkbook();
            foreach(var el in events.EnumerateArray())Append(wb,el.GetProperty("kind").GetString()!,el.GetProperty("payload"));
            wb.SaveAs(path);
            // The ack carries the stream_id returned by the server, not the locally stored device
            // id.
            var ids=events.EnumerateArray().Select(e=>e.GetProperty("id").GetInt64()).ToArray();
            using var ack=new HttpRequestMessage(HttpMethod.Post,server.TrimEnd('/')+"/api/v1/desktop-backup/sync/ack");
            ack.Headers.Add("X-API-Key",key);
            ack.Content=JsonContent.Create(new {stream_id=doc.RootElement.GetProperty("data").GetProperty("stream_id").GetString(),event_ids=ids});
            (await http.SendAsync(ack)).EnsureSuccessStatusCode();last=DateTime.Now;SaveConfig();
            tray.ShowBalloonTip(3000,"Poliçe Takip","Senkronizasyon tamamlandı.",System.Windows.Forms.ToolTipIcon.Info);
        }
        catch(Exception){tray.ShowBalloonTip(4000,"Poliçe Takip","Senkronizasyon daha sonra yeniden denenecek.",System.Windows.Forms.ToolTipIcon.Warning);}
        finally{syncing=false;}
    }
    static void Append(XLWorkbook wb,string kind,JsonElement p)
    {
        // Known kinds map to fixed sheet names; any other kind becomes its own sheet name.
        var sheet=kind switch{"customers"=>"Müşteriler","policies"=>"Poliçeler","claims"=>"Hasar Dosyaları","payments"=>"Tahsilatlar",_=>kind};
        IXLWorksheet ws = wb.Worksheets.TryGetWorksheet(sheet,out var found)?found:wb.Worksheets.Add(sheet);
        // An empty sheet gets headers from the payload's property order, e.g. {"name":…,"phone":…}
        // gives A1 "name" and B1 "phone".
        if(ws.LastRowUsed()==null){var c=0;foreach(var prop in p.EnumerateObject())ws.Cell(1,++c).Value=prop.Name;}
        // Rows always start at 2 or below, because row 1 always holds headers by this point.
        var row=(ws.LastRowUsed()?.RowNumber()??1)+1;var col=0;
        // Each value goes in the column whose row-1 header is its property's name; a property with
        // no header yet gets one in the next free column of row 1. A value that starts
        // with =, +, - or @ gets a leading apostrophe so the spreadsheet keeps it as text instead
        // of reading it as a formula.
        foreach(var prop in p.EnumerateObject()){col=ws.Row(1).CellsUsed().FirstOrDefault(c=>c.GetString()==prop.Name)?.Address.ColumnNumber??0;
            if(col==0){col=(ws.Row(1).LastCellUsed()?.Address.ColumnNumber??0)+1;ws.Cell(1,col).Value=prop.Name;}
            var v=prop.Value.ValueKind==JsonValueKind.String?prop.Value.GetString():prop.Value.ToString();if(prop.Name.Contains("identity",StringComparison.OrdinalIgnoreCase))v=p.GetProperty("identity_no").GetString();if(v is not null && (v.StartsWith("=")||v.StartsWith("+")||v.StartsWith("-")||v.StartsWith("@")))v="'"+v;ws.Cell(row,col).Value=v;}
    }
    /// <summary>
    /// Hiding the icon first stops it from lingering in the notification area after exit.
    /// </summary>
    private void Exit(){tray.Visible=false;System.Windows.Forms.Application.Exit();}
}
