/*
 * Keeps a date and time in the PickerValue dependency property and shows it as formatted text.
 * When the dialog opens, its handler loads the value into the calendar and clock. When the dialog
 * closes, its handler writes the chosen date and time back only if the closing parameter is "1".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace DALTANO.Controls;

/// <summary>
/// DateTimePicker.xaml 的交互逻辑
/// </summary>
public partial class DateTimePicker
{
    public DateTimePicker()
    {
        InitializeComponent();
    }
    public static readonly DependencyProperty PickerValueProperty = DependencyProperty.Register(
        nameof(PickerValue), typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(DateTime.Now, PickerValueChangedCallback));


    /// <summary>
    /// Assigns through the CLR setter so that bound or styled changes also refresh the text box;
    /// setting the same value again raises no further callback.
    /// </summary>
    private static void PickerValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((DateTimePicker)d).PickerValue = (DateTime)e.NewValue;
    }

    public DateTime PickerValue
    {
        get => (DateTime)GetValue(PickerValueProperty);
        set
        {
            SetValue(PickerValueProperty, value);
            _DateTime.Text = PickerValue.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    public void CombinedDialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs)
    {
        CombinedCalendar.SelectedDate = PickerValue.Date;
        CombinedClock.Time = PickerValue;
    }

    public void CombinedDialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs)
    {
        // Any other closing parameter, such as a cancel, leaves PickerValue unchanged.
        if (!Equals(eventArgs.Parameter, "1")) return;

        if (CombinedCalendar.SelectedDate != null)
        {
            var date = CombinedCalendar.SelectedDate.GetValueOrDefault(new());
            PickerValue = date.AddSeconds(CombinedClock.Time.TimeOfDay.TotalSeconds);
        }
    }
}
