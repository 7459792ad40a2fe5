using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Virtonex
{
	/// <summary>
	/// Class for main window
	/// </summary>
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Set label text
		/// </summary>
		/// <param name="value">text</param>
		public void SetLabelText(string value)
		{
			// Invoke runs on the UI thread, so this is callable from download and extraction
			// threads. The label is always shown in upper case.
			Dispatcher.Invoke( () =>
			{
				this.StatusLabel.Content = value.ToUpperInvariant();
			});
		}

		/// <summary>
		/// Toggle progress visibility
		/// </summary>
		/// <param name="value">is visible</param>
		public void SetProgressVisible(bool value)
		{
			Dispatcher.Invoke( () =>
			{
				// Hidden keeps the bar's layout space, unlike Collapsed.
				this.ProgressBar.Visibility = value ? Visibility.Visible : Visibility.Hidden;
			});
		}

		/// <summary>
		/// Set progress value
		/// </summary>
		/// <param name="value">progress</param>
		public void SetProgress(float value)
		{
			// Callers pass 0 to 100: download covers 0 to 50, extraction 50 to 100.
			Dispatcher.Invoke( () =>
			{
				this.ProgressBar.Value = value;
			});
		}
    } //MainWindow
}
