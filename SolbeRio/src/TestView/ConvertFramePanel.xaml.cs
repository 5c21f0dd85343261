namespace SolbeRio.TestView
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ZalneNia;
    using DrataNo;
    using CalteBex.Mvvm;
    using SolbeRio.TestViewModel;
    using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
    using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

    /// <summary>
    ///     Interaction logic for ConvertFramePanel.
    /// </summary>
    public partial class ConvertFramePanel : ObservableUserControl
    {
		#region Data Members

		private const string TOOL_TIP_AVERAGE_ROW_FILTER = "The Image Wide Average of all the averages of the lowest pixel\nvalues in each row. These will be used to filter each pixel as follows:\nnew pixel value = old pixel value - (Image Wide Average - Row Low Pixel Average)";
        private const string TOOL_TIP_IMAGE_FILES = "Use the listed files instead of live images to perform the selected function.";
        private const string TOOL_TIP_OUTPUT_FILE_PATH = "File path where the Filtered Files will be written.";
        private const string TOOL_TIP_PIXEL_MULTIPLIER = "Value to be used to multiply every pixel in the image.";
        private const string TOOL_TIP_PIXEL_PER_ROW_USED_IN_CALCULATION = "The number of Pixels per row used to determine the low pixel average filter.";
		private const string TOOL_TIP_USE_AUDIT_FILE = "Will create an Audit file in the output folder showing the calculations used.";
		private const string TOOL_TIP_USE_CALCULATED_ROW_FILTER = "Find the lowest non-zero values in each row and average them.\nAverage these low pixel averages to obtain the Image Wide Average.\nThen apply it to each pixel in the image as follows:\nnew pixel value = old pixel value - (Image Wide Average - Row Low Pixel Average)";
		private const string TOOL_TIP_USE_IMAGE_FILES_FOR_MULTIPLYING = "Multiply the listed files by the Pixel Multiplier.";
        private const string TOOL_TIP_USE_MEDIAN_PIXEL = "Use the Median Pixel from the given images as the final pixel in the image.";
		private const string TOOL_TIP_USE_NOISE_REDUCTION = "Operating on the resulting image from the Row Subtraction function,\nthis routine will take difference between the average of the first 32 pixels in one row and\nthe average of the first 32 pixels in the next row.\nIf the difference is greater than the Noise Threshold Value\nthe noisy row will be brought back into conformance.";
        private const string TOOL_TIP_USE_PIXEL_MULTIPLIER = "Use the given multiplier to Multiply every pixel in the image.";
		private const string TOOL_TIP_USE_ROW_FILTERS_AND_APPLY = "Use the given low pixel average filter to filter the rows.\nEach row's smallest pixels will be compared with the total average\nand adjusted by adding or subtracting the difference to each pixel in the row.";
		private const string TOOL_TIP_USE_ROW_SUBTRACTION = "Will subtract each row from the next row to replace every pixel in the image except for the last row.";
        private const string TOOL_TIP_USE_WEIGHTED_PIXEL = "Use the data from the given Weighted Pixel File to Filter every pixel in the image.";
        private const string TOOL_TIP_WEIGHTED_PIXELS_FILE = "The csv file containing the map showing how each pixel will be weighted when filtering an image.";
        private ControlPanelViewModel cpvm;
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        #endregion Data Members

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ConvertFramePanel" /> class.
		/// </summary>
		public ConvertFramePanel()
        {
            // This must run before anything touches txtImageFiles, txtWeightedPixelsFile or
            // txtOutputFilePath, because those fields are set by it.
            this.InitializeComponent();

            this.cpvm = ControlPanelViewModel.Instance;
            this.fliProCameraManager = FliProCameraManager.Instance;
            this.trvm = TesterRoutinesViewModel.Instance;

            // The XAML binds through these names, for example
            // ConvertFramePanel.UsePixelMultiplierToolTip and TesterRoutinesViewModel.ImageFiles.
            // Renaming a member here breaks those bindings without a compile error. Change notices
            // for the ConvertFramePanel paths come from this control's OnPropertyChanged.
            this.DataContext = new
            {
                ConvertFramePanel = this,
                ControlPanelViewModel = this.cpvm,
                TesterRoutinesViewModel = this.trvm,
                FliProCameraManager = this.fliProCameraManager
            };
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

		#endregion Constructors

		#region Properties

		public string AverageRowFilterValueToolTip
		{
			get { return TOOL_TIP_AVERAGE_ROW_FILTER; }
		}
		public string ImageFilesTextBoxToolTip
		{
			// A semicolon-separated list is shown one file per line. For example, "a.bmp;b.bmp"
			// gives two tooltip lines. When the list is empty, the general help text is shown
			// instead.
			get { return (string.IsNullOrEmpty(this.trvm.ImageFiles)) ? (TOOL_TIP_IMAGE_FILES) : this.trvm.ImageFiles.Replace(";", "\n"); }
		}

		public string ImageFilesToolTip
		{
			get { return TOOL_TIP_IMAGE_FILES; }
		}

		public string OutputFilePathTextBoxToolTip
		{
			// The tooltip shows the full path once one is set, because the box may be too narrow
			// to show all of it.
			get { return (string.IsNullOrEmpty(this.trvm.OutputFilePath)) ? (TOOL_TIP_OUTPUT_FILE_PATH) : this.trvm.OutputFilePath; }
		}

		public string OutputFilePathToolTip
		{
			get { return TOOL_TIP_OUTPUT_FILE_PATH; }
		}
		public string PixelMultiplierToolTip
		{
			get { return TOOL_TIP_PIXEL_MULTIPLIER; }
		}

		public string PixelsPerRowUsedInCalculationToolTip
		{
			get { return TOOL_TIP_PIXEL_PER_ROW_USED_IN_CALCULATION; }
		}

		public string UseAuditFileToolTip
		{
			get { return TOOL_TIP_USE_AUDIT_FILE; }
		}

		public string UseCalculateRowFilterToolTip
		{
			get { return TOOL_TIP_USE_CALCULATED_ROW_FILTER; }
		}

		public string UseImageFilesForMultiplyingToolTip
		{
			get { return TOOL_TIP_USE_IMAGE_FILES_FOR_MULTIPLYING; }
		}
		public string UseMedianPixelsToolTip
		{
			get { return TOOL_TIP_USE_MEDIAN_PIXEL; }
		}
		public string UseNoiseReductionToolTip
		{
			get { return TOOL_TIP_USE_NOISE_REDUCTION; }
		}
        public string UsePixelMultiplierToolTip
		{
			get { return TOOL_TIP_USE_PIXEL_MULTIPLIER; }
		}

		public string UseRowFiltersAndApplyToolTip
		{
			get { return TOOL_TIP_USE_ROW_FILTERS_AND_APPLY; }
		}

		public string UseRowSubtractionToolTip
		{
			get { return TOOL_TIP_USE_ROW_SUBTRACTION; }
		}
		public string UseWeightedPixelsToolTip
		{
			get { return TOOL_TIP_USE_WEIGHTED_PIXEL; }
		}

		public string WeightedPixelsFileTextBoxToolTip
		{
			get { return (string.IsNullOrEmpty(this.trvm.WeightedPixelsFile)) ? (TOOL_TIP_WEIGHTED_PIXELS_FILE) : this.trvm.WeightedPixelsFile; }
		}

		public string WeightedPixelsFileToolTip
		{
			get { return TOOL_TIP_WEIGHTED_PIXELS_FILE; }
		}

		#endregion Properties

		#region Event Handling
		/// <summary>
		/// Handles Updating of the dataContext's AverageRowFilterValue property when the Average Row Filter Value edit box loses focus.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void AverageRowFilterValue_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox textBox = (TextBox)sender;
			// First Set the default value if empty
			if (string.IsNullOrEmpty(textBox.Text))
			{
				textBox.Text = "1";
			}

			// Limit values to within tolerances.
			double value;
			// An empty, unparsable or negative entry falls back to 1 when the box loses focus. For
			// example, "-3" and "abc" both become "1", while "0" is kept.
			if (!double.TryParse(textBox.Text, out value) || value < 0)
			{
				textBox.Text = "1";
			}
		}

		/// <summary>
		/// Handles Updating of the dataContext's AverageRowFilterValue property when the user is actively typing in the Image Average Row Filter text box.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void AverageRowFilterValue_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox textBox = (TextBox)sender;

			// The value is pushed only when the text looks complete. An empty box, a lone "-" or a
			// text ending in "." is a partial entry that is still being typed, so the view model
			// keeps its previous value until a digit follows.
			double value;
			if (!string.IsNullOrEmpty(textBox.Text) && !textBox.Text.EndsWith("-") && !textBox.Text.EndsWith(".") && double.TryParse(textBox.Text, out value))
			{
				this.trvm.AverageRowFilterValue = value;
			}

			// The caret is put back at the end after every key, so typing continues to append.
			textBox.SelectionStart = textBox.Text.Length;
		}

		private void BrowseImageFiles_Click(object sender, RoutedEventArgs e)
		{
			// The list returned by OpenImageFileList replaces the current ImageFiles value
			// outright.
			this.trvm.ImageFiles = this.trvm.OpenImageFileList("Image");
			this.txtImageFiles.Focus();
			this.txtImageFiles.CaretIndex = this.txtImageFiles.Text.Length;
		}

		/// <summary>
		///  Handles Updating of the FliProCameraManager's ToolSettings OutputFilePath when the Output File Path is Browsed.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param><param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void BrowseOutputFilePath_Click(object sender, RoutedEventArgs e)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.Description = "Output Path";
				dlg.ShowNewFolderButton = true;
				// Default to the directory which contains application ToolSettings
				dlg.SelectedPath = this.fliProCameraManager.ToolSettings.OutputFilePath;
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					this.trvm.OutputFilePath = dlg.SelectedPath;
					// The tool settings keep the parent of the chosen folder, not the folder
					// itself. For example, choosing C:\out\run1 stores C:\out, while the view
					// model keeps C:\out\run1.
					this.fliProCameraManager.ToolSettings.OutputFilePath = System.IO.Path.GetDirectoryName(this.trvm.OutputFilePath);
					// The change is saved only when the dialog is confirmed. Cancelling leaves
					// both the view model and the tool settings unchanged.
					this.fliProCameraManager.UpdateToolSettings(true);
				}
			}

			this.txtOutputFilePath.Focus();
			this.txtOutputFilePath.CaretIndex = this.txtOutputFilePath.Text.Length;
		}

		/// <summary>
		/// Handles clicks on the Browse button for the Weighted Pixels File.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void BrowseWeightedPixelsFile_Click(object sender, RoutedEventArgs e)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Title = "Weighted Pixels CSV File";

				// Format: Ex. `Windows Bitmaps (.bmp)|*.bmp|All files (*.*)|*.*`
				dlg.CheckFileExists = true;
				dlg.Filter = "csv files (*.csv)|*.csv";
				dlg.Multiselect = false;

				// Default to the directory which contains application ToolSettings
				if (!string.IsNullOrEmpty(this.fliProCameraManager.ToolSettings.WeightedPixelsFile))
				{
					// The dialog opens in the folder of the saved weighted-pixels file. When no
					// file is saved, the dialog picks its own starting folder.
					dlg.InitialDirectory = System.IO.Path.GetDirectoryName(this.fliProCameraManager.ToolSettings.WeightedPixelsFile);
				}

				// This puts the process's current directory back after the dialog closes, so
				// relative paths used elsewhere are not moved by browsing.
				dlg.RestoreDirectory = true;
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// The view model and the tool settings receive the same full file name, so
					// they stay in step for this file.
					this.trvm.WeightedPixelsFile = dlg.FileName;
					this.fliProCameraManager.ToolSettings.WeightedPixelsFile = this.trvm.WeightedPixelsFile;
					this.fliProCameraManager.UpdateToolSettings(true);

					// The tooltip property is not a view model property, so it is raised here
					// after the path changes.
					this.OnPropertyChanged("WeightedPixelsFileTextBoxToolTip");
				}
			}

			this.txtWeightedPixelsFile.Focus();
			this.txtWeightedPixelsFile.CaretIndex = this.txtWeightedPixelsFile.Text.Length;
		}

		/// <summary>
		/// Handles Notify change of the File Text Box Tool Tips when the text changes.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void File_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The image files box is the only one wired to this handler, so only its tooltip is
			// raised as the text changes.
			this.OnPropertyChanged("ImageFilesTextBoxToolTip");
		}

		/// <summary>
		/// Handles Notify of IsVisible change.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
		{
			// The refresh runs only while this routine is active, either directly or through
			// ActiveRoutineClients. If the panel is shown under another routine, focus is left
			// alone.
			if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_ConvertFrame ||
				this.trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_ConvertFrame)
			{
				// Each path box is focused in turn and its caret is moved to the end, so the tail
				// of a long path is scrolled into view. The output path box is focused last, so it
				// keeps the focus.
				this.txtWeightedPixelsFile.Focus();
				this.txtWeightedPixelsFile.CaretIndex = this.txtWeightedPixelsFile.Text.Length;
				// The text-box tooltips are computed from the view model, so they must be raised
				// by name for the bindings to read them again.
				this.OnPropertyChanged("WeightedPixelsFileTextBoxToolTip");

				this.txtImageFiles.Focus();
				this.txtImageFiles.CaretIndex = this.txtImageFiles.Text.Length;
				this.OnPropertyChanged("ImageFilesTextBoxToolTip");

				this.txtOutputFilePath.Focus();
				this.txtOutputFilePath.CaretIndex = this.txtOutputFilePath.Text.Length;
				this.OnPropertyChanged("OutputFilePathTextBoxToolTip");
			}
		}

		/// <summary>
		/// Handles Notify of IsVisible change.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible)
			{

				System.Threading.Thread thread;
				// The follow-up work runs on a separate thread so the 200 ms wait in
				// NotifyVisibilityChanged never blocks the UI thread. A new thread starts each
				// time the panel becomes visible. Nothing happens when it is hidden.
				thread = new System.Threading.Thread(this.NotifyVisibilityChanged);
				thread.Start();
			}
		}

		private void NotifyVisibilityChanged()
		{
			FliProCameraManager.NameThread("NotifyVisibilityChanged");
			// This delay gives the panel time to finish showing before its text boxes are focused.
			// Dispatcher.Invoke is needed because the text boxes belong to the UI thread and
			// cannot be touched from this worker thread.
			System.Threading.Thread.Sleep(200);
			this.Dispatcher.Invoke(
				new Action(() =>
				{
					this.NotifyVisibilityChangeActionProc(null, null);
				}));
		}

		/// <summary>
		///  Numeric input only, e.g. numbers 0-9 text field but NOT for negative or decimal numbers.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			// This is checked against each composed input chunk, not the whole box text. Setting
			// Handled to true discards the chunk, so only digits 0-9 get in. Minus signs and
			// decimal points are never accepted.
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); // Regex that matches allowed text.
			e.Handled = !regex.IsMatch(e.Text);
		}

		/// <summary>
		///  Numeric input to include negative and decimal numbers.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void NumberValidationRealTextBox(object sender, TextCompositionEventArgs e)
		{
			// This starts from the digits-only rule. The checks below then re-allow a minus sign
			// or decimal point in set positions.
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); // Regex that matches allowed text.
			e.Handled = !regex.IsMatch(e.Text);
			TextBox textBox = (TextBox)sender;

			// Allow the decimal point as the first character
			if (!e.Handled && !string.IsNullOrEmpty(textBox.Text) && textBox.Text.Equals("."))
			{
				textBox.Text = "0." + e.Text;
				textBox.SelectionStart = textBox.Text.Length;
				e.Handled = true; // Input has already been added.
			}

			// Things only to be done if we have not already accepted the input and the input is a minus or decimal sign
			if (e.Handled && (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length) && (e.Text.Equals("-") || e.Text.Equals(".")))
			{
				e.Handled = false; // Ok to add minus or decimal sign to empty text box.
			}
			else if (e.Handled && e.Text.Equals("-"))
			{
				// Negative sign - only accept if it is the first input and does not already contain a minus sign.
				if ((string.IsNullOrEmpty(textBox.Text)) || (textBox.SelectionStart == 0 && !textBox.Text.StartsWith("-")))
				{
					e.Handled = false;
				}
			}
			else if (e.Handled && e.Text.Equals(".") && (!textBox.Text.Contains(".")))
			{
				// Decimal sign - only accept if it is the input and string does not already contain any decimal signs.
				e.Handled = false;
			}
		}

		/// <summary>
		/// Handles Updating of the dataContext's PixelMultiplier property when the user is actively typing in the Image Pixel Multiplier text box.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void PixelMultiplier_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox textBox = (TextBox)sender;

			double value;
			if (!string.IsNullOrEmpty(textBox.Text) && !textBox.Text.EndsWith("-") && !textBox.Text.EndsWith(".") && double.TryParse(textBox.Text, out value))
			{
				// Only text that parses as a number is pushed, and text ending in "-" or "." is
				// skipped before it.
				this.trvm.ImagePixelMultiplier = value;
			}

			textBox.SelectionStart = textBox.Text.Length;
		}

		/// <summary>
		/// Handles Updating of the dataContext's PixelMultiplier property when the Pixel Multiplier edit box loses focus.
		/// </summary>
		/// <param name="sender">Specifies the object where the event handler is attached.</param>
		/// <param name="e">Specifies a class derived from the generic RoutedEventArgs class. This class contains the routed event's state. Although it contains an OriginalSource property, that value is not typically useful because this object is only referenced when the event handler is attached to element in the visual tree. Instead, use the Source property to obtain the object where the event handler is attached. </param>
		private void PixelMultiplier_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox textBox = (TextBox)sender;
			// First Set the default value if empty
			if (string.IsNullOrEmpty(textBox.Text))
			{
				// An empty box is set to 1 first, so the parse check below always sees a value.
				textBox.Text = "1";
			}

			// Limit values to within tolerances.
			double value;
			// This uses the same rule as the average row filter box: an empty, unparsable or
			// negative multiplier falls back to 1.
			if (!double.TryParse(textBox.Text, out value) || value < 0)
			{
				textBox.Text = "1";
			}
		}
		#endregion Event Handling
	}
}
