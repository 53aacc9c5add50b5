/*
 * Bindable node for a project details tree: setting Name, Type or Value raises PropertyChanged
 * with that property's name, taken from CallerMemberName, so bound views refresh. ID, ParentID,
 * Tag and Children are plain properties and raise nothing, so views see their changes only when
 * rebound. Tag starts as an empty dictionary, and Children stays null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EmdsForArcGisPro3.Models;

public class EmdsProjectDetailsTreeViewItem: INotifyPropertyChanged
{
    public int                                                   ID       { get; set; }
    public int                                                   ParentID { get; set; }
    public Dictionary<string, string>                            Tag      { get; set; }
    public ObservableCollection<EmdsTreeViewItem>                Children        { get; set; }
    private string _name;
    private string _type;
    private string _value;

    public string Name
    {
        get => _name;
        // The event is raised even when the new value equals the old one.
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    public string Type
    {
        get => _type;
        set
        {
            _type = value;
            OnPropertyChanged();
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            OnPropertyChanged();
        }
    }

    public EmdsProjectDetailsTreeViewItem()
    {
        Tag = new Dictionary<string, string>();
    }
    
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
