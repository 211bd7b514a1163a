/*
 * A toggle button whose checked state drives its DropDownMenu: checking opens the menu and
 * unchecking closes it. The menu closing unchecks the button, unless the button is still pressed.
 * Assigning DropDownMenu moves the Closed handler from the old menu to the new one and places the
 * new menu below the button. F4 without Alt, or Alt+Down, checks the button from the keyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PrilaNex.net.Utils
{
/// <summary>
/// Button with drop-down  menu. A replacement for Button or ToggleButton
/// for use in ToolBar etc. where drop-down buttons are required for
/// things like pickers (colour, styles etc.), undo redo, and various
/// other choices.
/// </summary>
 public class MenuButton : System.Windows.Controls.Primitives.ToggleButton {
 public ContextMenu DropDownMenu {
 get {
 return (ContextMenu)GetValue(DropDownMenuProperty);
 }
 set {
 SetValue(DropDownMenuProperty, value);
 }
 }

 public static readonly DependencyProperty DropDownMenuProperty = DependencyProperty.Register("DropDownMenu", typeof(ContextMenu), typeof(MenuButton), new FrameworkPropertyMetadata(ContextMenu_PropertyChanged));

 private static void ContextMenu_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
 MenuButton menuBtn = (MenuButton)d;
 ContextMenu oldMenu = e.OldValue as ContextMenu;
 if (oldMenu != null) {
 oldMenu.Closed -= menuBtn.menu_Closed;
 }
 ContextMenu newMenu = e.NewValue as ContextMenu;
 if (newMenu != null) {
 newMenu.Closed += menuBtn.menu_Closed;
 newMenu.Placement = PlacementMode.Bottom;
 newMenu.PlacementTarget = menuBtn;
 newMenu.StaysOpen =true;
 }

 }

 private void menu_Closed(object sender, RoutedEventArgs e) {
    // While the button is pressed, the click under way is left to change IsChecked itself.
    if (!IsPressed)
    {
        IsChecked = false;
    }
 }

 protected override void OnKeyDown(KeyEventArgs e) {
 Key key = e.Key;
 // With Alt held, the real key arrives in SystemKey and Key reads System, so Alt+Down would
 // otherwise never match Down.
 if (key == Key.System) {
 key = e.SystemKey;
 }

 if ((key == Key.F4 && (e.KeyboardDevice.Modifiers & ModifierKeys.Alt) == 0) || (key == Key.Down && ((e.KeyboardDevice.Modifiers & ModifierKeys.Alt) > 0))) {
 // This only opens the menu; when the button is already checked, the key falls through to the base
 // handling.
 if (IsChecked == false) {
 IsChecked = true;
 e.Handled = true;
 return;
 }
 }
 base.OnKeyDown(e);
 }

 protected override void OnChecked(RoutedEventArgs e) {
 base.OnChecked(e);
 if (DropDownMenu != null) {
 DropDownMenu.IsOpen = true;
 }

 }

 protected override void OnUnchecked(RoutedEventArgs e) {
 base.OnUnchecked(e);
 if (DropDownMenu != null) {
 DropDownMenu.IsOpen = false;
 }

 }
 }
}
