namespace Torleren.PelnoVik.ZalvoToXML
{
	[System.Xml.Serialization.XmlRoot(IsNullable = false, Namespace = "http://scada.example/SCADA/Identity/")]
	[System.CodeDom.Compiler.GeneratedCode("xsd", "4.6.1055.0")]
	[System.Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[System.Xml.Serialization.XmlType(Namespace = "http://scada.example/SCADA/Identity/")]
	[System.Diagnostics.DebuggerStepThrough]
	public class IdentityParameters
	{
		private SplashScreen splashScreenField;

		private AboutBox aboutBoxField;

		public SplashScreen SplashScreen
		{
			get
			{
				return splashScreenField;
			}
			set
			{
				splashScreenField = value;
			}
		}

		public AboutBox AboutBox
		{
			get
			{
				return aboutBoxField;
			}
			set
			{
				aboutBoxField = value;
			}
		}
	}
}
