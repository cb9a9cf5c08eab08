// Stand-in for the Stylet MVVM package, which NuGet does not serve here: only the members the plug-in and its
// views use, written from their callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace Stylet
{
    public interface IScreen
    {
        string DisplayName { get; set; }
    }

    public interface IViewAware
    {
        UIElement View { get; }
        void AttachView(UIElement view);
    }

    public class Screen : IScreen, IViewAware, INotifyPropertyChanged
    {
        /// <summary>
        /// This DisplayName is a plain property that raises no PropertyChanged, unlike Stylet's
        /// Screen, which notifies when it changes.
        /// </summary>
        public string DisplayName { get; set; }
        public UIElement View { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void AttachView(UIElement view)
        {
            View = view;
            if (view is FrameworkElement element)
            {
                element.Loaded += (sender, e) => OnViewLoaded();
            }
        }

        protected virtual void OnViewLoaded()
        {
        }
    }

    public class Conductor<T> where T : class
    {
        public static class Collection
        {
            public class OneActive : Screen
            {
                private T _activeItem;
                public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();
                public T ActiveItem
                {
                    get { return _activeItem; }
                    set
                    {
                        // Setting ActiveItem here only stores and announces the item. Stylet's
                        // OneActive conductor also adds it to Items, activates it and deactivates
                        // the previous one.
                        _activeItem = value;
                        OnPropertyChanged(nameof(ActiveItem));
                    }
                }
            }
        }
    }

    public interface IHandle<T>
    {
        void Handle(T message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void Publish(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> _subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            _subscribers.Add(subscriber);
        }

        /// <summary>
        /// Hands the message to each subscriber's IHandle&lt;T&gt; whose T the message is.
        /// </summary>
        public void Publish(object message)
        {
            foreach (var subscriber in _subscribers)
            {
                foreach (var handler in subscriber.GetType().GetInterfaces())
                {
                    if (handler.IsGenericType && handler.GetGenericTypeDefinition() == typeof(IHandle<>)
                        && handler.GenericTypeArguments[0].IsInstanceOfType(message))
                    {
                        handler.GetMethod("Handle").Invoke(subscriber, new[] { message });
                    }
                }
            }
        }
    }

    public interface IWindowManager
    {
    }

    public class WindowManager : IWindowManager
    {
    }

    /// <summary>
    /// {s:Action Name}: a command that calls the named method on the element's DataContext, with the
    /// CommandParameter where the method takes one.
    /// </summary>
    public class Action : MarkupExtension
    {
        private readonly string _method;

        public Action(string method)
        {
            _method = method;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            return new ActionCommand((FrameworkElement)target.TargetObject, _method);
        }

        private class ActionCommand : ICommand
        {
            private readonly FrameworkElement _element;
            private readonly string _method;

            public ActionCommand(FrameworkElement element, string method)
            {
                _element = element;
                _method = method;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }

            /// <summary>
            /// This stub always allows the call. Stylet's action instead checks a Can-prefixed
            /// guard property on the target when one exists.
            /// </summary>
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                var model = _element.DataContext;
                var method = model.GetType().GetMethod(_method);
                method.Invoke(model, method.GetParameters().Length == 1 ? new[] { parameter } : null);
            }
        }
    }

    /// <summary>
    /// View.Model: shows the view named after the model (XViewModel -> XView, from the model's assembly) in a
    /// ContentControl, with the model as its DataContext and attached to it.
    /// </summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject obj) => obj.GetValue(ModelProperty);

        public static void SetModel(DependencyObject obj, object value) => obj.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
            {
                return;
            }
            var modelType = e.NewValue.GetType();
            var viewName = modelType.FullName.Substring(0, modelType.FullName.Length - "Model".Length);
            var view = (FrameworkElement)Activator.CreateInstance(modelType.Assembly.GetType(viewName));
            view.DataContext = e.NewValue;
            (e.NewValue as IViewAware)?.AttachView(view);
            ((ContentControl)d).Content = view;
        }
    }
}
