/*
 * Shows its Content only when Content is non-null and ShowContent is true; otherwise it has no
 * visual child and measures to zero size. A UIElement is hosted directly as the child. Any other
 * object is wrapped in a ContentPresenter that carries ContentTemplate and
 * ContentTemplateSelector. Content and ShowContent changes go through UpdatePresenter, which swaps
 * the single visual child and invalidates measure. Template changes are pushed into the current
 * presenter. Content is also kept as a logical child, and ContentChanged fires after each Content
 * change.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

namespace PrilaNex.net.Utils
{

		[ContentProperty("Content")]
		public class NullableDataPresenter : FrameworkElement
		{
				/// <summary>
				/// The single visual child, or null: either Content itself or the ContentPresenter
				/// wrapping it. The visual-child overrides and layout all read this field.
				/// </summary>
				private UIElement child;

				#region DependencyProperties

				public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(NullableDataPresenter), new FrameworkPropertyMetadata(Content_PropertyChanged));

				public object Content
				{
						get
						{
								return GetValue(ContentProperty);
						}
						set
						{
								SetValue(ContentProperty, value);
						}
				}

				private static void Content_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
				{
						var nullablePresenter = (NullableDataPresenter)d;

						// The old value is removed before the new one is added, so only the
						// current Content stays a logical child.
						if (e.OldValue != null)
						{
								nullablePresenter.RemoveLogicalChild(e.OldValue);
						}

						if (e.NewValue != null)
						{
								nullablePresenter.AddLogicalChild(e.NewValue);
						}

						// The visual child is updated before listeners are told, so ContentChanged
						// handlers see the new child in place.
						nullablePresenter.UpdatePresenter();
						var handler = nullablePresenter.ContentChanged;
						if (handler != null)
								handler(nullablePresenter, EventArgs.Empty);
				}

				public event EventHandler ContentChanged;

				private void UpdatePresenter()
				{
						// ShowContent defaults to true, so by default only a null Content hides
						// the child.
						var showContent = (Content != null) && (ShowContent);
						UIElement childContent = null;

						if (showContent)
						{
								childContent = Content as UIElement;
								// Data that is not a UIElement, such as a string or a view model,
								// needs a ContentPresenter to turn it into visuals through the
								// templates.
								if (childContent == null)
								{
										ContentPresenter contentPresenter = child as ContentPresenter;
										// The current presenter is reused only when its content,
										// template and selector all still match. Otherwise a new
										// one is built, and the code below swaps it in for the old
										// child.
										if ((contentPresenter == null) ||
												(
													(contentPresenter.Content != Content) ||
													(contentPresenter.ContentTemplate != ContentTemplate) ||
													(contentPresenter.ContentTemplateSelector != ContentTemplateSelector)
												))
										{
												contentPresenter = new ContentPresenter()
												{
														Content = Content,
														ContentTemplate = ContentTemplate,
														ContentTemplateSelector = ContentTemplateSelector
												};
										}
										childContent = contentPresenter;
								}

								if (child == null)
								{
										this.AddVisualChild(childContent);
										child = childContent;
								}
								else
								{
										// The old visual is removed before the new one is added,
										// keeping at most one visual child; the same instance
										// needs no change.
										if (child != childContent)
										{
												this.RemoveVisualChild(child);
												this.AddVisualChild(childContent);
												child = childContent;
										}
								}

						}
						else
						{
								if (child != null)
								{
										this.RemoveVisualChild(child);
								}
								child = null;
						}

						// Measure is invalidated on every path, because the child may have
						// appeared, changed or gone.
						this.InvalidateMeasure();
				}

				public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(NullableDataPresenter), new FrameworkPropertyMetadata(ContentTemplate_PropertyChanged));

				public DataTemplate ContentTemplate
				{
						get
						{
								return (DataTemplate)GetValue(ContentTemplateProperty);
						}
						set
						{
								SetValue(ContentTemplateProperty, value);
						}
				}

				private static void ContentTemplate_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
				{
						((NullableDataPresenter)d).OnContentTemplatePropertyChanged((DataTemplate)e.OldValue, (DataTemplate)e.NewValue);
				}

				/// <summary>
				/// The current presenter is updated in place instead of being rebuilt. When Content
				/// is a UIElement there is no presenter, and the template is not used.
				/// </summary>
				private void OnContentTemplatePropertyChanged(DataTemplate oldValue, DataTemplate newValue)
				{
						var contentPresenter = child as ContentPresenter;
						if (contentPresenter != null)
						{
								contentPresenter.ContentTemplate = newValue;
						}
				}

				public static readonly DependencyProperty ContentTemplateSelectorProperty = DependencyProperty.Register("ContentTemplateSelector", typeof(DataTemplateSelector), typeof(NullableDataPresenter), new FrameworkPropertyMetadata(ContentTemplateSelector_PropertyChanged));

				public DataTemplateSelector ContentTemplateSelector
				{
       get
						{
								return (DataTemplateSelector)GetValue(ContentTemplateSelectorProperty);
						}
						set
						{
								SetValue(ContentTemplateSelectorProperty, value);
						}
				}

				private static void ContentTemplateSelector_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
				{
						((NullableDataPresenter)d).OnContentTemplateSelectorPropertyChanged((DataTemplateSelector)e.OldValue, (DataTemplateSelector)e.NewValue);
				}

				private void OnContentTemplateSelectorPropertyChanged(DataTemplateSelector oldValue, DataTemplateSelector newValue)
				{
						var contentPresenter = child as ContentPresenter;
						if (contentPresenter != null)
						{
								contentPresenter.ContentTemplateSelector = newValue;
						}
				}

				public static readonly DependencyProperty ShowContentProperty = DependencyProperty.Register("ShowContent", typeof(bool), typeof(NullableDataPresenter), new FrameworkPropertyMetadata(true, ShowContent_PropertyChanged));

				public bool ShowContent
				{
						get
						{
								return (bool)GetValue(ShowContentProperty);
						}
						set
						{
								SetValue(ShowContentProperty, value);
						}
				}

				private static void ShowContent_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
				{
						((NullableDataPresenter)d).UpdatePresenter();
				}

				#endregion

				#region Panel overriders and logical children

				/// <summary>
				/// Count is 1 with a child and 0 without, so GetVisualChild is only asked for index
				/// 0.
				/// </summary>
				protected override int VisualChildrenCount
				{
						get
						{
								return (child != null) ? 1 : 0;
						}
				}
				/// <summary>
				/// The index is ignored because at most one child exists.
				/// </summary>
				protected override Visual GetVisualChild(int index)
				{
						return child;
				}

				protected override System.Collections.IEnumerator LogicalChildren
				{
						get
						{
								// Content is appended to the base logical children, so
								// logical-tree walks reach it even when it is plain data.
								return Union(base.LogicalChildren, Content);
						}
				}

				/// <summary>
				/// Returns e unchanged when child is null. Otherwise it copies e's items into a
				/// list and appends child, so base children {A} plus Content C give {A, C}. The
				/// passed enumerator is consumed.
				/// </summary>
				public static System.Collections.IEnumerator Union(System.Collections.IEnumerator e, object child)
				{
						if (child == null)
								return e;
						var list = new ArrayList();
						if (e != null)
								while (e.MoveNext())
										list.Add(e.Current);
						list.Add(child);
						return list.GetEnumerator();
				}


				protected override Size MeasureOverride(Size availableSize)
				{
						if (child != null)
						{

								// The element takes the child's desired size; with no child it
								// asks for 0 by 0.
								child.Measure(availableSize);
								return child.DesiredSize;
						}
						else
						{
								return new Size();
						}
				}

				protected override Size ArrangeOverride(Size finalSize)
				{
						if (child != null)
						{
								// The child fills the whole final area from the top-left corner.
								child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
								return finalSize;
						}
						return finalSize;
				}

				#endregion

		}

}
