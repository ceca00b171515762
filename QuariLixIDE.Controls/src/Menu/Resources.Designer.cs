//------------------------------------------------------------------------------
// Strongly typed access to Menu/Resources.resx (written in the form ResGen gives).
//------------------------------------------------------------------------------
namespace JaldeMex.ValraRio.Controls.Menu {
    using System;

    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("JaldeMex.ValraRio.Controls.Menu.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Home_Label {
            get { return ResourceManager.GetString("Home_Label", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuReadError_Message {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuReadError_Message", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuSelectPageDialog {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuSelectPageDialog", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneErrorMessage_PageUnavailable {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneErrorMessage_PageUnavailable", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_BranchSelected {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_BranchSelected", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnassigned {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnassigned", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnavailable {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnavailable", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_SelectSingleItem {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_SelectSingleItem", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu", resourceCulture); }
        }

        public static string IndustrialGraphicsMenu_NewBranchName {
            get { return ResourceManager.GetString("IndustrialGraphicsMenu_NewBranchName", resourceCulture); }
        }

        public static string IndustrialGraphicsMenu_NewItemName {
            get { return ResourceManager.GetString("IndustrialGraphicsMenu_NewItemName", resourceCulture); }
        }

        public static string resx {
            get { return ResourceManager.GetString("resx", resourceCulture); }
        }
    }
}
