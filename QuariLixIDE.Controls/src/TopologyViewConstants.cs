namespace JaldeMex.ValraRio.Controls
{
    using System.Windows;

    /// <summary>
    /// Provides constants which are useful and related to the Topology view.
    /// </summary>
    public static class TopologyViewConstants
    {
        /// <summary>
        /// Defines the Id of the command associated with adding a new computer to the topology.
        /// </summary>
        public const string AddComputerCommandId = "Topology.AddNewComputer";

        /// <summary>
        /// Provides constants which are useful and related to the Summary View of Topology view.
        /// </summary>
        public static class SummaryView
        {
            /// <summary>
            /// Defines the values for the different levels of items shown in the Summary View.
            /// </summary>
            public enum ItemLevel
            {
                /// <summary>
                /// Defines the top most level in the Summary View.
                /// </summary>
#pragma warning disable SA1201
                TopLevel,

                /// <summary>
                /// Defines the middle level following the <see cref="TopLevel"/> in the Summary View.
                /// </summary>
                MiddleLevel,

                /// <summary>
                /// Defines the bottom most level following the <see cref="MiddleLevel"/> in the Summary View.
                /// </summary>
                BottomLevel,
#pragma warning restore SA1201
            }

            /// <summary>
            /// Provides the Settings for the top level item displayed in the Summary View.
            /// </summary>
            public static class TopLevel
            {
                /// <summary>
                /// Defines the border height to be used around the top level item.
                /// </summary>
                public const double BorderSize = 25;

                /// <summary>
                /// Defines the size of the text to be shown on the top level item.
                /// </summary>
                public const double FontSize = 18;

                /// <summary>
                /// Defines the column width of the top level item. This represents the width of the node minus spacing between levels.
                /// </summary>
                public static readonly GridLength ColumnWidth = new GridLength(value: 1, type: GridUnitType.Auto);
            }

            /// <summary>
            /// Provides the settings for middle level item being displayed in the Summary View of Topology view.
            /// </summary>
            public static class MiddleLevel
            {
                /// <summary>
                /// Defines the border size around the middle level item.
                /// </summary>
                public const double BorderSize = 25;

                /// <summary>
                /// Defines the font size used within the middle level item.
                /// </summary>
                public const double FontSize = 18;

                /// <summary>
                /// Defines the column width of the middle level item. This represents the width of the node minus spacing between levels.
                /// </summary>
                public static readonly GridLength ColumnWidth = new GridLength(value: 1, type: GridUnitType.Star);
            }

            /// <summary>
            /// Provides the settings for the bottom most item in Topology's Summary View.
            /// </summary>
            public static class BottomLevel
            {
                /// <summary>
                /// Defines the border size to be used around the item.
                /// </summary>
                public const double BorderSize = 16;

                /// <summary>
                /// Defines the font size to be used within the item.
                /// </summary>
                public const double FontSize = 16;

                /// <summary>
                /// Defines the column width of the bottom level item. This represents the width of the node minus spacing between levels.
                /// </summary>
                public static readonly GridLength ColumnWidth = new GridLength(value: 1, type: GridUnitType.Star);
            }
        }
    }
}
