/*
 * Holds the current view model and a back stack of at most ten earlier ones, resolving each new
 * view model from the application's service container. Setting CurrentView raises OnNavigated, so
 * every navigation, including GoBack, notifies listeners after the change.
 */
using ERP.Virtual.ViewModels;
using System;
using System.Collections.Generic;

namespace ERP.Virtual.Services;

public class NavigationService : INavigationService
{
    private const int LimitePilha = 10;
    private readonly Stack<BaseViewModel> _navigationStack = new();
    private BaseViewModel? _currentView;

    public BaseViewModel? CurrentView
    {
        get => _currentView;
        private set
        {
            _currentView = value;
            OnNavigated?.Invoke();
        }
    }

    public event Action? OnNavigated;

    public bool CanGoBack => _navigationStack.Count > 0;

    public void NavigateTo<T>() where T : BaseViewModel
    {
        if (CurrentView != null)
        {
            // Once ten views are stacked, the outgoing view is released and dropped instead of
            // pushed, so Back cannot return to it while the ten older ones remain.
            if (_navigationStack.Count >= LimitePilha)
                CurrentView.Liberar();
            else
                _navigationStack.Push(CurrentView);
        }

        CurrentView = App.GetService<T>();
    }

    public void NavigateTo<T>(object parameter) where T : BaseViewModel
    {
        if (CurrentView != null)
        {
            if (_navigationStack.Count >= LimitePilha)
                CurrentView.Liberar();
            else
                _navigationStack.Push(CurrentView);
        }

        var viewModel = App.GetService<T>();
        // The parameter reaches the view model only if it implements IParameterReceiver; otherwise
        // it is ignored.
        if (viewModel is IParameterReceiver receiver)
            receiver.ReceiveParameter(parameter);

        CurrentView = viewModel;
    }

    /// <summary>
    /// Releases every stacked view and the current one before resolving the new view, leaving
    /// nothing to go back to.
    /// </summary>
    public void NavigateReplacing<T>() where T : BaseViewModel
    {
        foreach (var vm in _navigationStack)
            vm.Liberar();
        _navigationStack.Clear();
        CurrentView?.Liberar();

        CurrentView = App.GetService<T>();
    }

    public void GoBack()
    {
        if (CanGoBack)
        {
            CurrentView = _navigationStack.Pop();
        }
    }
}
