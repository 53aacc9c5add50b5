/*
 * Bindable tree node carrying an id, parent id, name, numeric value, text and background brushes,
 * a node type and a string tag dictionary. Each setter of ID, ParentID, Name, NodeValue, NodeColor
 * and NodeBackgroundColor stores the value and raises PropertyChanged with its own name through
 * CallerMemberName, while Tag and NodeType raise nothing. TreeItemSelector reads the tag's engine
 * entry to choose an icon.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace EmdsForArcGisPro3.Models;

[Serializable]
public class EmdsTreeViewItem : INotifyPropertyChanged
{
    private int _id;
    private int _parentId;
    private string _name;
    public Dictionary<string, string> Tag { get; set; }
    public string NodeType { get; set; }
    private double _nodeValue;
    private SolidColorBrush _nodeColor;
    private SolidColorBrush _nodeBackgroundColor;

    public EmdsTreeViewItem()
    {
        Tag = new Dictionary<string, string>();
    }

    // For Default values
    public EmdsTreeViewItem(int id, int parentID, string name, Dictionary<string,string> tag, string nodeType)
    {
        ID         = id;
        ParentID   = parentID;
        Name       = name;
        NodeType   = nodeType;
        // Keeps the caller's dictionary itself rather than a copy, so later changes to it show in
        // the node; a null tag leaves Tag null, and TreeItemSelector reads Tag without a null
        // check for rows below level 2.
        Tag        = tag;
    }

    public int ID
    {
        get => _id;
        set
        {
            _id = value;
            OnPropertyChanged();
        }
    }

    public int ParentID
    {
        get => _parentId;
        set
        {
            _parentId = value;
            OnPropertyChanged();
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    public double NodeValue
    {
        get => _nodeValue;
        set
        {
            _nodeValue = value;
            OnPropertyChanged();
        }
    }

    public SolidColorBrush NodeColor
    {
        get => _nodeColor;
        set
        {
            _nodeColor = value;
            OnPropertyChanged();
        }
    }

    public SolidColorBrush NodeBackgroundColor
    {
        get => _nodeBackgroundColor;
        set
        {
            _nodeBackgroundColor = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
