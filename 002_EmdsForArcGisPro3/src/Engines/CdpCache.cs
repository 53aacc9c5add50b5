/*
 * Groups a project Guid, a CDP file name and an optional WdObjectLibrary as settable properties.
 */
using CDPNet;
using System;

namespace EmdsForArcGisPro3.Engines
{
    public class CdpCache
    {
        public Guid ProjectID { get; set; }
        public string CDPFileName { get; set; }
        public WdObjectLibrary? WDObjectLibrary { get; set; }

        /// <summary>
        /// Sets nothing, so ProjectID starts as Guid.Empty and both references start as null.
        /// </summary>
        public CdpCache( )
        {
        }
    }
}
