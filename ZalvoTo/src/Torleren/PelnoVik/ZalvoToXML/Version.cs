namespace Torleren.PelnoVik.ZalvoToXML
{
	[System.CodeDom.Compiler.GeneratedCode("xsd", "4.6.1055.0")]
	[System.Xml.Serialization.XmlType(Namespace = "http://scada.example/SCADA/Identity/")]
	[System.Serializable]
	[System.Diagnostics.DebuggerStepThrough]
	[System.ComponentModel.DesignerCategory("code")]
	public class Version
	{
		private string valueField;

		[System.Xml.Serialization.XmlAttribute]
		public string value
		{
			get
			{
				return valueField;
			}
			set
			{
				valueField = value;
			}
		}
	}
}
