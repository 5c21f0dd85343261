// Stand-in for Extended.Wpf.Toolkit's RangeSlider (not served): a track with two thumbs that pick a lower
// and a higher value between Minimum and Maximum, written from its callers (the histogram's display range).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xceed.Wpf.Toolkit
{
    public class RangeSlider : Control
    {
        private const double ThumbWidth = 10;

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsArrange, OnRangeChanged));

        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(
            "LowerValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsArrange,
                OnLowerValueChanged, CoerceLowerValue));

        public static readonly DependencyProperty HigherValueProperty = DependencyProperty.Register(
            "HigherValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(100.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsArrange,
                OnHigherValueChanged, CoerceHigherValue));

        private readonly Canvas _root = new Canvas();
        private readonly Rectangle _track = new Rectangle();
        private readonly Rectangle _range = new Rectangle();
        private readonly Thumb _lowerThumb = new Thumb();
        private readonly Thumb _higherThumb = new Thumb();

        public RangeSlider()
        {
            MinHeight = 18;
            _track.Height = 4;
            _track.Fill = SystemColors.ControlDarkBrush;
            _range.Height = 4;
            _range.Fill = SystemColors.HighlightBrush;
            _lowerThumb.Width = _higherThumb.Width = ThumbWidth;
            _lowerThumb.DragDelta += (s, e) => LowerValue = LowerValue + e.HorizontalChange * ValuePerPixel();
            _higherThumb.DragDelta += (s, e) => HigherValue = HigherValue + e.HorizontalChange * ValuePerPixel();
            _root.Children.Add(_track);
            _root.Children.Add(_range);
            _root.Children.Add(_lowerThumb);
            _root.Children.Add(_higherThumb);

            AddLogicalChild(_root);
            AddVisualChild(_root);
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double HigherValue
        {
            get { return (double)GetValue(HigherValueProperty); }
            set { SetValue(HigherValueProperty, value); }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _root;
        }

        protected override System.Collections.IEnumerator LogicalChildren
        {
            get { return new object[] { _root }.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            return new Size(double.IsInfinity(constraint.Width) ? 4 * ThumbWidth : constraint.Width, MinHeight);
        }

        /// <summary>
        /// Lays the track and thumbs out from left to right only; the toolkit's RangeSlider also
        /// has an Orientation property for a vertical slider, which this stub lacks.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            double usable = Math.Max(0, arrangeBounds.Width - 2 * ThumbWidth);
            double lowerX = ThumbWidth + Fraction(LowerValue) * usable;
            double higherX = ThumbWidth + Fraction(HigherValue) * usable;
            double trackY = (arrangeBounds.Height - _track.Height) / 2;

            _track.Width = usable;
            Canvas.SetLeft(_track, ThumbWidth);
            Canvas.SetTop(_track, trackY);
            _range.Width = Math.Max(0, higherX - lowerX);
            Canvas.SetLeft(_range, lowerX);
            Canvas.SetTop(_range, trackY);
            _lowerThumb.Height = _higherThumb.Height = arrangeBounds.Height;
            Canvas.SetLeft(_lowerThumb, lowerX - ThumbWidth);
            Canvas.SetLeft(_higherThumb, higherX);

            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private double Fraction(double value)
        {
            double span = Maximum - Minimum;
            return span > 0 ? (value - Minimum) / span : 0;
        }

        private double ValuePerPixel()
        {
            double usable = ActualWidth - 2 * ThumbWidth;
            return usable > 0 ? (Maximum - Minimum) / usable : 0;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(LowerValueProperty);
            d.CoerceValue(HigherValueProperty);
        }

        // Each value bounds the other, so a change of one coerces the other again (a value set while the
        // other one still stood in its way comes back to its wanted value).
        private static void OnLowerValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(HigherValueProperty);
        }

        private static void OnHigherValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(LowerValueProperty);
        }

        // The lower value stays between Minimum and the higher value.
        private static object CoerceLowerValue(DependencyObject d, object baseValue)
        {
            RangeSlider slider = (RangeSlider)d;
            return Math.Max(slider.Minimum, Math.Min((double)baseValue, Math.Min(slider.HigherValue, slider.Maximum)));
        }

        // The higher value stays between the lower value and Maximum.
        private static object CoerceHigherValue(DependencyObject d, object baseValue)
        {
            RangeSlider slider = (RangeSlider)d;
            return Math.Min(slider.Maximum, Math.Max((double)baseValue, Math.Max(slider.LowerValue, slider.Minimum)));
        }
    }
}
