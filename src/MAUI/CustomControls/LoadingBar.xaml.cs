/*
 * Popup that closes itself once dr.ActHw.HW2ECU turns true, polled every 100 ms on the dispatcher,
 * or when its image button is pressed.
 */
using MileRa.DataModel;


namespace MAUI.CustomControls;

public partial class LoadingBar : CommunityToolkit.Maui.Views.Popup
{
    private Diagroot dr;
    private IDispatcherTimer timer1;

    public LoadingBar()
    {
        InitializeComponent();
    }

    public LoadingBar(Diagroot dr)
    {
        this.dr = dr;

        InitializeComponent();

        timer1 = Dispatcher.CreateTimer();
        timer1.Interval = TimeSpan.FromMilliseconds(100);
        timer1.Tick += timer1_Tick;
        timer1.Start();
    }


    private void ImageButton_Clicked(object sender, EventArgs e)
    {
        // timer1 is null when the parameterless constructor was used, hence the null-conditional
        // stop.
        timer1?.Stop();
        Close();
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
        if (dr.ActHw.HW2ECU)
        {
            timer1.Stop();
            Close();
        }
    }
}
