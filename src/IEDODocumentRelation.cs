using System;
using System.Runtime.InteropServices;


namespace EDODB
{
    /// <summary>
    /// ParentId is nullable, so a relation can exist without a parent document. Keep the Guid
    /// stable for COM clients.
    /// </summary>
    [Guid("debbda9d-d0ee-4583-a877-ca43161308da")]
        [ComVisibleAttribute(true)]  
    public interface IEDODocumentRelation
    {
        /// <summary>
        /// ID документа
        /// </summary>
        long Id { get; set; }

        /// <summary>
        /// ID Документа к которому относится данный связанный документ
        /// </summary>
        Nullable<long> ParentId { get; set; }
        /// <summary>
        /// Тип связи документов
        /// </summary>
        string RelationType { get; set; }
        
        /// <summary>
        /// Описание связи документов
        /// </summary>
        string Description { get; set; }
    }
}
