namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Xml.Schema;

	/// <summary>
	/// Schemas for composition template visual template xml file.
	/// </summary>
	internal static class VisualTemplateSchemaSet
	{
		private const string SchemaFileName = "CompositionTemplate.xsd";
		/// <summary>
		/// Thread-safe lazy creation: the schema file is read once, on first use.
		/// </summary>
		private static readonly Lazy<XmlSchemaSet> instance = new Lazy<XmlSchemaSet>(Create, true);

		/// <summary>
		/// Gets an instance of XmlSchemaSet.
		/// </summary>
		public static XmlSchemaSet Instance
		{
			get { return instance.Value; }
		}

		/// <summary>
		/// Use Lazy instead.
		/// </summary>
		public static XmlSchemaSet Create()
		{
			XmlSchemaSet schemas = new XmlSchemaSet();
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The schema must sit next to the executing assembly; schemas.Add throws if it cannot
			// be read.
			string schemaPath = Path.Combine(Path.GetDirectoryName(assembly.Location), SchemaFileName);
			schemas.Add(null, schemaPath);
			return schemas;
		}
	}
}
