namespace MAUI.CustomControls;

public partial class UCActControl : ContentView
{
    private enum Mode
    {
        INVALID,
        BIN,
        SLI,
        VIN,
    };
    private int Interval;
    private Mode mode;
    private bool ignoreValChange = false;
    public Action<string> ValueChanged;
    private string fmt = "0";

    public UCActControl()
    {
        InitializeComponent();
        SetUIParam("");
    }

    public void SetUIParam(string t)
    {
        if (string.IsNullOrEmpty(t))
        {
            grVal.IsVisible = false;
            grBIN.IsVisible = false;
            grVin.IsVisible = false;
        }
        else
        {
            var sparam = t.Split(':');
            switch (sparam[0].ToUpperInvariant())
            {
                case "BIN":
                    mode = Mode.BIN;
                    ignoreValChange = true;
                    sliSldVal.Minimum = int.Parse(sparam[1]);
                    sliSldVal.Maximum = int.Parse(sparam[2]);
                    grVal.IsVisible = false; 
                    grBIN.IsVisible = true;
                    grVin.IsVisible = false;
                    grBIN.IsEnabled = false;
                    ignoreValChange = false;
                    break;

                case "VIN":
                    mode = Mode.VIN;
                    grVal.IsVisible = false;
                    grBIN.IsVisible = false;
                    grVin.IsVisible = true;
                    break;

                case "SET":
                case "SLI":
                    mode = Mode.SLI;
                    ignoreValChange = true;
                    sliSldVal.Maximum = int.Parse(sparam[2]);
                    sliSldVal.Minimum = int.Parse(sparam[1]);
                    Interval = int.Parse(sparam[3]);
                    if (sparam.Length > 4)
                        fmt = sparam[4];
                    else fmt = "0";
                    sliTxtVal.Text = sliSldVal.Value.ToString(fmt);
                    grVal.IsVisible = true;
                    grBIN.IsVisible = false;
                    grVin.IsVisible = false;
                    grVal.IsEnabled = false;
                    ignoreValChange = false; 
                    break;
                default:
                    mode = Mode.INVALID;
                    grVal.IsVisible = false;
                    grBIN.IsVisible = false;
                    grVin.IsVisible = false;
                    break;
            }
        }
    }

    public void SetEnable(bool v)
    {
        grVal.IsEnabled = v;
        grBIN.IsEnabled=v;
        grVin.IsEnabled = v;
    }

    private void SldVal_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        ignoreValChange = true;
        sliTxtVal.Text = sliSldVal.Value.ToString(fmt);
        ValueChanged?.Invoke(sliTxtVal.Text);
        ignoreValChange = false;

    }

    private void TxtVal_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sliSldVal == null) return;
        if (ignoreValChange) return;
        if (!double.TryParse(sliTxtVal.Text, out var d)) return;
        if (d > sliSldVal.Maximum) d = sliSldVal.Maximum;
        if (d < sliSldVal.Minimum) d = sliSldVal.Minimum;
        ignoreValChange = true;
        sliTxtVal.Text = d.ToString(fmt);
        sliSldVal.Value = d;
        ignoreValChange = false;
    }

    private void RadON_Checked(object sender, EventArgs e)
    {
        binLblStat.Text = "ON";
        ValueChanged.Invoke(sliSldVal.Maximum.ToString());
    }

    private void RadOFF_Checked(object sender, EventArgs e)
    {
        binLblStat.Text = "OFF";
        ValueChanged.Invoke(sliSldVal.Minimum.ToString());
    }
    private void ButtonUp_Click(object sender, EventArgs e)
    {
        var v = sliSldVal.Value + Interval;
        if (v > sliSldVal.Maximum) v = sliSldVal.Maximum;
        sliSldVal.Value = v;
    }

    private void ButtonDwn_Click(object sender, EventArgs e)
    {
        var v = sliSldVal.Value - Interval;
        if (v < sliSldVal.Minimum) v = sliSldVal.Minimum;
        sliSldVal.Value = v;
    }

    internal string GetVal()
    {
        switch (mode)
        {
            case Mode.SLI: return sliTxtVal.Text;
            case Mode.VIN: return vinTxtVal.Text;
        }
        return "";
    }

    internal void SetVal(string v)
    {
        switch (mode)
        {
            case Mode.SLI:
                sliTxtVal.Text = v;
                break;

            case Mode.VIN:
                vinTxtVal.Text = v;
                break;
        }
    }

    private void VinBtnApply_Click(object sender, EventArgs e)
    {
        ValueChanged?.Invoke(vinTxtVal.Text);
    }
}
