using System;
using System.Runtime.InteropServices;


namespace EDODB
{
    /// <summary>
    /// The Guid fixes the COM identity. Changing it or the member order breaks existing COM
    /// clients. TotalSum is nullable, so a document may have no total.
    /// </summary>
    [Guid("63C3EAB7-2676-4B2E-81C7-3ABCABCAAE65")]
        [ComVisibleAttribute(true)]  interface IEDODocumentTitle
    {
        /// <summary>
        /// Actions is the array form. ActionsString exposes the actions as one string.
        /// </summary>
        string[] Actions { get; }

        string ActionsString { get; }

        /// <summary>
        /// Date is a DateTime, while Date1c keeps the date for 1C as a string, so the two are set
        /// separately.
        /// </summary>
        DateTime Date { get; set; }
        /// <summary>
        /// Дата документа на 1С
        /// </summary>
        string Date1c { get; set; }

        /// <summary>
        /// Описание документа
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Направление документа.
        /// </summary>
        string Direction { get; set; }

        /// <summary>
        /// Информация об ошибке
        /// </summary>
        string ErrorInfo { get; set; }

        /// <summary>
        /// ID документа
        /// </summary>
        long Id { get; set; }

        /// <summary>
        /// Обозначение документа завершенности документооборота
        /// </summary>
        bool IsDocflowCompleted { get; set; }

        /// <summary>
        /// Ссылка для просмотра документа в БД
        /// </summary>
        string Link { get; set; }

        /// <summary>
        /// Номер документа
        /// </summary>
        string Number { get; set; }

        /// <summary>
        /// Идентификатор получателя
        /// </summary>
        long ReceiverId { get; set; }

        /// <summary>
        /// ИНН Получателя
        /// </summary>
        string ReceiverInn { get; set; }

        /// <summary>
        /// Имя получателя контрагента
        /// </summary>
        string ReceiverName { get; set; }

        /// <summary>
        /// Идентификатор отправителя
        /// </summary>
        long SenderId { get; set; }

        /// <summary>
        /// ИНН Отправителя
        /// </summary>
        string SenderInn { get; set; }


        /// <summary>
        /// Организация отправителя
        /// </summary>
        string SenderName { get; set; }

        /// <summary>
        /// Название статуса
        /// </summary>
        string StatusName { get; set; }

        /// <summary>
        /// Общая сумма документа
        /// </summary>
        Nullable<decimal> TotalSum { get; set; }

        /// <summary>
        /// Название типа
        /// </summary>
        string TypeName { get; set; }
    }
}
