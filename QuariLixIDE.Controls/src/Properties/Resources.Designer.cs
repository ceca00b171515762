//------------------------------------------------------------------------------
// Strongly typed access to Properties/Resources.resx (written in the form ResGen gives).
//------------------------------------------------------------------------------
namespace JaldeMex.ValraRio.Controls.Properties {
    using System;

    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("JaldeMex.ValraRio.Controls.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string IndustrialGraphicInvalidNameError_InvalidCharacters {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_InvalidCharacters", resourceCulture); }
        }

        public static string IndustrialGraphicInvalidNameError_InvalidLeadingCharacter {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_InvalidLeadingCharacter", resourceCulture); }
        }

        public static string IndustrialGraphicInvalidNameError_MatchesReservedWord {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_MatchesReservedWord", resourceCulture); }
        }

        public static string InvalidNameError_ContainsNoLetter {
            get { return ResourceManager.GetString("InvalidNameError_ContainsNoLetter", resourceCulture); }
        }

        public static string InvalidNameError_Empty {
            get { return ResourceManager.GetString("InvalidNameError_Empty", resourceCulture); }
        }

        public static string InvalidNameError_MatchesReservedWord {
            get { return ResourceManager.GetString("InvalidNameError_MatchesReservedWord", resourceCulture); }
        }

        public static string InvalidNameError_NotUnique {
            get { return ResourceManager.GetString("InvalidNameError_NotUnique", resourceCulture); }
        }

        public static string InvalidNameError_TooLong {
            get { return ResourceManager.GetString("InvalidNameError_TooLong", resourceCulture); }
        }

        public static string ReservedWords {
            get { return ResourceManager.GetString("ReservedWords", resourceCulture); }
        }
    }
}
