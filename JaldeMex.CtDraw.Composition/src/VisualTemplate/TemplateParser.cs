/*
 * Turns a visual template XML document into an IVisualTemplate. Parse first validates a reloaded
 * copy of the document against the shared schema set. It then reads the root attributes,
 * parameters, global conditions, parameter dependencies, content items and alarm indicator forward
 * declarations from the original document. Global conditions are parsed before dependencies
 * because dependency conditions receive them, and dependencies are attached to parameters only
 * once both exist. Content items are checked against the library info. Compositions stay unparsed
 * and go to a composition builder with everything else. The TryPeek methods read only the Guid or
 * Name root attribute, without validation.
 */
namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using System.Xml.Linq;
	using System.Xml.Schema;
	using JaldeMex.CtDraw.Composition.Model;
	using JaldeMex.CtDraw.Composition.VisualTemplateExtension;
	using CtLibraryInfoRequests = JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;
	using CGLogicAPIErrorType = JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests.CtLibraryInfoError;
	using JaldeMex.Common.RequestQueue;

	/// <summary>
	/// Provides methods to parse composition templates.
	/// </summary>
	public static class TemplateParser
	{
		/// <summary>
		/// Resolved once when this class is initialized and reused by every Parse call for
		/// validation.
		/// </summary>
		private static readonly XmlSchemaSet schemas = VisualTemplateSchemaSet.Instance;

		/// <summary>
		/// One foreground queue, named for visual template layout, obtained at class initialization
		/// and handed to every composition builder this parser creates.
		/// </summary>
		private static readonly IRequestQueue presentationRequestQueue = RequestQueueManager.Instance.GetForegroundRequestQueue("Visual Template Layout");

		/// <summary>
		/// Retrieve template identifier from the template document, without performing full parsing.
		/// </summary>
		/// <param name="templateDocument">The visual template document. The document should be well-formed. Otherwise, exception may be thrown.</param>
		/// <param name="id">The parsed yet unvalidated template identifier.</param>
		/// <returns>True if successful. False otherwise.</returns>
		public static bool TryPeekTemplateId(XDocument templateDocument, out Guid id)
		{
			// Set before any check, so id is Guid.Empty on every false path, including a null
			// document or a missing root.
			id = Guid.Empty;
			if (templateDocument == null || templateDocument.Root == null)
			{
				return false;
			}

			XAttribute attribute = templateDocument.Root.Attribute("Guid");
			if (attribute == null)
			{
				return false;
			}

			// A present but malformed value such as "abc" makes TryParse return false, and id
			// stays Guid.Empty.
			return Guid.TryParse(attribute.Value, out id);
		}

		/// <summary>
		/// Retrieve template name from the template document, without performing full parsing.
		/// </summary>
		/// <param name="templateDocument">The visual template document. The document should be well-formed. Otherwise, exception may be thrown.</param>
		/// <param name="name">The parsed template name.</param>
		/// <returns>True if successful. False otherwise.</returns>
		public static bool TryPeekTemplateName(XDocument templateDocument, out string name)
		{
			// Set first, so name is the empty string whenever false is returned.
			name = string.Empty;
			if (templateDocument == null || templateDocument.Root == null)
			{
				return false;
			}

			XAttribute attribute = templateDocument.Root.Attribute("Name");
			if (attribute == null)
			{
				return false;
			}

			// A present attribute with an empty value still counts as success and yields an empty
			// name.
			name = attribute.Value;
			return true;
		}

		/// <summary>
		/// Parse visual template.
		/// </summary>
		/// <param name="templateDocument">The visual template document. The document should be well-formed. Otherwise, exception may be thrown.</param>
		/// <param name="ctLibraryInfo">The cicode system that contains all the information of the library items referenced by visual template.</param>
		/// <exception cref="VisualTemplateException">Thrown when parse visual template failed due to syntax or semantic error.</exception>
		/// <returns>The visual template.</returns>
		public static IVisualTemplate Parse(XDocument templateDocument, ICtLibraryInfo ctLibraryInfo)
		{
			// Validate template against schema
			using (XmlReader reader = templateDocument.CreateReader())
			{
				// Loading through the reader builds a separate tree with line info. The
				// upper-casing below therefore changes only the copy being validated;
				// templateDocument keeps its original casing.
				XDocument xDocument = XDocument.Load(reader, LoadOptions.SetLineInfo);
				// Every element carrying an AnimationName attribute is collected. For example, a
				// value of "pump" is validated as "PUMP".
				IEnumerable<XAttribute> animationNameAttributes = from x in xDocument.Descendants() where x.Attribute("AnimationName") != null select x.Attribute("AnimationName");
				foreach (var animationName in animationNameAttributes)
				{
					animationName.Value = animationName.Value.ToUpper();
				}
				// Each issue the validator reports goes to OnEncounterValidationError, which
				// throws, so validation stops at the first one.
				xDocument.Validate(schemas, OnEncounterValidationError);
			}

			// check namespace is not over provided
			XNamespace xNamespace = templateDocument.Root.GetDefaultNamespace();
			// Only a root with no default namespace passes; any xmlns on the root is reported as a
			// syntax error.
			if (xNamespace.NamespaceName.Length != 0)
			{
				throw new VisualTemplateException(Resources.ErrorMessage_IncorrectNamespace, templateDocument.Root, VisualTemplateErrorType.Syntax);
			}

			// basic template information
			string name = templateDocument.Root.Attribute("Name").Value;
			string thumbnail = templateDocument.Root.Attribute("Thumbnail").Value;
			// Guid.Parse throws FormatException on a malformed value, unlike the tolerant
			// TryPeekTemplateId.
			Guid id = Guid.Parse(templateDocument.Root.Attribute("Guid").Value);

			// parse parameters
			XElement parametersElement = templateDocument.Root.Element("Parameters");
			// The returned dictionary ignores case in names, and later lookups by parameter name
			// rely on that.
			Dictionary<string, ParameterDefinition> parameters = ParseParameters(parametersElement);
			XElement globalConditionsElement = templateDocument.Root.Element("GlobalConditions");
			// An absent GlobalConditions element yields an empty dictionary rather than null.
			IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> globalConditions = ParseGlobalConditions(globalConditionsElement, parameters);
			// Every Parameter element gets an entry here, with an always-true predicate when it
			// has no Dependency. Both passes walk the same Parameter elements, so the lookup below
			// finds each name.
			IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> dependencies = ParseParameterDependencies(parametersElement, globalConditions, parameters);
			foreach (ParameterDefinition parameter in parameters.Values)
			{
				parameter.Dependency = dependencies[parameter.Name];
			}

			// parse items and compositions
			IReadOnlyDictionary<int, ContentDefinition> contentItems = ParseContentItems(templateDocument.Root.Element("ContentItems"), ctLibraryInfo);
			XElement compositionsElement = templateDocument.Root.Element("Compositions");

			XElement alarmIndicatorsElement = templateDocument.Root.Element("AlarmIndicators");
			AlarmIndicatorForwardDeclarations alarmIndicators = AlarmIndicatorConfigurationParser.ParseAlarmIndicatorForwardDeclarations(alarmIndicatorsElement);

			// The template receives only the content definitions, while the builder also gets the
			// id-keyed map together with the conditions, parameters and alarm indicator
			// declarations.
			return new VisualTemplate(name, thumbnail, id, parameters, contentItems.Values, templateDocument, CreateCompositionBuilder(compositionsElement, globalConditions, parameters, alarmIndicators, contentItems, ctLibraryInfo));
		}

		// The WPF layout is built apart, so that the checks above also run where there is no WPF (Mono).
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static ICompositionBuilder CreateCompositionBuilder(XElement compositionsElement, IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> globalConditions, IReadOnlyDictionary<string, ParameterDefinition> parameters, AlarmIndicatorForwardDeclarations alarmIndicators, IReadOnlyDictionary<int, ContentDefinition> contentItems, ICtLibraryInfo ctLibraryInfo)
		{
			// The same static presentation queue is passed to each builder.
			return new CompositionBuilder(compositionsElement, globalConditions, parameters, alarmIndicators, contentItems, ctLibraryInfo, presentationRequestQueue);
		}

		private static void OnEncounterValidationError(object sender, ValidationEventArgs args)
		{
			// Wraps the schema exception, so a validation issue surfaces as a
			// VisualTemplateException like the other parse failures.
			throw new VisualTemplateException(args.Exception);
		}

		private static Dictionary<string, ParameterDefinition> ParseParameters(XElement parametersElement)
		{
			// Names compare without regard to case, so "Speed" and "SPEED" are treated as
			// duplicates, and the check below throws on the second.
			Dictionary<string, ParameterDefinition> parameters = new Dictionary<string, ParameterDefinition>(StringComparer.OrdinalIgnoreCase);

			foreach (XElement parameterElement in parametersElement.Elements("Parameter"))
			{
				// basic information
				ParameterDefinition parameterDefinition = new ParameterDefinition();
				parameterDefinition.Name = parameterElement.Attribute("Name").Value;
				if (parameters.ContainsKey(parameterDefinition.Name))
				{
					throw new VisualTemplateException(string.Format(Resources.ErrorMessage_DuplicateParameterName, parameterDefinition.Name), parameterElement, VisualTemplateErrorType.Syntax);
				}

				parameterDefinition.Label = parameterElement.Attribute("Label").Value;
				// Enum.Parse matches the attribute text against ParameterType names and throws
				// ArgumentException on an unknown name.
				ParameterType paramType = (ParameterType)Enum.Parse(typeof(ParameterType), parameterElement.Attribute("Type").Value);

				// A ParameterType outside these three cases leaves Type as ParameterDefinition set
				// it.
				switch (paramType)
				{
					case ParameterType.String:
						parameterDefinition.Type = typeof(string);
						break;
					case ParameterType.Bool:
						parameterDefinition.Type = typeof(bool);
						break;
					case ParameterType.Int:
						parameterDefinition.Type = typeof(int);
						break;
				}

				XAttribute minLengthAttribute = parameterElement.Attribute("MinLength");
				// Absent bounds fall back to the widest range: length 0 to int.MaxValue, and value
				// int.MinValue to int.MaxValue. int.Parse throws on non-numeric text.
				parameterDefinition.MinLength = minLengthAttribute == null ? 0 : int.Parse(minLengthAttribute.Value);
				XAttribute maxLengthAttribute = parameterElement.Attribute("MaxLength");
				parameterDefinition.MaxLength = maxLengthAttribute == null ? int.MaxValue : int.Parse(maxLengthAttribute.Value);
				XAttribute minValueAttribute = parameterElement.Attribute("MinValue");
				parameterDefinition.MinValue = minValueAttribute == null ? int.MinValue : int.Parse(minValueAttribute.Value);
				XAttribute maxValueAttribute = parameterElement.Attribute("MaxValue");
				parameterDefinition.MaxValue = maxValueAttribute == null ? int.MaxValue : int.Parse(maxValueAttribute.Value);

				XAttribute defaultValueAttribute = parameterElement.Attribute("DefaultValue");
				if (defaultValueAttribute == null)
				{
					// Without a DefaultValue attribute, the type's default from TypedValueHandler
					// is used.
					parameterDefinition.DefaultValue = TypedValueHandler.GetDefault(parameterDefinition.Type);
				}
				else
				{
					object defaultValue;
					// A default that TryParseValue rejects for the declared type fails the whole
					// parse as a syntax error naming the parameter.
					if (TypedValueHandler.TryParseValue(parameterDefinition.Type, defaultValueAttribute.Value, out defaultValue))
					{
						parameterDefinition.DefaultValue = defaultValue;
					}
					else
					{
						throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidDefaultValue, parameterDefinition.Name), parameterElement, VisualTemplateErrorType.Syntax);
					}
				}

				XAttribute namingRules = parameterElement.Attribute("NamingRules");
				// When NamingRules is present, the rule is found by an ordinal, case-sensitive
				// comparison with each rule's Name.
				parameterDefinition.NamingRules = namingRules == null ? NamingRule.NoRule : NamingRule.NamingRules.FirstOrDefault(n => n.Name == namingRules.Value);
				XAttribute description = parameterElement.Attribute("Description");
				parameterDefinition.Description = description == null ? string.Empty : description.Value;

				// standard values
				parameterDefinition.StandardValues = new List<object>();
				XElement valuesElement = parameterElement.Element("Values");
				if (valuesElement != null)
				{
					foreach (XElement valueElement in valuesElement.Elements())
					{
						// Value elements without a Label are skipped. The Label text itself is
						// parsed as a standard value of the parameter's type.
						XAttribute labelAttribute = valueElement.Attribute("Label");
						if (labelAttribute != null)
						{
							object standardValue;
							if (!TypedValueHandler.TryParseValue(parameterDefinition.Type, labelAttribute.Value, out standardValue))
							{
								throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidValueType, TypedValueHandler.GetDisplayName(parameterDefinition.Type)), valueElement, VisualTemplateErrorType.Syntax);
							}

							parameterDefinition.StandardValues.Add(standardValue);
						}
					}
				}

				// Stored under its name; a duplicate has already thrown above.
				parameters[parameterDefinition.Name] = parameterDefinition;
			}

			return parameters;
		}

		private static IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> ParseParameterDependencies(XElement parametersElement, IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> globalConditions, IReadOnlyDictionary<string, ParameterDefinition> parameters)
		{
			// Case-insensitive like the parameters dictionary, so each parameter's name finds its
			// own entry.
			Dictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> dependencies = new Dictionary<string, Func<IReadOnlyDictionary<string, object>, bool>>(StringComparer.OrdinalIgnoreCase);
			foreach (XElement parameterElement in parametersElement.Elements("Parameter"))
			{
				string name = parameterElement.Attribute("Name").Value;

				XElement dependencyElement = parameterElement.Element("Dependency");
				if (dependencyElement != null)
				{
					// Only the first child of Dependency is read as the condition, and First
					// throws InvalidOperationException if Dependency has no children.
					XElement conditionCollectionElement = dependencyElement.Elements().First();
					dependencies[name] = ConditionElementParser.ParseCondition(conditionCollectionElement, globalConditions, parameters);
				}
				else
				{
					// A parameter without a Dependency is always enabled, whatever the inputs.
					dependencies[name] = (parameterInputs) =>
					{
						return true;
					};
				}
			}

			return dependencies;
		}

		private static IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> ParseGlobalConditions(XElement globalConditionsElement, IReadOnlyDictionary<string, ParameterDefinition> parameters)
		{
			// Ids compare without regard to case. An absent element returns this dictionary empty.
			var globalConditions = new Dictionary<string, Func<IReadOnlyDictionary<string, object>, bool>>(StringComparer.OrdinalIgnoreCase);
			if (globalConditionsElement != null)
			{
				foreach (XElement globalConditionElement in globalConditionsElement.Elements())
				{
					string conditionId = globalConditionElement.Attribute("Id").Value;
					// For example, "Running" and "running" collide, and the second is rejected as
					// a duplicate.
					if (globalConditions.ContainsKey(conditionId))
					{
						throw new VisualTemplateException(string.Format(Resources.ErrorMessage_DuplicateGlobalConditionId, conditionId), globalConditionElement, VisualTemplateErrorType.Syntax);
					}

					XElement conditionCollectionElement = globalConditionElement.Elements().First();
					// The dictionary is passed while it is still being filled, so at this point it
					// holds only the conditions declared earlier in the element.
					var condition = ConditionElementParser.ParseCondition(conditionCollectionElement, globalConditions, parameters);
					globalConditions[conditionId] = condition;
				}
			}

			return globalConditions;
		}

		private static IReadOnlyDictionary<int, ContentDefinition> ParseContentItems(XElement contentItemsElement, ICtLibraryInfo libInfo)
		{
			Dictionary<int, ContentDefinition> contentItems = new Dictionary<int, ContentDefinition>();
			// Links each definition back to its XML element, so a library failure can point at the
			// element of the first failing item.
			var itemXElementMap = new Dictionary<ICtLibraryItemReference, XElement>();
			foreach (XElement contentItemElement in contentItemsElement.Elements())
			{
				// Ids are integers; int.Parse throws on non-numeric text, and a repeated id is
				// rejected below.
				int id = int.Parse(contentItemElement.Attribute("Id").Value);
				if (contentItems.ContainsKey(id))
				{
					throw new VisualTemplateException(string.Format(Resources.ErrorMessage_DuplicateItemId, id), contentItemElement, VisualTemplateErrorType.Syntax);
				}

				ContentType type = (ContentType)Enum.Parse(typeof(ContentType), contentItemElement.Attribute("Type").Value);
				string project = contentItemElement.Attribute("Project").Value;
				string library = contentItemElement.Attribute("Library").Value;
				string item = contentItemElement.Attribute("Item").Value;
				// Stays None when the Anchor attribute is absent.
				var anchor = AnchorPosition.None;
				var anchorAttribute = contentItemElement.Attribute("Anchor");
				if (anchorAttribute != null)
				{
					anchor = (AnchorPosition)Enum.Parse(typeof(AnchorPosition), contentItemElement.Attribute("Anchor").Value);
				}

				ContentDefinition itemReference = new ContentDefinition(id, type, project, library, item, anchor);
				contentItems[id] = itemReference;
				itemXElementMap[itemReference] = contentItemElement;
			}

			// One version request and one content parameter request are built for each item, both
			// from the same definitions, before either library call is made.
			var itemRequestList = (from itemReference in contentItems.Values
									select new CtLibraryInfoRequests.CtLibraryItemVersionRequest(itemReference)).ToList();
			var requestContentParameterList = (from itemReference in contentItems.Values
												select new CtLibraryInfoRequests.GetContentParametersRequest(itemReference)).ToList();
			// On failure, every request not reporting Success is listed as Project.Library.Item,
			// joined by ", ". For example, "P.L.A, P.L.B". The exception points at the XML element
			// of the first item in that list.
			if (!libInfo.TryGetContentVersions(itemRequestList))
			{
				var requests = (from req in itemRequestList
								where req.Error != CGLogicAPIErrorType.Success
								select req).ToList();
				string missingItems = string.Join(", ", (from req in requests
														 select req.ItemReference.Project + "." + req.ItemReference.Library + "." + req.ItemReference.Item));
				throw new VisualTemplateException(string.Format(Resources.ErrorMessage_FailedToReadContentItemSize, missingItems, "\n"), itemXElementMap[requests[0].ItemReference], VisualTemplateErrorType.InvalidLibraryItem);
			}
			// Reached only when all version requests succeed. The cast holds because each request
			// was built from a ContentDefinition in contentItems.
			foreach (CtLibraryInfoRequests.CtLibraryItemVersionRequest request in itemRequestList)
			{
				((ContentDefinition)request.ItemReference).Version = request.Version;
			}

			// Parameter requests fail in the same way, with the same message resource and the
			// element of the first failing item.
			if (!libInfo.TryGetContentParameters(requestContentParameterList))
			{
				var requests = (from req in requestContentParameterList
								where req.Error != CGLogicAPIErrorType.Success
								select req).ToList();
				string missingItems = string.Join(", ", (from req in requests
														 select req.ContentDefinition.Project + "." + req.ContentDefinition.Library + "." + req.ContentDefinition.Item));
				throw new VisualTemplateException(string.Format(Resources.ErrorMessage_FailedToReadContentItemSize, missingItems, "\n"), itemXElementMap[requests[0].ContentDefinition], VisualTemplateErrorType.InvalidLibraryItem);
			}

			// Keyed by item id, with each definition's Version already filled in.
			return contentItems;
		}
	}
}
