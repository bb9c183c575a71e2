/*
 * Views written in code, without XAML, for the screens whose adapters take them from here.
 */
namespace MAUI.Views;

/// <summary>
/// Record: the period (ms), Start (Act1 with the period) and Stop (Act2), the last recorded values,
/// and the log: Record/&lt;file&gt;.csv in the data folder, a header and one row of time (ms) and
/// values per period, made anew by each run.
/// </summary>
internal class ViewRecord : ContentView
{
    public Action<MileRa.UIFlow.UIEvent, object>? UIEvent { get; internal set; }
    /// <summary>
    /// The period defaults to 1000 ms until the user edits it.
    /// </summary>
    readonly Entry period = new Entry { Text = "1000", Keyboard = Keyboard.Numeric };
    readonly VerticalStackLayout values = new VerticalStackLayout { Spacing = 4 };
    internal readonly Label Status = new Label();
    /// <summary>
    /// SetDataFields sets this path, and SetDataValue writes to it.
    /// </summary>
    internal string LogFile;
    List<string> names = new List<string>();
    /// <summary>
    /// Holds the running state of the previous SetDataValue call. A change from false to true marks
    /// a new run, which rewrites the file with its header.
    /// </summary>
    bool recording;

    public ViewRecord()
    {
        var start = new Button { Text = "Start" };
        // Start does nothing when the text is not a whole number, such as "1.5" or an empty field.
        // Any int, including a negative one, is passed on as it is.
        start.Clicked += (s, e) => { if (int.TryParse(period.Text, out int ms)) UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act1, ms); };
        var stop = new Button { Text = "Stop" };
        stop.Clicked += (s, e) => UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act2, null);
        Content = new VerticalStackLayout
        {
            Spacing = 10, Padding = 10,
            Children = { new HorizontalStackLayout { Spacing = 10, Children = { new Label { Text = "Period (ms)" }, period, start, stop } }, Status, values }
        };
    }

    internal void SetDataFields(string file, List<string> names)
    {
        // The CSV sits in a Record folder next to the diagnostic root file. With that file in
        // folder D and file "run1", the path is D/Record/run1.csv.
        LogFile = Path.Combine(Path.GetDirectoryName(MileRa.DataModel.AppData.GetDiagRootFile()), "Record", file + ".csv");
        this.names = names;
        // Adds one label per name in the same order, so data[i] later lands on the label for
        // names[i].
        values.Clear();
        foreach (var n in names)
            values.Add(new Label { Text = n + ":" });
    }

    internal void SetDataValue(bool running, double ms, List<string> data)
    {
        // File writes happen on the calling thread, and only the label updates are dispatched to
        // the UI thread.
        if (running)
        {
            // The first running sample of a run creates the folder and replaces any old file with
            // the header. With names A and B and a first sample of 1 and 2 at 1000 ms, the file
            // reads "Time(ms),A,B" and then "1000,1,2".
            if (!recording)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.WriteAllText(LogFile, "Time(ms)," + string.Join(",", names) + Environment.NewLine);
            }
            // Time is rounded to whole ms, so 1499.6 becomes 1500. Data values are joined as
            // given, without quoting.
            File.AppendAllText(LogFile, ms.ToString("0") + "," + string.Join(",", data) + Environment.NewLine);
        }
        // A call with running false ends the run, so the next running call starts a fresh file.
        recording = running;
        Dispatcher.Dispatch(() =>
        {
            // Shows seconds with one decimal, so 2500 ms reads "2.5 s".
            Status.Text = running ? "Recording " + (ms / 1000).ToString("0.0") + " s: " + LogFile : "Not running";
            // Only as many labels as both lists allow are updated, and an empty value keeps the
            // label's previous text.
            for (int i = 0; running && i < data.Count && i < values.Count; i++)
                if (data[i] != "") ((Label)values[i]).Text = names[i] + ": " + data[i];
        });
    }
}

/// <summary>
/// DPF values: a case picker (Act1 with the case number reads its values), one field per value
/// and Write (Act2 with the case number and the fields' mnemonics and texts).
/// </summary>
internal class ViewDPF : ContentView
{
    internal Action<MileRa.UIFlow.UIEvent, object>? UIEvent;
    readonly Label lblEcu = new Label();
    readonly Picker cases = new Picker { Title = "Case" };
    readonly VerticalStackLayout fields = new VerticalStackLayout { Spacing = 5 };
    readonly Label lblStatus = new Label();
    readonly List<Tuple<string, Entry>> entries = new List<Tuple<string, Entry>>();
    /// <summary>
    /// Runs parallel to the picker items: picker index i stands for caseList[i], whose Item1 is the
    /// case number sent in events.
    /// </summary>
    Tuple<int, string>[] caseList = new Tuple<int, string>[0];

