/*
 * Pairs an order number with the text of one verbal scale item.
 */
namespace WDObjNet
{
    class clsScaleOrdinal
    {
        public clsScaleOrdinal(int iOrder, string strItem)
        {
            Order = iOrder;
            Item = strItem;
        }
        public int Order { get; set; }
        public string Item { get; set; }
    }
}
