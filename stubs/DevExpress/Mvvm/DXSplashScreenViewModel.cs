// Stand-in for DevExpress.Mvvm.DXSplashScreenViewModel: the texts a splash window binds to.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DevExpress.Mvvm;

public class DXSplashScreenViewModel : INotifyPropertyChanged
{
    private bool _isIndeterminate;
    private string _title;
    private string _subtitle;

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsIndeterminate { get => _isIndeterminate; set => Set(ref _isIndeterminate, value); }

    public string Title { get => _title; set => Set(ref _title, value); }

    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }

    /// <summary>
    /// This raises PropertyChanged even when the new value equals the old, while DevExpress view
    /// models skip equal values.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
