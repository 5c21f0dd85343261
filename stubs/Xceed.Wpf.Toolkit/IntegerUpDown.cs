// Stand-in for Extended.Wpf.Toolkit's IntegerUpDown (not served): an integer text box with up and down
// buttons, the member the program's views use (Value), written from its callers.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private readonly Grid _root = new Grid();
        private readonly TextBox _text = new TextBox();
        private readonly RepeatButton _up = new RepeatButton();
        private readonly RepeatButton _down = new RepeatButton();

        public IntegerUpDown()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition());
            _root.RowDefinitions.Add(new RowDefinition());

            _text.VerticalContentAlignment = VerticalAlignment.Center;
            Grid.SetRowSpan(_text, 2);
            _text.LostFocus += (s, e) => CommitText();
            _text.PreviewKeyDown += Text_PreviewKeyDown;
            _root.Children.Add(_text);

            _up.Content = MakeArrow(true);
            _down.Content = MakeArrow(false);
            _up.Padding = _down.Padding = new Thickness(3, 0, 3, 0);
            _up.Focusable = _down.Focusable = false;
            _up.Click += (s, e) => Step(1);
            _down.Click += (s, e) => Step(-1);
            Grid.SetColumn(_up, 1);
            Grid.SetColumn(_down, 1);
            Grid.SetRow(_down, 1);
            _root.Children.Add(_up);
            _root.Children.Add(_down);

            AddLogicalChild(_root);
            AddVisualChild(_root);
            ShowValue();
        }

        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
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
            return _root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                _text.Focus();
            }
        }

        private static UIElement MakeArrow(bool up)
        {
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(up ? "M 0 4 L 4 0 L 8 4 Z" : "M 0 0 L 8 0 L 4 4 Z"),
                Fill = SystemColors.ControlTextBrush
            };
        }

        /// <summary>
        /// Only the Up and Down arrow keys and Enter are handled here; unlike the toolkit's
        /// control, the stub does not step the value on the mouse wheel.
        /// </summary>
        private void Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                CommitText();
            }
        }

        /// <summary>
        /// Steps by a fixed 1 and clamps only to the int range, whereas the toolkit's IntegerUpDown
        /// steps by its Increment property and keeps the value within its Minimum and Maximum
        /// properties, none of which this stub has.
        /// </summary>
        private void Step(int direction)
        {
            CommitText();
            long next = (long)(Value ?? 0) + direction;
            Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, next));
            _text.CaretIndex = _text.Text.Length;
        }

        /// <summary>
        /// Takes the typed text as the value: empty text clears it, text that is no integer shows the
        /// value again.
        /// </summary>
        private void CommitText()
        {
            int parsed;
            if (string.IsNullOrWhiteSpace(_text.Text))
            {
                Value = null;
            }
            else if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
            {
                Value = parsed;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            _text.Text = Value.HasValue ? Value.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IntegerUpDown control = (IntegerUpDown)d;
            control.ShowValue();
        }
    }
}
