using System;
using System.Runtime.InteropServices;

namespace EDODB
{
    /// <summary>
    /// The Guid fixes the COM identity. Keep the member order stable for early-bound COM clients.
    /// </summary>
    [Guid("6BE61023-8624-4AF0-B52C-FE9E7CDCFA66")]
        [ComVisibleAttribute(true)] interface IEDODocument
    {
        /// <summary>
        /// The raw bytes and the text form are exposed as separate properties.
        /// </summary>
        byte[] Content { get; }
        string Extension { get; }
        string Filename { get; }
        string Mimetype { get; }
        string TextContent { get; }

        /// <summary>
        /// Выполняет действие принять.
        /// </summary>
        /// <returns>Описание результата выполнения</returns>
        string Accept();

        /// <summary>
        /// Выполняет действие отказать.
        /// </summary>
        /// <param name="comment">Комментарий</param>
        /// <returns>Описание результата выполнения</returns>
        string Reject(string comment);

        /// <summary>
        /// Сохранить как..(в указанный фаил)
        /// </summary>
        /// <param name="fullfilepath">Полное имя файла</param>
        void Save(string fullfilepath);
        void SaveProtocol(string fullfilepath);

        /// <summary>
        /// Takes a path, while Save and SaveProtocol take a full file name.
        /// </summary>
        void SaveTo(string path);

        /// <summary>
        /// Подписать документ.
        /// </summary>
        /// <returns> результат</returns>
        string Sign();
    }


}
