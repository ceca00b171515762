namespace JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>The outcome of one request to the editor's library API.</summary>
    public enum CtLibraryInfoError
    {
        Success,
        ItemNotFound,
        LibraryNotFound,
        ProjectNotFound,
        Failed
    }

    /// <summary>Where the editor draws an alarm indicator's flag around the item's border.</summary>
    public enum AlarmIndicatorFlagLocation
    {
        TOP_LEFT,
        TOP_CENTRE,
        TOP_RIGHT,
        MIDDLE_LEFT,
        MIDDLE_RIGHT,
        BOTTOM_LEFT,
        BOTTOM_CENTRE,
        BOTTOM_RIGHT
    }

    /// <summary>Asks the editor for the version of a library item; it fills Version and Error.</summary>
    public sealed class CtLibraryItemVersionRequest
    {
        public CtLibraryItemVersionRequest(ICtLibraryItemReference itemReference)
        {
            this.ItemReference = itemReference;
            this.Error = CtLibraryInfoError.Success;
        }

        public ICtLibraryItemReference ItemReference { get; private set; }

        public Guid Version { get; set; }

        public CtLibraryInfoError Error { get; set; }
    }

    /// <summary>Asks the editor for the parameter names of a genie or symbol; it fills the definition's Parameters and Error.</summary>
    public sealed class GetContentParametersRequest
    {
        public GetContentParametersRequest(ContentDefinition contentDefinition)
        {
            this.ContentDefinition = contentDefinition;
            this.Error = CtLibraryInfoError.Success;
        }

        public ContentDefinition ContentDefinition { get; private set; }

        public CtLibraryInfoError Error { get; set; }
    }

    /// <summary>Asks the editor for the size (pixels) of a placed content item; it fills Size and Error.</summary>
    public sealed class ContentSizeRequest
    {
        public enum ErrorCode
        {
            SUCCESS,
            ITEM_NOT_FOUND,
            FAILED
        }

        public IContent Content { get; set; }

        public Size Size { get; set; }

        public ErrorCode Error { get; set; }
    }

    /// <summary>Asks the editor for the sizes of its alarm indicator flags.</summary>
    public sealed class AlarmIndicatorFlagSizesRequest
    {
        public IReadOnlyCollection<Size> FlagSizes { get; set; } = new Size[0];

        public CtLibraryInfoError Error { get; set; }
    }

    /// <summary>Asks the editor how far an alarm indicator border and flag stretch an item's extent, top-left and bottom-right.</summary>
    public sealed class AlarmIndicatorExtentExpansionRequest
    {
        public AlarmIndicatorExtentExpansionRequest(Size itemSize, bool isOutside, int width, int padding, bool hasFlag, AlarmIndicatorFlagLocation flagLocation)
        {
            this.ItemSize = itemSize;
            this.IsOutside = isOutside;
            this.Width = width;
            this.Padding = padding;
            this.HasFlag = hasFlag;
            this.FlagLocation = flagLocation;
        }

        public Size ItemSize { get; private set; }

        public bool IsOutside { get; private set; }

        public int Width { get; private set; }

        public int Padding { get; private set; }

        public bool HasFlag { get; private set; }

        public AlarmIndicatorFlagLocation FlagLocation { get; private set; }

        public Size TlhsExpansion { get; set; }

        public Size BrhsExpansion { get; set; }

        public CtLibraryInfoError Error { get; set; }
    }
}
