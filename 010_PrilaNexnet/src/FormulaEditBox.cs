/*
 * A RichTextBox that edits the FlowDocument of the FormulaNode set as its DataContext. It forwards
 * typing, selection changes and keys to that node, then places the caret or selection where the
 * node says. The ignore flag stops the node's own document edits from coming back in as user
 * typing. The ignoreHighlight flag stops selections made in code from re-running the reference
 * highlighting. F2 mode is stored on the node's shared Context, and in that mode the arrow, page
 * and Home keys move or resize the highlighted reference instead of the caret.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using static PrilaNex.net.TreeExtensions;

namespace PrilaNex.net {
	class FormulaEditBox:RichTextBox {
		/// <summary>
		/// This needs a FormulaNode as DataContext. Because the flag is kept on the shared Context,
		/// every box bound to that context sees the same mode.
		/// </summary>
		private bool F2mode
		{
			get { return (DataContext as FormulaNode).Context.F2Mode; }
			set { (DataContext as FormulaNode).Context.F2Mode = value; }
		}
		bool ignore = false,ignoreHighlight=false;
		public FormulaEditBox():base() {
			this.DataContextChanged += FormulaEditBox_DataContextChanged;
			this.Background = Brushes.Transparent;
		}
		/// <summary>
		/// Swapping Document raises TextChanged, and ignore keeps that swap from being treated as
		/// an edit to the node.
		/// </summary>
		private void FormulaEditBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			var node = DataContext as FormulaNode;
			ignore = true;
			if (node != null) {
				this.Document = node.Document;
			} else {
				Document = new FlowDocument();
			}
			ignore = false;
		}
		protected override void OnTextChanged(TextChangedEventArgs e) {
			base.OnTextChanged(e);
			if (ignore) {
				return;
			}
			UpdateNodeDocument((node) => {
				return node.OnDocumentChanged(CaretPosition);
			});
		}
		/// <summary>
		/// The action reports whether it changed the document. If it did, an empty change puts the
		/// caret at StartCaretIndex. Otherwise the new text is selected: for example
		/// StartCaretIndex 5 and Newstrlength 3 select indexes 5 to 8.
		/// </summary>
		private void UpdateNodeDocument(Func<FormulaNode, bool> updateAction){
			ignore = true;
			var node = DataContext as FormulaNode;
			if (node != null && updateAction.Invoke(node)) {
				if (node.StartCaretIndex == node.EndCaretIndex) {
					// For single point insertion try to put the cursor at the inserted point.
					TextPointer posiiton = node.GetCaretPosition(node.StartCaretIndex, false);
					if (posiiton != null) {
						CaretPosition = posiiton;
					}
				} else {
					// For range insertion (word replacement), adjust the selection to have the inserted text highlighted.
					Selection.Select(node.GetCaretPosition(node.StartCaretIndex,true),node.GetCaretPosition(node.StartCaretIndex+node.Newstrlength,false));
				}
			}
			ignore = false;
		}
		/// <summary>
		/// In F2 mode the reference under the selection is highlighted again and the selection is
		/// widened to cover all CaretRuns. For example, runs "B" and "12" give a length of 3.
		/// </summary>
		protected override void OnSelectionChanged(RoutedEventArgs e) {
			base.OnSelectionChanged(e);
			var node = DataContext as FormulaNode;
			if (node != null) {
				if (F2mode && !ignoreHighlight) {
					node.RemoveHighlights();
					node.HiglightRef(Selection.Start, Selection.End,true);
					node.Normalty.Row = true;
					node.Normalty.Col = true;
					int len = 0;
					foreach (var run in node.CaretRuns) {
						len += run.Text.Length;
					}
					TextPointer start = node.GetCaretPosition(node.StartCaretIndex,true);
					TextPointer end = node.GetCaretPosition(node.StartCaretIndex+len, false);
					if (start == null || end == null) {
						return;
					}
					// Select raises SelectionChanged again, and without this flag the handler
					// would highlight and re-select in a loop.
					ignoreHighlight = true;
					Selection.Select(start,end);
					ignoreHighlight = false;
				}
				// The node always learns the new selection, except when the widened span could not
				// be resolved above.
				node.ChangeCaretPosition(Selection.Start, Selection.End);
			}
		}

		/// <summary>
		/// These shortcuts do not mark the key handled, so the base RichTextBox still receives
		/// every key.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			switch (e.GetRealKey()) {
				case Key.F8:
					Highlight();
					break;
				case Key.F7:
					if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
						GotoParent();
					} else {
						GotoChild();
					}
					break;
				case Key.F:
					if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
						CommonInlines();
					}
					break;
				case Key.F12:
					GoToCell();
					break;
				case Key.F2:
					ReferenceEdit();
					break;
				case Key.F4:
					ToggleRef();
					break;
				case Key.F9:
					(this.DataContext as FormulaNode).Context.CalculateHelper(false, IntPtr.Zero);
					break;
				case Key.F3:
					break;
			}
			base.OnKeyDown(e);
		}

		public void ToggleRef() {
			UpdateNodeDocument((n) => n.RotateAbsFlags(Selection.Start, Selection.End));
		}
		public void ReferenceEdit() {
			// Toggling off sends ShowHideRef down its path that removes the highlights.
			F2mode = !F2mode;
			ShowHideRef(true);
		}
		/// <summary>
		/// This mirrors the F2 branch of OnSelectionChanged, but it only re-selects when
		/// HiglightRef reports that a reference was found.
		/// </summary>
		public void ShowHideRef(bool tryCenter) {
			var node = DataContext as FormulaNode;
			if(node == null) {
				return;
			}
			if (!F2mode) {
				node.RemoveHighlights();
				return;
			}
			if (node.HiglightRef(Selection.Start, Selection.End, tryCenter)) {
				node.Normalty.Row = true;
				node.Normalty.Col = true;
				int len = 0;
				foreach (var run in node.CaretRuns) {
					len += run.Text.Length;
				}
				ignoreHighlight = true;
				TextPointer start = node.GetCaretPosition(node.StartCaretIndex, true);
				TextPointer end = node.GetCaretPosition(node.StartCaretIndex + len, false);
				if(start != null && end != null) {
					Selection.Select(start, end);
				}
				ignoreHighlight = false;
			}
		}
		public void CommonInlines() {
			var node = DataContext as FormulaNode;
			if (node == null) {
				return;
			}
			node.SelectCommonInlines(Selection.Start, Selection.End);
		}
		public void Highlight() {
			var node = DataContext as FormulaNode;
			if (node == null) {
				return;
			}
			FormulaNode resNode = null;
			var range = node.ExpandSelectedRegion(Selection.Start, Selection.End, true, out resNode);
			if (range != null) {
				Selection.Select(range.Start, range.End);
			}
		}
		/// <summary>
		/// The parent's edit box may not exist until the expanded tree is laid out. focusAction
		/// therefore re-queues itself at Background priority until a FormulaEditBox bound to the
		/// parent appears, then focuses it and selects the range GoUpSelection returned.
		/// </summary>
		public void GotoParent() {
			var node = DataContext as FormulaNode;
			if(node == null) {
				return;
			}
			var range = node.GoUpSelection(Selection.Start, Selection.End);
			var browseTo = node.Parent;
			if(range == null) {
				return;
			}
			browseTo.EnsureExpanded();
			var window = this.Ancestors<Window>().First();
			Action focusAction = null;
			focusAction = () => {
				var feb = window.Descendants<FormulaEditBox>().FirstOrDefault(n => n.DataContext == browseTo);
				if(feb == null) {
					Dispatcher.BeginInvoke(focusAction, System.Windows.Threading.DispatcherPriority.Background);
					return;
				}
				feb.Focus();
				feb.Selection.Select(range.Start, range.End);
			};
			focusAction.Invoke();			
		}
		/// <summary>
		/// This uses the same deferred focus as GotoParent, but selects the child's whole text.
		/// </summary>
		public void GotoChild() {
			var node = DataContext as FormulaNode;
			if (node == null) {
				return;
			}
			FormulaNode browseTo = null;
			if (node.ExpandSelectedRegion(Selection.Start, Selection.End, false, out browseTo) == null) {
				return;
			}
			browseTo.EnsureExpanded();
			var window = this.Ancestors<Window>().First();
			Action focusAction = null;
			focusAction = () => {
				var feb = window.Descendants<FormulaEditBox>().FirstOrDefault(n => n.DataContext == browseTo);
				if (feb == null) {
					Dispatcher.BeginInvoke(focusAction, System.Windows.Threading.DispatcherPriority.Background);
					return;
				}
				feb.Focus();
				feb.SelectAll();
			};
			focusAction.Invoke();
		}
		public void AddReference(Area area) {
			var node = DataContext as FormulaNode;
			if(node == null) {
				return;
			}
			// The insertion moves the selection, and this flag keeps those moves from
			// re-highlighting references while it happens.
			ignoreHighlight = true;
			UpdateNodeDocument((n) => {
				n.AddReferenceAfterCaret(Selection, area);				
				// Returning true always applies the caret placement in UpdateNodeDocument.
				return true;
			});
			ignoreHighlight = false;
		}
		public void GoToCell() {
			var node = DataContext as FormulaNode;
			if (node == null) {
				return;
			}
			node.GoToCell(Selection.Start, Selection.End);
		}
		/// <summary>
		/// The shared Context records which box last had focus, so context-wide actions can reach
		/// it.
		/// </summary>
		protected override void OnGotFocus(RoutedEventArgs e) {
			var node = DataContext as FormulaNode;
			if (node == null) {
				return;
			}
			node.Context.SelectedBox = this;
			base.OnGotFocus(e);
		}
		protected override void OnLostFocus(RoutedEventArgs e) {
			base.OnLostFocus(e);
			var node = DataContext as FormulaNode;
			// A box with no FormulaNode has nothing to reset.
			if (node == null) {
				return;
			}
			if (F2mode) {
				node.RemoveHighlights();
			}
			node.Normalty.Row = true;
			node.Normalty.Col = true;
		}
		/// <summary>
		/// Preview handling runs before the RichTextBox acts on a key, so setting Handled stops its
		/// default caret movement and text entry. In F2 mode the modifiers pick the action:
		/// Shift+Ctrl resizes by jumps, Shift resizes, Ctrl jumps, and no modifier moves the
		/// reference. The base handler is called only when a FormulaNode is bound.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e) {
			var node = DataContext as FormulaNode;
			if (node != null) {
				var key = e.GetRealKey();
				switch (key) {
					case Key.Left:case Key.Up:case Key.Right:case Key.Down:
						if (F2mode) {
							e.Handled = true;
							ignoreHighlight = true;
							if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
								if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
									UpdateNodeDocument(n => n.ResizewithCtrl(Selection.Start,Selection.End,key));
								} else {
									UpdateNodeDocument(n => n.ResizeReferences(Selection.Start, Selection.End,key));
								}
							}else
							if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
								UpdateNodeDocument(n => n.JumpReferenceswithCtrl(Selection.Start, Selection.End,key));
							} else {
								UpdateNodeDocument(n => n.MoveReferences(Selection.Start, Selection.End, key));
							}
							ignoreHighlight = false;
						}
						break;
					case Key.PageUp:
					case Key.PageDown:
						if (F2mode) {
							e.Handled = true;
							ignoreHighlight = true;
							if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
								UpdateNodeDocument(n => n.MoveReferencesBetweenSheets(Selection.Start, Selection.End, key));
							} else
							if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
								// Page keys are passed on as Up and Down so the node's page
								// methods take a direction.
								UpdateNodeDocument(n => n.ResizeReferenceswithPage(Selection.Start, Selection.End, (key == Key.PageUp ? Key.Up : Key.Down)));
							} else {
								UpdateNodeDocument(n => n.MoveReferenceswithPage(Selection.Start, Selection.End, (key == Key.PageUp ? Key.Up : Key.Down)));
							}
							ignoreHighlight = false;
						}
						break;
					case Key.Return:
					case Key.Space:
						// Inside a string literal, Return and Space are left to the RichTextBox so
						// they become text.
						if (node.InsideStringEntry(Selection)) {
							break;
						}
						// Outside a string, Space is swallowed. Return commits the formula unless
						// the node is an Error node.
						e.Handled=true;
						if (node.NodeType == FormulaNodeType.Error) {							
							break;
						}
						if(key == Key.Return) {
							node.Context.EnterFormula();
						}
						break;
					case Key.Home:
						if (F2mode) {
							e.Handled = true;
							ignoreHighlight = true;
							UpdateNodeDocument(n => n.RefMovedtoFirstCol(Selection.Start, Selection.End));
							ignoreHighlight = false;
						}
						break;
					// These keys and the lone modifiers fall through without leaving F2 mode, so
					// Shift or Ctrl can be held down before an arrow.
					case Key.Tab:
						break;
					case Key.Delete:
						break;
					case Key.F2:
						break;
					case Key.F4:
						break;
					case Key.LeftShift:
					case Key.RightShift:
					case Key.LeftCtrl:
					case Key.RightCtrl:
					case Key.LeftAlt:
					case Key.RightAlt:
						break;			
					default:
						// Any other key ends F2 mode and collapses the selection to its end, so
						// typed text goes after the reference instead of replacing it.
						if (F2mode) {
							ReferenceEdit();
							Selection.Select(Selection.End, Selection.End);
						}					
						break;
				}
				base.OnPreviewKeyDown(e);
			}
		}
		protected override void OnMouseWheel(MouseWheelEventArgs e) {
			base.OnMouseWheel(e);
		}
	}
}
