/*
 * Chooses the DPI overlay template for DPIOverlayUI items, subclasses included, and the general
 * overlay template for every other item, null included.
 */
using System.Windows;
using System.Windows.Controls;
using BridaRoBL;

namespace BridaRo.TemplateSelectors
{
    internal class OverlayDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OverlayTemplate { get; set; }
        public DataTemplate DPIOverlayTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is DPIOverlayUI)
                return DPIOverlayTemplate;

            // Everything else uses the overlay template
            return OverlayTemplate;
        }
    }


}
