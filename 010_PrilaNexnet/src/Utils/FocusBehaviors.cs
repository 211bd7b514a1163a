/*
 * Selects a list item when keyboard focus moves into one of its descendants, through an attached
 * bool property. Setting the property to true attaches a GotFocus handler to the element. When
 * focus arrives from a child, the handler makes the element the single selection of the Selector
 * that generated it. When Ctrl is held, or no Selector owns the element, it instead sets any
 * IsSelected property found by reflection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Reflection;

namespace PrilaNex.net.Utils
{
	public static class FocusBehaviors
	{
		#region SelectOnFocusWithin

		public static readonly DependencyProperty SelectOnFocusWithinProperty =
			DependencyProperty.RegisterAttached("SelectOnFocusWithin", typeof(bool), typeof(FocusBehaviors),
			new FrameworkPropertyMetadata(new PropertyChangedCallback(SelectOnFocusWithin_PropertyChanged)));

		public static bool GetSelectOnFocusWithin(DependencyObject obj)
		{
			return (bool)obj.GetValue(SelectOnFocusWithinProperty);
		}

		public static void SetSelectOnFocusWithin(DependencyObject obj, bool value)
		{
			obj.SetValue(SelectOnFocusWithinProperty, value);
		}

		private static void SelectOnFocusWithin_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var el = d as FrameworkElement;
			if (el != null && (bool)e.NewValue)
			{
				el.GotFocus += (sender, args) =>
					{
						var fe = sender as FrameworkElement;
						if (fe == null) return;
						// GotFocus bubbles, so this skips focus landing on the element itself and
						// reacts only to focus coming from a descendant.
						if (fe != args.OriginalSource)
						{
							var lb = ItemsControl.ItemsControlFromItemContainer(fe) as Selector;
							if (lb != null && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
							{
								// IndexFromContainer maps the container back to its item index, so
								// the third generated row gives 2.
								lb.SelectedIndex = lb.ItemContainerGenerator.IndexFromContainer(fe);
							}
							else
							{
								PropertyInfo pi = fe.GetType().GetProperty("IsSelected");
								if (pi != null)
									pi.SetValue(fe, true, null);
							}
						}
					};
			}
		}
		#endregion
	}
}
