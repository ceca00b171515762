namespace Torleren.PelnoVik.ZalvoToXML
{
	// Copyright is the one element type of the schema that SplashScreen does not hold, so it is this element's child.
	[System.CodeDom.Compiler.GeneratedCode("xsd", "4.6.1055.0")]
	[System.Xml.Serialization.XmlType(Namespace = "http://scada.example/SCADA/Identity/")]
	[System.Serializable]
	[System.Diagnostics.DebuggerStepThrough]
	[System.ComponentModel.DesignerCategory("code")]
	public class AboutBox
	{
		private Copyright copyrightField;

		public Copyright Copyright
		{
			get
			{
				return copyrightField;
			}
			set
			{
				copyrightField = value;
			}
		}
	}
}
