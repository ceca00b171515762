namespace Torleren.PelnoVik.ZalvoToXML
{
	[System.Xml.Serialization.XmlType(Namespace = "http://scada.example/SCADA/Identity/")]
	[System.CodeDom.Compiler.GeneratedCode("xsd", "4.6.1055.0")]
	[System.Serializable]
	[System.Diagnostics.DebuggerStepThrough]
	[System.ComponentModel.DesignerCategory("code")]
	public class Copyright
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
