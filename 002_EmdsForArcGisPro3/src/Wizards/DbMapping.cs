/*
 * Holds one pairing of a model field name with a database field name and alias, with no logic.
 */
using System.Windows;
using System.Windows.Controls;
using EmdsForArcGisPro3.Models;

namespace EmdsForArcGisPro3.Wizards
{
    public class DbMapping
    {
        public string ModelFieldName { get; set; }
        public string DatabaseFieldName { get; set; }
        public string DatabaseFieldAliasName { get; set; }
    }
}
