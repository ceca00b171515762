/*
 * Declares three component resource keys, owned by the ControlsResourceDictionary type, that XAML
 * and code can use to look up the dynamic value, resolution text box and linked screens editor
 * templates.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Provides extra resources to be added in a lazy way.
    /// </summary>
    internal static class ControlsResourceDictionary
    {
        /// <summary>
        /// PropertyGrid's static constructor assigns this key as the base grid's default value
        /// template key.
        /// </summary>
        public static readonly ComponentResourceKey DynamicValueTemplateKey = new ComponentResourceKey(typeof(ControlsResourceDictionary), "DynamicValueTemplate");
        public static readonly ComponentResourceKey ResolutionTextBoxTemplateKey = new ComponentResourceKey(typeof(ControlsResourceDictionary), "ResolutionTextBoxTemplate");
        public static readonly ComponentResourceKey LinkedScreensEditorTemplateKey = new ComponentResourceKey(typeof(ControlsResourceDictionary), "LinkedScreensEditorTemplate");
    }
}
