/*
 * These xUnit tests run TrayApp against an in-memory SyncServer, giving each test its own local
 * port and temp folder. Start writes TrayApp's settings file, protected with DPAPI, and Synced
 * pumps the Windows Forms message loop until the tray balloon of a sync shows. The tests then read
 * the resulting workbook with ClosedXML, and the settings file and the server queue, to check the
 * result. The private tray icon is reached by reflection, and its menu is clicked to start further
 * syncs.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

public class SyncTests
{
    /// <summary>
    /// Each test instance increments this counter once, so the tests take ports 18701, 18702 and so
    /// on, and no two servers share a prefix.
    /// </summary>
    private static int port = 18700;
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly string url = $"http://127.0.0.1:{Interlocked.Increment(ref port)}/";
    private readonly SyncServer server;
    private string Book => Path.Combine(dir, "book.xlsx");
    /// <summary>
    /// Assumes TrayApp keeps its settings under XDG_CONFIG_HOME, which the constructor points at
    /// dir.
    /// </summary>
    private string Config => Path.Combine(dir, "PoliceTakip", "desktop.json");

    public SyncTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // TrayApp's awaits resume through this context, so their continuations run only when
        // Application.DoEvents pumps this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        server = new SyncServer(url, "k");
    }

    private TrayApp Start(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        // Last is null, as if no sync had run yet; the tests check whether a sync replaced it.
        File.WriteAllBytes(Config, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new { Path = Book, Server = url, DeviceId = "dev1", Key = key, Last = (DateTime?)null }), null, DataProtectionScope.CurrentUser));
        var app = new TrayApp();
        Synced(app);
        return app;
    }

    /// <summary>
    /// Reads a private instance field; a wrong name makes GetField return null and the call throw.
    /// </summary>
    private static T Field<T>(TrayApp app, string name) => (T)typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);

    // Pumps messages until a sync that has been started shows its balloon.
    private static void Synced(TrayApp app, Action act = null)
    {
        var tray = Field<NotifyIcon>(app, "tray");
        var shown = false;
        EventHandler done = (_, _) => shown = true;
        // Subscribing before act runs means a balloon raised during act is still counted.
        tray.BalloonTipShown += done;
        act?.Invoke();
        // Waits at most 30 seconds, sleeping 10 ms between pumps; on timeout the assertion below
        // fails.
        for (var end = DateTime.Now.AddSeconds(30); !shown && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        tray.BalloonTipShown -= done;
        Assert.True(shown);
    }

    /// <summary>
    /// All clicks happen inside act, before any pumping, so only one balloon is awaited however
    /// many times the item is clicked.
    /// </summary>
    private static void Click(TrayApp app, string item, int times = 1) => Synced(app, () => { var menuItem = Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item); for (var n = 0; n < times; n++) menuItem.PerformClick(); });

    private JsonElement Settings() => JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(Config), null, DataProtectionScope.CurrentUser)).RootElement;

    private string[] Row(string sheet, int row)
    {
        using var wb = new XLWorkbook(Book);
        var ws = wb.Worksheet(sheet);
        // The width comes from the header row, so a data row reads as many cells as there are
        // headers, with empty cells as "".
        return Enumerable.Range(1, ws.Row(1).LastCellUsed().Address.ColumnNumber).Select(c => ws.Cell(row, c).GetString()).ToArray();
    }

    [Fact]
    public void StartSyncsTheEventsAndTheMenuAppendsBelowThem()
    {
        server.Add("customers", new { name = "Ayşe", identity_no = "1" });
        // The note must read back as the text "=1+1".
        server.Add("policies", new { policy_no = "P1", note = "=1+1" });
        var app = Start("k");
        Assert.Equal(new[] { "name", "identity_no" }, Row("Müşteriler", 1));
        Assert.Equal(new[] { "Ayşe", "1" }, Row("Müşteriler", 2));
        Assert.Equal(new[] { "P1", "=1+1" }, Row("Poliçeler", 2));
        Assert.Equal(0, server.Pending);
        // A successful sync replaces the null Last with a string.
        Assert.Equal(JsonValueKind.String, Settings().GetProperty("Last").ValueKind);

        // A second click while the first sync waits on the server appends nothing more.
        server.Add("customers", new { name = "Çağrı", identity_no = "2" });
        Click(app, "Şimdi senkronize et", 2);
        // Pumps one more second so that a second sync, had one started, would also have finished
        // before the rows are read.
        for (var end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.Equal(new[] { "Çağrı", "2" }, Row("Müşteriler", 3));
        Assert.Equal(new[] { "", "" }, Row("Müşteriler", 4));
        // The start sync creates the workbook; the click sync must leave exactly one backup.
        Assert.Single(Directory.GetFiles(Book + ".backups"));
    }

    [Fact]
    public void EachValueGoesUnderItsOwnHeaderAndEachSyncKeepsItsOwnCopy()
    {
        server.Add("claims", new { claim_no = "H1", amount = 5 });
        // The keys come in another order and add a new key: amount still lands under amount, and
        // status becomes a third column.
        server.Add("claims", new { amount = 7, status = "Açık", claim_no = "H2" });
        var app = Start("k");
        Assert.Equal(new[] { "claim_no", "amount", "status" }, Row("Hasar Dosyaları", 1));
        // H1 had no status, so its third cell is empty.
        Assert.Equal(new[] { "H1", "5", "" }, Row("Hasar Dosyaları", 2));
        Assert.Equal(new[] { "H2", "7", "Açık" }, Row("Hasar Dosyaları", 3));
        for (var i = 0; i < 2; i++) { server.Add("claims", new { claim_no = "H" + i }); Click(app, "Şimdi senkronize et"); }
        // Two syncs on an existing workbook give two backups.
        Assert.Equal(2, Directory.GetFiles(Book + ".backups").Length);
    }

    [Fact]
    public void AWrongKeyLeavesNoWorkbookAndNoLast()
    {
        server.Add("customers", new { name = "Ayşe" });
        // The server answers 401, yet a balloon must still show.
        Start("wrong");
        Assert.False(File.Exists(Book));
        Assert.Equal(JsonValueKind.Null, Settings().GetProperty("Last").ValueKind);
        // Nothing was acknowledged, so the event stays queued.
        Assert.Equal(1, server.Pending);
    }

    [Fact]
    public void StartWithNoWorkbookAsksForItAndTheSettingsThenSyncs()
    {
        server.Add("payments", new { amount = 10 });
        // Answers are given in the order the dialogs are expected: workbook path, server, device
        // id, key.
        var answers = new Queue<string>(new[] { Book, url, "dev1", "k" });
        Form answered = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault();
            // Remembering the handled form keeps one dialog from being answered twice across
            // ticks.
            if (form == null || form == answered || answers.Count == 0) return;
            answered = form;
            // Fills the first text box or editable combo box in the pre-order walk, then confirms
            // with the form's accept button.
            Controls(form).First(c => c is TextBox || c is ComboBox { DropDownStyle: ComboBoxStyle.DropDown }).Text = answers.Dequeue();
            form.AcceptButton.PerformClick();
        };
        timer.Start();
        // No settings file exists yet, so the new TrayApp must ask for the settings before it
        // syncs.
        Synced(new TrayApp());
        var s = Settings();
        Assert.Equal(new[] { Book, url, "dev1", "k" }, new[] { "Path", "Server", "DeviceId", "Key" }.Select(n => s.GetProperty(n).GetString()));
        Assert.Equal(new[] { "10" }, Row("Tahsilatlar", 2));
    }

    /// <summary>
    /// Lists every descendant control, each parent ahead of its own children.
    /// </summary>
    private static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));
}
