/*
 * Builds the agent's settings window in code as six tabs: status with start/stop and update check,
 * database connection profiles, relay and API URLs, agent-key activation, WhatsApp Web messaging,
 * and a live log view. AgentSettings and ConnectionProfileStore are loaded anew for each refresh,
 * save or test instead of being held in fields, so every action works on the stored state of that
 * moment. Handlers for AgentHost, Logger and WhatsAppService events post their work through
 * Dispatcher.UIThread, so they can be raised from any thread. Those handlers are kept in fields so
 * that Closed can unsubscribe the exact delegates added while the tabs were built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ConnectionProfileStore = AlvoVia.Linux.Config.ConnectionProfileStore;
using Logger = AlvoVia.Linux.Core.Logger;
using AgentSettings = AlvoVia.Linux.Config.AgentSettings;
using ActivationResult = AlvoVia.Linux.License.ActivationResult;
using LicenseManager = AlvoVia.Linux.License.LicenseManager;
using IQueryDialect = AlvoVia.Linux.Database.IQueryDialect;
using DialectFactory = AlvoVia.Linux.Database.DialectFactory;
using DriverKind = AlvoVia.Linux.Database.DriverKind;
using WhatsAppService = AlvoVia.Linux.WhatsAppWeb.WhatsAppService;
using SendResult = AlvoVia.Linux.WhatsAppWeb.SendResult;

namespace AlvoVia.Mac;

/// <summary>Simple configuration window (status / agent key / server URLs).</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Agent whose running and connected flags drive the status tab, and which is stopped, started
    /// or restarted from the status and activation tabs.
    /// </summary>
    private readonly AgentHost _host;

    /// <summary>
    /// Value labels of the status tab. RefreshStatus fills all of them except _verValue, which
    /// RunUpdateCheck rewrites while it checks for and downloads updates.
    /// </summary>
    private TextBlock _statusValue, _firmValue, _packageValue, _expiryValue, _agentValue, _verValue;
    /// <summary>
    /// Start/stop button. RefreshStatus keeps its caption in step with _host.IsRunning.
    /// </summary>
    private Button _toggleBtn;

    // profiles tab
    private ListBox _profileList;
    /// <summary>
    /// Inputs of the new-profile form. _pRaw is used only in raw (advanced) mode; the others feed
    /// BuildConnString in guided mode.
    /// </summary>
    private TextBox _pName, _pHost, _pPort, _pDb, _pUser, _pPass, _pRaw;
    /// <summary>
    /// Driver picker with the items mssql, mysql, postgres and odbc. Its text is parsed by
    /// DialectFactory when a profile is saved.
    /// </summary>
    private ComboBox _pDriver;
    /// <summary>
    /// _pAdvanced switches between the guided and the raw form and is forced on for odbc;
    /// _pAllowWrites becomes the profile's AllowWrites flag.
    /// </summary>
    private CheckBox _pAdvanced, _pAllowWrites;
    /// <summary>
    /// Host/port/database/user/password fields, shown only while _pAdvanced is unchecked.
    /// </summary>
    private StackPanel _guidedPanel;
    /// <summary>
    /// Labeled raw connection-string box, shown only while _pAdvanced is checked.
    /// </summary>
    private Control _rawPanel;
    /// <summary>
    /// Shared result line of the profiles tab, written only through SetProfileStatus.
    /// </summary>
    private TextBlock _pStatus;

    // whatsapp-web tab
    private Image _waImage;
    /// <summary>
    /// WhatsApp connection state line, written by SetWaStatus, ShowQr and EnableWhatsAppAsync.
    /// </summary>
    private TextBlock _waStatus;
    /// <summary>
    /// Button that installs Chromium and starts the service. It is hidden once the bridge is ready,
    /// a QR arrives or login succeeds.
    /// </summary>
    private Button _waEnableBtn;
    /// <summary>
    /// QR and login handlers are stored so the Closed handler can remove the same delegate
    /// instances from the WhatsAppService singleton.
    /// </summary>
    private Action<string> _waQrHandler;
    private Action<bool> _waLoginHandler;
    /// <summary>
    /// Local path of the picked attachment. Null or empty means the send button sends plain text
    /// instead of an image.
    /// </summary>
    private string _waImagePath;

    // log tab
    private TextBox _logBox;
    /// <summary>
    /// Logger subscription kept so it can be removed on close. _logLines holds the visible log
    /// lines, and AppendLog caps it at 500.
    /// </summary>
    private Action<string> _logHandler;
    private readonly System.Collections.Generic.Queue<string> _logLines = new();

    /// <summary>
    /// Invoked after an update has been downloaded and applied. Whoever owns the window decides how
    /// to exit.
    /// </summary>
    public Action QuitRequested;

    /// <summary>
    /// Builds every tab before subscribing to host events, because the handlers and RefreshStatus
    /// use controls that the tab builders create.
    /// </summary>
    public MainWindow(AgentHost host)
    {
        // Kept for the whole life of the window. The status and firm tabs call into it.
        _host = host;

        // Tab order sets the indices that ShowTab accepts: 0 status, 1 profiles, 2 server, 3 firm,
        // 4 WhatsApp, 5 logs.
        Title = "AlvoVia — Yapılandırma";
        Width = 720;
        Height = 560;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var tabs = new TabControl { Padding = new Thickness(0) };
        tabs.Items.Add(new TabItem { Header = "Durum", Content = BuildStatusTab() });
        tabs.Items.Add(new TabItem { Header = "Bağlantı Profilleri", Content = BuildProfilesTab() });
        tabs.Items.Add(new TabItem { Header = "Sunucu Ayarları", Content = BuildServerTab() });
        tabs.Items.Add(new TabItem { Header = "Firma Değiştir", Content = BuildFirmTab() });
        tabs.Items.Add(new TabItem { Header = "WhatsApp Web", Content = BuildWhatsAppTab() });
        tabs.Items.Add(new TabItem { Header = "Loglar", Content = BuildLogsTab() });

        Content = tabs;

        // Connection changes only trigger a status refresh. The bool argument is ignored and the
        // state is read back from _host.
        _host.ConnectionChanged += OnConnectionChanged;
        // Status and profile list are filled when the window opens, not in the constructor, so
        // each opening shows current data.
        Opened += (_, _) =>
        {
            RefreshStatus();
            LoadProfiles();
        };
        // Unsubscribes everything the window added to longer-lived objects. The null checks cover
        // handlers whose tab builder never assigned them.
        Closed += (_, _) =>
        {
            _host.ConnectionChanged -= OnConnectionChanged;
            if (_logHandler != null) Logger.OnLog -= _logHandler;
            var wa = WhatsAppService.Instance;
            if (_waQrHandler != null) wa.QrUpdated -= _waQrHandler;
            if (_waLoginHandler != null) wa.LoginStateChanged -= _waLoginHandler;
        };
    }

    /// <summary>Opens the window focused on a specific tab.</summary>
    public void ShowTab(int index)
    {
        // An out-of-range index leaves the current tab selected, but the window is still shown and
        // activated.
        if (Content is TabControl tabs && index >= 0 && index < tabs.Items.Count)
            tabs.SelectedIndex = index;
        Show();
        Activate();
    }

    /// <summary>Checks for a newer build and downloads/applies it.</summary>
    public async void RunUpdateCheck()
    {
        // Status row 5 doubles as the update progress line. Each outcome below overwrites it.
        _verValue.Text = "güncelleme denetleniyor...";
        try
        {
            // A null result means the version could not be fetched, which is reported differently
            // from being up to date.
            var latest = await Updater.CheckLatestAsync();
            if (latest == null) { _verValue.Text = $"v{Updater.CurrentVersion} (sürüm bilgisi alınamadı)"; return; }
            if (!Updater.IsNewer(latest, Updater.CurrentVersion)) { _verValue.Text = $"v{Updater.CurrentVersion} (güncel)"; return; }

            _verValue.Text = $"yeni sürüm v{latest} indiriliyor...";
            // The progress callback is posted to the UI thread so the label updates safely
            // wherever the updater reports from. When the call returns false the last progress
            // text stays visible and the window stays open.
            if (await Updater.DownloadAndApplyAsync(s => Avalonia.Threading.Dispatcher.UIThread.Post(() => _verValue.Text = s)))
                QuitRequested?.Invoke();   // exit so the new build takes over
        }
        catch (Exception ex)
        {
            // The method is async void, so this catch is the only place its failures surface; they
            // end up in the version label.
            _verValue.Text = "güncelleme hatası: " + ex.Message;
        }
    }

    private Control BuildStatusTab()
    {
        // Seven auto-height rows: six label/value pairs, then the start/stop button in row 6.
        var grid = new Grid { Margin = new Thickness(20) };
        for (int i = 0; i < 7; i++)
            grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));

        // Every value starts as the ValueBlock placeholder until the first RefreshStatus.
        _statusValue = ValueBlock();
        _agentValue = ValueBlock();
        _firmValue = ValueBlock();
        _packageValue = ValueBlock();
        _expiryValue = ValueBlock();
        _verValue = ValueBlock();
        _verValue.Text = "v" + Updater.CurrentVersion;

        // The first AddRow call also creates the 110 px label column and the star value column,
        // because this grid starts with none.
        AddRow(grid, 0, "Bağlantı:", _statusValue);
        AddRow(grid, 1, "Agent:", _agentValue);
        AddRow(grid, 2, "Firma:", _firmValue);
        AddRow(grid, 3, "Paket:", _packageValue);
        AddRow(grid, 4, "Bitiş:", _expiryValue);
        AddRow(grid, 5, "Sürüm:", _verValue);

        _toggleBtn = new Button
        {
            Content = "Durdur",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(16, 8)
        };
        // The button's caption and the host's running state are kept in step by ToggleAgent, which
        // calls RefreshStatus right after starting or stopping.
        _toggleBtn.Click += (_, _) => ToggleAgent();
        Grid.SetRow(_toggleBtn, 6);
        grid.Children.Add(_toggleBtn);

        return new ScrollViewer { Content = grid };
    }

    /// <summary>
    /// Refreshes at once so the caption flips immediately. Later connect/disconnect updates arrive
    /// through OnConnectionChanged.
    /// </summary>
    private void ToggleAgent()
    {
        if (_host.IsRunning) _host.Stop(); else _host.Start();
        RefreshStatus();
    }

    /// <summary>
    /// Reloads settings on every call, so changes saved from the server or firm tabs appear here
    /// without reopening the window.
    /// </summary>
    private void RefreshStatus()
    {
        var s = AgentSettings.Load();
        // A blank agent name shows "(?)", a null firm or package shows a dash, and a null expiry
        // shows "süresiz".
        _agentValue.Text = string.IsNullOrWhiteSpace(s.AgentName) ? "(?)" : s.AgentName;
        _firmValue.Text = s.FirmName ?? "—";
        _packageValue.Text = (s.PackageName ?? "—") + (s.IsTrial ? " (deneme)" : "");
        // Formats the expiry date only, e.g. a value on 5 March 2026 becomes "2026-03-05".
        _expiryValue.Text = s.LicenseExpiresAt?.ToString("yyyy-MM-dd") ?? "süresiz";

        // Three states, checked in this order: stopped (gray), running and connected (green),
        // running but not yet connected (orange).
        if (!_host.IsRunning)
        {
            _statusValue.Text = "durduruldu";
            _statusValue.Foreground = Brushes.Gray;
        }
        else if (_host.Connected)
        {
            _statusValue.Text = "bağlı";
            _statusValue.Foreground = Brushes.SeaGreen;
        }
        else
        {
            _statusValue.Text = "bağlanıyor...";
            _statusValue.Foreground = Brushes.DarkOrange;
        }

        _toggleBtn.Content = _host.IsRunning ? "Durdur" : "Başlat";
    }

    /// <summary>
    /// Posts to the UI thread so the refresh works whichever thread raises ConnectionChanged.
    /// </summary>
    private void OnConnectionChanged(bool _) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshStatus);

    // ===== Connection profiles tab =====
    private Control BuildProfilesTab()
    {
        // DockPanel lets the last child, the scrolling form, fill whatever space the list and
        // button row docked at the top leave over.
        var root = new DockPanel { Margin = new Thickness(16) };

        // Items are display strings built by LoadProfiles. SelectedProfileName recovers the
        // profile name from them.
        _profileList = new ListBox { Height = 110 };
        DockPanel.SetDock(_profileList, Dock.Top);

        var listButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 10) };
        DockPanel.SetDock(listButtons, Dock.Top);
        var refreshBtn = new Button { Content = "Yenile" };
        refreshBtn.Click += (_, _) => LoadProfiles();
        var removeBtn = new Button { Content = "Sil" };
        removeBtn.Click += (_, _) => RemoveSelectedProfile();
        var testBtn = new Button { Content = "Bağlantıyı Test Et" };
        testBtn.Click += (_, _) => TestSelectedProfile();
        listButtons.Children.Add(refreshBtn);
        listButtons.Children.Add(removeBtn);
        listButtons.Children.Add(testBtn);

        // form
        _pName = new TextBox { Watermark = "accounting_db" };
        // Code reading the selection falls back to "mssql" when SelectedItem is null, so a missing
        // selection still counts as mssql.
        _pDriver = new ComboBox { SelectedIndex = 0 };
        foreach (var d in new[] { "mssql", "mysql", "postgres", "odbc" })
            _pDriver.Items.Add(d);
        // Each driver change updates the port hint and may force raw mode, see OnDriverChanged.
        _pDriver.SelectionChanged += (_, _) => OnDriverChanged();

        _pHost = new TextBox { Watermark = "10.0.0.5 veya sunucu adı" };
        _pPort = new TextBox { Watermark = "1433", Width = 110, HorizontalAlignment = HorizontalAlignment.Left };
        _pDb = new TextBox { Watermark = "veritabanı adı" };
        _pUser = new TextBox { Watermark = "kullanıcı" };
        // Password characters are masked on screen; AddProfile reads the text untrimmed.
        _pPass = new TextBox { PasswordChar = '•' };

        _guidedPanel = new StackPanel { Spacing = 6 };
        _guidedPanel.Children.Add(LabeledField("Sunucu / Host", _pHost));
        _guidedPanel.Children.Add(LabeledField("Port", _pPort));
        _guidedPanel.Children.Add(LabeledField("Veritabanı", _pDb));
        _guidedPanel.Children.Add(LabeledField("Kullanıcı", _pUser));
        _guidedPanel.Children.Add(LabeledField("Parola", _pPass));

        _pRaw = new TextBox
        {
            Watermark = "Driver={ODBC Driver 18 for SQL Server};Server=...;Database=...;UID=...;PWD=...",
            AcceptsReturn = true,
            Height = 64,
            TextWrapping = TextWrapping.Wrap
        };
        // The raw panel starts hidden. UpdateBuilderMode toggles it opposite to the guided panel.
        _rawPanel = LabeledField("Connection string", _pRaw);
        _rawPanel.IsVisible = false;

        _pAdvanced = new CheckBox { Content = "Gelişmiş: ham connection string gir" };
        // Toggling the checkbox only swaps which panel is visible; values typed in the hidden
        // panel are kept.
        _pAdvanced.IsCheckedChanged += (_, _) => UpdateBuilderMode();
        _pAllowWrites = new CheckBox { Content = "Yazma sorgularına (INSERT/UPDATE/DELETE) izin ver" };

        var addBtn = new Button { Content = "Profili Kaydet", Margin = new Thickness(0, 6, 0, 0), Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
        addBtn.Click += (_, _) => AddProfile();

        _pStatus = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(new TextBlock { Text = "Yeni profil", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        form.Children.Add(LabeledField("Profil adı", _pName));
        form.Children.Add(LabeledField("Veritabanı sürücüsü", _pDriver));
        form.Children.Add(_pAdvanced);
        form.Children.Add(_guidedPanel);
        form.Children.Add(_rawPanel);
        form.Children.Add(_pAllowWrites);
        form.Children.Add(addBtn);
        form.Children.Add(_pStatus);

        root.Children.Add(_profileList);
        root.Children.Add(listButtons);
        root.Children.Add(new ScrollViewer { Content = form });

        // Runs once at build time to set the port hint and the guided/raw mode for the initial
        // driver.
        OnDriverChanged();
        return root;
    }

    private void OnDriverChanged()
    {
        // A null selection is treated as mssql, so the hint defaults to 1433.
        var d = (_pDriver.SelectedItem as string) ?? "mssql";
        _pPort.Watermark = d switch { "mysql" => "3306", "postgres" => "5432", _ => "1433" };

        // ODBC's connection string is the user's own DSN/full string — there's no meaningful
        // "guided" form for it, so default/force the raw view whenever it's selected.
        if (d == "odbc")
        {
            _pAdvanced.IsChecked = true;
            _pAdvanced.IsEnabled = false;
        }
        else
        {
            // Moving away from odbc re-enables the checkbox but leaves it checked, so the raw form
            // stays visible until the user unchecks it.
            _pAdvanced.IsEnabled = true;
        }
        // Applied last so the panel visibility matches the checkbox state just set.
        UpdateBuilderMode();
    }

    private void UpdateBuilderMode()
    {
        // IsChecked is a nullable bool; an indeterminate state counts as unchecked, i.e. guided
        // mode.
        bool raw = _pAdvanced.IsChecked == true;
        _guidedPanel.IsVisible = !raw;
        _rawPanel.IsVisible = raw;
    }

    /// <summary>
    /// Small gray caption stacked above the given control. Used for every field on the profiles and
    /// WhatsApp tabs.
    /// </summary>
    private static Control LabeledField(string label, Control field)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Brushes.Gray });
        panel.Children.Add(field);
        return panel;
    }

    // Builds the driver-native connection string from the guided form, so the user never has to
    // know the raw format ("Server=..."/"Host=..." etc.).
    private static string BuildConnString(string driver, string host, string port, string db, string user, string pass)
    {
        // Each driver uses its own key names. Host, database, user and password go through
        // QuoteValue; the port is inserted as typed, with only an empty port replaced by the
        // driver default.
        switch (driver)
        {
            case "mysql":
                // Example: host "db1", empty port, database "acc", user "u", password "p" gives
                // Server=db1;Port=3306;Database=acc;Uid=u;Pwd=p;SslMode=Preferred.
                return $"Server={QuoteValue(host)};Port={(port.Length == 0 ? "3306" : port)};Database={QuoteValue(db)};Uid={QuoteValue(user)};Pwd={QuoteValue(pass)};SslMode=Preferred";
            case "postgres":
                return $"Host={QuoteValue(host)};Port={(port.Length == 0 ? "5432" : port)};Database={QuoteValue(db)};Username={QuoteValue(user)};Password={QuoteValue(pass)};SslMode=Prefer";
            default: // mssql (ODBC goes raw-only, see OnDriverChanged)
                string server = host + (port.Length == 0 ? "" : "," + port);
                return $"Server={QuoteValue(server)};Database={QuoteValue(db)};User Id={QuoteValue(user)};Password={QuoteValue(pass)};TrustServerCertificate=true";
        }
    }

    // Quotes a value only where the connection-string syntax needs it (";", quotes, edge spaces).
    private static string QuoteValue(string value) =>
        new System.Data.Common.DbConnectionStringBuilder { ["v"] = value }.ConnectionString.Substring(2);

    /// <summary>
    /// Rebuilds the list from the store each time. Corrupted profiles show [BOZUK], which takes
    /// precedence over the write flag [yazma].
    /// </summary>
    private void LoadProfiles()
    {
        try
        {
            var store = ConnectionProfileStore.Load();
            _profileList.Items.Clear();
            foreach (var p in store.Profiles)
            {
                string flags = p.IsCorrupted ? " [BOZUK]" : (p.AllowWrites ? " [yazma]" : "");
                // Two spaces and "(" separate name from driver; SelectedProfileName splits on
                // exactly that marker, e.g. "acc  (mssql) [yazma]".
                _profileList.Items.Add($"{p.Name}  ({p.Driver}){flags}");
            }
        }
        catch (Exception ex)
        {
            // A load failure leaves the list cleared or partly filled and reports the error on the
            // profiles status line.
            SetProfileStatus("Profiller okunamadı: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Returns null when nothing is selected. Example: "acc  (postgres)" gives "acc". If the marker
    /// is missing or sits at position 0, the whole item text is returned.
    /// </summary>
    private string SelectedProfileName()
    {
        var item = _profileList.SelectedItem as string;
        if (item == null) return null;
        int idx = item.IndexOf("  (", StringComparison.Ordinal);
        return idx > 0 ? item.Substring(0, idx) : item;
    }

    /// <summary>
    /// Validation runs before anything is loaded or written: name of at least 2 characters after
    /// trimming, then either a non-empty raw string or both host and database in guided mode.
    /// </summary>
    private void AddProfile()
    {
        // Driver is read before validation because it is needed for both BuildConnString and
        // DialectFactory.Parse.
        string name = _pName.Text?.Trim() ?? "";
        string driverKey = (_pDriver.SelectedItem as string) ?? "mssql";
        if (name.Length < 2) { SetProfileStatus("Profil adı en az 2 karakter olmalı.", true); return; }

        string cs;
        if (_pAdvanced.IsChecked == true)
        {
            // The raw string is stored as entered apart from trimming; it is not parsed or checked
            // here.
            cs = _pRaw.Text?.Trim() ?? "";
            if (cs.Length == 0) { SetProfileStatus("Connection string boş olamaz.", true); return; }
        }
        else
        {
            string h = _pHost.Text?.Trim() ?? "";
            string d = _pDb.Text?.Trim() ?? "";
            if (h.Length == 0 || d.Length == 0)
            {
                SetProfileStatus("Sunucu ve veritabanı zorunlu (ya da Gelişmiş'i işaretleyip ham string girin).", true);
                return;
            }
            // The password is passed untrimmed, unlike the other fields, so leading or trailing
            // spaces in it are kept.
            cs = BuildConnString(driverKey, h, _pPort.Text?.Trim() ?? "", d,
                _pUser.Text?.Trim() ?? "", _pPass.Text ?? "");
        }

        try
        {
            // Parse then Key means the stored driver is the key DialectFactory produces for the
            // parsed kind, not the raw combo text. A parse failure lands in the catch below.
            var kind = DialectFactory.Parse(driverKey);
            var store = ConnectionProfileStore.Load();
            // AddOrReplace means saving under an existing name overwrites that profile.
            store.AddOrReplace(new AlvoVia.Linux.Config.ConnectionProfile
            {
                Name = name,
                Driver = DialectFactory.Key(kind),
                ConnectionString = cs,
                AllowWrites = _pAllowWrites.IsChecked == true
            });
            store.Save();
            // After a successful save the text fields are cleared for the next entry. Port, driver
            // and both checkboxes keep their values.
            _pName.Text = "";
            _pHost.Text = "";
            _pDb.Text = "";
            _pUser.Text = "";
            _pPass.Text = "";
            _pRaw.Text = "";
            LoadProfiles();
            // The message asks for an agent restart (Durdur/Başlat on the status tab), since the
            // save only writes the store.
            SetProfileStatus("Profil kaydedildi: " + name + ". Uygulanması için agent'ı yeniden başlatın (Durum → Durdur/Başlat).", false);
        }
        catch (Exception ex)
        {
            SetProfileStatus("Kaydedilemedi: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Works on a freshly loaded store. The store is saved and the list reloaded only when Remove
    /// reports that it found the name.
    /// </summary>
    private void RemoveSelectedProfile()
    {
        string name = SelectedProfileName();
        if (name == null) { SetProfileStatus("Önce listeden bir profil seçin.", true); return; }
        try
        {
            var store = ConnectionProfileStore.Load();
            if (store.Remove(name))
            {
                store.Save();
                LoadProfiles();
                SetProfileStatus("Silindi: " + name, false);
            }
            else SetProfileStatus("Bulunamadı: " + name, true);
        }
        catch (Exception ex)
        {
            SetProfileStatus("Silinemedi: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Looks the profile up again by name rather than trusting the list, so a profile removed
    /// elsewhere is reported as not found.
    /// </summary>
    private void TestSelectedProfile()
    {
        string name = SelectedProfileName();
        if (name == null) { SetProfileStatus("Önce listeden bir profil seçin.", true); return; }
        try
        {
            var store = ConnectionProfileStore.Load();
            var p = store.Find(name);
            if (p == null) { SetProfileStatus("Bulunamadı: " + name, true); return; }

            // The dialect is chosen from the profile's stored driver key and opens the connection
            // itself. The using block closes it as soon as success has been reported.
            IQueryDialect dialect = DialectFactory.Get(DialectFactory.Parse(p.Driver));
            using (dialect.OpenConnection(p.ConnectionString))
            {
                // ServerVersion is read while the connection is still open; "?" stands in when it
                // is null.
                SetProfileStatus($"Bağlantı başarılı: {name} (server {dialect.ServerVersion ?? "?"})", false);
            }
        }
        catch (Exception ex)
        {
            SetProfileStatus("Bağlantı başarısız: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Red for errors, green for success. The same line serves save, remove, test and load
    /// messages.
    /// </summary>
    private void SetProfileStatus(string msg, bool error)
    {
        _pStatus.Text = msg;
        _pStatus.Foreground = error ? Brushes.IndianRed : Brushes.SeaGreen;
    }

    private Control BuildServerTab()
    {
        // Defining columns here first means the AddRow call below skips its own column setup, so
        // this tab keeps a 120 px label column.
        var grid = new Grid { Margin = new Thickness(20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(120, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        for (int i = 0; i < 6; i++)
            grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));

        // Snapshot used only to prefill the boxes; the save handler loads settings again before
        // writing.
        var s = AgentSettings.Load();

        // A blank stored agent name is prefilled with the machine name.
        var name = new TextBox { Text = string.IsNullOrWhiteSpace(s.AgentName) ? Environment.MachineName : s.AgentName };

        var relay = new TextBox { Text = s.RelayUrl };
        var api = new TextBox { Text = s.ApiUrl };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        AddRow(grid, 0, "Açıklama:", new TextBlock
        {
            Text = "Relay ve API sunucu adreslerini buradan ayarlayın.",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        FormRow(grid, 1, "Agent Adı:", name);

        FormRow(grid, 2, "Relay URL:", relay);
        FormRow(grid, 3, "API URL:", api);

        var save = new Button
        {
            Content = "Ayarları Kaydet",
            Padding = new Thickness(16, 8),
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White
        };
        Grid.SetRow(save, 4);
        Grid.SetColumn(save, 1);
        grid.Children.Add(save);

        Grid.SetRow(status, 5);
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        // Reloads settings instead of reusing the snapshot above, so values saved elsewhere after
        // this tab was built, such as activation results, are not overwritten.
        save.Click += (_, _) =>
        {
            try
            {
                var cur = AgentSettings.Load();
                // Only null text keeps the old value; an empty box is saved as an empty string.
                cur.AgentName = name.Text?.Trim() ?? cur.AgentName;
                cur.RelayUrl = relay.Text?.Trim() ?? cur.RelayUrl;
                cur.ApiUrl = api.Text?.Trim() ?? cur.ApiUrl;
                cur.Save();
                status.Text = "Kaydedildi. Değişiklikler bir sonraki bağlantıda geçerli olur (Durum → Durdur/Başlat).";
                status.Foreground = Brushes.SeaGreen;
                // Refreshes the status tab so a new agent name shows there immediately.
                RefreshStatus();
            }
            catch (Exception ex)
            {
                status.Text = "Hata: " + ex.Message;
                status.Foreground = Brushes.IndianRed;
            }
        };

        return new ScrollViewer { Content = grid };
    }

    private Control BuildFirmTab()
    {
        var grid = new Grid { Margin = new Thickness(20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(120, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Four rows: key, name, activate button, status line.
        for (int i = 0; i < 4; i++)
            grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));

        var s = AgentSettings.Load();

        // Multi-line box so a long pasted key can wrap. Whitespace around it is trimmed on use.
        var token = new TextBox { Watermark = "Web panel → Agent Anahtarları → Yeni Anahtar Oluştur → yapıştır", AcceptsReturn = true, Height = 80, TextWrapping = TextWrapping.Wrap };
        var name = new TextBox { Text = string.IsNullOrWhiteSpace(s.AgentName) ? Environment.MachineName : s.AgentName };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        FormRow(grid, 0, "Agent Anahtarı:", token);
        FormRow(grid, 1, "Agent Adı:", name);

        var activate = new Button
        {
            Content = "Etkinleştir",
            Padding = new Thickness(16, 8),
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White
        };
        Grid.SetRow(activate, 2);
        Grid.SetColumn(activate, 1);
        grid.Children.Add(activate);

        Grid.SetRow(status, 3);
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        // Any key shorter than 10 characters after trimming is rejected before any request. The
        // button stays disabled until the finally block, so a second click cannot start a parallel
        // activation.
        activate.Click += async (_, _) =>
        {
            string key = token.Text?.Trim() ?? "";
            if (key.Length < 10) { status.Text = "Geçerli bir agent anahtarı girin."; status.Foreground = Brushes.IndianRed; return; }
            activate.IsEnabled = false;
            status.Foreground = Brushes.Gray;
            status.Text = "Etkinleştiriliyor...";
            try
            {
                // Settings are loaded at click time and handed to LicenseManager; the second
                // constructor argument is passed as null.
                var cur = AgentSettings.Load();
                var mgr = new LicenseManager(cur, null);
                // Only null name text falls back to the machine name; an empty trimmed name is
                // passed as is.
                var result = await mgr.ActivateAsync(key, name.Text?.Trim() ?? Environment.MachineName);
                if (!result.Ok)
                {
                    status.Text = "Aktivasyon başarısız: " + result.Error;
                    status.Foreground = Brushes.IndianRed;
                    return;
                }
                // Settings are saved only after activation reports Ok; a failure returns before
                // anything is written.
                cur.Save();
                status.Text = "Etkinleştirildi. Firma: " + (result.FirmName ?? "(?)") + " — agent başlatılıyor.";
                status.Foreground = Brushes.SeaGreen;
                // The agent is restarted after saving, then the status tab is refreshed to show
                // the new firm and license.
                await _host.RestartAsync();
                RefreshStatus();
            }
            catch (Exception ex)
            {
                status.Text = "Hata: " + ex.Message;
                status.Foreground = Brushes.IndianRed;
            }
            finally { activate.IsEnabled = true; }
        };

        return new ScrollViewer { Content = grid };
    }

    // ===== WhatsApp Web tab =====
    private Control BuildWhatsAppTab()
    {
        // One scrolling column: enable button and state, QR image, then the message and
        // status-post sections.
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 10 };

        panel.Children.Add(new TextBlock { Text = "WhatsApp Web Servisi", FontWeight = FontWeight.SemiBold, FontSize = 14 });

        _waEnableBtn = new Button
        {
            Content = "WhatsApp'ı Etkinleştir (Chromium indir ~150MB)",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Installation and service start run in EnableWhatsAppAsync; the button is hidden once the
        // service is up.
        _waEnableBtn.Click += async (_, _) => await EnableWhatsAppAsync();
        panel.Children.Add(_waEnableBtn);

        _waStatus = new TextBlock { Text = "Durum: bekleniyor…", TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_waStatus);

        // Filled by ShowQr and cleared when SetWaStatus reports a login.
        _waImage = new Image { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = "QR (telefondan tara — WhatsApp → Bağlı Cihazlar → Cihaz Bağla):", FontSize = 11, Foreground = Brushes.Gray });
        panel.Children.Add(_waImage);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 4) });

        panel.Children.Add(new TextBlock { Text = "Mesaj Gönder", FontWeight = FontWeight.SemiBold });

        var num = new TextBox { Watermark = "905550000000 veya ...@c.us / ...@g.us" };
        var msg = new TextBox { Watermark = "Mesaj", AcceptsReturn = true, Height = 54, TextWrapping = TextWrapping.Wrap };

        var imgLabel = new TextBlock { Text = "Resim seçilmedi", FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        var addImgBtn = new Button { Content = "Resim ekle…" };
        addImgBtn.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Resim seç",
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Resim") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } } }
            });
            if (files.Count > 0)
            {
                // TryGetLocalPath returns null for items without a file-system path; the path then
                // stays null and a later send goes out as plain text.
                _waImagePath = files[0].TryGetLocalPath();
                imgLabel.Text = _waImagePath ?? "Resim seçilemedi";
            }
        };
        var clearImgBtn = new Button { Content = "Kaldır" };
        // Clearing resets the path to null so the next send goes out as text.
        clearImgBtn.Click += (_, _) => { _waImagePath = null; imgLabel.Text = "Resim seçilmedi"; };

        var imgRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        imgRow.Children.Add(addImgBtn);
        imgRow.Children.Add(clearImgBtn);
        imgRow.Children.Add(imgLabel);

        var sendStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };
        var sendBtn = new Button { Content = "Gönder", Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
        sendBtn.Click += async (_, _) =>
        {
            string toField = num.Text?.Trim() ?? "";
            // Recipient needs at least 5 characters after trimming. The same box accepts phone
            // numbers or full JIDs, which are passed to the service unchanged.
            if (toField.Length < 5) { sendStatus.Text = "Geçerli numara/JID girin."; sendStatus.Foreground = Brushes.IndianRed; return; }
            sendBtn.IsEnabled = false;
            sendStatus.Foreground = Brushes.Gray;
            sendStatus.Text = "Gönderiliyor...";
            try
            {
                var svc = WhatsAppService.Instance;
                SendResult result;
                // With an image chosen, the message text goes along as its caption and may be
                // null; without one, a null message becomes an empty text.
                if (!string.IsNullOrEmpty(_waImagePath))
                    result = await svc.SendImageMessageAsync(toField, _waImagePath, msg.Text?.Trim());
                else
                    result = await svc.SendTextMessageAsync(toField, msg.Text?.Trim() ?? "");
                // A result that is not Ok is reported as a possible missing WhatsApp login; thrown
                // errors go to the catch with their message.
                sendStatus.Text = result.Ok ? "Gönderildi ✓" : "Gönderilemedi (WhatsApp bağlı mı?)";
                sendStatus.Foreground = result.Ok ? Brushes.SeaGreen : Brushes.IndianRed;
            }
            catch (Exception ex)
            {
                sendStatus.Text = "Hata: " + ex.Message;
                sendStatus.Foreground = Brushes.IndianRed;
            }
            finally { sendBtn.IsEnabled = true; }
        };

        panel.Children.Add(LabeledField("Numara / JID", num));
        panel.Children.Add(LabeledField("Mesaj", msg));
        panel.Children.Add(imgRow);
        panel.Children.Add(sendBtn);
        panel.Children.Add(sendStatus);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 4) });
        panel.Children.Add(new TextBlock { Text = "Durum (Story) Paylaş", FontWeight = FontWeight.SemiBold });

        var storyText = new TextBox { Watermark = "Durum metni (24 saat görünür)", AcceptsReturn = true, Height = 44, TextWrapping = TextWrapping.Wrap };
        var storyStatus = new TextBlock { Foreground = Brushes.Gray };
        var storyBtn = new Button { Content = "Durum Paylaş" };
        storyBtn.Click += async (_, _) =>
        {
            string text = storyText.Text?.Trim() ?? "";
            // Empty text after trimming is rejected before the service is called; the button is
            // disabled only for the duration of the call.
            if (text.Length == 0) { storyStatus.Text = "Metin girin."; storyStatus.Foreground = Brushes.IndianRed; return; }
            storyBtn.IsEnabled = false;
            storyStatus.Foreground = Brushes.Gray;
            storyStatus.Text = "Paylaşılıyor...";
            try
            {
                var r = await WhatsAppService.Instance.SendTextStatusAsync(text, "#075E54");
                storyStatus.Text = r.Ok ? "Paylaşıldı ✓" : "Paylaşılamadı";
                storyStatus.Foreground = r.Ok ? Brushes.SeaGreen : Brushes.IndianRed;
            }
            catch (Exception ex)
            {
                storyStatus.Text = "Hata: " + ex.Message;
                storyStatus.Foreground = Brushes.IndianRed;
            }
            finally { storyBtn.IsEnabled = true; }
        };
        panel.Children.Add(storyText);
        panel.Children.Add(storyBtn);
        panel.Children.Add(storyStatus);

        // Both handlers post to the UI thread, because they touch controls and are raised by the
        // WhatsAppService singleton.
        _waQrHandler = dataUrl =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowQr(dataUrl));
        _waLoginHandler = loggedIn =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => SetWaStatus(loggedIn));

        var wa = WhatsAppService.Instance;
        wa.QrUpdated += _waQrHandler;
        wa.LoginStateChanged += _waLoginHandler;

        // Sets the initial state for a service that is already running: logged in shows connected,
        // a ready bridge without login waits for a QR and hides the enable button.
        if (wa.IsLoggedIn) SetWaStatus(true);
        else if (wa.IsBridgeReady) { _waStatus.Text = "Durum: QR bekleniyor"; _waEnableBtn.IsVisible = false; }

        return new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Disables the button for the whole run; the finally block re-enables it, and on success it is
    /// hidden too.
    /// </summary>
    private async System.Threading.Tasks.Task EnableWhatsAppAsync()
    {
        _waEnableBtn.IsEnabled = false;
        _waStatus.Text = "Chromium indiriliyor (~150MB), lütfen bekleyin... (ilk seferde birkaç dakika sürebilir)";
        _waStatus.Foreground = Brushes.DarkOrange;
        try
        {
            // Playwright's command-line installer runs on a thread-pool thread through Task.Run so
            // the download does not block the UI. It returns an exit code instead of throwing, so
            // non-zero is turned into an exception here.
            int exitCode = await System.Threading.Tasks.Task.Run(() => Microsoft.Playwright.Program.Main(new[] { "install", "chromium" }));
            if (exitCode != 0) throw new Exception($"Chromium indirilemedi (çıkış kodu {exitCode})");
            _waStatus.Text = "Chromium hazır. WhatsApp başlatılıyor — QR birazdan görünecek.";
            // Started only after Chromium is installed. Its QR and login events then reach the
            // handlers subscribed in BuildWhatsAppTab.
            await WhatsAppService.Instance.InitializeAsync();
            _waEnableBtn.IsVisible = false;
        }
        catch (Exception ex)
        {
            _waStatus.Text = "Etkinleştirme hatası: " + ex.Message;
            _waStatus.Foreground = Brushes.IndianRed;
        }
        finally { _waEnableBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Logged in clears the QR image and hides the enable button; logged out only changes the text,
    /// leaving any QR on screen.
    /// </summary>
    private void SetWaStatus(bool loggedIn)
    {
        if (loggedIn)
        {
            _waImage.Source = null;
            _waStatus.Text = "Durum: bağlı ✓";
            _waStatus.Foreground = Brushes.SeaGreen;
            _waEnableBtn.IsVisible = false;
        }
        else
        {
            _waStatus.Text = "Durum: bağlı değil — QR okutun";
            _waStatus.Foreground = Brushes.DarkOrange;
        }
    }

    /// <summary>
    /// An empty or null payload is treated as logged in. Otherwise everything after the first comma
    /// is decoded, so "data:image/png;base64,XXXX" yields XXXX, and a bare base64 string is decoded
    /// whole.
    /// </summary>
    private void ShowQr(string dataUrl)
    {
        _waEnableBtn.IsVisible = false;
        if (string.IsNullOrEmpty(dataUrl)) { SetWaStatus(true); return; }
        try
        {
            int comma = dataUrl.IndexOf(',');
            byte[] png = Convert.FromBase64String(comma >= 0 ? dataUrl.Substring(comma + 1) : dataUrl);
            // The MemoryStream is disposed at the end of the try block, after the Bitmap has been
            // created from it.
            using var ms = new System.IO.MemoryStream(png);
            _waImage.Source = new Bitmap(ms);
            _waStatus.Text = "Durum: QR hazır — telefonunuzdan okutun";
            _waStatus.Foreground = Brushes.DarkOrange;
        }
        catch (Exception ex)
        {
            // Bad base64 or undecodable image data lands here; the previous image and status color
            // stay as they were.
            _waStatus.Text = "QR gösterilemedi: " + ex.Message;
        }
    }

    private Control BuildLogsTab()
    {
        var root = new DockPanel { Margin = new Thickness(12) };

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(btnRow, Dock.Top);
        var clearBtn = new Button { Content = "Temizle" };
        // Clears both the queue and the box, so the next line starts a fresh view instead of
        // bringing back old lines.
        clearBtn.Click += (_, _) => { _logLines.Clear(); _logBox.Text = ""; };
        btnRow.Children.Add(clearBtn);

        _logBox = new TextBox
        {
            AcceptsReturn = true,
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Avalonia.Media.FontFamily("monospace"),
            FontSize = 11
        };

        // Posts every log line to the UI thread. The subscription lasts until the Closed handler
        // removes it.
        _logHandler = line =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => AppendLog(line));
        Logger.OnLog += _logHandler;

        root.Children.Add(btnRow);
        root.Children.Add(new ScrollViewer { Content = _logBox });
        return root;
    }

    // Keep the log tab responsive: never retain/concat an unbounded backlog.
    private void AppendLog(string line)
    {
        // Keeps only the latest 500 lines: the 501st line removes the oldest. The box text is
        // rebuilt from the queue each time and the caret moved to the end so the view follows new
        // lines.
        _logLines.Enqueue(line);
        while (_logLines.Count > 500) _logLines.Dequeue();
        _logBox.Text = string.Join("\n", _logLines);
        _logBox.CaretIndex = _logBox.Text.Length;
    }

    /// <summary>
    /// Placeholder dash shown until RefreshStatus supplies real values.
    /// </summary>
    private static TextBlock ValueBlock()
    {
        return new TextBlock { Text = "—", VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Adds the two default columns only when the grid has none, so grids that define their own
    /// widths keep them. A value with a non-default margin keeps that margin.
    /// </summary>
    private static void AddRow(Grid grid, int row, string label, Control value)
    {
        if (grid.ColumnDefinitions.Count == 0)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }

        var l = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 12, 5) };
        Grid.SetRow(l, row);
        Grid.SetColumn(l, 0);
        if (value.Margin == default)
            value.Margin = new Thickness(0, 5, 0, 5);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);

        grid.Children.Add(l);
        grid.Children.Add(value);
    }

    /// <summary>
    /// Same label/field placement as AddRow without the column setup, so the caller must have
    /// defined both columns first.
    /// </summary>
    private static void FormRow(Grid grid, int row, string label, Control field)
    {
        var l = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 12, 5) };
        Grid.SetRow(l, row);
        Grid.SetColumn(l, 0);
        if (field.Margin == default)
            field.Margin = new Thickness(0, 5, 0, 5);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        grid.Children.Add(l);
        grid.Children.Add(field);
    }
}
