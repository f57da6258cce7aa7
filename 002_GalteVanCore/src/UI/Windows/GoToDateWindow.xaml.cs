/*
 * Lets the user choose a date and a time of day separately, then writes their combination back
 * into the playback's current date. Both properties start from the playback's current date, and
 * the window binds to itself. Confirming builds a single value from the day of CurrentDate and the
 * clock time of CurrentTime, assigns it to the playback, and closes the dialog with a true result.
 */
using System;
using GalteVan.Core.DataProviders.Playback;

namespace GalteVan.Core.UI.Windows
{
    /// <summary>
    /// Interaction logic for GoToDateWindow.xaml
    /// </summary>
    public partial class GoToDateWindow : System.Windows.Window
    {
        readonly Playback _playback;
        public GoToDateWindow(Playback playback)
        {
            InitializeComponent();
            _playback = playback;
            // Both fields start from the same value, but only the date part of one and the time
            // part of the other are used later.
            CurrentDate = playback.CurrentDate;
            CurrentTime = playback.CurrentDate;
            DataContext = this;
        }

        DateTime _currentDate;
        public DateTime CurrentDate
        {
            get { return _currentDate; }
            set {
                if(_currentDate != value)
                {
                    _currentDate = value;
                }     
            }

        }

        DateTime _currentTime;
        public DateTime CurrentTime
        {
            get { return _currentTime; }
            set
            {
                if (_currentTime != value)
                {
                    _currentTime = value;
                }
            }
        }

        void ButtonBase_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Precision is whole seconds: any milliseconds in CurrentTime and any time of day in
            // CurrentDate are discarded.
            _playback.CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, CurrentDate.Day, CurrentTime.Hour, CurrentTime.Minute, CurrentTime.Second);
            DialogResult = true;
        }
    }
}
