/*
 * An internal class declared with no members.
 */
namespace EmdsForArcGisPro3.Models;
class TreeViewConverter
{

}
