/*
 * A named value of a genie, read from and written to a "property" XML element. Changes to Value
 * raise PropertyChanged.
 */
using System.ComponentModel;
using System.Xml.Linq;
using NLog;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class GenieProperty : INotifyPropertyChanged
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public string Name { get; set; }

        private string _value = "";
        public string Value
        {
            get { return _value; }
            set
            {
                // Equal strings raise nothing. During ReadXml no handler is attached yet, so the
                // initial value raises no event either.
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }
        public Genie Genie { get; set; }
        public EquipmentType Type { get; set; }

        /// <summary>
        /// A property element without a name attribute throws here.
        /// </summary>
        public static GenieProperty ReadXml(XElement field, Genie genie, EquipmentType type)
        {
            var item = new GenieProperty
                                 {
                                     Name = field.Attribute("name").Value,
                                     Value = field.Value,
                                     Genie = genie,
                                     Type = type
                                 };
            return item;
        }

        public XElement ToXml()
        {
            var result = new XElement("property",
                                      new XAttribute("name", Name),
                                      Value);
            return result;
        }

        public GenieProperty DuplicateAndMove(Genie newGenie, string newName)
        {
            // The copy keeps only the new name and genie. Value starts empty and Type stays null.
            var result = new GenieProperty
            {
                Name = newName,
                Genie = newGenie
            };
            
            return result;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
