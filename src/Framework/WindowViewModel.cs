using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace NeuroTrac.Framework
{
    /// <summary>The view model of a window that Show opens.</summary>
    public abstract class WindowViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChange<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }

        /// <summary>Called when the window has loaded.</summary>
        public virtual void Activate()
        {
        }

        /// <summary>Called when the window has closed.</summary>
        public virtual void Deactivate()
        {
        }

        public virtual void Cancel()
        {
            Close();
        }

        public virtual bool CanClose()
        {
            return true;
        }

        public virtual void Close()
        {
            Show.Close(this);
        }
    }

    /// <summary>A window view model whose Result Show.Window returns.</summary>
    public abstract class WindowViewModel<T> : WindowViewModel
    {
        public T Result { get; set; }

        public void Close(T result)
        {
            Result = result;
            Close();
        }
    }
}
