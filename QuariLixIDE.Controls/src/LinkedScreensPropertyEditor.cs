/*
 * Property-grid editor for LinkedScreensViewModel values, shown in a LinkedScreensEditBox; its
 * template is looked up in application resources, and FindResource throws if the key is missing.
 */
using System.Windows;
using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Primitives;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class LinkedScreensPropertyEditor : TypeSpecificEditBoxPropertyEditorBase<LinkedScreensEditBox, LinkedScreensViewModel>
    {
        protected override DataTemplate CreateDataTemplate()
        {
            return (DataTemplate)Application.Current.FindResource(ControlsResourceDictionary.LinkedScreensEditorTemplateKey);
        }
    }
}
