/*
 * Reads the alarm indicator forward declarations of a visual template from XML into equipment link
 * and border style definitions. ParseAlarmIndicatorForwardDeclarations walks the EquipmentLinks
 * and BorderStyles children and hands each child element to ParseEquipmentLink or
 * ParseBorderStyle. It stores the results in case-insensitive dictionaries keyed by Id. Duplicate
 * Ids and more than one default border style raise a VisualTemplateException of type Syntax, and
 * malformed attribute values surface as exceptions from the parse calls used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    internal static class AlarmIndicatorConfigurationParser
    {
        private const string HexidecimalPrefix = "0x";

        public static AlarmIndicatorForwardDeclarations ParseAlarmIndicatorForwardDeclarations(XElement forwardDeclarationElement)
        {
            var equipmentLinks = new Dictionary<string, EquipmentLinkDefinition>(StringComparer.OrdinalIgnoreCase);
            var templateBorderStyles = new Dictionary<string, BorderStyleDefinition>(StringComparer.OrdinalIgnoreCase);
            var defaultBorderStyle = BorderStyleDefinition.Default;
            
            // A missing declaration element is allowed and yields empty dictionaries with the
            // built-in default border style.
            if (forwardDeclarationElement != null)
            {
                // Equipment Links
                var equipmentLinksElement = forwardDeclarationElement.Element("EquipmentLinks");
                if (equipmentLinksElement != null)
                {
                    // Every child element is treated as a link whatever its name, and each one
                    // must carry an Id attribute.
                    foreach (var equipmentLinkElement in equipmentLinksElement.Elements())
                    {
                        var equipmentLinkId = equipmentLinkElement.Attribute("Id").Value;

                        // Ids compare case-insensitively, so "Pump" and "pump" count as
                        // duplicates.
                        if (equipmentLinks.ContainsKey(equipmentLinkId))
                        {
                            throw new VisualTemplateException(string.Format(Resources.ErrorMessage_DuplicateEquipmentLinkId, equipmentLinkId), equipmentLinkElement, VisualTemplateErrorType.Syntax);
                        }

                        var equipmentLinkDefinition = ParseEquipmentLink(equipmentLinkElement);
                        equipmentLinks[equipmentLinkId] = equipmentLinkDefinition;
                    }
                }

                // Border styles
                var borderStylesElement = forwardDeclarationElement.Element("BorderStyles");
                // Tracks whether a default has been seen yet, since defaultBorderStyle starts out
                // non-null and cannot signal that itself.
                var hasDefaultBorderStyle = false;
                if (borderStylesElement != null)
                {
                    foreach (var borderStyleElement in borderStylesElement.Elements())
                    {
                        var borderStyleId = borderStyleElement.Attribute("Id").Value;

                        if (templateBorderStyles.ContainsKey(borderStyleId))
                        {
                            throw new VisualTemplateException(string.Format(Resources.ErrorMessage_DuplicateBorderStyleId, borderStyleId), borderStyleElement, VisualTemplateErrorType.Syntax);
                        }

                        var borderStyle = ParseBorderStyle(borderStyleElement);
                        templateBorderStyles[borderStyleId] = borderStyle;

                        var isDefault = false;
                        var isDefaultAttribute = borderStyleElement.Attribute("IsDefault");
                        if (isDefaultAttribute != null)
                        {
                            // bool.Parse accepts "true" or "false" in any letter case and throws a
                            // FormatException for anything else.
                            isDefault = bool.Parse(isDefaultAttribute.Value);
                        }

                        // Only the first style marked IsDefault becomes the default; a second one
                        // fails the whole parse instead of being ignored.
                        if (isDefault)
                        {
                            if (!hasDefaultBorderStyle)
                            {
                                defaultBorderStyle = borderStyle;
                                hasDefaultBorderStyle = true;
                            }
                            else
                            {
                                throw new VisualTemplateException(Resources.ErrorMessage_MultipleDefaultBorderStyles, borderStyleElement, VisualTemplateErrorType.Syntax);
                            }
                        }
                    }
                }
            }

            // If the template doesn't define a default border style, use the system-defined one.
            if (defaultBorderStyle == null)
            {
                defaultBorderStyle = BorderStyleDefinition.Default;
            }

            return new AlarmIndicatorForwardDeclarations(equipmentLinks, templateBorderStyles, defaultBorderStyle);
        }

        public static EquipmentLinkDefinition ParseEquipmentLink(XElement equipmentLinkElement)
        {
            // TemplateParameter is read without a null check, so it must be present; the other two
            // attributes are optional.
            var templateParameterName = equipmentLinkElement.Attribute("TemplateParameter").Value;

            var includeEquipmentReference = false;
            var includeEquipmentReferenceAttribute = equipmentLinkElement.Attribute("IncludeEquipmentReference");
            if (includeEquipmentReferenceAttribute != null)
            {
                includeEquipmentReference = bool.Parse(includeEquipmentReferenceAttribute.Value);
            }

            var equipmentLinkHierarchyType = EquipmentHierarchyType.EquipmentOnly;
            var equipmentLinkHierarchyAttribute = equipmentLinkElement.Attribute("Hierarchy");
            if (equipmentLinkHierarchyAttribute != null)
            {
                // This Enum.Parse overload is case-sensitive and also accepts a numeric string; an
                // unknown name throws an ArgumentException.
                equipmentLinkHierarchyType = (EquipmentHierarchyType)Enum.Parse(typeof(EquipmentHierarchyType), equipmentLinkHierarchyAttribute.Value);
            }

            return new EquipmentLinkDefinition(templateParameterName, includeEquipmentReference, equipmentLinkHierarchyType);
        }

        public static BorderStyleDefinition ParseBorderStyle(XElement borderStyleElement)
        {
            // Width is required, while Padding defaults to 1 and IsInside to false; these
            // int.Parse calls use the current culture.
            var borderWidth = int.Parse(borderStyleElement.Attribute("Width").Value);

            var padding = 1;
            var paddingAttribute = borderStyleElement.Attribute("Padding");
            if (paddingAttribute != null)
            {
                padding = int.Parse(paddingAttribute.Value);
            }

            var isInside = false;
            var isInsideAttribute = borderStyleElement.Attribute("IsInside");
            if (isInsideAttribute != null)
            {
                isInside = bool.Parse(isInsideAttribute.Value);
            }

            // Frame colour used when FrameColor is absent.
            var borderColor = 0xBFBFBF;
            var borderColorAttribute = borderStyleElement.Attribute("FrameColor");
            if (borderColorAttribute != null)
            {
                var borderColorValue = borderColorAttribute.Value;
                // The "0x" text is removed wherever it occurs and the rest is read as hex, so
                // "0xFF8000" becomes FF8000, which is 16744448; the value is also accepted without
                // the prefix.
                borderColor = int.Parse(borderColorValue.Replace(HexidecimalPrefix, string.Empty), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            return new BorderStyleDefinition(borderWidth, padding, isInside, borderColor);
        }
    }
}
