namespace Torleren.PelnoVik.ZalvoToXML
{
	[System.CodeDom.Compiler.GeneratedCode("xsd", "4.6.1055.0")]
	[System.Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[System.Xml.Serialization.XmlType(Namespace = "http://scada.example/SCADA/Identity/")]
	[System.Diagnostics.DebuggerStepThrough]
	public class SplashScreen
	{
		private Icon iconField;

		private Slogan sloganField;

		private Icon brandLabelLogoField;

		private BrandName brandNameField;

		private Version versionField;

		private string backgroundColorField;

		private string textColorField;

		private string titleColorField;

		public Icon Icon
		{
			get
			{
				return iconField;
			}
			set
			{
				iconField = value;
			}
		}

		public Slogan Slogan
		{
			get
			{
				return sloganField;
			}
			set
			{
				sloganField = value;
			}
		}

		public Icon BrandLabelLogo
		{
			get
			{
				return brandLabelLogoField;
			}
			set
			{
				brandLabelLogoField = value;
			}
		}

		public BrandName BrandName
		{
			get
			{
				return brandNameField;
			}
			set
			{
				brandNameField = value;
			}
		}

		public Version Version
		{
			get
			{
				return versionField;
			}
			set
			{
				versionField = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute]
		public string backgroundColor
		{
			get
			{
				return backgroundColorField;
			}
			set
			{
				backgroundColorField = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute]
		public string textColor
		{
			get
			{
				return textColorField;
			}
			set
			{
				textColorField = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute]
		public string titleColor
		{
			get
			{
				return titleColorField;
			}
			set
			{
				titleColorField = value;
			}
		}
	}
}
