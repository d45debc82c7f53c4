using System.Collections.Generic;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// Интерфейс журналирования операций в файл и в консоль
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Права на журналирование (для оптимизации журналирования)
        /// </summary>
        int VerbosityMax { get; }

        /// <summary>
        /// Отключить запись в консоль
        /// </summary>
        void DisableWriteToConsole();

        /// <summary>
        /// Включить запись в консоль
        /// </summary>
        void EnableWriteToConsole();

        /// <summary>
        /// Пишем ли в консоль
        /// </summary>
        bool WriteToConsoleEnabled { get; }

        /// <summary>
        /// Записать сообщение в консоль и в выходной файл
        /// </summary>
        void Write(MessageType messageType, OutputType outputType,
            string pValue, IList<string> extraLines = null,
            bool debug = false, int verbosity = 0);

        /// <summary>
        /// Пустую строку в консоль.
        /// </summary>
        void WriteEmptyLineToConsole(bool debug = false, int verbosity = 0);
    }
}
