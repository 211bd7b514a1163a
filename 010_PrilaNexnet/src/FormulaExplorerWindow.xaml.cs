/*
 * Window that, once loaded, puts keyboard focus in its first formula edit box and, on F9, runs a
 * calculation through the shared context.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for FormulaExplorerWindow.xaml
	/// </summary>
	partial class FormulaExplorerWindow : PrilaNexWindow
	{
		public static readonly object Identifier = new object();

		private readonly FormulaExplorerContext _Context;

		public FormulaExplorerWindow(FormulaExplorerContext context) : base(context)
		{
			// Read back from DataContext rather than the parameter; the as cast leaves null if
			// DataContext holds another type.
			_Context = this.DataContext as FormulaExplorerContext;

			InitializeComponent();

			this.Loaded += FormulaExplorerWindow_Loaded;
		}

		private void FormulaExplorerWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// First throws if no FormulaEditBox exists among the descendants.
			this.Descendants<FormulaEditBox>().First().Focus();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.GetRealKey() == Key.F9)
			{
				_Context.CalculateHelper(false, IntPtr.Zero);
			}
		}
	}
}
