// Stands in for Privobex.Installer.AsyncInit<T> from the maker's installer framework: a value
// computed in the background from the moment it is created, which WPF pages bind to.
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Privobex.Installer
{
    public sealed class AsyncInit<T> : INotifyPropertyChanged
    {
        public AsyncInit(Func<Task<T>> initialize)
        {
            this.Task = System.Threading.Tasks.Task.Run(initialize);
            this.Task.ContinueWith(_ => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)), TaskScheduler.Default);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Task<T> Task { get; }
        public bool IsCompleted => this.Task.IsCompleted;
        /// <summary>
        /// The default value until the computation has finished, or when it failed.
        /// </summary>
        public T Value => this.Task.Status == TaskStatus.RanToCompletion ? this.Task.Result : default;
    }
}
