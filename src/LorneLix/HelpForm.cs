/*
 * Lets the user confirm an appointment, start and stop a remote-help agent process, and view or
 * switch a separate unattended-access mode that a machine service runs. Start only becomes
 * clickable when the consent box is ticked, no session is running, the form is not a preview and
 * managed access is not blocking. StartHelp checks and copies the agent files, launches a
 * SessionProcess and starts a one-second timer that tears everything down once that process exits.
 * Managed status is queried on a background task every four seconds and marshalled back into
 * ApplyManagedStatus, which recomputes the labels, buttons and tray entries. Closing either hides
 * the window to the tray while unattended access is on, or first stops the ordinary session.
 */
namespace LorneLix;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using JalraDex;

internal sealed class HelpForm : Form
{
    /// <summary>
    /// Consent checkbox. Ticking it is the only way Start gets enabled, and it is disabled while a
    /// session runs or managed access blocks.
    /// </summary>
    private readonly CheckBox expected;
    private readonly Button start, stop;
    private readonly Label status;
    /// <summary>
    /// When true no connection is ever made, Start stays disabled and the managed controls show a
    /// fake status.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Non-null exactly while an agent process is owned by this form; every gate checks it.
    /// </summary>
    private SessionProcess session;
    /// <summary>
    /// One-second watchdog, started only after a successful start and stopped by StopHelp.
    /// </summary>
    private readonly Timer poll;
    /// <summary>
    /// Stays null in preview and testing, together with trayStatus and trayStop, so every use below
    /// is null-guarded.
    /// </summary>
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem trayStatus, trayStop;
    private Label managedLabel;
    private Button managedToggle;
    /// <summary>
    /// Last managed status seen. It stays null in temporary mode, which keeps ManagedBlocking false
    /// there.
    /// </summary>
    private ManagedStatus managedState;
    private Timer managedPoll;
    /// <summary>
    /// statusPending allows only one background status query at a time. closingForUpdate makes the
    /// closing handler skip the hide-to-tray path.
    /// </summary>
    private bool statusPending, closingForUpdate;
    public HelpForm(bool previewMode)
    {
        preview = previewMode;
        Text = Program.Temporary ? "QuaveRia Hulp op afstand — tijdelijk" : "QuaveRia Hulp op afstand — klanthulp";
        BackColor = ColorTranslator.FromHtml("#142033");
        ForeColor = ColorTranslator.FromHtml("#EEF3FA");
        Font = new Font("Segoe UI", 10f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The tray icon and its menu exist only in real runs. Their entries reuse StopHelp and
        // ShowInstallation, so tray and window behave alike.
        if (!preview && !Program.Testing)
        {
            var menu = new ContextMenuStrip();
            trayStatus = new ToolStripMenuItem("Hulp uit") { Enabled = false };
            menu.Items.Add(trayStatus);
            menu.Items.Add("QuaveRia openen", null, (sender, arguments) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            // Starts disabled. StartHelp and ApplyManagedStatus enable it once a session or
            // switchable managed access exists.
            trayStop = new ToolStripMenuItem("Stop alle klanttoegang", null, delegate { StopHelp(true); }) { Enabled = false };
            menu.Items.Add(trayStop);
            menu.Items.Add(
                Program.Temporary ? "Over deze tijdelijke sessie" : "Mijn installatie",
                null,
                (sender, arguments) => { Show(); WindowState = FormWindowState.Normal; Activate(); ShowInstallation(); });
            menu.Items.Add(new ToolStripSeparator());
            // Closes only when StopHelp confirms that both the session and managed access are off.
            menu.Items.Add("Uitschakelen en afsluiten", null, (sender, arguments) => { if (StopHelp(true)) Close(); });
            tray = new NotifyIcon { Icon = Icon, Text = "QuaveRia Hulp op afstand — hulp uit", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (sender, arguments) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // Hides and disposes the tray icon on close so it does not stay in the notification
            // area.
            FormClosed += (sender, arguments) => { tray.Visible = false; tray.Dispose(); menu.Dispose(); };
        }
        ClientSize = new Size(750, 840); MinimumSize = new Size(700, 650); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        var scroll = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, AutoScroll = true };
        scroll.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); Controls.Add(scroll);
        Add(scroll, Label("QuaveRia Hulp op afstand", 24f, true));
        Add(scroll, Label("Persoonlijke hulp. U houdt de controle.", 12f, false));
        Add(scroll, Label(Program.Temporary ? "Tijdelijk gebruik — niet geïnstalleerd" : "Geïnstalleerd voor later gebruik", 11f, true));
        Add(scroll, Label("Spreek eerst met uw QuaveRia-helper af welke hulp u nodig hebt. Sluit privévensters en deel geen wachtwoorden of bankcodes.", 10f, false));
        Add(scroll, Label("Uw computer: " + Environment.MachineName + "\nVia de eigen QuaveRia-hulpserver: hulpserver.example", 11f, true));
        Add(scroll, Label("Bij gewone klanthulp meldt u deze computer met Start hulp aan bij QuaveRia via een versleutelde verbinding. Uw helper vraagt daarna toestemming voor scherm, bestanden of opdrachten. " + (Program.Temporary ? "Dit is een tijdelijke aanmelding voor deze afspraak." : "Voor blijvende bereikbaarheid kunt u vast beheer hieronder apart aanzetten."), 10f, false));
        // Inserted before the consent row. It returns immediately in temporary mode, so no managed
        // controls appear there.
        AddManagedControls(scroll);
        var check = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 12), WrapContents = false };
        // The checkbox has no text of its own. The wrapping label next to it carries the text, and
        // AccessibleName gives it to screen readers.
        expected = new CheckBox { AutoSize = true, Text = "", AccessibleName = "Ik heb een afspraak met QuaveRia en verwacht deze hulp.", Margin = new Padding(0, 3, 6, 0) };
        var checkText = Label("Ik heb een afspraak met QuaveRia en verwacht deze hulp.", 10f, false);
        checkText.MaximumSize = new Size(575, 0); checkText.Margin = new Padding(0); checkText.ForeColor = ColorTranslator.FromHtml("#EEF3FA");
        // Clicking the label toggles the box only while the box is enabled, so the label respects
        // the same lock.
        checkText.Click += (sender, arguments) => { if (expected.Enabled) expected.Checked = !expected.Checked; };
        check.Controls.Add(expected); check.Controls.Add(checkText); Add(scroll, check);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) };
        start = Button("Start hulp", 250); start.Enabled = false;
        stop = Button(Program.Temporary ? "Stop hulp" : "Stop alle klanttoegang", 250); stop.Enabled = false;
        buttons.Controls.Add(start); buttons.Controls.Add(stop); Add(scroll, buttons);
        status = Label(preview ? "Voorbeeld — er wordt geen verbinding gemaakt." : "Klanthulp staat uit. Er is geen sessie gestart vanuit deze app.", 11f, true);
        status.AccessibleName = "Status klanthulp"; Add(scroll, status);
        Add(scroll, Label(Program.Temporary
            ? "Stop hulp beëindigt de verbinding. Sluit dit venster om tijdelijk gebruik af te ronden; de uitgepakte werkbestanden worden daarna opgeruimd. De download blijft in uw downloadmap. Er wordt geen app in Start geplaatst en niets start mee met Windows."
            : "Stop alle klanttoegang beëindigt gewone hulp én het vaste klantbeheer. Bij onbeheerde toegang AAN verbergt het kruisje alleen dit venster; de toegang blijft aan. De app staat in Start en bij de klok. Via Mijn installatie beheert u de opstartkeuze en verwijdert u de app.", 10f, false));
        // The warning appears only when LocalData.LegacyFolder returns a non-empty path.
        if (!string.IsNullOrEmpty(LocalData.LegacyFolder())) { var legacy = Label("Let op: op deze pc staat ook vast QuaveRia-beheer. Dat is een aparte installatie. Stop hulp beëindigt alleen de sessie van deze klantapp.", 10f, false); legacy.ForeColor = ColorTranslator.FromHtml("#FFD09A"); Add(scroll, legacy); }
        var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var details = Button(Program.Temporary ? "Tijdelijk gebruik" : "Mijn installatie", 170);
        details.Click += (sender, arguments) => ShowInstallation();
        var terms = new LinkLabel { Text = "Toestemming en privacy", AutoSize = true, LinkColor = ColorTranslator.FromHtml("#FFD09A"), Margin = new Padding(12, 15, 0, 4) };
        terms.LinkClicked += (sender, arguments) => Open("https://hulpserver.example/terms");
        links.Controls.Add(details); links.Controls.Add(terms);
        Add(scroll, links);
        Add(scroll, Label("Versie 1.2.3 · Windows 64-bits · QuaveRia", 9f, false));
        // The consent gate. Unticking immediately disables Start, and ticking enables it only if
        // every other start condition also holds.
        expected.CheckedChanged += delegate { start.Enabled = expected.Checked && !preview && session == null && !ManagedBlocking; };
        start.Click += StartHelp;
        stop.Click += delegate { StopHelp(true); };
        FormClosing += (sender, e) => OnHelpFormClosing(e);
        poll = new Timer { Interval = 1000 };
        // When the agent exits on its own, everything is stopped, including a managed-access
        // switch-off. The status set by StopHelp is then replaced with a contact message.
        poll.Tick += delegate {
            if (session != null && session.Process.HasExited) { StopHelp(true); status.Text = "Het hulpprogramma is gestopt. Neem contact op met uw QuaveRia-helper."; }
        };
    }

    /// <summary>
    /// RowCount++ yields the old count as the new row index. On an empty panel the control goes
    /// into row 0 and RowCount becomes 1, with each row sized to its content.
    /// </summary>
    private static void Add(TableLayoutPanel panel, Control control) { int row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.Controls.Add(control, 0, row); }
    /// <summary>
    /// A MaximumSize height of 0 leaves the height unlimited, so long texts wrap at 660 pixels and
    /// grow downward.
    /// </summary>
    private static Label Label(string text, float size, bool bold) => new Label { Text = text, AutoSize = true, MaximumSize = new Size(660, 0), Margin = new Padding(0, 0, 0, 14), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
    /// <summary>
    /// The colours are recomputed on every EnabledChanged. A disabled button gets one pale style
    /// whatever its text, and an enabled button with the text "Start hulp" gets the accent style.
    /// </summary>
    private static Button Button(string text, int width)
    {
        var button = new Button { Text = text, Width = width, Height = 46, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 10, 0), UseVisualStyleBackColor = false };
        Action colours = () => {
            button.BackColor = ColorTranslator.FromHtml(!button.Enabled ? "#D8E1ED" : text == "Start hulp" ? "#E3B078" : "#263951");
            button.ForeColor = ColorTranslator.FromHtml(!button.Enabled || text == "Start hulp" ? "#142033" : "#EEF3FA");
        };
        button.EnabledChanged += (sender, arguments) => colours(); colours(); return button;
    }
    /// <summary>
    /// Shell-executes a web address, a folder, a file or a settings URI. Any failure shows the same
    /// generic message.
    /// </summary>
    private void Open(string target) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { MessageBox.Show(this, "Openen is niet gelukt. Neem contact op met QuaveRia.", "QuaveRia Hulp op afstand"); } }
    private void ShowInstallation()
    {
        // In temporary mode only an explanation box is shown and no installation dialog is built.
        if (Program.Temporary) { MessageBox.Show(this, "U gebruikt QuaveRia tijdelijk. Er is geen installatie, Start-snelkoppeling of opstartinstelling toegevoegd. Een eventuele bestaande QuaveRia-installatie blijft apart staan.\n\nStop hulp beëindigt de verbinding. Sluit daarna dit venster om de tijdelijke werkbestanden op te ruimen. De oorspronkelijke download blijft bewaard.\n\nWilt u QuaveRia bewaren? Sluit dit venster, open dezelfde download opnieuw en kies Installeren voor later gebruik.\n\nDe eigen hulpserver kan gebeurtenissen van de sessie bewaren volgens het privacybeleid. Tijdelijk gebruik wist die serverregistraties niet.", "Tijdelijk gebruik van QuaveRia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dialog = new Form { Text = "Mijn QuaveRia-installatie", BackColor = BackColor, ForeColor = ForeColor, Font = Font, ClientSize = new Size(670, 590), MinimumSize = new Size(620, 570), StartPosition = FormStartPosition.CenterParent, Icon = Icon };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
        dialog.Controls.Add(layout);
        layout.Controls.Add(Label("QuaveRia Hulp op afstand (klant)", 18f, true));
        layout.Controls.Add(Label("Versie 1.2.3 · Windows 64-bits\nTerugvinden: Start > QuaveRia > QuaveRia Hulp op afstand (klant)\nGewone klanthulp vraagt toestemming. Onbeheerde toegang is een aparte, zichtbare keuze in het hoofdvenster.", 10f, false));
        var launchWithWindows = new CheckBox { Text = "QuaveRia openen wanneer ik mij aanmeld bij Windows", AutoSize = true, Checked = StartupSetting.Enabled, MaximumSize = new Size(590, 0), Margin = new Padding(0, 0, 0, 8) };
        // Guards against re-entry: resetting Checked after a failed save raises CheckedChanged
        // again, and without the flag StartupSetting.Set would be called with the reverted value.
        bool changingStartup = false;
        launchWithWindows.CheckedChanged += delegate { if (changingStartup) return; try { StartupSetting.Set(launchWithWindows.Checked); } catch { changingStartup = true; launchWithWindows.Checked = StartupSetting.Enabled; changingStartup = false; MessageBox.Show(dialog, "De opstartkeuze kon niet worden opgeslagen. Probeer opnieuw via Mijn installatie.", "QuaveRia"); } };
        layout.Controls.Add(launchWithWindows);
        layout.Controls.Add(Label("Met deze optie opent de app. Als onbeheerde toegang UIT staat, klikt u nog zelf op Start hulp. De aparte beheerdienst kan bij AAN ook vóór de Windows-aanmelding verbinden. Windows kan het pictogram onder het pijltje bij de klok plaatsen en opstart-apps apart uitschakelen.", 9f, false));
        var open = Button("Windows opstart-apps", 255); open.Click += delegate { Open("ms-settings:startupapps"); }; layout.Controls.Add(open);
        layout.Controls.Add(Label("Installatiemap en apparaatkoppeling:\n" + AppDomain.CurrentDomain.BaseDirectory + "\n\nLokale instellingen en gebruiksoverzicht:\n" + LocalData.Root, 10f, false));
        layout.Controls.Add(Label("Het lokale overzicht bevat alleen start-, stop- en foutmeldingen (maximaal 200). Geen schermbeelden, bestandsnamen of opdrachtinhoud. De eigen hulpserver registreert apparaten en beheeractiviteiten; zie Toestemming en privacy.", 10f, false));
        var folder = Button("Installatiemap openen", 255);
        folder.Click += delegate { Open(AppDomain.CurrentDomain.BaseDirectory); };
        layout.Controls.Add(folder);
        var local = Button("Lokaal gebruiksoverzicht", 255);
        // The usage log opens only if the file exists yet; otherwise a no-sessions message is
        // shown.
        local.Click += delegate {
            if (File.Exists(LocalData.Log)) Open(LocalData.Log);
            else MessageBox.Show(dialog, "Er zijn nog geen hulpsessies gestart vanuit deze app.", "QuaveRia");
        };
        layout.Controls.Add(local);
        var remove = Button("App verwijderen", 255);
        // Order matters here: the uninstaller must exist, the user must confirm, and StopHelp must
        // confirm all access is off. Only then is the uninstaller launched with "--remove", and
        // both windows close only if that launch did not throw.
        remove.Click += delegate {
            string uninstall = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaveRiaBeheerDienst.exe");
            if (!File.Exists(uninstall)) { MessageBox.Show(dialog, "Deze kopie is nog niet geïnstalleerd met het QuaveRia-installatieprogramma.", "QuaveRia"); return; }
            if (MessageBox.Show(dialog, "Klanthulp stoppen en het verwijdervenster openen? Daar kiest u zelf of u de app verwijdert.", "QuaveRia", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            if (!StopHelp(true)) return;
            try {
                Process.Start(new ProcessStartInfo(uninstall, "--remove") { UseShellExecute = true });
                dialog.Close(); Close();
            }
            catch { MessageBox.Show(dialog, "Verwijderen kan ook via Windows-instellingen > Apps > QuaveRia Hulp op afstand (klant).", "QuaveRia"); }
        };
        layout.Controls.Add(remove);
        if (!string.IsNullOrEmpty(LocalData.LegacyFolder()))
            layout.Controls.Add(Label("Vast QuaveRia-beheer staat apart op deze pc. Deze verwijderknop verwijdert alleen de klantapp.", 10f, true));
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// Self-test of the consent gate. Everything must start off. Ticking must enable Start in
    /// normal mode and keep it disabled in preview (start.Enabled == preview catches both cases),
    /// and unticking must disable it again. Any mismatch throws, and the box ends unticked.
    /// </summary>
    internal void CheckConsentGate() { if (session != null || expected.Checked || start.Enabled || stop.Enabled) throw new Exception("Unsafe initial state"); expected.Checked = true; if (start.Enabled == preview || session != null) throw new Exception("Consent gate failed"); expected.Checked = false; if (start.Enabled || session != null) throw new Exception("Consent reset failed"); }

    private void StartHelp(object sender, EventArgs e)
    {
        // Repeats the gate conditions so a click that slips past a stale Enabled state still
        // cannot start a second session or bypass consent.
        if (preview || !expected.Checked || session != null || ManagedBlocking) return;
        // Disabled before the slow work so a second click cannot start in parallel. On failure
        // StopHelp leaves it disabled until the box is ticked again.
        start.Enabled = false;
        try {
            string installationDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Runs before anything is copied, so a failed check throws into the catch without
            // touching the agent folder.
            VerifiedFiles.Check(installationDirectory);
            Directory.CreateDirectory(LocalData.Agent);
            File.Copy(Path.Combine(installationDirectory, VerifiedFiles.ConfigName), Path.Combine(LocalData.Agent, VerifiedFiles.ConfigName), true);
            string executable = Path.Combine(installationDirectory, VerifiedFiles.AgentName);
            // An installed copy runs the agent from a fresh copy in LocalData.Agent, overwritten
            // on each start. Temporary use runs it in place from the installation directory. Both
            // receive LocalData.Agent as the third argument.
            if (!Program.Temporary) { executable = Path.Combine(LocalData.Agent, VerifiedFiles.AgentName); File.Copy(Path.Combine(installationDirectory, VerifiedFiles.AgentName), executable, true); }
            // Passes this process's id to VerifiedFiles.Arguments when building the agent's
            // argument list.
            session = new SessionProcess(executable, VerifiedFiles.Arguments(Process.GetCurrentProcess().Id), LocalData.Agent);
            LocalData.Write("Klanthulp gestart na bevestiging in de app.");
            expected.Enabled = false; stop.Enabled = true;
            if (tray != null) { tray.Text = "QuaveRia Hulp op afstand — hulp actief"; trayStatus.Text = "Hulp actief — wacht op uw helper"; trayStop.Enabled = true; }
            status.Text = "Klanthulp staat aan. Wacht op uw helper en beoordeel de toestemmingsmelding.";
            poll.Start();
        }
        catch (Exception error) { LocalData.Write("Starten mislukt: " + error.GetType().Name); StopHelp(true); status.Text = "Starten is niet gelukt. Geef deze melding door aan uw QuaveRia-helper."; MessageBox.Show(this, error.Message, "QuaveRia Hulp op afstand", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    /// <summary>
    /// The managed switch-off is attempted first, and its result is kept rather than returned, so a
    /// managed failure still lets the local session be disposed. If disposing throws, the session
    /// stays set, the watchdog restarts and false is returned with the error shown.
    /// </summary>
    private bool StopHelp(bool includeManaged = true)
    {
        bool managedStopped = !includeManaged || StopManagedAccess();
        if (poll != null) poll.Stop();
        try {
            if (session != null) {
                session.Dispose();
                session = null; LocalData.Write("Klanthulp gestopt; hulpproces beëindigd.");
            }
        }
        catch (Exception error) {
            status.Text = error.Message; if (poll != null) poll.Start(); return false;
        }
        if (expected != null) { expected.Checked = false; expected.Enabled = true; }
        if (stop != null) stop.Enabled = false;
        if (start != null) start.Enabled = false;
        if (status != null) status.Text = "Klanthulp staat uit. Deze hulpsessie is gestopt.";
        if (tray != null) { tray.Text = "QuaveRia Hulp op afstand — hulp uit"; trayStatus.Text = "Hulp uit"; trayStop.Enabled = false; }
        // The session is gone but managed access was not confirmed off. Stop is re-enabled so the
        // user can retry, and false tells callers such as Close and uninstall not to proceed.
        if (!managedStopped) {
            stop.Enabled = true;
            status.Text = "De gewone hulpsessie is gestopt, maar uitschakelen van vast beheer is NIET bevestigd. Controleer de beheerstatus hierboven.";
            if (tray != null) trayStatus.Text = "Vast beheer: uitschakelen niet bevestigd";
            return false;
        }
        return true;
    }
    /// <summary>
    /// True only in installed mode when the service reports installed and its state is unknown,
    /// enabled or updating. A failed query (Installed true, Known false) therefore blocks Start,
    /// while a preview status with Installed false does not.
    /// </summary>
    private bool ManagedBlocking => !Program.Temporary && managedState != null && managedState.Installed && (!managedState.Known || managedState.Enabled || managedState.Updating);
    private void AddManagedControls(TableLayoutPanel layout)
    {
        if (Program.Temporary) return;
        // In a real run the state starts as installed but unknown, so Start stays blocked until
        // the first real status arrives. In preview or testing it starts as not installed and
        // known.
        managedState = new ManagedStatus { Installed = !preview && !Program.Testing, Known = preview || Program.Testing };
        managedLabel = Label("Onbeheerde toegang: status wordt gecontroleerd.", 11f, true);
        Add(layout, managedLabel);
        managedToggle = Button("Onbeheerde toegang instellen", 310);
        managedToggle.Click += delegate { ChangeManagedChoice(); };
        Add(layout, managedToggle);
        Add(layout, Label("Vast beheer werkt ook vóór Windows-aanmelding en na een herstart. Alleen inschakelen na afspraak. U kunt het hier weer uitzetten; dat verbreekt alle sessies van deze klantinstallatie.", 10f, false));
        // Preview and testing apply a fixed fake status whose Enabled flag follows
        // Program.PreviewManaged. Real runs query at once and then every four seconds.
        Shown += delegate {
            if (preview || Program.Testing) { ApplyManagedStatus(new ManagedStatus { Known = true, Installed = true, Owner = true, Enabled = Program.PreviewManaged, Running = Program.PreviewManaged, Version = "1.2.0" }); return; }
            RefreshManagedStatus();
            managedPoll = new Timer { Interval = 4000 }; managedPoll.Tick += delegate { RefreshManagedStatus(); }; managedPoll.Start();
        };
        // The managed poll timer is disposed when the form closes, so no further status queries
        // are scheduled.
        FormClosed += delegate { if (managedPoll != null) managedPoll.Dispose(); };
    }
    private void RefreshManagedStatus()
    {
        // statusPending is cleared only inside the marshalled callback, so at most one query is in
        // flight and overlapping timer ticks are dropped.
        if (Program.Temporary || preview || Program.Testing || statusPending || IsDisposed) return;
        statusPending = true;
        System.Threading.Tasks.Task.Run(() => {
            // A failed query counts as Installed with Known false. This blocks Start, shows
            // "status onbekend" and keeps Stop enabled for the owner. The owner is unknown then, so
            // Owner is true; the service itself refuses any other caller.
            ManagedStatus state; try { state = ManagedClient.Status(); } catch { state = new ManagedStatus { Installed = true, Known = false, Owner = true }; }
            // An InvalidOperationException is swallowed when the handle goes away between the
            // check and BeginInvoke; in that case the result is simply dropped.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { statusPending = false; ApplyManagedStatus(state); })); } catch (InvalidOperationException) { }
        });
    }
    private void ApplyManagedStatus(ManagedStatus state)
    {
        managedState = state;
        // An update reported by the service closes an installed client. closingForUpdate makes
        // OnHelpFormClosing stop only the ordinary session instead of hiding.
        if (state.Updating && MachineInstallation.IsInstalledClient && !preview && !Program.Testing) {
            closingForUpdate = true;
            LocalData.Write("QuaveRia-update gestart vanuit beheer; lokale hulpsessie wordt afgesloten.");
            Close(); return;
        }
        // Enabled counts only when the status is known, so an unknown state is never shown as AAN.
        bool enabled = state.Known && state.Enabled;
        managedLabel.Text = !state.Known ? "Beheerstatus onbekend — uitschakelen niet bevestigd." : enabled ? "Onbeheerde toegang: AAN" : "Onbeheerde toegang: UIT";
        managedLabel.ForeColor = ColorTranslator.FromHtml(enabled ? "#FFD09A" : "#EEF3FA");
        managedToggle.Text = enabled ? "Onbeheerde toegang uitschakelen" : !state.Known ? "Beheerdienst herstellen" : "Onbeheerde toegang inschakelen";
        // The toggle works only for an installed client, and only when the service is absent or
        // belongs to the current Windows user.
        managedToggle.Enabled = !preview && !Program.Testing && MachineInstallation.IsInstalledClient && (!state.Installed || state.Owner);
        if (!preview && status != null && enabled) status.Text = "Vast beheer staat aan. QuaveRia kan verbinden zonder nieuwe toestemmingsvraag.";
        else if (!preview && status != null && state.Known && session == null) status.Text = "Alle klanttoegang staat uit. Voor gewone klanthulp bevestigt u uw afspraak en kiest u Start hulp.";
        if (state.Installed && !state.Owner) managedLabel.Text += " Beheerkeuze hoort bij de Windows-gebruiker die dit installeerde.";
        // All gates are recomputed from the new state. Stop stays enabled while a session runs, or
        // when the owner could still switch off managed access that is enabled or unknown. For
        // example, Installed, Owner and Known false leave Start blocked and Stop enabled.
        if (expected != null) expected.Enabled = !ManagedBlocking && session == null; if (start != null) start.Enabled = !ManagedBlocking && expected.Checked && session == null && !preview; if (stop != null) stop.Enabled = session != null || (state.Installed && state.Owner && (!state.Known || enabled));
        // trayStop mirrors the window's Stop button so both offer the same action.
        if (tray != null) { tray.Text = enabled ? "QuaveRia — onbeheerde toegang AAN" : "QuaveRia Hulp op afstand"; trayStatus.Text = managedLabel.Text; trayStop.Enabled = stop.Enabled; }
    }
    /// <summary>
    /// Reads a fresh status rather than the cached one. When managed access is on, the toggle
    /// switches it off through StopHelp(true). Otherwise it asks with No as the default, stops the
    /// ordinary session while leaving managed access alone, installs the service elevated if it is
    /// missing or unknown, and then enables startup and the service.
    /// </summary>
    private void ChangeManagedChoice()
    {
        if (Program.Temporary || preview || Program.Testing || !MachineInstallation.IsInstalledClient) return;
        try {
            var current = ManagedClient.Status();
            if (current.Installed && current.Known && current.Enabled) { if (StopHelp(true)) ApplyManagedStatus(ManagedClient.Status()); return; }
            if (MessageBox.Show(this, "Onbeheerde toegang voor QuaveRia inschakelen?\n\nQuaveRia kan dan uw scherm bedienen, bestanden lezen of wijzigen en opdrachten met beheerdersrechten uitvoeren, zonder een nieuwe toestemmingsvraag. Dit werkt ook vóór Windows-aanmelding en na herstart.\n\nAlleen inschakelen als u dit met QuaveRia heeft afgesproken. De verbindingsbalk en meldingen blijven zichtbaar. U kunt de toegang hier of via het pictogram bij de klok weer uitschakelen.\n\nWilt u dit toestaan?", "QuaveRia — vast computerbeheer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (!StopHelp(false)) return;
            // A non-zero exit code from the elevated helper aborts before anything is enabled, and
            // the status is re-read instead.
            if (!current.Installed || !current.Known) { if (MachineInstallation.ElevatedHelper("--install " + ManagedConstants.CurrentSid) != 0) { RefreshManagedStatus(); return; } }
            StartupSetting.Set(true); ApplyManagedStatus(ManagedClient.SetEnabled(true)); LocalData.Write("Klant heeft blijvende onbeheerde toegang uitdrukkelijk aangezet.");
        } catch (Exception error) { MessageBox.Show(this, error.Message, "QuaveRia klantbeheer", MessageBoxButtons.OK, MessageBoxIcon.Warning); RefreshManagedStatus(); }
    }
    /// <summary>
    /// Returns true when managed access does not apply here or nothing needs doing. A non-owner
    /// also gets true without any change. The owner switches off access that is enabled, running or
    /// unknown. False is returned only when a service call throws, and the status then says the
    /// switch-off is not confirmed.
    /// </summary>
    private bool StopManagedAccess()
    {
        if (Program.Temporary || preview || Program.Testing || !MachineInstallation.IsInstalledClient) return true;
        try {
            var state = ManagedClient.Status();
            if (state.Installed && state.Owner && (!state.Known || state.Enabled || state.Running)) {
                ApplyManagedStatus(ManagedClient.SetEnabled(false)); LocalData.Write("Klant heeft onbeheerde toegang uitgezet; sessies gestopt.");
            } return true;
        } catch (Exception error) { status.Text = "Uitschakelen van vast beheer is NIET bevestigd: " + error.Message; RefreshManagedStatus(); return false; }
    }

    private void OnHelpFormClosing(FormClosingEventArgs e)
    {
        // Only a user close while managed access is known to be on is turned into hiding to the
        // tray. Other close reasons, and closes with access off, run StopHelp(false), which leaves
        // the managed service alone. If that fails the close is cancelled.
        if (!Program.Temporary && !preview && !Program.Testing && !closingForUpdate && e.CloseReason == CloseReason.UserClosing && managedState != null && managedState.Known && managedState.Enabled) {
            e.Cancel = true; Hide();
            if (tray != null) tray.ShowBalloonTip(4000, "QuaveRia blijft bereikbaar", "Onbeheerde toegang staat aan. Kies Stop alle klanttoegang bij het QuaveRia-pictogram om dit uit te zetten.", ToolTipIcon.Info);
        } else if (!StopHelp(false)) e.Cancel = true;
    }
}
