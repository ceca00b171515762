using System.Collections.Generic;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    /// <summary>
    /// Контракт операций с DBF таблицами
    /// </summary>
    public interface IDbfOperations
    {
        /// <summary>
        /// Возвращает таблицу данных из DBF файла
        /// </summary>
        /// <param name="path">Папка, в которой располагается файл DBF</param>
        /// <param name="dbfName">Имя файла DBF</param>
        /// <param name="addRecordId">Добавить к таблице результатов колонку RecordId</param>
        /// <returns>Таблица данных из файла DBF</returns>
        System.Data.DataTable GetTable(string path, string dbfName, bool addRecordId = false);

        /// <summary>
        /// Возвращает таблицу данных из DBF файла подмножество записей, удовлетворяющих условиям предоставленного фильтра
        /// </summary>
        /// <param name="path">Папка, в которой располагается файл DBF</param>
        /// <param name="dbfName">Имя файла DBF</param>
        /// <param name="filter">Фильтр для отбора записей</param>
        /// <returns>Таблица данных из файла DBF</returns>
        System.Data.DataTable GetTableSubset(string path, string dbfName, CommandParameter[] filter);

        /// <summary>
        /// Выполняет операции редактирования (DML) над таблицами DBF
        /// </summary>
        /// <param name="path">Рабочая папка для подключения к таблицам DBF</param>
        /// <param name="commands">Команды на выполнение</param>
        void ExecuteCommands(string path, List<Command> commands);

        /// <summary>
        /// Выполняет операции редактирования (DML) над таблицами DBF
        /// </summary>
        /// <param name="path">Рабочая папка для подключения к таблицам DBF</param>
        /// <param name="command">Команда на выполнение</param>
        void ExecuteCommand(string path, Command command);

        /// <summary>
        /// Возвращает список имен полей таблицы
        /// </summary>
        /// <param name="path">Рабочая папка для подключения к таблицам DBF</param>
        /// <param name="dbfName">Имя файла DBF</param>
        /// <returns>Список наименований полей таблицы</returns>
        List<string> GetTableColumnNamesAsList(string path, string dbfName);

        /// <summary>
        /// Возвращает ресурс программного доступа к таблице DBF и запрещает запись в таблицу другим процессам
        /// </summary>
        /// <param name="path">Рабочая папка для подключения к таблицам DBF</param>
        /// <param name="dbfName">Имя файла DBF</param>
        /// <returns>Ресурс программного доступа к таблице DBF</returns>
        IDisposableAccess GetTableAccess(string path, string dbfName);

        /// <summary>
        /// Выполняет операции редактирования (DML) над таблицей DBF
        /// </summary>
        /// <param name="dbfAccess">Ресурс программного доступа к таблице DBF</param>
        /// <param name="commands">Команды на выполнение</param>
        void ExecuteCommands(IDisposableAccess dbfAccess, List<Command> commands);

        /// <summary>
        /// Выполняет команду редактирования (DML) над таблицей DBF
        /// </summary>
        /// <param name="dbfAccess">Ресурс программного доступа к таблице DBF</param>
        /// <param name="command">Команда на выполнение</param>
        void ExecuteCommand(IDisposableAccess dbfAccess, Command command);
    }
}
