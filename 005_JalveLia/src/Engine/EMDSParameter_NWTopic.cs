/*
 * Builds an EMDS parameter from one knowledge base topic, copying its name, ID, runtime type name
 * and hint, with the name as the column name.
 */
using System;
using NetWeaver2.Engine;
using WDObjNet;

namespace EMDS.API
{
    /// <summary>
    /// An EMDS parameter that refers to a NetWeaver topic.
    /// </summary>
    public class EMDSParameter_NWTopic : EMDSParameter
    {
        public EMDSParameter_NWTopic(DBossNode topic)
        {
            modelTopicName = topic.GetName();
            modelTopicID = topic.ID;
            modelTopicType = topic.GetType().Name;
            modelTopickHint = topic.GetHint();
            ColumnName = modelTopicName;
        }

        /// <summary>
        /// An unknown name, even after '_' becomes ' ', throws ArgumentException from FindTopic.
        /// </summary>
        public EMDSParameter_NWTopic(DKnowledgeBase kb, string topicName)
            : this(NetWeaverEngine.FindTopic(kb, topicName))
        {
        }
    }
}
