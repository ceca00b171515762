using System.Collections.Generic;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// Интерфейс к логике чтения генов из файла через объектную модель прогрммной платформы Torleren
    /// </summary>
    public interface IGenieBrowser
    {
        /// <summary>
        /// Returns the project's genies as string pairs, read through the Torleren object model for
        /// the named project.
        /// </summary>
        IEnumerable<System.Tuple<string, string>> GetProjectGenies(string projectName, string projectPath);
    }
}
