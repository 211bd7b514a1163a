using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
	internal class RefEditTextBox : ComboBox, IWeakEventListener
	{
		private RefEdit parent;
		private string selectedItemDescription;
		private DisplayString selectedItem;

		static RefEditTextBox()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (RefEditTextBox), new FrameworkPropertyMetadata(typeof (RefEditTextBox)));
			// Hooking Text through metadata catches every change, whether typed, picked from the
			// list or set in code, and forwards it to the parent.
			ComboBox.TextProperty.OverrideMetadata(typeof (RefEditTextBox), new FrameworkPropertyMetadata(Text_Changed));
			ComboBox.IsEditableProperty.OverrideMetadata(typeof(RefEditTextBox), new FrameworkPropertyMetadata(true));
		}

		public RefEditTextBox()
		{
			if (DesignerProperties.GetIsInDesignMode(this))
				return;

			IsEditable = true;
		}

		private static void Text_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((RefEditTextBox)d).OnTextChanged((string)e.NewValue);
		}

		private void OnTextChanged(string text)
		{
			//Initialize the parent reference if not already set
			if (parent == null)
				parent = this.Ancestors<RefEdit>().FirstOrDefault();

			//If the parent refEdit reference is still not yet set, we can't do anything
			if (parent == null)
				return;

			//Forward the text change event up to our parent
			parent.OnTextChanged(text, ActualSelectedItem);
		}

		internal DisplayString ActualSelectedItem
		{
			get
			{
				// An item is only reported when its Description equals Text, so typing over a
				// chosen entry drops it from the value passed to the parent.
				DisplayString selectedItem = this.SelectedItem as DisplayString;

				//Selected item must actually match the text for it to be valid
                //If it was chosen from the list, then they must be the same already
                if (selectedItem != null && selectedItem.Description != Text)
					selectedItem = null;

				return selectedItem;
			}
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			//Register for notification when the selected item is changed, so that when the display text is reloaded
            //the text updates (it might look the same, but this property can change without actually affecting the
            //selection in the drop down list for some reason, and the text won't update unless we manually re-set it)
			base.OnSelectionChanged(e);

			// Selection events can fire without the item changing; returning early avoids
			// registering a second listener on the same item.
			if ((object)selectedItem == SelectedItem)
				return;

			// Detach from the previous item so its later Description changes no longer rewrite
			// this box's text.
			if (selectedItem != null)
				PropertyChangedEventManager.RemoveListener(selectedItem, this, nameof(DisplayString.Description));

			selectedItem = SelectedItem as DisplayString;

			if (selectedItem != null)
			{
				PropertyChangedEventManager.AddListener(selectedItem, this, nameof(DisplayString.Description));

				//Remember the current description, so a later update can tell whether the user has edited the text
				selectedItemDescription = selectedItem.Description;
			}
			else
				selectedItemDescription = null;

			// The parent is resolved lazily on the first text change, so selection changes before
			// that are not reported.
			parent?.UpdateIsSelecting();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Textbox stays null if the template has no part with this name.
			Textbox = Template.FindName("PART_EditableTextBox", this) as TextBox;
		}

		public bool ReceiveWeakEvent(System.Type managerType, object sender, System.EventArgs e)
		{
			//This is for the weak event listener to the selected item
			if (managerType == typeof(PropertyChangedEventManager))
			{
				//Reset text to the text in the selected item, so the displayed description stays in sync
				//with the selected item.
				//Make sure the text wasn't intentionally changed by the user already...
				//We don't want to override that.
				if ((object)selectedItem == SelectedItem && Text == selectedItemDescription)
				{
                    // Store the new description before updating the display, so the next change
                    // notification still sees Text equal to the remembered value and keeps
                    // syncing.
                    selectedItemDescription = selectedItem.Description;
                    if (parent == null)
                        parent = this.Ancestors<RefEdit>().FirstOrDefault();
                    parent?.UpdateDisplayText(selectedItem.Description);
                }

                // Returning true tells the event manager this listener handled the notification.
                return true;
			}

			return false;
		}

		internal TextBox Textbox { get; private set; }
	}
}
