/*
 * Turns the text of one form block into a FrmFormDefinition. GetFormDefinition drops blank lines
 * and lines starting with '!', then reads the first remaining line as the header through
 * HeaderRegex. It walks the other lines with a section state: lines before any layout keyword are
 * field lines, and lines under NORMAL or EXTENDED are layouts handed to ParseLayout. Labels are
 * applied to fields already collected, and the IsBasic and IsHidden flags and the default key are
 * set only after all lines are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.FrmModel.Model;

namespace JaldeMex.FrmModel.Parser
{
    /// <summary>
    /// Parses one form block:
    /// <code>
    /// FORM "Menu", "Title", "dbfname", INDEX "KEYFIELD";     (or NOINDEX; the title is optional)
    /// 1: "NAME", 32, ANY;                                     (number, name, width, mode)
    /// 2: "TYPE", 16, ANY, "Other Menu", "FIELD", "filter";   (values offered from another form)
    /// NORMAL                                                  (layout: labels of the basic fields)
    /// "{Name}{1}{Type}{2}"
    /// EXTENDED                                                (layout: labels of the other shown fields)
    /// PRINT
    /// </code>
    /// A field in neither layout is hidden; mode READONLY makes it read-only. An indexed form with no key
    /// list is keyed on its first field.
    /// </summary>
    public class FrmParser
    {
        /// <summary>
        /// For FORM "Pumps", "pumps", INDEX "NAME","TYPE"; the optional title cannot match, because
        /// INDEX is unquoted. So menu is Pumps, file is pumps, mode is INDEX, and keys hold both
        /// quoted names. Mode accepts any word ending in INDEX.
        /// </summary>
        private static readonly Regex HeaderRegex = new Regex(
            "^\\s*FORM\\s+\"(?<menu>[^\"]*)\",\\s*(\"(?<title>[^\"]*)\",\\s*)?\"(?<file>[^\"]*)\",\\s*(?<mode>\\w*INDEX)(?<keys>(\\s*,?\\s*\"[^\"]*\")*)\\s*;",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Names allow only letters, digits and underscore. The linked form and field come as a
        /// pair, and a filter may only follow them.
        /// </summary>
        private static readonly Regex FieldRegex = new Regex(
            "^\\s*(?<no>\\d+):\\s*\"(?<name>\\w*)\",\\s*(?<width>\\d+),\\s*(?<mode>\\w*)(,\\s*\"(?<form>[^\"]*)\",\\s*\"(?<field>[^\"]*)\"(,\\s*\"(?<filter>[^\"]*)\")?)?\\s*;",
            RegexOptions.IgnoreCase);

        private readonly string block;

        public FrmParser(string block)
        {
            ThrowHelper.ThrowIfArgumentNull(block, nameof(block));
            this.block = block;
        }

        public FrmFormDefinition GetFormDefinition()
        {
            // Lines are trimmed before the '!' test, so indented comment lines are dropped too.
            var lines = this.block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("!", StringComparison.Ordinal)).ToList();
            Match header = lines.Count > 0 ? HeaderRegex.Match(lines[0]) : Match.Empty;
            if (!header.Success)
            {
                // A block that is empty, or whose first kept line is not a header, is rejected.
                throw new InvalidDataException("Not a FORM header: " + (lines.Count > 0 ? lines[0] : string.Empty));
            }

            // Without a title the menu name stands in. NOINDEX gives NoIndex and any other INDEX
            // word gives Index, so NotIndexed never comes from this parser.
            var form = new FrmFormDefinition
            {
                MenuName = header.Groups["menu"].Value,
                TitleName = header.Groups["title"].Success ? header.Groups["title"].Value : header.Groups["menu"].Value,
                DatabaseFileName = header.Groups["file"].Value,
                ProjectColumnDisplayName = "Project",
                IndexMode = header.Groups["mode"].Value.Equals("NOINDEX", StringComparison.OrdinalIgnoreCase) ? IndexModes.NoIndex : IndexModes.Index,
                KeyFields = Regex.Matches(header.Groups["keys"].Value, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList(),
            };

            var fields = new List<FrmFieldDefinition>();
            var normal = new HashSet<int>();
            var extended = new HashSet<int>();
            // Field lines are read only until the first NORMAL, EXTENDED or PRINT keyword. A field
            // line after one is ignored, as is every line under PRINT and any field line the regex
            // rejects.
            string section = "FIELDS";
            foreach (string line in lines.Skip(1))
            {
                string upper = line.ToUpperInvariant();
                if (upper == "NORMAL" || upper == "EXTENDED" || upper == "PRINT")
                {
                    section = upper;
                    continue;
                }

                if (section == "NORMAL" || section == "EXTENDED")
                {
                    foreach (var label in ParseLayout(line))
                    {
                        // Layout ids refer to field numbers, not list positions. An id with no
                        // field is skipped, and a repeated number resolves to the first field that
                        // has it.
                        var field = fields.FirstOrDefault(f => f.Index == label.Value);
                        if (field == null)
                        {
                            continue;
                        }

                        (section == "NORMAL" ? normal : extended).Add(field.Index);
                        // A NORMAL label always wins: EXTENDED labels only fields not already in
                        // NORMAL, and a later NORMAL line overwrites. An empty label, as in {}{5},
                        // falls back to the field name.
                        if (section == "NORMAL" || !normal.Contains(field.Index))
                        {
                            field.DisplayName = string.IsNullOrWhiteSpace(label.Key) ? field.Name : label.Key.Trim();
                        }
                    }

                    continue;
                }

                Match match = FieldRegex.Match(line);
                if (section == "FIELDS" && match.Success)
                {
                    // The number and width match digits only, so int.Parse can fail here only with
                    // OverflowException on an over-long run.
                    fields.Add(new FrmFieldDefinition
                    {
                        Index = int.Parse(match.Groups["no"].Value, CultureInfo.InvariantCulture),
                        Name = match.Groups["name"].Value,
                        DisplayName = match.Groups["name"].Value,
                        MaxLength = int.Parse(match.Groups["width"].Value, CultureInfo.InvariantCulture),
                        Readonly = match.Groups["mode"].Value.Equals("READONLY", StringComparison.OrdinalIgnoreCase),
                        LinkedSources = match.Groups["form"].Success ? new List<string> { match.Groups["form"].Value } : new List<string>(),
                        LinkedField = match.Groups["field"].Success ? match.Groups["field"].Value : string.Empty,
                        LinkedFilter = match.Groups["filter"].Success ? match.Groups["filter"].Value : string.Empty,
                    });
                }
            }

            foreach (var field in fields)
            {
                field.IsBasic = normal.Contains(field.Index);
                // A field in both layouts counts as basic and not hidden.
                field.IsHidden = !field.IsBasic && !extended.Contains(field.Index);
            }

            form.Fields = fields;
            if (form.IndexMode == IndexModes.Index && form.KeyFields.Count == 0 && fields.Count > 0)
            {
                // The default key is the first field in file order, not the lowest number; a form
                // without fields keeps an empty key list.
                form.KeyFields.Add(fields[0].Name);
            }

            return form;
        }

        /// <summary>"{Label}{3}{}{5}" gives (Label, 3) and ("", 5).</summary>
        private static IEnumerable<KeyValuePair<string, int>> ParseLayout(string line)
        {
            // Label and id must be adjacent brace pairs, so "{Name} {1}" with a space yields
            // nothing, and a label cannot contain braces.
            foreach (Match pair in Regex.Matches(line, "\\{(?<label>[^{}]*)\\}\\{(?<id>\\d+)\\}"))
            {
                yield return new KeyValuePair<string, int>(pair.Groups["label"].Value, int.Parse(pair.Groups["id"].Value, CultureInfo.InvariantCulture));
            }
        }
    }
}
