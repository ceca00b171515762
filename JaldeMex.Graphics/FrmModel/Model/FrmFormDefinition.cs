using System.Collections.Generic;

namespace JaldeMex.FrmModel.Model
{
    public enum IndexModes
    {
        /// <summary>The form says NOINDEX: its table gets no .ndx index.</summary>
        NoIndex,

        /// <summary>The form's table is indexed on its key field.</summary>
        Index,

        /// <summary>A table that is not kept in a dbf (built in code).</summary>
        NotIndexed,
    }

    /// <summary>One FORM of a form file: the table it edits and its fields.</summary>
    public class FrmFormDefinition
    {
        public string MenuName { get; set; }

        public string TitleName { get; set; }

        /// <summary>The dbf name, without extension.</summary>
        public string DatabaseFileName { get; set; }

        public string ProjectColumnDisplayName { get; set; }

        public IndexModes IndexMode { get; set; }

        public IList<string> KeyFields { get; set; } = new List<string>();

        public IList<FrmFieldDefinition> Fields { get; set; } = new List<FrmFieldDefinition>();
    }

    /// <summary>One field line of a form, with the label its layouts give it.</summary>
    public class FrmFieldDefinition
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public int MaxLength { get; set; }

        public bool Readonly { get; set; }

        /// <summary>Shown in the NORMAL layout.</summary>
        public bool IsBasic { get; set; }

        /// <summary>In neither the NORMAL nor the EXTENDED layout.</summary>
        public bool IsHidden { get; set; }

        /// <summary>The forms (menu names) whose values the field offers.</summary>
        public IEnumerable<string> LinkedSources { get; set; } = new List<string>();

        public string LinkedField { get; set; } = string.Empty;

        public string LinkedFilter { get; set; } = string.Empty;
    }
}
