/*
 * Hosts a four-step coolant evacuate-and-fill workflow with a left menu of steps, a content grid
 * that shows one child view at a time, and a button bar. The diagnostic flow fills the child views
 * through the Init methods and pushes live values through the Update methods. EnableState and
 * SetStatusMsg marshal their changes to the UI thread. The user moves from Pre Conditions to
 * Parameters with Next, then Start raises START_WITH_PARAMS and shows Measurement, and a status
 * message carrying a completion code jumps to Result. Every step change keeps the menu highlight
 * in step through UpdateMenuBackground.
 */
using MileRa;
using MileRa.DataModel;
using MAUI.CustomControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using EV_Diag.CustomControls;
using MileRa.UIFlow;
using MauiPopup;
using Microsoft.Maui.Graphics;
using static System.Net.Mime.MediaTypeNames;


namespace MAUI.Views;

public partial class ViewEvacFill : ContentView
{
	/// <summary>
	/// The four child views are created once in the constructor and reused, so switching steps only
	/// swaps which one sits in ContentSPnl and their contents survive navigation.
	/// </summary>
	PreCondition preCond;
	PrePopup prePopup;
	Measurement measureCond;
	UIResult resCond;
	Parameter parameterView;
	MenuLoadingBar _menuloadingbar;
	public ObservableCollection<MethodDetail> Methods { get; set; }
	public static int click;

    /// <summary>
    /// Consumers subscribe here to receive user commands; Start passes a tuple list and Stop passes
    /// null.
    /// </summary>
    public event WinUIDataEventHandler UIEvent;
    public ViewEvacFill()
	{
		InitializeComponent();
        
		preCond = new PreCondition();
        measureCond= new Measurement(); 
		resCond = new UIResult();
		parameterView = new Parameter();
		prePopup = new();
		_menuloadingbar = new MenuLoadingBar();
					PopupAction.ClosePopup(_menuloadingbar);
		// These names are the keys that MenuOnSelectionChanged, UpdateMenuBackground and the step
		// methods compare as plain strings, so renaming one here must be matched in every literal.
		Methods = new ObservableCollection<MethodDetail>
			{
				new MethodDetail { Name = "Pre Conditions"},
                 new MethodDetail { Name = "Parameters" },
                 new MethodDetail { Name = "Measurement" },
                 new MethodDetail { Name = "Result" },
            };
		DynMenu.ItemsSource = Methods;
	}

	/// <summary>
	/// Clicking a menu item clears the content grid and shows the matching view. A name that
	/// matches none of the four leaves the grid as it was but still recolours the menu, and a null
	/// selection does nothing.
	/// </summary>
	private void MenuOnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		MethodDetail selectedItem = e.CurrentSelection.FirstOrDefault() as MethodDetail;