    public ViewDPF()
    {
        var write = new Button { Text = "Write" };
        // Clearing the selection (index -1) raises no event. Each real choice asks the flow for
        // that case's values.
        cases.SelectedIndexChanged += (s, e) => { if (cases.SelectedIndex >= 0) UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act1, CaseNo); };
        // Write sends every field, read-only ones too, as mnemonic and current text, paired with
        // the selected case number.
        write.Clicked += (s, e) => UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act2,
            new Tuple<int, Tuple<string, string>[]>(CaseNo, entries.Select(t => new Tuple<string, string>(t.Item1, t.Item2.Text)).ToArray()));
        Content = new VerticalStackLayout { Padding = 10, Spacing = 10, Children = { lblEcu, cases, fields, write, lblStatus } };
    }

    /// <summary>
    /// Maps the picker index to the case number, or 0 when nothing is chosen. With cases (3, X) and
    /// (7, Y), picking Y gives 7.
    /// </summary>
    int CaseNo => cases.SelectedIndex >= 0 ? caseList[cases.SelectedIndex].Item1 : 0;

    internal void InitUI(Tuple<int, string>[] cases, string ecuName)
    {
        caseList = cases;
        Dispatcher.Dispatch(() =>
        {
            lblEcu.Text = ecuName;
            // The picker shows Item2 of each case. caseList has already been replaced before this
            // runs on the UI thread.
            this.cases.ItemsSource = cases.Select(c => c.Item2).ToList();
        });
    }

    /// <summary>Each value: mnemonic, text, value, unit and whether it can be edited.</summary>
    internal void UpdateFields(Tuple<string, string, string, string, bool>[] dyns)
    {
        // Rows and entries are rebuilt together in one UI-thread pass, so each entry stays paired
        // with its mnemonic.
        Dispatcher.Dispatch(() =>
        {
            fields.Children.Clear();
            entries.Clear();
            foreach (var d in dyns)
            {
                // Item3 is the value shown, and Item5 false makes the entry read-only.
                var entry = new Entry { Text = d.Item3, IsReadOnly = !d.Item5 };
                entries.Add(new Tuple<string, Entry>(d.Item1, entry));
                fields.Children.Add(new HorizontalStackLayout { Spacing = 10, Children = { new Label { Text = d.Item2 }, entry, new Label { Text = d.Item4 } } });
            }
        });
    }

    internal void UpdateStatus(bool success, string text)
    {
        Dispatcher.Dispatch(() =>
        {
            lblStatus.Text = text;
            // Green text means success; red means anything else.
            lblStatus.TextColor = success ? Colors.Green : Colors.Red;
        });
    }
}

/// <summary>
/// SPCS: the preconditions, the injector quantities before, during and after the routine in three
/// columns, a status line, and Start (Act1) and Stop (Act2).
/// </summary>
internal class ViewSPCS : ContentView {
    public Action<MileRa.UIFlow.UIEvent>? UIEvent { get; internal set; }
    readonly MAUI.CustomControls.PreCondition preCond = new MAUI.CustomControls.PreCondition();
    /// <summary>
    /// Holds the three columns, before, during and after. Child 0 of each is its title label.
    /// </summary>
    readonly VerticalStackLayout[] mdp = { new VerticalStackLayout(), new VerticalStackLayout(), new VerticalStackLayout() };
    readonly Label lblStatus = new Label();
    /// <summary>
    /// Both buttons start disabled, and only EnableState turns them on.
    /// </summary>
    readonly Button btnStart = new Button { Text = "Start", IsEnabled = false };
    readonly Button btnStop = new Button { Text = "Stop", IsEnabled = false };

