using System.Windows;

namespace API_Inspector.Views
{
    /// <summary>
    /// This class allows you to bind a HeaderedContentControl Header to a DataContext (for the ContentControl)
    /// Binding directly to the Header does not trigger an update on the ContentControl.DataContext
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// WPF needs this override to clone the Freezable. Held as a resource, a Freezable inherits
        /// the DataContext, so Data can be bound from elements outside the visual tree.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Data is null until a binding sets it.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
                DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));
    }
}
