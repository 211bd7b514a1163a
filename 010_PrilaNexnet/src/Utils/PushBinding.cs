using System.Windows;
using System.Windows.Data;

namespace PrilaNex.net.Utils
{
    /// <summary>
    /// Pushes the value of a property of the element (TargetProperty, which may be read-only such
    /// as ActualWidth) into a property of its DataContext (Path), which a plain binding cannot do.
    /// Items of a PushBindingCollection are set up against the collection's TargetObject.
    /// </summary>
    public class PushBinding : Freezable
    {
        public static readonly DependencyProperty TargetListenerProperty =
            DependencyProperty.Register("TargetListener", typeof(object), typeof(PushBinding),
            new UIPropertyMetadata(null, OnTargetListenerChanged));

        public static readonly DependencyProperty SourceValueProperty =
            DependencyProperty.Register("SourceValue", typeof(object), typeof(PushBinding), new UIPropertyMetadata(null));

        /// <summary>Name of the element's property that is read.</summary>
        public string TargetProperty { get; set; }

        /// <summary>Path, below the element's DataContext, of the property that is written.</summary>
        public string Path { get; set; }

        public void SetupTargetBinding(DependencyObject targetObject)
        {
            if (targetObject == null || string.IsNullOrEmpty(TargetProperty) || string.IsNullOrEmpty(Path))
                return;
            BindingOperations.SetBinding(this, SourceValueProperty,
                new Binding("DataContext." + Path) { Source = targetObject, Mode = BindingMode.OneWayToSource });
            BindingOperations.SetBinding(this, TargetListenerProperty,
                new Binding(TargetProperty) { Source = targetObject, Mode = BindingMode.OneWay });
        }

        static void OnTargetListenerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PushBinding)d).SetCurrentValue(SourceValueProperty, e.NewValue);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new PushBinding();
        }
    }
}
