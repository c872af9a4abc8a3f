using System.Windows;
using System.Windows.Controls;

namespace WebInstaller.Model
{
    public class DtmSelector:DataTemplateSelector
    {
        public DataTemplate WithModels { get; set; }
        public DataTemplate WithoutModels { get; set; }

        public override DataTemplate SelectTemplate(
            object item,  DependencyObject container)
        {
            DeviceModel dm = item as DeviceModel; 
            // A null item, or a null or empty Address, selects WithoutModels; any other value, even
            // whitespace, selects WithModels.
            if (dm?.Address == null || dm.Address == "")
            {
                return WithoutModels;
            }

            return WithModels;
        }
    }
}
