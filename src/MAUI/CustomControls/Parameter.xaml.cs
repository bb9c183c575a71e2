/*
 * Turns a semicolon-separated string into one row model per entry and binds those rows to the
 * CollectionView declared in the XAML. A tap repaints every row white, paints the tapped row
 * orange and remembers it as the selected parameter; a selection change also sets that parameter
 * but leaves colours alone. StartSelectedTimer and StopSelectedTimer act only on that remembered
 * row. Its one-second timer counts down from 60 and updates the row on the main thread. At zero it
 * resets the row and raises OnSelectedTimerCompleted. Init must run before any tap, because the
 * tap handler walks the row list that Init creates.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MAUI.CustomControls
{
    public partial class Parameter : ContentView, INotifyPropertyChanged
    {
        /// <summary>
        /// Row model for one parameter; only Timer, ShowTimer and BackgroundColor raise
        /// PropertyChanged, and only when the new value differs from the stored one.
        /// </summary>
        public class ParameterModelClass : INotifyPropertyChanged
        {
            private System.Timers.Timer? _countdownTimer;
            private string _timer = "";
            private bool _showTimer = false;
            private string _backgroundColor = "#FFFFFF";
            /// <summary>
            /// Seconds left in the countdown; StartTimer sets it back to 60 each time it runs.
            /// </summary>
            private int _remainingSeconds = 60;
            /// <summary>
            /// Stops a second StartTimer call from creating another timer while one is already
            /// counting.
            /// </summary>
            private bool _isTimerRunning = false;

            public string Name { get; set; }
            public string Status { get; set; }
            public string Result { get; set; }

            public string Timer
            {
                get => _timer;
                set
                {
                    if (_timer != value)
                    {
                        _timer = value;
                        OnPropertyChanged(nameof(Timer));
                    }
                }
            }

            public bool ShowTimer
            {
                get => _showTimer;
                set
                {
                    if (_showTimer != value)
                    {
                        _showTimer = value;
                        OnPropertyChanged(nameof(ShowTimer));
                    }
                }
            }

            public string BackgroundColor
            {
                get => _backgroundColor;
                set
                {
                    if (_backgroundColor != value)
                    {
                        _backgroundColor = value;
                        OnPropertyChanged(nameof(BackgroundColor));
                    }
                }
            }

            /// <summary>
            /// Returns at once if a countdown is already running, so onComplete is not replaced;
            /// otherwise shows "01:00" and paints the row orange.
            /// </summary>
            public void StartTimer(Action onComplete)
            {
                if (_isTimerRunning) return;

                _isTimerRunning = true;
                _remainingSeconds = 60;
                Timer = "01:00";
                ShowTimer = true;
                BackgroundColor = "#F47F21";

                _countdownTimer = new System.Timers.Timer(1000);
                // Elapsed fires on a pool thread, so the bound properties are updated through the
                // main thread. Example: the first tick turns 60 into 59 and shows "00:59"; the
                // sixtieth tick reaches 0 and shows "00:00".
                _countdownTimer.Elapsed += (s, e) =>
                {
                    _remainingSeconds--;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        Timer = TimeSpan.FromSeconds(_remainingSeconds).ToString(@"mm\:ss");
                        // On reaching zero the timer is stopped and the row is reset before the
                        // caller is notified.
                        if (_remainingSeconds <= 0)
                        {
                            _countdownTimer?.Stop();
                            _countdownTimer?.Dispose();
                            BackgroundColor = "#FFFFFF";
                            _isTimerRunning = false;
                            ShowTimer = false;
                            onComplete?.Invoke();
                        }
                    });
                };
                _countdownTimer.Start();
            }

            /// <summary>
            /// Resets the row without calling any completion callback; does nothing if StartTimer
            /// has never run on this row.
            /// </summary>
            public void StopTimer()
            {
                if (_countdownTimer != null)
                {
                    _countdownTimer.Stop();
                    _countdownTimer.Dispose();
                    _isTimerRunning = false;
                    Timer = "";
                    ShowTimer = false;
                    BackgroundColor = "#FFFFFF";
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }




        /// <summary>
        /// Static field, so every Parameter instance shares whichever list the most recent Init
        /// created.
        /// </summary>
        public static ObservableCollection<ParameterModelClass> list;

        /// <summary>
        /// Raised only when a countdown started by StartSelectedTimer reaches zero, never by
        /// StopSelectedTimer.
        /// </summary>
        public event Action OnSelectedTimerCompleted;


        // Track currently selected param for timer
        private ParameterModelClass? _selectedParameter;

        public Parameter()
        {
            InitializeComponent();
            TapCommand = new Command<ParameterModelClass>(param =>
            {
                if (param != null)
                {
                    // Clears the highlight on every row so that only the tapped row stays orange.
                    foreach (var item in list)
                    {
                        item.BackgroundColor = "#FFFFFF";
                    }
                    param.BackgroundColor = "#F47F21";
                    _selectedParameter = param;
                    Debug.WriteLine($"Tapped: {_selectedParameter.Name}");
                }
            });
            // Rows use their own model as binding context, so the template reaches TapCommand
            // through x:Reference root.
            BindingContext = this;
        }

        internal void Init(string parameterCsv)
        {
            try
            {
                list = new ObservableCollection<ParameterModelClass>();
                if (!string.IsNullOrWhiteSpace(parameterCsv))
                {
                    // RemoveEmptyEntries drops the gap in "A;;B", but a whitespace-only entry such
                    // as " " survives and becomes a blank name after Trim; "A; B" yields "A" and
                    // "B".
                    var parameterArray = parameterCsv.Split(';', StringSplitOptions.RemoveEmptyEntries);

                    foreach (var item in parameterArray)
                    {
                        list.Add(new ParameterModelClass
                        {
                            Name = item.Trim(),
                            Status = "",
                            Result = "",
                            BackgroundColor = "#FFFFFF",
                            Timer = "",
                            ShowTimer = false
                        });
                    }
                }

                // Null or blank input still binds a new, empty list.
                collectionViewSplParam.ItemsSource = list;
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the view keeps whatever ItemsSource it had before.
                Debug.Print("CSV Init Error: " + ex.Message);
            }
        }

        public ICommand TapCommand
        {
            get;
        }

        /// <summary>
        /// Changes the target of the timer methods without recolouring any row.
        /// </summary>
        public void SetSelectedParameter(ParameterModelClass selected)
        {
            _selectedParameter = selected;
        }

        public void StartSelectedTimer()
        {
            if (_selectedParameter != null)
            {
                // The callback is tied to this row, so completion still fires if the selection
                // later moves to another row.
                _selectedParameter.StartTimer(() =>
                {
                    // This will be triggered after countdown ends
                    OnSelectedTimerCompleted?.Invoke();
                });
            }
        }


        /// <summary>
        /// Stops only the currently selected row; a countdown on a previously selected row keeps
        /// running.
        /// </summary>
        public void StopSelectedTimer()
        {
            if (_selectedParameter != null)
            {
                _selectedParameter.StopTimer();
            }
        }




        /// <summary>
        /// Deselecting gives a null item, which leaves the previous selection in place.
        /// </summary>
        private void OnItemTapped(object sender, SelectionChangedEventArgs e)
        {
            var selected = e.CurrentSelection.FirstOrDefault() as ParameterModelClass;
            if (selected != null)
            {
                _selectedParameter = selected;
                Debug.WriteLine($"Selected: {_selectedParameter.Name}");
            }
        }



        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
