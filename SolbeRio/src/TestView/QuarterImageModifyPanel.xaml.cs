/*
 * Code-behind for a WPF panel that edits quarter-image adjustment values. The constructor takes
 * the shared TesterRoutinesViewModel instance and sets the DataContext to an anonymous object, so
 * bindings can reach both this control's tooltip properties (through Window) and the view model
 * (through QrcQualityAssuranceVM). The Calculate and Restore click handlers pass straight to the
 * view model, which does the actual pixel work. The remaining handlers shape what users can type:
 * one filter accepts only digits, and another also allows a sign and a decimal point. Key-up and
 * lost-focus handlers keep the caret at the end of the text, and lost-focus also turns an empty
 * box into "0".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

using CalteBex.Mvvm;
using DrataNo;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
	/// <summary>
	/// Interaction logic for QuarterImageModifyPanel.xaml
	/// </summary>
	public partial class QuarterImageModifyPanel : ObservableUserControl
	{
		#region [ Local variable(s) ]
		private FliProCameraManager fliProCameraManager;
		/// <summary>
		/// Shared view-model singleton that both button handlers call, also exposed to bindings as
		/// QrcQualityAssuranceVM.
		/// </summary>
		private TesterRoutinesViewModel trvm;
		#endregion

		#region  Constructor(s)
		public QuarterImageModifyPanel()
		{
			this.InitializeComponent();
            this.fliProCameraManager = FliProCameraManager.Instance;
			this.trvm = TesterRoutinesViewModel.Instance;
			// Anonymous-type properties are read-only and raise no change notifications, so
			// bindings only ever read Window and QrcQualityAssuranceVM once; any live updates must
			// come from the control or view model they point at.
			this.DataContext = new
			{
				Window = this,
				QrcQualityAssuranceVM = this.trvm
			};
		}

		#endregion // Constructor(s)

		#region [ Constant(s) ]
		/// <summary>
		/// Fixed tooltip texts; each is returned by a matching read-only property below so XAML can
		/// bind to it through the Window entry of the DataContext.
		/// </summary>
		private const String TOOL_TIP_APPLY_TO_ALL_IMAGES = "Apply the Values to ALL of the Images.";
		private const String TOOL_TIP_APPLY_TO_HIGH_GAIN_IMAGE = "Apply the Values to the HIGH GAIN Image.";
		private const String TOOL_TIP_APPLY_TO_LOW_GAIN_IMAGE = "Apply the Values to the LOW GAIN Image.";
		private const String TOOL_TIP_APPLY_TO_MERGE_IMAGE = "Apply the Values to the MERGE Image.";

		private const String TOOL_TIP_BOTTOM = "Values to be added to the Bottom of the Image.";

		private const String TOOL_TIP_CALCULATE_BUTTON = "Calculate the average of the pixels along the center\n lines which pass the difference threshold test.";

		private const String TOOL_TIP_DIFFERENCE_THRESHOLD = "The value used to eliminate pixels with too great a difference.\neg. ignore pixel pair if (Left pixel - Right pixel > diff threshold)";

		private const String TOOL_TIP_LEFT = "Values to be added to the Left Side of the Image.";

		private const String TOOL_TIP_QUADRANT_MODIFY_CALCULATOR = "Calculate the average of the pixels along\n the center horizontal and vertical lines.";

		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT_HORIZONTAL = "The average of the selected pixels along the Bottom\n of the Left Horizontal center line of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT_VERTICAL = "The average of the selected pixels along the Left\n of the Bottom Vertical center line of the Image.";
		
		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT_HORIZONTAL = "The average of the selected pixels along the Bottom\n of the Right Horizontal center line of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT_VERTICAL = "The average of the selected pixels along the Right\n of the Bottom Vertical center line of the Image.";
		
		private const String TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_BOTTOM = "The number of pixel pairs that passed the difference\n theshold test for the Bottom Vertical center line.";
		private const String TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_LEFT = "The number of pixel pairs that passed the difference\n theshold test for the Left Horizontal center line.";
		private const String TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_RIGHT = "The number of pixel pairs that passed the difference\n theshold test for the Right Horizontal center line.";
		private const String TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_TOP = "The number of pixel pairs that passed the difference\n theshold test for the Top Vertical center line.";

		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT = "Value to be added to the Bottom Left quarter of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT = "Value to be added to the Bottom Right quarter of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_LEFT = "Values to be added to the Top Left of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT = "Values to be added to the Top Right of the Image.";
		
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_LEFT_HORIZONTAL = "The average of the selected pixels along the Top\n of the Left Horizontal center line of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_LEFT_VERTICAL = "The average of the selected pixels along the Left\n of the Top Vertical center line of the Image.";
		
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT_HORIZONTAL = "The average of the selected pixels along the Top\n of the Right Horizontal center line of the Image.";
		private const String TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT_VERTICAL = "The average of the selected pixels along the Right\n of the Top Vertical center line of the Image.";

		private const String TOOL_TIP_RESTORE_BUTTON = "Restore the original values of the Images.";

		private const String TOOL_TIP_RIGHT = "Values to be added to the Right Side of the Image.";

		private const String TOOL_TIP_TOP = "Values to be added to the Top of the Image.";

		private const String TOOL_TIP_USE_ADDITION = "Add the given numbers to the pixel values in the respective quadrants.";
		private const String TOOL_TIP_USE_MULTIPLICATION = "Multiply the given numbers to the pixel values in the respective quadrants.";
		#endregion // Constant(s)

		#region [ External Property(s) ]
		/// <summary>
		/// Getters return constants, so these values never change and need no property-changed
		/// notification.
		/// </summary>
		public String ApplyToLowGainImageToolTip { get { return TOOL_TIP_APPLY_TO_LOW_GAIN_IMAGE; } }
		public String ApplyToHighGainImageToolTip { get { return TOOL_TIP_APPLY_TO_HIGH_GAIN_IMAGE; } }
		public String ApplyToMergeImageToolTip { get { return TOOL_TIP_APPLY_TO_MERGE_IMAGE; } }
		public String ApplyToAllImagesToolTip { get { return TOOL_TIP_APPLY_TO_ALL_IMAGES; } }

		public String BottomToolTip { get { return TOOL_TIP_BOTTOM; } }

		public String CalculateButtonToolTip { get { return TOOL_TIP_CALCULATE_BUTTON; } }

		public String DifferenceThresholdToolTip { get { return TOOL_TIP_DIFFERENCE_THRESHOLD; } }

		public String LeftToolTip { get { return TOOL_TIP_LEFT; } }

		public String QuadrantModifyCalculatorToolTip { get { return TOOL_TIP_QUADRANT_MODIFY_CALCULATOR; } }

		public String QuarterImageBottomLeftHorizontalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT_HORIZONTAL; } }
		public String QuarterImageBottomLeftVerticalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT_VERTICAL; } }

		public String QuarterImageBottomRightHorizontalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT_HORIZONTAL; } }
		public String QuarterImageBottomRightVerticalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT_VERTICAL; } }

		public String QuarterImagePixelsUsedBottomToolTip { get { return TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_BOTTOM; } }
		public String QuarterImagePixelsUsedLeftToolTip { get { return TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_LEFT; } }
		public String QuarterImagePixelsUsedRightToolTip { get { return TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_RIGHT; } }
		public String QuarterImagePixelsUsedTopToolTip { get { return TOOL_TIP_QUARTER_IMAGE_PIXELS_USED_TOP; } }

		public String QuarterImageBottomLeftToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_LEFT; } }
		public String QuarterImageBottomRightToolTip { get { return TOOL_TIP_QUARTER_IMAGE_BOTTOM_RIGHT; } }
		public String QuarterImageTopLeftToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_LEFT; } }
		public String QuarterImageTopRightToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT; } }

		public String QuarterImageTopLeftHorizontalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_LEFT_HORIZONTAL; } }
		public String QuarterImageTopLeftVerticalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_LEFT_VERTICAL; } }

		public String QuarterImageTopRightHorizontalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT_HORIZONTAL; } }
		public String QuarterImageTopRightVerticalToolTip { get { return TOOL_TIP_QUARTER_IMAGE_TOP_RIGHT_VERTICAL; } }

		public String RestoreButtonToolTip { get { return TOOL_TIP_RESTORE_BUTTON; } }

		public String RightToolTip { get { return TOOL_TIP_RIGHT; } }

		public String TopToolTip { get { return TOOL_TIP_TOP; } }

		public String UseAdditionToolTip { get { return TOOL_TIP_USE_ADDITION; } }
		public String UseMultiplicationToolTip { get { return TOOL_TIP_USE_MULTIPLICATION; } }
		#endregion // External Property(s)

		#region [ Method(s) ]
		#region [ Event(s) ]
		/// <summary>
		/// Only triggers the view model's calculation; the averages and pixel counts shown in the
		/// panel come back through its bound properties.
		/// </summary>
		private void CalculateButton_Click(object sender, RoutedEventArgs e)
		{
			this.trvm.CalculateQuadrantMultipliers();
		}

		/// <summary>
		/// Preview text-input filter for signed decimal boxes: setting e.Handled to true drops the
		/// typed text before it reaches the TextBox. Digits always pass; '-' and '.' pass only
		/// under the position rules below.
		/// </summary>
		private void NumberValidationRealTextBox(object sender, TextCompositionEventArgs e)
		{
			// The anchored pattern accepts input made entirely of digits, so mixed input such as
			// "5-" is rejected as a whole.
			Regex regex = new Regex("^[0-9]+$");
			e.Handled = !regex.IsMatch(e.Text);

			// Only non-digit input needs the sign and decimal checks.
			if (e.Handled)
			{
				TextBox textBox = (TextBox)sender;
				// Text is Selected
				if ((textBox.SelectionStart == 0) && (textBox.SelectionLength == textBox.Text.Length))
				{
					if (e.Text.Equals("-") || e.Text.Equals("."))
					{
						e.Handled = false;
					}
				}
				else
				{
					if (e.Text.Equals("-"))
					{
						// A minus is allowed only as the first character and only once, e.g. text
						// "12" with the caret at 0 accepts "-" to give "-12", while "-12" with the
						// caret at 0 rejects a second "-".
						if (String.IsNullOrEmpty(textBox.Text) || (textBox.SelectionStart == 0 && !textBox.Text.StartsWith("-")))
						{
							e.Handled = false;
						}
					}
					// Keeps at most one decimal point: "3.5" rejects another ".", while "35"
					// accepts one anywhere.
					if (e.Text.Equals(".") && !textBox.Text.Contains("."))
					{
						e.Handled = false;
					}
				}
			}
		}

		/// <summary>
		/// Integer-only filter: the unanchored pattern finds any non-digit anywhere in the input,
		/// so "4a" or "-" is dropped and only unsigned digits can be typed.
		/// </summary>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			Regex regex = new Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}

		/// <summary>
		/// After each key release, the caret is moved to the end so the next character is appended
		/// rather than inserted.
		/// </summary>
		private void TopLeft_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			tb.SelectionStart = tb.Text.Length;
		}
		/// <summary>
		/// Same caret-to-end behaviour as TopLeft_KeyUp, for the top-right box.
		/// </summary>
		private void TopRight_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			tb.SelectionStart = tb.Text.Length;
		}
		/// <summary>
		/// Same caret-to-end behaviour, for the bottom-left box.
		/// </summary>
		private void BottomLeft_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			tb.SelectionStart = tb.Text.Length;
		}
		/// <summary>
		/// Same caret-to-end behaviour, for the bottom-right box.
		/// </summary>
		private void BottomRight_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			tb.SelectionStart = tb.Text.Length;
		}

		/// <summary>
		/// When focus leaves a value box, the box is never left blank. Clearing it and tabbing away
		/// writes "0" in its place, then the caret is put at the end.
		/// </summary>
		private void ImageValue_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			if (String.IsNullOrEmpty(tb.Text.ToString()))
			{
				tb.Text = "0";
			}
			tb.SelectionStart = tb.Text.Length;
		}

		/// <summary>
		/// Hands the restore to the view model, which resets the images to their stored original
		/// values.
		/// </summary>
		private void RestoreButton_Click(object sender, RoutedEventArgs e)
		{
			this.trvm.RestoreImage();
		}
		#endregion // Event(s)
		#endregion // Method(s)
	}
}
