/*
 * Declares navigation between BaseViewModel types, with an optional parameter, a replacing step,
 * back navigation and an OnNavigated event.
 */
using System;
using ERP.Virtual.ViewModels;

namespace ERP.Virtual.Services;

public interface INavigationService
{
    BaseViewModel? CurrentView { get; }
    event Action? OnNavigated;
    void NavigateTo<T>() where T : BaseViewModel;
    void NavigateTo<T>(object parameter) where T : BaseViewModel;
    void NavigateReplacing<T>() where T : BaseViewModel;
    void GoBack();
    bool CanGoBack { get; }
}
