/*
 * Plain holder naming a source table field, its destination field and its type.
 */
namespace EmdsForArcGisPro3.DatabaseServices
{
    public class MergeTableInfo
    {

        public string TableName { get; set;}
        public string FieldName { get; set; }
        public string DestinationFieldName { get; set; }
        public string FieldType { get; set; }
    }
}
