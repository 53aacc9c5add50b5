// Stand-in for DevExpress.Xpf.Core.SplashScreenManager: shows the window made by a factory, bound to a DXSplashScreenViewModel.
using System;
using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm;

namespace DevExpress.Xpf.Core;

public enum InputBlockMode { None }

public enum SplashScreenState { Hidden, Shown }

public class SplashScreenManager
{
    private readonly Func<Window> _createWindow;
    private Window _window;
    private DispatcherTimer _delay;

    private SplashScreenManager(Func<Window> createWindow, DXSplashScreenViewModel viewModel)
    {
        _createWindow = createWindow;
        ViewModel = viewModel;
    }

    public DXSplashScreenViewModel ViewModel { get; }

    public SplashScreenState State { get; private set; } = SplashScreenState.Hidden;

    public static SplashScreenManager Create(Func<Window> createWindow, DXSplashScreenViewModel viewModel)
    {
        return new SplashScreenManager(createWindow, viewModel);
    }

    // The window opens after showDelay milliseconds unless Close comes first; input is never blocked (InputBlockMode.None).
    public void Show(Window owner, WindowStartupLocation startupLocation, bool trackOwnerPosition, InputBlockMode inputBlock, int showDelay)
    {
        // trackOwnerPosition is ignored, so the window does not follow its owner when the owner
        // moves, as DevExpress's does when asked.
        if (State == SplashScreenState.Shown) return;
        State = SplashScreenState.Shown;
        _delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(showDelay) };
        _delay.Tick += (s, e) =>
        {
            _delay.Stop();
            _window = _createWindow();
            _window.DataContext = ViewModel;
            _window.Owner = owner;
            _window.WindowStartupLocation = startupLocation;
            _window.Show();
        };
        _delay.Start();
    }

    /// <summary>
    /// useFadeAnimation is ignored, and the window closes at once.
    /// </summary>
    public void Close(bool useFadeAnimation = true)
    {
        _delay?.Stop();
        _window?.Close();
        _window = null;
        State = SplashScreenState.Hidden;
    }
}
