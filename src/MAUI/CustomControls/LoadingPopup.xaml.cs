/*
 * Popup that waits on a background task until dr.ActHw.HW2ECU becomes true or the button cancels,
 * stays visible at least one second, then closes on the dispatcher and passes cb whether the wait
 * was cancelled. Running tells the button handler whether the task will still close the popup
 * itself.
 */
using MileRa.DataModel;

using MauiPopup.Views;

using System.Threading;

namespace MAUI.CustomControls;

public partial class LoadingPopup : BasePopupPage
{
    private Diagroot dr;
    private Action<bool> cb;
    CancellationTokenSource cts = new CancellationTokenSource();
    public bool Running = false;
    DateTime ts;
    public LoadingPopup(Diagroot dr, Action<bool> cb)
	{
		this.dr = dr;
        this.cb = cb;

        InitializeComponent();

        // Earliest close time: if the flag is already true, the task still sleeps about 1000 ms
        // before closing.
        ts = DateTime.Now.AddSeconds(1.0);
        Task.Factory.StartNew(() =>
        {
            try
            {
                Running = true;
                while (!dr.ActHw.HW2ECU)
                {
                    try
                    {
                        // Cancelling makes Wait throw, so the catch ends the loop at once rather
                        // than after the next check.
                        Task.Delay(10, cts.Token).Wait();
                    }
                    catch
                    {
                        break;
                    }
                    if (cts.IsCancellationRequested)
                        break;
                }
                var dur = ts - DateTime.Now;
                if (dur.TotalMilliseconds > 0)
                {
                    Task.Delay((int)dur.TotalMilliseconds).Wait();
                }
                this.Dispatcher.Dispatch(new Action(() =>
                {
                    MauiPopup.PopupAction.ClosePopup();
                    cb(cts.IsCancellationRequested);
                    Running = false;
                }));
            }
            catch { }
            finally
            {
                Running = false;
            }
        });
    }


    private void ImageButton_Clicked(object sender, EventArgs e)
    {
        cts.Cancel();
        if(Running==false)
            MauiPopup.PopupAction.ClosePopup();
    }
}