		if (selectedItem != null)
		{
			if (selectedItem.Name == "Pre Conditions")
			{
				ContentSPnl.Children.Clear();

				if (preCond != null) 
					ContentSPnl.Children.Add(preCond);
			}
			else if (selectedItem.Name == "Parameters")
			{
				ContentSPnl.Children.Clear();

                if (parameterView != null)
                    ContentSPnl.Children.Add(parameterView);
            }
			else if(selectedItem.Name == "Measurement")
			{
                ContentSPnl.Children.Clear();

                if (measureCond != null)
                    ContentSPnl.Children.Add(measureCond);
            }
            else if (selectedItem.Name == "Result")
            {
                ContentSPnl.Children.Clear();

                if (resCond != null)
                    ContentSPnl.Children.Add(resCond);
            }



            UpdateMenuBackground(selectedItem.Name);
		}
		
	}

    /// <summary>
    /// Fills the precondition view, then queues a two-page instruction popup onto the main thread.
    /// Any exception from Init or the popup setup is printed and swallowed, so the caller never
    /// sees it.
    /// </summary>
    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {
		try
        {
            preCond.Init(p);
            Screen[] pages = new Screen[]
                    {

                        new Screen
                        {
                            Name ="screen1",
                            Points = new List<string> {"Check and verify ECU identifications and press next"}
                        },

                        new Screen
                        {
                            Name ="screen1",
                            Points = new List<string> {" Should match pre condition and then click next"}
                        },

                    };
            PrePopup pop = new PrePopup();
            pop.show(pages);
            if (pop != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    PopupAction.DisplayPopup(pop);

                });
            }
            else
            {
                Debug.Print("Popup instance is null.");
            }

        }
        catch (Exception ex) 
        {
            Debug.Print(ex.Message);
        }
        
    }

    /// <summary>
    /// Passes identification pairs to the precondition view; errors are printed and swallowed like
    /// in the other Init methods.
    /// </summary>
    internal void InitIdent(List<Tuple<string, string>> p)
    {
        try
        {
            preCond.InitIdent(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

	internal void InitParameter(List<Tuple<string, string, string, string>> p)
	{
        parameterView.Init(string.Join(";", p.Select(t => t.Item2)));
        for (int i = 0; i < p.Count; i++)
        {
            Parameter.list[i].Status = p[i].Item3;
            Parameter.list[i].Result = p[i].Item4;
        }
    }

    internal void InitDynList(List<Tuple<string, string, string>> p)
	{
        try
        {
            measureCond.Init(p);      
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    internal void InitResList(List<Tuple<string, string, string>> p)
    {
        try
        {
           resCond.Init(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    /// <summary>
    /// The Update methods forward straight to the child views with no try/catch and no Dispatcher,
    /// unlike EnableState and SetStatusMsg.
    /// </summary>
    internal void UpdatePreCond(string mne, float v, Edituple<float, float, bool> e)
    {
        preCond.Update(mne, v, e);
    }
    internal void UpdateIdent(string mne, string v)
    {
        preCond.Update(mne, v);
    }

	internal void UpdateDynVal(string mne, string v)
	{
        measureCond.Update(mne, v);
    }

    internal void UpdateTime(List<Tuple<string,string, string>> p)
    {
		
	}

    /// <summary>
    /// canStart enables Start and canStop enables Stop. Dispatch posts the change to the UI thread,
    /// so the diagnostic flow can call this from any thread.
    /// </summary>
    internal void EnableState(bool canStart, bool canStop)
    {
        Dispatcher.Dispatch(() =>
        {
            btnStart.IsEnabled = canStart;
            btnStop.IsEnabled = canStop;
        });
    }

    internal void SetStatusMsg(string statMsg)
    {
        Dispatcher.Dispatch(() =>
        {
            {
                lblStatus.Text = statMsg;
                // This is a substring test, so any status text containing "Completed, 0" or
                // "Completed, 1" anywhere switches the panel to Result and highlights it. The
                // menu's selected item is not changed.
                if (statMsg.Contains("Completed, 0") || statMsg.Contains("Completed, 1"))
                {
                    ContentSPnl.Children.Clear();

                    if (resCond != null)
                        ContentSPnl.Children.Add(resCond);
                    UpdateMenuBackground("Result");
                }
            }
        });
    }
	internal void UpdateResVal(string mne, string v)
    {
        resCond.Update(mne, v);
    }
    /// <summary>
    /// Needs p to be non-null. With at least one precondition it shows the Pre Conditions step and
    /// leaves only Next visible on the bar; an empty list leaves the view and the buttons
    /// untouched.
    /// </summary>
    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
    {
        if (p.Count != 0)
        {
			preCond.Init(p);
			ContentSPnl.Children.Clear();

			if (preCond != null)
				ContentSPnl.Children.Add(preCond);

            btnStart.IsVisible = false;
            btnStop.IsVisible = false;
            btnNext.IsVisible = true;
			UpdateMenuBackground("Pre Conditions");
		}
        
    }

    /// <summary>
    /// Raises START_WITH_PARAMS before switching panels, then moves to Measurement, where values
    /// arrive through UpdateDynVal.
    /// </summary>
    private void btnStart_Clicked(object sender, EventArgs e)
    {
        var paramList = Parameter.list;
        var convertedList = new List<Tuple<string, string>>();
		foreach (var item in paramList)
		{
            convertedList.Add(new Tuple<string, string>(item.Name, item.Status));
		}
		UIEvent?.Invoke(MileRa.UIFlow.UIEvent.START_WITH_PARAMS, convertedList);
        ContentSPnl.Children.Clear();

        if (measureCond != null)
            ContentSPnl.Children.Add(measureCond);
        UpdateMenuBackground("Measurement");
    }

    /// <summary>
    /// Shows the Pre Conditions step without touching the button bar, so Start and Stop keep
    /// whatever visibility they had.
    /// </summary>
    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p)
    {
        preCond.Init(p);

        if (p != null)
        {
            ContentSPnl.Children.Clear();

            if (preCond != null)
                ContentSPnl.Children.Add(preCond);
            UpdateMenuBackground("Pre Conditions");
        }
    }

    /// <summary>
    /// Moves from preconditions to parameters. It shows the Parameter view, pops up the timer
    /// limits (2 s to 150 s) as instructions, and swaps the bar so Start and Stop replace Next.
    /// Nothing here checks the preconditions before moving on.
    /// </summary>
    private void btnNext_Clicked(object sender, EventArgs e)
    {
        {      

        ContentSPnl.Children.Clear();

        if (parameterView != null)
            ContentSPnl.Children.Add(parameterView);

        Screen[] pages = new Screen[]
  {
  
     new Screen
     {
        Name ="screen1",
        Points = new List<string> {"Set the timer before start the test.", " Evac & Fill time' has to be between 2 s and 150 s. If Time exceeds this limit, the ECU the maximum allowed value", " Evac & Fill time' should not be smaller than time until start of pump motor, otherwise, NRC 13h will be reported." }
     },

 };
        PrePopup pop = new PrePopup();
        pop.show(pages);

        PopupAction.DisplayPopup(pop);
        btnStart.IsVisible = true;
        btnStop.IsVisible = true;
        btnNext.IsVisible = false;
        UpdateMenuBackground("Parameters");
		}

    }
    /// <summary>
    /// Recolours every item on each call, so exactly one item is active when the name matches and
    /// none is active when it doesn't.
    /// </summary>
    private void UpdateMenuBackground(string selectedMethodName)
	{
            foreach (var method in Methods)
            {
                if (method.Name == selectedMethodName)
                {
                    method.BackgroundColor = Color.FromArgb("#F47F21"); // Active color
                }
                else
                {
                    method.BackgroundColor = Color.FromArgb("#939598"); // Inactive color
                }
            }
	}

    /// <summary>
    /// Menu item model. Raising PropertyChanged lets the template's bound Border colour follow
    /// UpdateMenuBackground without reloading the list.
    /// </summary>
    public class MethodDetail : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // The setters raise the event only on a real change, so highlighting the same step
                // again causes no rebinding.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged();
                }
            }
        }

        private Color _backgroundColor = Colors.Transparent;
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Only raises STOP; the button state is left for the flow to set through EnableState.
    /// </summary>
    private void btnStop_Clicked(object sender, EventArgs e)
    {
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.STOP, null);
    }
}
