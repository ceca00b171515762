/*
 * Reads and writes a multi-monitor layout as XML: each Screen element carries a name and an
 * invariant-culture width and height, plus Relationship and Linked children that refer to other
 * screens by name. Load reads in two passes, so a screen may name a neighbour that appears later
 * in the file. Save writes the same shape back, so a saved profile loads again. Loading failures
 * surface only as ScreenProfileSerializationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace JaldeMex.ScreenProfiles.Model
{
    /// <summary>A multi-monitor layout: its screens, the primary one and how they adjoin; stored as XML.</summary>
    public class ScreenProfile
    {
        public ScreenProfile(string id)
        {
            this.Id = id;
        }

        public string Id { get; }

        public List<Screen> Screens { get; } = new List<Screen>();

        /// <summary>The primary screen; the first screen when none was set.</summary>
        public Screen Primary
        {
            // With no explicit primary, the first screen counts as primary, and null only when
            // there are no screens.
            get { return this.primary ?? this.Screens.FirstOrDefault(); }
            set { this.primary = value; }
        }

        private Screen primary;

        public void Load(Stream stream)
        {
            XDocument document;
            try
            {
                document = XDocument.Load(stream);
            }
            catch (XmlException e)
            {
                throw new ScreenProfileSerializationException("The screen profile is not valid XML.", e);
            }

            var root = document.Root;
            // A well-formed document with any other root element, such as a Layout element, is
            // rejected here rather than read as an empty profile.
            if (root == null || root.Name != "ScreenProfile")
            {
                throw new ScreenProfileSerializationException("The stream holds no screen profile.", null);
            }

            try
            {
                // Existing screens are dropped, so calling Load on a used profile replaces its
                // contents instead of adding to them.
                this.Screens.Clear();
                foreach (var element in root.Elements("Screen"))
                {
                    // The first pass creates every screen before any relationship is read. A
                    // missing Width or Height attribute makes double.Parse throw
                    // ArgumentNullException, and a bad number makes it throw FormatException. Both
                    // are wrapped below.
                    this.Screens.Add(new Screen(this)
                    {
                        Name = (string)element.Attribute("Name"),
                        Resolution = new Size(double.Parse((string)element.Attribute("Width"), CultureInfo.InvariantCulture),
                                              double.Parse((string)element.Attribute("Height"), CultureInfo.InvariantCulture)),
                    });
                }

                // The second pass resolves neighbour and link names against the full list. An
                // unknown name makes Find throw InvalidOperationException, and a bad Direction or
                // Alignment makes Enum.Parse throw ArgumentException.
                foreach (var element in root.Elements("Screen"))
                {
                    var screen = this.Find((string)element.Attribute("Name"));
                    foreach (var rel in element.Elements("Relationship"))
                    {
                        screen.Relationships.Add(new ScreenRelationship(
                            this.Find((string)rel.Attribute("Neighbor")),
                            (ScreenRelationshipDirection)Enum.Parse(typeof(ScreenRelationshipDirection), (string)rel.Attribute("Direction")),
                            (ScreenRelationshipAlignment)Enum.Parse(typeof(ScreenRelationshipAlignment), (string)rel.Attribute("Alignment"))));
                    }

                    screen.LinkedScreens.AddRange(element.Elements("Linked").Select(l => this.Find((string)l.Attribute("Name"))));
                }

                var primaryName = (string)root.Attribute("Primary");
                // A missing Primary attribute leaves the field null, so the getter falls back to
                // the first screen.
                this.primary = primaryName == null ? null : this.Find(primaryName);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is ArgumentNullException)
            {
                throw new ScreenProfileSerializationException("The screen profile is damaged.", e);
            }
        }

        public void Save(Stream stream)
        {
            // Primary is written from the getter, so a profile with no explicit primary is saved
            // naming its first screen. On reload that screen becomes the explicit primary.
            // Relationships store NeighborName rather than Neighbor.Name, and directions and
            // alignments are written by enum name, matching Enum.Parse in Load.
            var root = new XElement("ScreenProfile",
                this.Primary == null ? null : new XAttribute("Primary", this.Primary.Name),
                this.Screens.Select(s => new XElement("Screen",
                    new XAttribute("Name", s.Name),
                    new XAttribute("Width", s.Resolution.Width.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("Height", s.Resolution.Height.ToString(CultureInfo.InvariantCulture)),
                    s.Relationships.Select(r => new XElement("Relationship",
                        new XAttribute("Neighbor", r.NeighborName),
                        new XAttribute("Direction", r.Direction),
                        new XAttribute("Alignment", r.Alignment))),
                    s.LinkedScreens.Select(l => new XElement("Linked", new XAttribute("Name", l.Name))))));
            new XDocument(root).Save(stream);
        }

        /// <summary>
        /// Takes the first screen with the name, so with duplicate names every reference resolves
        /// to the earliest one.
        /// </summary>
        private Screen Find(string name)
        {
            var screen = this.Screens.FirstOrDefault(s => s.Name == name);
            if (screen == null)
            {
                throw new InvalidOperationException("Unknown screen " + name);
            }

            return screen;
        }
    }

    /// <summary>One monitor of a profile.</summary>
    public class Screen
    {
        /// <summary>
        /// Screens keep a back-reference to the profile they belong to.
        /// </summary>
        public Screen(ScreenProfile profile)
        {
            this.Profile = profile;
        }

        public ScreenProfile Profile { get; }

        public string Name { get; set; }

        public Size Resolution { get; set; }

        /// <summary>The screens this one adjoins, each with the side of it this one lies on.</summary>
        public List<ScreenRelationship> Relationships { get; } = new List<ScreenRelationship>();

        /// <summary>Screens whose content moves together with this one.</summary>
        public List<Screen> LinkedScreens { get; } = new List<Screen>();

        public override string ToString() => this.Name;
    }

    [Serializable]
    public class ScreenProfileSerializationException : Exception
    {
        public ScreenProfileSerializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
