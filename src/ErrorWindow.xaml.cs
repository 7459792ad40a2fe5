using System.CodeDom.Compiler;
using System.Windows;

namespace Virtonex
{
	/// <summary>
	/// Class for error window
	/// </summary>
	public partial class ErrorWindow : Window
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public ErrorWindow()
		{
			// Loads the window layout defined in XAML.
			InitializeComponent();
		}
    } //ErrorWindow
}
