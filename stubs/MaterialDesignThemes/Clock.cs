// Stand-in for MaterialDesignThemes.Wpf's Clock (MaterialDesignInXAML, not served by any registry
// here); only the properties the program uses, with a plain template of hour, minute and second lists.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Lets the user set the time of day of <see cref="Time"/> from lists of hours, minutes and
    /// seconds; the date part is kept.
    /// </summary>
    [TemplatePart(Name = HoursPartName, Type = typeof(Selector))]
    [TemplatePart(Name = MinutesPartName, Type = typeof(Selector))]
    [TemplatePart(Name = SecondsPartName, Type = typeof(Selector))]
    public class Clock : Control
    {
        private const string HoursPartName = "PART_Hours";
        private const string MinutesPartName = "PART_Minutes";
        private const string SecondsPartName = "PART_Seconds";

        /// <summary>
        /// The time shown and set; binds two-way by default.
        /// </summary>
        public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
            nameof(Time), typeof(DateTime), typeof(Clock),
            new FrameworkPropertyMetadata(default(DateTime), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimeChanged));

        /// <summary>
        /// Whether the hours read 00 to 23 (true) or 12 AM to 11 PM (false).
        /// </summary>
        public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
            nameof(Is24Hours), typeof(bool), typeof(Clock), new PropertyMetadata(false, OnIs24HoursChanged));

        /// <summary>
        /// Which parts of the time can be set; the template hides the seconds for
        /// <see cref="ClockDisplayAutomation.None"/>.
        /// </summary>
        public static readonly DependencyProperty DisplayAutomationProperty = DependencyProperty.Register(
            nameof(DisplayAutomation), typeof(ClockDisplayAutomation), typeof(Clock), new PropertyMetadata(ClockDisplayAutomation.None));

        private Selector _hours;
        private Selector _minutes;
        private Selector _seconds;
        private bool _updating;

        static Clock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Clock), new FrameworkPropertyMetadata(typeof(Clock)));
        }

        /// <summary>
        /// The time shown and set.
        /// </summary>
        public DateTime Time
        {
            get => (DateTime)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        /// <summary>
        /// Whether the hours read 00 to 23 (true) or 12 AM to 11 PM (false).
        /// </summary>
        public bool Is24Hours
        {
            get => (bool)GetValue(Is24HoursProperty);
            set => SetValue(Is24HoursProperty, value);
        }

        /// <summary>
        /// Which parts of the time can be set.
        /// </summary>
        public ClockDisplayAutomation DisplayAutomation
        {
            get => (ClockDisplayAutomation)GetValue(DisplayAutomationProperty);
            set => SetValue(DisplayAutomationProperty, value);
        }

        /// <summary>
        /// Fills the template's lists and selects the current time in them.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            foreach (Selector old in new[] { _hours, _minutes, _seconds })
            {
                if (old != null)
                {
                    old.SelectionChanged -= OnPartSelectionChanged;
                }
            }

            _hours = GetTemplateChild(HoursPartName) as Selector;
            _minutes = GetTemplateChild(MinutesPartName) as Selector;
            _seconds = GetTemplateChild(SecondsPartName) as Selector;

            _updating = true;
            FillHours();
            if (_minutes != null)
            {
                _minutes.ItemsSource = Enumerable.Range(0, 60).Select(i => i.ToString("00")).ToArray();
            }
            if (_seconds != null)
            {
                _seconds.ItemsSource = Enumerable.Range(0, 60).Select(i => i.ToString("00")).ToArray();
            }
            _updating = false;

            foreach (Selector part in new[] { _hours, _minutes, _seconds })
            {
                if (part != null)
                {
                    part.SelectionChanged += OnPartSelectionChanged;
                }
            }
            ShowTime();
        }

        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Clock)d).ShowTime();
        }

        private static void OnIs24HoursChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var clock = (Clock)d;
            clock._updating = true;
            clock.FillHours();
            clock._updating = false;
            clock.ShowTime();
        }

        /// <summary>
        /// Fills the hour list; the item at index n is hour n.
        /// </summary>
        private void FillHours()
        {
            if (_hours == null)
            {
                return;
            }
            _hours.ItemsSource = Enumerable.Range(0, 24)
                .Select(h => Is24Hours ? h.ToString("00") : (h % 12 == 0 ? 12 : h % 12) + (h < 12 ? " AM" : " PM"))
                .ToArray();
        }

        /// <summary>
        /// Selects the hour, minute and second of <see cref="Time"/> in the lists.
        /// </summary>
        private void ShowTime()
        {
            DateTime time = Time;
            _updating = true;
            if (_hours != null)
            {
                _hours.SelectedIndex = time.Hour;
            }
            if (_minutes != null)
            {
                _minutes.SelectedIndex = time.Minute;
            }
            if (_seconds != null)
            {
                _seconds.SelectedIndex = time.Second;
            }
            _updating = false;
        }

        /// <summary>
        /// Sets <see cref="Time"/> from the lists, keeping its date and fraction of a second.
        /// </summary>
        private void OnPartSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The lists' selection changes are the clock's own business; they go no further up.
            e.Handled = true;
            if (_updating)
            {
                return;
            }

            DateTime time = Time;
            int hour = _hours != null && _hours.SelectedIndex >= 0 ? _hours.SelectedIndex : time.Hour;
            int minute = _minutes != null && _minutes.SelectedIndex >= 0 ? _minutes.SelectedIndex : time.Minute;
            int second = _seconds != null && _seconds.SelectedIndex >= 0 ? _seconds.SelectedIndex : time.Second;
            Time = time.Date.AddTicks(new TimeSpan(hour, minute, second).Ticks + time.Ticks % TimeSpan.TicksPerSecond);
        }
    }
}
