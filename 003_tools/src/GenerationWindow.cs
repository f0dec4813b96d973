/*
 * Stages CNC program files and copies them one at a time to a destination folder. Files arrive
 * through the open dialog, or from an initial package path loaded once the window is shown. Paths
 * ending in .luftcnc are read and staged through CncPackage; any other path goes to
 * ProgramTransfer.Select. Each accepted file becomes a SelectedProgram plus a list row.
 * RefreshSend decides when sending is allowed. SendFiles hands each program to
 * ProgramTransfer.Send on a worker thread and writes the outcome back into that program's row,
 * while the busy flag locks the inputs and blocks closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class GenerationWindow : Form
{
    readonly TextBox target, status, jobInfo;
    readonly Button choose, create, browse, send;
    readonly CheckBox confirmed;
    readonly ListView files;
    /// <summary>
    /// Index i here matches files.Items[i] only when no file was rejected. A rejection sets
    /// selectionRejected, which blocks sending, so SendFiles can address rows by program position.
    /// </summary>
    readonly System.Collections.Generic.List<SelectedProgram> selected = new System.Collections.Generic.List<SelectedProgram>();
    /// <summary>
    /// busy holds while SendFiles runs. selectionRejected is set when any path in the latest load
    /// failed, and only the next LoadPaths call clears it.
    /// </summary>
    bool busy, selectionRejected;

    internal GenerationWindow(string initialPackage)
    {
        Text = "NORRALIO Generation · paketi CNC · 1.6.3";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(850, 780);
        Size = new Size(1060, 880);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 9 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 57));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        var intro = new Label { Dock = DockStyle.Fill, Text = "NORRALIO → paket CNC → preverjen prenos\r\nOdpri paket .luftcnc iz NORRALIO ali ustvari PM iz DXF z lokalnim pripravljalnikom. Preglej projekt, revizijo in ploščo. Prenos zahteva tvoj klik; program ne zažene stroja. Podprti so tudi izvirni PM iz CutExperta." };
        panel.Controls.Add(intro, 0, 0);
        panel.Controls.Add(new Label { Text = "Ciljna mapa CNC: \\\\192.168.1.5\\work (v delavnici običajno pogon Y:)", Dock = DockStyle.Fill }, 0, 1);
        var targetLine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        targetLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        targetLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        // Load never throws, so this is either the saved, normalized path or the default target.
        target = new TextBox { Text = GenerationSettings.Load(), Dock = DockStyle.Fill };
        // The handler is attached after the initial Text is set, so startup does not fire it. Any
        // later edit, including one made by the folder dialog, unticks confirmation, so a changed
        // destination must be confirmed again.
        target.TextChanged += delegate { confirmed.Checked = false; status.Text = "Cilj je spremenjen. Pred prenosom preveri mapo in izbrane programe."; RefreshSend(); };
        browse = new Button { Text = "Izberi mapo …", Dock = DockStyle.Fill };
        browse.Click += delegate
        {
            // A chosen folder is saved at once. If the save fails, the error only appears in the
            // status box and the selection stays in the text box.
            using (var dialog = new FolderBrowserDialog { Description = "Izberi mapo work na CNC oziroma pogon Y:", ShowNewFolderButton = false })
            if (dialog.ShowDialog(this) == DialogResult.OK) { target.Text = dialog.SelectedPath; var error = RememberTarget(); if (error.Length > 0) status.Text = error; }
        };
        targetLine.Controls.Add(target, 0, 0);
        targetLine.Controls.Add(browse, 1, 0);
        panel.Controls.Add(targetLine, 0, 2);
        choose = new Button { Text = "Odpri paket NORRALIO ali PM …", AutoSize = true, Height = 34 };
        choose.Click += ChooseFiles;
        create = new Button { Text = "Ustvari PM iz DXF", AutoSize = true, Height = 34 };
        create.Click += delegate
        {
            try
            {
                // The helper page must sit next to the executable. A missing file raises
                // FileNotFoundException, and its message reaches the same error box as a failure
                // from Process.Start. With UseShellExecute, the shell opens the page with its
                // associated application.
                var helper = Path.Combine(Application.StartupPath, "Generation.html");
                if (!File.Exists(helper)) throw new FileNotFoundException("Lokalni pripravljalnik Generation.html manjka. Ponovno namesti NORRALIO.");
                Process.Start(new ProcessStartInfo(helper) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "NORRALIO Generation", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        actions.Controls.Add(create);
        actions.Controls.Add(choose);
        panel.Controls.Add(actions, 0, 3);
        jobInfo = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = "Podatki paketa se pokažejo tukaj. SHA-256 potrjuje ujemanje PM z vsebino paketa." };
        panel.Controls.Add(jobInfo, 0, 4);
        files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        files.Columns.Add("Izvirno ime", 210);
        files.Columns.Add("Velikost", 90);
        files.Columns.Add("Rezultat prenosa", 570);
        // The Tag carries the detail text. It is set for accepted rows, rejected rows and rows
        // updated by SendFiles, and a row without a Tag shows nothing.
        files.DoubleClick += delegate { if (files.SelectedItems.Count > 0 && files.SelectedItems[0].Tag != null) MessageBox.Show(this, files.SelectedItems[0].Tag.ToString(), "Podrobnosti datoteke", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        panel.Controls.Add(files, 0, 5);
        confirmed = new CheckBox { Text = "Preveril sem, da izbrani PM ustrezajo trenutnim ploščam in revizijam v NORRALIO ter da je izbrana prava ciljna mapa. Stroj miruje.", Dock = DockStyle.Fill };
        confirmed.CheckedChanged += delegate { RefreshSend(); };
        panel.Controls.Add(confirmed, 0, 6);
        send = new Button { Text = "Pošlji izbrane PM v ciljno mapo", AutoSize = true, Height = 36, Enabled = false };
        send.Click += SendFiles;
        panel.Controls.Add(send, 0, 7);
        status = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = "Odpri paket .luftcnc ali izberi PM. Odpiranje samo pripravi lokalni pregled; nič se ne prenese samodejno.\r\nObstoječih programov ne prepisujem. Po uspešnem prenosu operater preveri program in izvede zagon na terminalu CNC." };
        panel.Controls.Add(status, 0, 8);
        Controls.Add(panel);
        // The initial package is loaded after the window first appears, so its rows and status
        // show in the visible form.
        if (initialPackage != null) Shown += delegate { LoadPaths(new[] { initialPackage }); };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Closing is cancelled only while a send is in progress, so every file's result stays
            // visible until the batch ends.
            if (!busy) return;
            e.Cancel = true;
            status.Text = "Prenos še poteka. Počakaj na rezultat vsake datoteke; stanje omrežnega zapisa še ni potrjeno.";
        };
    }

    void RefreshSend()
    {
        // All five conditions must hold. For example, two accepted files with the box ticked but a
        // target of only spaces leaves the button disabled.
        send.Enabled = !busy && !selectionRejected && selected.Count > 0 && confirmed.Checked && !string.IsNullOrWhiteSpace(target.Text);
    }

    // A failed write is reported but never thrown.
    string RememberTarget()
    {
        // Returns an empty string on success, and callers test Length > 0. The text is trimmed
        // here, and Save normalizes it further before writing.
        try { GenerationSettings.Save(target.Text.Trim()); return ""; }
        catch (Exception ex) { return "Ciljne mape ni mogoče shraniti za naslednji zagon: " + ex.Message; }
    }

    void ChooseFiles(object sender, EventArgs e)
    {
        using (var dialog = new OpenFileDialog { Title = "Paketi NORRALIO CNC ali izvirni PM", Filter = "Paket NORRALIO CNC (*.luftcnc)|*.luftcnc|Programi PM (*.pm*)|*.pm*", Multiselect = true, CheckFileExists = true, RestoreDirectory = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            LoadPaths(dialog.FileNames);
        }
    }

    /// <summary>
    /// Each call replaces the whole previous selection and unticks confirmation, so a new batch can
    /// never inherit an earlier approval.
    /// </summary>
    void LoadPaths(string[] paths)
    {
        selected.Clear();
        files.Items.Clear();
        confirmed.Checked = false;
        selectionRejected = false;
        var job = new StringBuilder();
        var errors = new System.Collections.Generic.List<string>();
        // A failing path adds a red rejected row and the loop continues with the rest. A single
        // rejection still disables sending for the whole batch.
        foreach (var path in paths) try
        {
            // The extension test ignores case: "JOB.LUFTCNC" is read as a package, while
            // "part.pm1" is selected directly as a program.
            var chosen = string.Equals(Path.GetExtension(path), ".luftcnc", StringComparison.OrdinalIgnoreCase) ? CncPackage.Read(path).Stage() : ProgramTransfer.Select(path);
            selected.Add(chosen);
            var item = new ListViewItem(new[] { chosen.Name, chosen.Length + " B", "Izbrano; še ni preneseno" });
            item.Tag = chosen.Path + "\r\nSHA-256: " + chosen.Hash + "\r\n" + chosen.PackageSummary;
            files.Items.Add(item);
            // A program picked directly has a null PackageSummary, so the job text notes that the
            // operator must check its project and revision link.
            job.AppendLine(chosen.Name).AppendLine(chosen.PackageSummary ?? "Ročno izbran PM; povezavo s projektom in revizijo preveri operater.").AppendLine();
        }
        catch (Exception ex)
        {
            selectionRejected = true;
            errors.Add(Path.GetFileName(path) + ": " + ex.Message);
            var item = new ListViewItem(new[] { Path.GetFileName(path), "—", "ZAVRNJENO: " + ex.Message });
            item.ForeColor = Color.DarkRed;
            item.Tag = path + "\r\n" + ex.Message;
            files.Items.Add(item);
        }
        // The status lists every rejection so the operator knows which files to leave out when
        // reselecting.
        status.Text = errors.Count == 0 ? "Izbrano: " + selected.Count + ". Preveri povezavo s pripravo v NORRALIO in potrdi prenos." : "Izbor vsebuje zavrnjene datoteke; pošiljanje celotnega izbora je onemogočeno. Izberi znova samo veljavne PM.\r\n" + string.Join("\r\n", errors.ToArray());
        jobInfo.Text = job.Length == 0 ? "Ni veljavnega paketa." : job.ToString();
        RefreshSend();
    }

    async void SendFiles(object sender, EventArgs e)
    {
        // Re-checks the gate itself rather than relying only on the button's Enabled state.
        if (busy || selectionRejected || !confirmed.Checked || selected.Count == 0) return;
        var destination = target.Text.Trim();
        // The destination and the program list are copied before the first await, so the whole
        // batch uses the values seen at click time.
        var programs = selected.ToArray();
        // The target is saved up front. A save failure does not stop the transfer and is appended
        // to the final summary instead.
        var targetMemoryError = RememberTarget();
        busy = true;
        // These inputs stay locked until the finally block, so the selection and the destination
        // cannot change mid-batch.
        choose.Enabled = create.Enabled = browse.Enabled = target.Enabled = confirmed.Enabled = false;
        RefreshSend();
        // An unverified outcome counts as failed. A verified one counts as duplicate when the file
        // was already present, otherwise as added. For example, three files with one already
        // present and one failing end as 1, 1, 1.
        var added = 0; var duplicate = 0; var failed = 0;
        // An exception escaping Send ends the loop. Rows already processed keep their results, and
        // the catch status warns that some files may already be on the target.
        try
        {
            for (var i = 0; i < programs.Length; i++)
            {
                // The transfer runs on a worker thread.
                // The button stays disabled and close is blocked until this finishes.
                files.Items[i].SubItems[2].Text = "Prenašam …";
                status.Text = "Datoteka " + (i + 1) + " / " + programs.Length + ": " + programs[i].Name + "\r\nPočakaj na preverjanje vsebine. Ne izbiraj datoteke na terminalu med prenosom.";
                var current = programs[i];
                // Task.Run moves the network copy off the UI thread. The await resumes on the UI
                // thread, where the row and counter updates below run.
                var outcome = await Task.Run(() => ProgramTransfer.Send(current, destination));
                files.Items[i].SubItems[2].Text = outcome.Message;
                files.Items[i].Tag = current.Path + "\r\n" + current.PackageSummary + "\r\nCilj: " + outcome.Destination + "\r\nSHA-256: " + outcome.Hash + "\r\n" + outcome.Message;
                files.Items[i].ForeColor = outcome.Verified ? Color.DarkGreen : Color.DarkRed;
                if (!outcome.Verified) failed++;
                else if (outcome.AlreadyPresent) duplicate++; else added++;
            }
            // The summary says that verified content is not approval of the cutting program
            // itself. The finally block always clears busy, re-enables the inputs and unticks
            // confirmation, so a repeat send needs fresh confirmation.
            status.Text = "Rezultat: preneseno in preverjeno " + added + ", že enako v cilju " + duplicate + ", neuspešno " + failed + ".\r\n" + (failed > 0 ? "Serija ni v celoti potrjena. Preveri posamezne rezultate (dvoklik za podrobnosti). Neuspešnih datotek ne uporabljaj.\r\n" : "Vse izbrane datoteke imajo preverjeno vsebino v ciljni mapi.\r\n") + "To ni potrditev pravilnosti rezalnega programa. Predogled in zagon izvede operater na terminalu CNC." + (targetMemoryError.Length > 0 ? "\r\n" + targetMemoryError : "");
        }
        catch (Exception ex) { status.Text = "Serija je prekinjena; nekateri PM so lahko že preneseni. Preveri rezultate in ciljno mapo. " + ex.Message; }
        finally { busy = false; choose.Enabled = create.Enabled = browse.Enabled = target.Enabled = confirmed.Enabled = true; confirmed.Checked = false; RefreshSend(); }
    }
}
