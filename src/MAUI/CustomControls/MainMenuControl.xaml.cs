/*
 * Vertical menu built from strings: SetItems makes one tappable Label per entry, and a tap
 * restyles the labels so only the chosen one is orange, then passes its text to the callback. The
 * first entry is selected and reported as soon as the items are set.
 */
using MileRa.UIFlow;

namespace MAUI.CustomControls;

public partial class MainMenuControl : ContentView
{
    private List<Label> btns;
    private SelectionHandler callback;

    public MainMenuControl()
	{
		InitializeComponent();
    }

    /// <summary>
    /// Resets every label to the grey and black default before highlighting b, so at most one label
    /// shows the selected colour.
    /// </summary>
    private void Select(Label b)
    {
        foreach (var l in btns)
        {
            l.Margin = 20;
            l.BackgroundColor = Color.FromHex("#e5e5e5");
            l.TextColor = Color.FromHex("#000000");
            l.HeightRequest = 50;
            l.FontSize = 24;
            l.FontFamily = "ArialFont";
            l.VerticalTextAlignment = TextAlignment.Center;
            l.HorizontalTextAlignment = TextAlignment.Center;
        }
        b.BackgroundColor = Color.FromHex("#e5e5e5");
        b.Margin = 20;
        b.TextColor = Color.FromHex("#F47F21");
        b.FontSize = 24;
        b.HeightRequest = 50;
        b.FontFamily = "ArialFont";
        b.HorizontalOptions = LayoutOptions.Center;
        b.VerticalTextAlignment = TextAlignment.Center;
        b.HorizontalTextAlignment = TextAlignment.Center;
    }

    public void SetItems(string[] ll, SelectionHandler callback)
    {
        this.btns = new List<Label>();
        this.callback = callback;
        menustacklayout.Children.Clear();
        // One recognizer is shared by all labels; the sender tells which label was tapped.
        var tg = new TapGestureRecognizer();
        tg.Tapped += delegate (object s, TappedEventArgs e)
        {
            var b = s as Label;
            Select(b);
            callback(b.Text);
        };
        foreach (var l in ll)
        {
            var lb = new Label
            {
                Text = l,
                FontFamily = "ArialFont",
            };
            lb.GestureRecognizers.Add(tg);
            menustacklayout.Children.Add(lb);
            btns.Add(lb);
        }
        // An empty array leaves the menu cleared and fires no callback.
        if (btns.Count > 0)
        {
            Select(btns[0]);
            callback(btns[0].Text);
        }
    }
}
