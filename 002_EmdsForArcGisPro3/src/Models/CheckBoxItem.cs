/*
 * A named checkbox entry with a checked state and a string dictionary.
 */
using System.Collections.Generic;

namespace EmdsForArcGisPro3.Models;

public class CheckBoxItem
{
    public bool IsChecked { get; set; }
    public string Name { get; set; }
    public Dictionary<string, string> tag { get; set; }
}
