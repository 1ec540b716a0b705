using System.Windows;
using System.Windows.Controls;

namespace xScan
{
    /// <summary>
    /// A TreeView whose selected item can be bound both ways through BindableSelectedItem.
    /// </summary>
    public class ExtendedTreeView : TreeView
    {
        public static readonly DependencyProperty BindableSelectedItemProperty = DependencyProperty.Register(
            "BindableSelectedItem", typeof(object), typeof(ExtendedTreeView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ExtendedTreeView()
        {
            SelectedItemChanged += (sender, e) => BindableSelectedItem = SelectedItem;
        }

        public object BindableSelectedItem
        {
            get { return GetValue(BindableSelectedItemProperty); }
            set { SetValue(BindableSelectedItemProperty, value); }
        }
    }
}