    public ViewSPCS()
    {
        btnStart.Clicked += (s, e) => UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act1);
        btnStop.Clicked += (s, e) => UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act2);
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() } };
        for (int i = 0; i < 3; i++)
            grid.Add(mdp[i], i, 0);
        Content = new VerticalStackLayout { Padding = 10, Spacing = 10, Children = { preCond, grid, lblStatus, new HorizontalStackLayout { Spacing = 10, Children = { btnStart, btnStop } } } };
    }

    /// <summary>
    /// Resets each column to just its title; values arrive later through UpdateMDPList.
    /// </summary>
    internal void InitMDPList(int injCount, int arrCount)
    {
        Dispatcher.Dispatch(() =>
        {
            string[] titles = { "Before", "During", "After" };
            for (int i = 0; i < 3; i++)
            {
                mdp[i].Children.Clear();
                mdp[i].Children.Add(new Label { Text = titles[i] });
            }
        });
    }

    /// <summary>v: 0 before, 1 during, 2 after the routine; each entry text, value and unit.</summary>
    internal void UpdateMDPList(int v, List<Tuple<string, string, string>> list)
    {
        // Lines are built on the calling thread as text, value and unit, so ("Inj1", "2.5", "mg")
        // gives "Inj1: 2.5 mg".
        var lines = list.Select(t => t.Item1 + ": " + t.Item2 + " " + t.Item3).ToList();
        Dispatcher.Dispatch(() =>
        {
            // Removes everything after the title and then adds the new lines. v must be 0, 1 or 2,
            // because it indexes the three columns.
            while (mdp[v].Children.Count > 1)
                mdp[v].Children.RemoveAt(1);
            foreach (var l in lines)
                mdp[v].Children.Add(new Label { Text = l });
        });
    }

    internal void SetStatusMsg(string msg)
    {
        Dispatcher.Dispatch(() => lblStatus.Text = msg);
    }

    internal void EnableState(bool done, bool tout)
    {
        // done sets Start and tout sets Stop, each on its own.
        Dispatcher.Dispatch(() =>
        {
            btnStart.IsEnabled = done;
            btnStop.IsEnabled = tout;
        });
    }

    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {
        preCond.Init(p);
    }

    internal void UpdatePreCond(string mne, float v, MileRa.DataModel.Edituple<float, float, bool> e)
    {
        preCond.Update(mne, v, e);
    }
}

/// <summary>
/// Report: the user, identification, DTC and value rows, each the model classes' serialized line;
/// SetUserFields starts a new report. Close (Home) and Refresh (Reload).
/// </summary>
internal class ViewReport : ContentView {
    internal readonly VerticalStackLayout Rows = new VerticalStackLayout { Spacing = 4, Padding = 10 };
    readonly EV_Diag.Conversions conversions = new EV_Diag.Conversions();
    /// <summary>
    /// SetIdentFields sets this callback; until then Refresh and Close do nothing.
    /// </summary>
    Action<MileRa.UIFlow.UIEvent>? callback;

    public ViewReport()
    {
        var refresh = new Button { Text = "Refresh" };
        refresh.Clicked += (s, e) => callback?.Invoke(MileRa.UIFlow.UIEvent.Reload);
        var close = new Button { Text = "Close" };
        close.Clicked += (s, e) => callback?.Invoke(MileRa.UIFlow.UIEvent.DISPLAY_MAIN_MENU);
        // The scrolled rows take the remaining height, and the button bar takes only what it
        // needs.
        var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        grid.Add(new ScrollView { Content = Rows }, 0, 0);
        grid.Add(new HorizontalStackLayout { Spacing = 10, Padding = 10, Children = { close, refresh } }, 0, 1);
        Content = grid;
    }

    void AddRow(string text, bool title = false)
    {
        Rows.Add(new Label { Text = text, FontAttributes = title ? FontAttributes.Bold : FontAttributes.None });
    }

    /// <summary>
    /// Clears the report, so this must come before the other setters, which only append.
    /// </summary>
    internal void SetUserFields(Tuple<string, string>[] fields)
    {
        Rows.Clear();
        AddRow("Diagnostic Report", true);
        foreach (var f in fields)
            AddRow(new MAUI.IdentModelClass(f).Serialize(": "));
    }

    internal void SetIdentFields(Tuple<string, string>[] fields, Action<MileRa.UIFlow.UIEvent> cb)
    {
        callback = cb;
        AddRow("Identification", true);
        foreach (var f in fields)
            AddRow(new MAUI.IdentModelClass(f).Serialize(": "));
    }

    internal void SetDTCCode(Tuple<string, string, string>[] result)
    {
        AddRow("DTC", true);
        AddRow(MAUI.DTCModelClass.GetHeader(", "));
        // Id is the 1-based position, and the status text comes from Conversions applied to the
        // raw Item3.
        for (int i = 0; i < result.Length; i++)
            AddRow(new MAUI.DTCModelClass { Id = (i + 1).ToString(), Code = result[i].Item1, Text = result[i].Item2, Status = conversions.GetStringConversion(result[i].Item3) }.Serialize(", "));
    }

    internal void SetDynFields(Tuple<string, string, string>[] fields)
    {
        AddRow("Values", true);
        foreach (var f in fields)
            AddRow(new MAUI.IdentModelClass(new Tuple<string, string>(f.Item1, (f.Item2 + " " + f.Item3).Trim())).Serialize(": "));
    }
}
