/*
 * Builds CDP parameters on top of EMDSParameter, and each of the three constructors fixes
 * ParemType for one kind. For option kinds, modelTopicID holds the option's enum number; for
 * mapping-table entries it holds the field's ObjectID. EMDSParameter.AsXElement writes ColumnName,
 * modelTopicID and Value but not HBlockID, IsKeyField, IsDisplayField or ParemType, so those four
 * exist only on the object.
 */
namespace WDObjNet{
    public class EMDSParameter_CDP : EMDSParameter{
        /// <summary>
        /// Results-option constructor: for example, cdppt_ros_tradeoffs_HBlockID puts 10 into
        /// modelTopicID, and LevelIndex is boxed into Value.
        /// </summary>
        public EMDSParameter_CDP(cdppt_resoptions resultoption, int HBLockID, int LevelIndex){
            ParemType = cdpparamtypes.cdppt_resultsoptions;
            modelTopicID = (int)resultoption;
            HBlockID = HBLockID;
            Value = LevelIndex;
        }
        /// <summary>
        /// Only two options give Value a value: the bool for cdppt_eos_altsSourceext and the int
        /// for cdppt_eos_outputprecision. The two enginft options match no case, so Value stays
        /// null and both arguments go unused.
        /// </summary>
        public EMDSParameter_CDP(cdppt_engoptions engineoption, bool UseExternalData, int DecimalPrecision){
            ParemType = cdpparamtypes.cdppt_engineoptions;
            modelTopicID = (int)engineoption;

            switch (engineoption) {
                case cdppt_engoptions.cdppt_eos_altsSourceext:
                    this.Value = UseExternalData;
                    break;
                case cdppt_engoptions.cdppt_eos_outputprecision:
                    this.Value = DecimalPrecision;
                    break;
        }
        }
        /// <summary>
        /// Mapping-table constructor: ObjectID becomes modelTopicID and ModelFieldName becomes
        /// modelTopicName.
        /// </summary>
        public EMDSParameter_CDP(int ObjectID, string Columnname, string ModelFieldName, int HBLockID, bool IsKeyField, bool IsDisplayField, int WorkflowTaskID){
            ParemType = cdpparamtypes.cdppt_mappingtable;
            modelTopicID = ObjectID;//Primary key of the field linked to that parameter             
            ColumnName = Columnname;
            modelTopicName = ModelFieldName;
            HBlockID = HBLockID;
            this.IsKeyField = IsKeyField;
            this.IsDisplayField = IsDisplayField;  
            this.WorkflowTaskID = WorkflowTaskID;
        }
        public int HBlockID {get; set;}        
        public bool IsDisplayField{get; set;}         
        public bool IsKeyField {get; set;}
        public cdpparamtypes ParemType { get; set;}// CDP parameter type.
    }

}
