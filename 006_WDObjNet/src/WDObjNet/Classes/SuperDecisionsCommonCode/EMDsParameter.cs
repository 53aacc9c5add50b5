using System;
using System.Runtime;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace WDObjNet{
    // This class defines an EMDS parameter.
    public class EMDSParameter
    {
        /// <summary>
        /// Builds a new element on every read, so edits to the returned element are not kept. Null
        /// string properties give empty child elements. IsInput and IsOutput go through ToString
        /// and give True or False, but a bool in Value is converted by XElement and gives lowercase
        /// true or false. ReferenceObject is added as content, so an XNode is nested and any other
        /// object is written as text.
        /// </summary>
        public XElement AsXElement
        {
            get
            {
                // Element names follow the property names as spelled, including modelTopickHint.
                XElement Eparam = new XElement("param",
                                                    new XElement("ColumnName", ColumnName),
                                                    new XElement("IsInput", IsInput.ToString()),
                                                    new XElement("IsOutput", IsOutput.ToString()),
                                                     new XElement("modelTopicAlias", modelTopicAlias),
                                                    new XElement("modelTopicDescription", modelTopicDescription),
                                                    new XElement("modelTopickHint", modelTopickHint),
                                                    new XElement("modelTopicID", modelTopicID.ToString()),
                                                    new XElement("modelTopicName", modelTopicName),
                                                    new XElement("modelTopicResultType", modelTopicResultType),
                                                    new XElement("modelTopicType", modelTopicType),
                                                    new XElement("modelTopicUnits", modelTopicUnits),
                                                    new XElement("ReferenceObject", ReferenceObject),
                                                    new XElement("Value",Value)
                                                ); ;
               return Eparam;
            }
        }
        protected string fColumnName;
        protected bool fIsInput;
        protected bool fIsOutput;
        public string ColumnName { get;
            set;}// Name of the database column (if using a column from the mapping table).
        public bool IsInput { get; set; } // Whether this parameter is an input.
        public bool IsOutput { get; set; } // Wether this parameter is an output.
        protected string fModelTopicAlias; // Alias of the command, from the model.
        public string modelTopicAlias { get { return fModelTopicAlias; } set { fModelTopicAlias = value; } }

        protected string fModelTopicDescription; // Description of the model topic this parameter refers to.
        public string modelTopicDescription { get { return fModelTopicDescription; } set { fModelTopicDescription = value; } }

        protected string fModelTopicHint; // Hint for the model topic this parameter refers to.
        public string modelTopickHint { get { return fModelTopicHint; } set { fModelTopicHint = value; } }

        protected int fModelTopicID; // ID in Model database of the model topic this parameter refers to.
        public int modelTopicID { get { return fModelTopicID; } set { fModelTopicID = value; } }

        protected string fModelTopicName; // Name of the model topic this parameter refers to.
        public string modelTopicName { get { return fModelTopicName; } set { fModelTopicName = value; } }

        protected string fModelTopicResultType; // Result type of the model topic this parameter refers to.
        public string modelTopicResultType { get { return fModelTopicResultType; } set { fModelTopicResultType = value; } }

        protected string fModelTopicType; // Type of the model topic this parameter refers to.
        public string modelTopicType { get { return fModelTopicType; } set { fModelTopicType = value; } }

        protected string fModelTopicUnits; // Unit of the model topic this parameter refers to.
        public string modelTopicUnits { get { return fModelTopicUnits; } set { fModelTopicUnits = value; } }

        protected object fReferenceObject; // Reference to an object related to this parameter (for example an hierarchy node).
        public object ReferenceObject { get; set; }

        /// <summary>
        /// EMDSParameter_CDP stores a level index, a bool or a precision here depending on
        /// ParemType.
        /// </summary>
        public object Value { get; set; } // Contains the value of the parameter when it is an input.
        public int WorkflowTaskID { get; set; } // ID of the EMDS workflow to which the parameter belongs.
    }
}
