/*
 * Three event-argument types that each carry an integer Id and a string Name taken straight from
 * their constructor; the selection and pane variants also carry a NodeViewerId.
 */
using System;

namespace NetWeaverNodeDisplay
{
    public class NodeViewEventArgs : EventArgs
    {
        public NodeViewEventArgs(int intValue, string strValue)
        {
            Id = intValue;
            Name = strValue;
        }

        /// <summary>
        /// Properties keep public setters, so any handler can change the values after the event is
        /// raised.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class NodeSelectionEventArgs : EventArgs
    {
        /// <summary>
        /// Arguments come viewer id first, then Id and Name, so the first integer is NodeViewerId,
        /// not Id.
        /// </summary>
        public NodeSelectionEventArgs(int nodeViewerId, int intValue, string strValue)
        {
            Id = intValue;
            Name = strValue;
            NodeViewerId = nodeViewerId;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int NodeViewerId { get; set; }
    }

    public class NodePaneEventArgs : EventArgs
    {
        /// <summary>
        /// Same argument order and fields as NodeSelectionEventArgs.
        /// </summary>
        public NodePaneEventArgs(int nodeViewerId, int intValue, string strValue)
        {
            Id = intValue;
            Name = strValue;
            NodeViewerId = nodeViewerId;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int NodeViewerId { get; set; }
    }
}
