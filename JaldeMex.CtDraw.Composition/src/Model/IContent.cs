using System.Collections.Generic;
using System.Windows;
using JaldeMex.CtDraw.Composition.Visitor;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///   The explicit content placed onto the drawing page
   /// </summary>
   public interface IContent : IItem, IVisitable<LayoutItemVisitor>
   {
      /// <summary>
      ///   Gets the position of the content.
      /// </summary>
      /// <value>
      ///   The position.
      /// </value>
      Point Position { get; }

      /// <summary>
      ///   Gets the definition.
      /// </summary>
      /// <value>
      ///   The definition.
      /// </value>
      ContentDefinition Definition { get; }

      /// <summary>
      /// Gets or sets the parameter bindings.
      /// </summary>
      /// <value>
      /// The parameter bindings.
      /// </value>
      IReadOnlyDictionary<string, string> ParameterBindings { get; set; }

      /// <summary>
      /// Gets the alarm indicator.
      /// </summary>
      /// <value>
      /// The alarm indicator.
      /// </value>
      AlarmIndicatorLayout AlarmIndicator { get; }
   }
}
