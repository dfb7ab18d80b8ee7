/*
 * Draws a battery gauge whose water rectangle grows with an integer value, colours it green,
 * yellow or red by level, and animates small rising bubbles while the gauge is neither empty nor
 * full. Setting ProValue updates the text and rectangle, then starts or stops a per-frame handler
 * on CompositionTarget.Rendering. Each frame moves the existing bubbles up and adds one new bubble
 * until five exist. The isRender flag guards attaching and detaching that handler, and Loaded and
 * Unloaded tie it to the control being on screen. A separate converter hides an element when a
 * double is NaN or outside the open range 0 to 100.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace DALTANO.Controls
{
    /// <summary>
    /// BatteryControl.xaml 的交互逻辑
    /// </summary>
    public partial class BatteryControl : UserControl
    {
        private double _soh = double.NaN;
        private Random _rd = new Random();
        /// <summary>
        /// Caps the number of live bubbles; AddInnerBubble adds at most one per frame, so after a
        /// fresh start it takes five frames to reach the cap.
        /// </summary>
        private int _maxInnerBubbleCount = 5;

        /// <summary>
        /// Holds the motion record for each bubble element on cvs_Inner; StopRender clears both
        /// together so they stay in step.
        /// </summary>
        private List<BubbleInfo> _innerBubbleInfoList = new List<BubbleInfo>();

        public static readonly DependencyProperty SOHProperty =
         DependencyProperty.Register("SOH", typeof(double), typeof(BatteryControl),
           new PropertyMetadata(Double.NaN, new PropertyChangedCallback(SOHChangedCallback)));
        /// <summary>
        /// Runs when SOH changes from any source, such as a binding, and passes the new value
        /// through the CLR setter so the NaN check and StopRender apply there too.
        /// </summary>
        static void SOHChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BatteryControl bc = d as BatteryControl;
            // The setter writes back the same value, so WPF raises no second change and the
            // callback does not loop.
            bc.SOH = (double)e.NewValue;
        }
        public double SOH
        {
            get { return (double)GetValue(SOHProperty); }
            set
            {
                // SetCurrentValue keeps a binding in place; the change callback also comes here.
                SetCurrentValue(SOHProperty, value);
                // NaN, the default, means no reading: the stored value and the render state are
                // left unchanged.
                if (!Double.IsNaN(value))
                {
                    this._soh = value;
                    StopRender();
                }
            }
        }
        private SolidColorBrush green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0FBE09"));
        private SolidColorBrush yellow = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFECA02"));
        private SolidColorBrush red = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF0000"));
        public static readonly DependencyProperty ProValueProperty =
          DependencyProperty.Register("ProValue", typeof(int), typeof(BatteryControl), 
          new PropertyMetadata(0, new PropertyChangedCallback(ProValueChangedCallback)));
        /// <summary>
        /// Same routing as the SOH callback: a bound or animated change reaches ProgressChanged
        /// through the CLR setter.
        /// </summary>
        static void ProValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BatteryControl bc = d as BatteryControl;
            bc.ProValue = (int)e.NewValue;
        }
        public int ProValue
        {
            get { return (int)GetValue(ProValueProperty); }
            set
            {
                // SetCurrentValue keeps a binding in place; the change callback also comes here.
                SetCurrentValue(ProValueProperty, value);
                // Runs on every set, even when the value is unchanged, because the setter calls it
                // directly.
                ProgressChanged(value);
            }
        }
        public BatteryControl()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the bubbles that were held back or stopped off screen, under the same rule
            // as ProgressChanged.
            if (this.ProValue != 0 && this.ProValue != 100)
            {
                StartRender();
            }
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The Rendering event is static, so the handler is detached while the control is off
            // screen.
            StopRender();
        }
        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(e.ProgressPercentage);
        }

        private void ProgressChanged(int proValue)
        {
            this.text_Value.Text = proValue.ToString();
            // The height is the value itself in device-independent units, so a value of 60 gives a
            // 60-unit-high rectangle; AddInnerBubble reads this height back to place new bubbles
            // at the water surface.
            this.rec_Water.Height = proValue;
            // Bands: 51 to 100 is green, 21 to 50 is yellow, and everything else is red, including
            // 0, negative values and values above 100.
            if (proValue > 50 && proValue <= 100)
            {
                this.rec_Water.Fill = green;
            }
            else if (proValue <= 50 && proValue > 20)
            {
                this.rec_Water.Fill = yellow;
            }
            else
            {
                this.rec_Water.Fill = red;
            }
            // Bubbles are stopped and cleared when the passed value is 0 or the ProValue property
            // is 100; otherwise the per-frame handler is attached.
            if (proValue == 0 || this.ProValue == 100)
            {
                StopRender();
            }
            else
            {
                StartRender();
            }
        }
        /// <summary>
        /// True exactly while CompositionTarget_Rendering is attached; only StartRender and
        /// StopRender change it.
        /// </summary>
        bool isRender;
        /// <summary>
        /// Runs once per rendered frame while attached; moving before adding means a new bubble
        /// first moves on the next frame.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            InnerBubbleAnimation();
            AddInnerBubble();
        }

        private void StopRender()
        {
            if (!isRender) { return; }
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            // Clears every child of cvs_Inner, together with the motion records, so a later start
            // begins with no bubbles.
            this.cvs_Inner.Children.Clear();
            _innerBubbleInfoList.Clear();
            isRender = false;
        }

        private void StartRender()
        {
            // Off screen nothing is attached; Loaded starts the bubbles again.
            if (isRender || !this.IsLoaded) { return; }
            CompositionTarget.Rendering += CompositionTarget_Rendering;
            isRender = true;
        }

        /// <summary>
        /// Builds a bubble at a fixed 200 by 200 design size: a radial-gradient disc, two blurred
        /// white ellipses and a blurred crescent path. A Viewbox then scales it to the requested
        /// diameter. Each call creates new elements and brushes.
        /// </summary>
        private Viewbox GetBubble(double diameter)
        {
            Ellipse ellipseStroke = new Ellipse();
            ellipseStroke.Width = 200;
            ellipseStroke.Height = 200;

            RadialGradientBrush radialGradientBrush = new RadialGradientBrush();
            radialGradientBrush.GradientStops.Add(new GradientStop() { Offset = 0, Color = Color.FromArgb(255, 20, 240, 10) });
            radialGradientBrush.GradientStops.Add(new GradientStop() { Offset = 0.85, Color = Color.FromArgb(255, 20, 150, 10) });
            radialGradientBrush.GradientStops.Add(new GradientStop() { Offset = 1, Color = Color.FromArgb(255, 20, 100, 10) });
            ellipseStroke.Fill = radialGradientBrush;

            // Both arcs run from (100,185) to (185,100) but with radii 100 and 200, so they bend
            // differently; the group's default even-odd fill paints the region between them.
            PathFigure pfLenz = new PathFigure() { StartPoint = new Point(100, 185) };
            pfLenz.Segments.Add(new ArcSegment() { Point = new Point(185, 100), Size = new Size(100, 100) });
            PathGeometry pgLenz = new PathGeometry();
            pgLenz.Figures.Add(pfLenz);
            PathFigure pfCircle = new PathFigure() { StartPoint = new Point(100, 185) };
            pfCircle.Segments.Add(new ArcSegment() { Point = new Point(185, 100), Size = new Size(200, 200) });
            PathGeometry pgCircle = new PathGeometry();
            pgCircle.Figures.Add(pfCircle);
            GeometryGroup ggGroup = new GeometryGroup();
            ggGroup.Children.Add(pgLenz);
            ggGroup.Children.Add(pgCircle);
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            path.Data = ggGroup;
            path.Fill = new SolidColorBrush(Color.FromArgb(178, 255, 255, 255));
            path.Effect = new BlurEffect() { Radius = 10 };

            Ellipse ellipseSmall = new Ellipse();
            ellipseSmall.Width = 20;
            ellipseSmall.Height = 10;
            ellipseSmall.HorizontalAlignment = HorizontalAlignment.Left;
            ellipseSmall.VerticalAlignment = VerticalAlignment.Top;
            ellipseSmall.Margin = new Thickness(60, 40, 0, 0);
            ellipseSmall.Fill = new SolidColorBrush(Color.FromArgb(127, 255, 255, 255));
            ellipseSmall.Effect = new BlurEffect() { Radius = 10 };

            Ellipse ellipseLarge = new Ellipse();
            ellipseLarge.Width = 40;
            ellipseLarge.Height = 20;
            ellipseLarge.HorizontalAlignment = HorizontalAlignment.Left;
            ellipseLarge.VerticalAlignment = VerticalAlignment.Top;
            ellipseLarge.Margin = new Thickness(30, 55, 0, 0);
            ellipseLarge.Fill = new SolidColorBrush(Color.FromArgb(127, 255, 255, 255));
            ellipseLarge.Effect = new BlurEffect() { Radius = 10 };
            Grid grid = new Grid() { Width = 200, Height = 200 };
            grid.Children.Add(ellipseStroke);
            grid.Children.Add(ellipseSmall);
            grid.Children.Add(ellipseLarge);
            // Added last so the crescent is drawn above the disc and the two ellipses.
            grid.Children.Add(path);
            Viewbox viewbox = new Viewbox() { Child = grid, Width = diameter, Height = diameter };
            return viewbox;
        }
        private void InnerBubbleAnimation()
        {
            for (int i = 0; i < this._innerBubbleInfoList.Count; i++)
            {
                var item = this._innerBubbleInfoList[i];
                var itemCtrl = item.Bubble;
                // A bubble rises by Velocity each frame until Moved exceeds Distance; for example,
                // Velocity 0.05 and Distance 5 give about 101 moves before removal.
                if (item.Moved <= item.Distance)
                {
                    var offsetTop = Canvas.GetTop(itemCtrl);
                    Canvas.SetTop(itemCtrl, offsetTop - item.Velocity);
                    item.Moved = item.Moved + item.Velocity;
                }
                else
                {
                    this.cvs_Inner.Children.Remove(itemCtrl);
                    this._innerBubbleInfoList.Remove(item);
                    // Steps the index back because removing from the list shifts later items down;
                    // without it the next bubble would skip this frame.
                    i--;
                }
            }
        }

        private void AddInnerBubble()
        {
            if (this._innerBubbleInfoList.Count < this._maxInnerBubbleCount)
            {
                // Random.Next excludes its upper bound, so diameters are 4 to 8 and horizontal
                // centres are 5 to 45.
                var diameter = this._rd.Next(4, 9);
                var bubble = GetBubble(diameter);
                // diameter / 2 is integer division, so a 5-unit bubble is shifted left by 2, not
                // 2.5.
                Canvas.SetLeft(bubble, this._rd.Next(5, 46) - diameter / 2);
                // The new bubble is centred at 100 minus the water height, so at a height of 60 it
                // sits at y 40.
                Canvas.SetTop(bubble, 100 - this.rec_Water.Height - diameter / 2);
                this.cvs_Inner.Children.Add(bubble);
                // Velocity is 0.05 to 0.10 units per frame and Distance is 5 to 15 units, both
                // drawn per bubble.
                BubbleInfo bubbleInfo = new BubbleInfo()
                {
                    Velocity = this._rd.Next(5, 11) / 100.0,
                    Distance = this._rd.Next(5, 16),
                    Bubble = bubble
                };
                this._innerBubbleInfoList.Add(bubbleInfo);
            }
        }
    }
    /// <summary>
    /// Mutable motion record for one bubble: InnerBubbleAnimation adds Velocity to Moved each frame
    /// and compares the result with Distance to decide removal.
    /// </summary>
    public class BubbleInfo
    {
        public double Velocity { get; set; }
        public double Distance { get; set; }
        public double Moved { get; set; }
        /// <summary>
        /// 气泡对象
        /// </summary>
        public UIElement Bubble { get; set; }
    }

    [ValueConversion(typeof(Double), typeof(Visibility))]
    public class ProgressValueToVisibly : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double, or the cast throws; NaN collapses the target just
            // as the range check below does.
            if (Double.IsNaN((double)value)) { return Visibility.Collapsed; }
            var d = (double)value;
            // Only values strictly between 0 and 100 are visible, so 0.5 shows while 0 and 100
            // collapse.
            if (d <= 0 || d >= 100)
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: returns null instead of converting a Visibility back to a number.
            return null;
        }
    }
}
