namespace MAUI.CustomControls;

/// <summary>
/// The value control of an actuator or adjustment, chosen by its UIParam:
/// "SLI:min:max:step[:fmt]" (or "SET:...") a slider with -/+ and a text field,
/// "BIN:off:on" ON/OFF buttons, "VIN" a text field with Apply; anything else shows nothing.
/// ValueChanged gets each value the user sets (slider moves, ON or OFF chosen, VIN applied);
/// Applied gets the VIN on Apply.
/// </summary>
public partial class UCActControl : ContentView
{
    private enum Mode
    {
        INVALID,
        BIN,
        SLI,
        VIN,
    };
    private double Interval = 1;
    private Mode mode;
    private bool ignoreValChange = false;
    public Action<string> ValueChanged;
    public Action<string> Applied;
    private string fmt = "0";
    private double binOff, binOn = 1;

    public UCActControl()
    {
        InitializeComponent();
        SetUIParam("");
    }

    internal bool IsShown => mode != Mode.INVALID;

    public void SetUIParam(string t)
    {
        ignoreValChange = true;
        try
        {
            mode = Mode.INVALID;
            var sparam = (t ?? "").Split(':');
            switch (sparam[0].Trim().ToUpperInvariant())
            {
                case "BIN":
                    binOff = sparam.Length > 1 ? double.Parse(sparam[1]) : 0;
                    binOn = sparam.Length > 2 ? double.Parse(sparam[2]) : 1;
                    radON.IsChecked = false;
                    radOFF.IsChecked = false;
                    binLblStat.Text = "";
                    mode = Mode.BIN;
                    break;

                case "VIN":
                    vinTxtVal.Text = "";
                    mode = Mode.VIN;
                    break;

                case "SET":
                case "SLI":
                    SetRange(double.Parse(sparam[1]), double.Parse(sparam[2]));
                    Interval = sparam.Length > 3 ? double.Parse(sparam[3]) : 1;
                    fmt = sparam.Length > 4 ? sparam[4] : "0";
                    sliSldVal.Value = sliSldVal.Minimum;
                    sliTxtVal.Text = sliSldVal.Value.ToString(fmt);
                    mode = Mode.SLI;
                    break;
            }
        }
        catch (Exception ex)
        {
            DBG.LogEx(this, ex);
            mode = Mode.INVALID;
        }
        finally
        {
            ignoreValChange = false;
        }
        grVal.IsVisible = mode == Mode.SLI;
        grBIN.IsVisible = mode == Mode.BIN;
        grVin.IsVisible = mode == Mode.VIN;
    }

    /// <summary>
    /// Slider bounds in an order the slider accepts (its minimum must stay below its maximum).
    /// </summary>
    private void SetRange(double min, double max)
    {
        if (max <= min) max = min + 1;
        if (min >= sliSldVal.Maximum)
        {
            sliSldVal.Maximum = max;
            sliSldVal.Minimum = min;
        }
        else
        {
            sliSldVal.Minimum = min;
            sliSldVal.Maximum = max;
        }
    }

    public void SetEnable(bool v)
    {
        grVal.IsEnabled = v;
        grBIN.IsEnabled = v;
        grVin.IsEnabled = v;
    }

    private void SldVal_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (ignoreValChange) return;
        // Read from the slider: a text set while the text is being set (clamping a typed value)
        // takes effect only after the outer set.
        string v = sliSldVal.Value.ToString(fmt);
        ignoreValChange = true;
        sliTxtVal.Text = v;
        ignoreValChange = false;
        ValueChanged?.Invoke(v);
    }

    private void TxtVal_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sliSldVal == null) return;
        if (ignoreValChange) return;
        if (!double.TryParse(sliTxtVal.Text, out var d)) return;
        if (d > sliSldVal.Maximum) d = sliSldVal.Maximum;
        if (d < sliSldVal.Minimum) d = sliSldVal.Minimum;
        sliSldVal.Value = d; // reports through SldVal_ValueChanged when it changes
    }

    // CheckedChanged fires on check and on uncheck: only the button becoming checked sets a value.
    private void RadON_Checked(object sender, CheckedChangedEventArgs e)
    {
        if (!e.Value || ignoreValChange) return;
        binLblStat.Text = "ON";
        ValueChanged?.Invoke(binOn.ToString());
    }

    private void RadOFF_Checked(object sender, CheckedChangedEventArgs e)
    {
        if (!e.Value || ignoreValChange) return;
        binLblStat.Text = "OFF";
        ValueChanged?.Invoke(binOff.ToString());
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

    /// <summary>The value shown: slider value, VIN text, or the ON/OFF value ("" when neither).</summary>
    internal string GetVal()
    {
        switch (mode)
        {
            case Mode.SLI: return sliSldVal.Value.ToString(fmt);
            case Mode.VIN: return vinTxtVal.Text;
            case Mode.BIN: return radON.IsChecked ? binOn.ToString() : radOFF.IsChecked ? binOff.ToString() : "";
        }
        return "";
    }

    /// <summary>Shows a value without reporting it.</summary>
    internal void SetVal(string v)
    {
        ignoreValChange = true;
        try
        {
            switch (mode)
            {
                case Mode.SLI:
                    if (double.TryParse(v, out var d))
                    {
                        d = Math.Min(sliSldVal.Maximum, Math.Max(sliSldVal.Minimum, d));
                        sliSldVal.Value = d;
                        sliTxtVal.Text = d.ToString(fmt);
                    }
                    break;
                case Mode.VIN:
                    vinTxtVal.Text = v;
                    break;
                case Mode.BIN:
                    if (double.TryParse(v, out var b))
                    {
                        radON.IsChecked = b == binOn;
                        radOFF.IsChecked = b == binOff;
                        binLblStat.Text = b == binOn ? "ON" : b == binOff ? "OFF" : "";
                    }
                    break;
            }
        }
        finally
        {
            ignoreValChange = false;
        }
    }

    /// <summary>Sets a value as the user does: slider value, ON/OFF by value, or VIN applied.</summary>
    internal void UserSet(string v)
    {
        switch (mode)
        {
            case Mode.SLI:
                sliTxtVal.Text = v; // clamps, moves the slider, reports
                break;
            case Mode.BIN:
                if (double.TryParse(v, out var b))
                {
                    if (b == binOn) radON.IsChecked = true;
                    else if (b == binOff) radOFF.IsChecked = true;
                }
                break;
            case Mode.VIN:
                vinTxtVal.Text = v;
                VinBtnApply_Click(this, EventArgs.Empty);
                break;
        }
    }

    private void VinBtnApply_Click(object sender, EventArgs e)
    {
        ValueChanged?.Invoke(vinTxtVal.Text);
        Applied?.Invoke(vinTxtVal.Text);
    }
}
