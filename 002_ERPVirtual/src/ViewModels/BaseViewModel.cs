/*
 * Abstract base for view models that raises PropertyChanged through SetProperty, so setters here
 * and in subclasses notify bindings only when the stored value really changes. ExecuteAsync wraps
 * an async operation: it turns IsLoading on, optionally swaps LoadingMessage, shows any exception
 * through the message service taken from App, and always resets both afterwards. RunOnUI and
 * RunOnUIAsync send an action to the WPF application dispatcher when one exists and otherwise run
 * it on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isLoading;
        private string _loadingMessage = "Carregando...";
        /// <summary>
        /// Starts as Guid.Empty until a caller assigns a company id.
        /// </summary>
        private Guid _empresaAtualId = Guid.Empty;
        public Guid EmpresaAtualId
        {
            get => _empresaAtualId;
            set => SetProperty(ref _empresaAtualId, value);
        }
        // Services comuns para todas as ViewModels
        protected IMessageService MessageService => App.GetService<IMessageService>();
        /// <summary>
        /// Getter bodies run on every access, so both services are resolved from App each time
        /// rather than held in a field.
        /// </summary>
        protected INavigationService NavigationService => App.GetService<INavigationService>();

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses the default equality comparer for T, so assigning an equal value returns false and
        /// raises nothing; setting IsLoading to true twice raises one notification.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The callback runs only after the new value is stored and PropertyChanged has fired, and
        /// never when the value was unchanged.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, Action? onChanged, [CallerMemberName] string? propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
                return false;

            onChanged?.Invoke();
            return true;
        }

        public virtual void Liberar()
        {
            // Implementar na classe derivada se necessário
        }

        /// <summary>
        /// Any exception is caught and shown as an error message, so the returned task completes
        /// normally and callers see no failure.
        /// </summary>
        protected async Task ExecuteAsync(Func<Task> operation, string? loadingMessage = null)
        {
            try
            {
                IsLoading = true;
                if (!string.IsNullOrEmpty(loadingMessage))
                    LoadingMessage = loadingMessage;

                await operation();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Ocorreu um erro: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
                // Restores the default text so a later call without its own message does not show
                // the previous one.
                LoadingMessage = "Carregando...";
            }
        }

        /// <summary>
        /// On failure it shows the error and returns default, e.g. null for a reference type or 0
        /// for int.
        /// </summary>
        protected async Task<T?> ExecuteAsync<T>(Func<Task<T>> operation, string? loadingMessage = null)
        {
            try
            {
                IsLoading = true;
                if (!string.IsNullOrEmpty(loadingMessage))
                    LoadingMessage = loadingMessage;

                return await operation();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Ocorreu um erro: {ex.Message}", "Erro");
                return default;
            }
            finally
            {
                IsLoading = false;
                LoadingMessage = "Carregando...";
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the action has run on the UI thread; without an
        /// application it runs inline.
        /// </summary>
        protected void RunOnUI(Action action)
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
                System.Windows.Application.Current.Dispatcher.Invoke(action);
            else
                action();
        }

        /// <summary>
        /// InvokeAsync queues the action on the UI thread and the await completes when it has run.
        /// </summary>
        protected async Task RunOnUIAsync(Action action)
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(action);
            else
                action();
        }
    }
}
