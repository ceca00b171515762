/*
 * Wraps an existing PropertyDescriptor so that a request for an editor of one exact base type
 * returns a supplied editor instance. DecorateWithEditor builds the private wrapper, which keeps
 * the original descriptor and the editor in read-only fields set once in its constructor. The
 * overridden members forward names, metadata, value access and reset logic to the original
 * descriptor, so reads and writes still reach the real component. Only GetEditor behaves
 * differently.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Provides an extension method for decorating a <see cref="PropertyDescriptor" /> with an editor.
    /// </summary>
    internal static class PropertyDescriptorExtension
    {
        /// <summary>
        /// Gets a <see cref="PropertyDescriptor" /> that returns the given editor for the editor type.
        /// </summary>
        /// <typeparam name="TEditor">The editor base type.</typeparam>
        /// <param name="descriptor">The descriptor to wrap.</param>
        /// <param name="editor">The editor to return.</param>
        /// <returns>The decorated descriptor.</returns>
#pragma warning disable SA1414
        public static PropertyDescriptor DecorateWithEditor<TEditor>(this PropertyDescriptor descriptor, TEditor editor) where TEditor : class
#pragma warning restore SA1414
        {
            // TEditor is inferred from the static type of the editor argument, and GetEditor
            // matches on exactly that type. For example, an editor held in a variable of its
            // concrete class makes TEditor that concrete class, so a request for its base class
            // falls through to the wrapped descriptor.
            return new PropertyDescriptorWithEditor<TEditor>(descriptor, editor);
        }

        /// <summary>
        /// Represents a <see cref="PropertyDescriptor" /> wrapper that provides a specific editor.
        /// </summary>
        /// <typeparam name="TEditor">The editor base type.</typeparam>
#pragma warning disable SA1402
        private sealed class PropertyDescriptorWithEditor<TEditor> : PropertyDescriptor where TEditor : class
#pragma warning restore SA1402
        {
            /// <summary>
            /// Target of every overridden member; it also answers editor requests for any base type
            /// other than TEditor.
            /// </summary>
            private readonly PropertyDescriptor wrappedDescriptor;
            private readonly TEditor editor;

            /// <summary>
            /// The base constructor receives the wrapped descriptor before the checks below run, so
            /// the name and attributes are taken from it first.
            /// </summary>
            [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Our arguments are validated via ThrowHelper extensions")]
            public PropertyDescriptorWithEditor(PropertyDescriptor wrappedDescriptor, TEditor editor) : base(wrappedDescriptor)
            {
                wrappedDescriptor.ThrowIfArgumentNull(nameof(wrappedDescriptor));
                editor.ThrowIfArgumentNull(nameof(editor));

                this.wrappedDescriptor = wrappedDescriptor;
                this.editor = editor;
            }

            /// <inheritdoc />
            public override string DisplayName { get { return this.wrappedDescriptor.DisplayName; } }

            /// <inheritdoc />
            public override string Description { get { return this.wrappedDescriptor.Description; } }

            /// <inheritdoc />
            public override string Category { get { return this.wrappedDescriptor.Category; } }

            /// <inheritdoc />
            public override bool IsBrowsable { get { return this.wrappedDescriptor.IsBrowsable; } }

            /// <inheritdoc />
            public override bool IsLocalizable { get { return this.wrappedDescriptor.IsLocalizable; } }

            /// <inheritdoc />
            public override AttributeCollection Attributes { get { return this.wrappedDescriptor.Attributes; } }
            
            /// <inheritdoc />
            public override Type ComponentType { get { return this.wrappedDescriptor.ComponentType; } }
            
            /// <inheritdoc />
            public override bool IsReadOnly { get { return this.wrappedDescriptor.IsReadOnly; } }
            
            /// <inheritdoc />
            public override Type PropertyType { get { return this.wrappedDescriptor.PropertyType; } }

            /// <inheritdoc />
            public override bool CanResetValue(object component)
            {
                return this.wrappedDescriptor.CanResetValue(component);
            }

            /// <inheritdoc />
            public override object GetValue(object component)
            {
                return this.wrappedDescriptor.GetValue(component);
            }

            /// <inheritdoc />
            public override void ResetValue(object component)
            {
                this.wrappedDescriptor.ResetValue(component);
            }

            /// <inheritdoc />
            public override void SetValue(object component, object value)
            {
                // Value reads, writes, resets and serialization checks go straight to the wrapped
                // descriptor, so whatever value logic it has applies unchanged.
                this.wrappedDescriptor.SetValue(component, value);
            }

            /// <inheritdoc />
            public override bool ShouldSerializeValue(object component)
            {
                return this.wrappedDescriptor.ShouldSerializeValue(component);
            }

            /// <inheritdoc />
            public override object GetEditor(Type editorBaseType)
            {
                // Exact type equality, not assignability: with TEditor set to UITypeEditor,
                // GetEditor(typeof(UITypeEditor)) returns the supplied editor, while
                // GetEditor(typeof(object)) or a derived editor type is answered by the wrapped
                // descriptor.
                if (editorBaseType == typeof(TEditor))
                {
                    return this.editor;
                }

                return this.wrappedDescriptor.GetEditor(editorBaseType);
            }
        }
    }
}
