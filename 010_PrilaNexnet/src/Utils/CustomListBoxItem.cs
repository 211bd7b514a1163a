/*
 * Defers the press handling of an item that is already selected to the button release, and only
 * when that press itself did no selecting.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace PrilaNex.net.Utils
{
    public class CustomListBoxItem : ListBoxItem
    {
        /// <summary>
        /// Records that the last press went through base handling on an unselected item.
        /// </summary>
        private bool modified;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!this.IsSelected)
            {
                base.OnMouseLeftButtonDown(e);

                modified = true;
            }
            else
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Calls the base press handler on release only if the preceding press was swallowed
        /// because the item was already selected; the flag is cleared on every release.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!modified)
            {
                base.OnMouseLeftButtonDown(e);
            }

            modified = false;
        }
    }
}
