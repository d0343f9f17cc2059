/*
 * Plain data for one document relation; EDOClient.GetDocumentRelation fills it from the server.
 */
namespace EDODB
{
    public class EDODocumentRelation: IEDODocumentRelation
    {

        public long Id { get; set; }
        public long? ParentId { get; set; }
        public string RelationType { get; set; }
        public string Description { get; set; }

    }
}
