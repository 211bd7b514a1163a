/*
 * Builds the lookup window and, when the context flags a lookup, moves the right table to grid row
 * 0 and the left table to row 2.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    internal partial class VLookupWindow : PrilaNexWindow
    {
        public VLookupWindow(VLookupContext context) : base(context)
        {
            // Must run first, because it creates the two table elements positioned below.
            this.InitializeComponent();
            if (context.IsLookUp == true)
            {
                Grid.SetRow(leftTableUI, 2);
                Grid.SetRow(rightTableUI, 0);
            }
        }
    }
}
