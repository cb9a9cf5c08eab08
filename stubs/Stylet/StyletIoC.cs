// Stand-in for StyletIoC, Stylet's container, which NuGet does not serve here: binds instances, and builds any
// other type through its public constructor.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StyletIoC
{
    public interface IContainer
    {
        T Get<T>();
        object Get(Type type);
    }

    public class Container : IContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public Container()
        {
            Bind<IContainer>(this);
        }

        public void Bind<T>(T instance)
        {
            _instances[typeof(T)] = instance;
        }

        public T Get<T>() => (T)Get(typeof(T));

        /// <summary>
        /// The bound instance, else a new one whose constructor parameters come from Get.
        /// </summary>
        public object Get(Type type)
        {
            if (_instances.TryGetValue(type, out var instance))
            {
                return instance;
            }
            var constructor = type.GetConstructors()[0];
            return constructor.Invoke(constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray());
        }
    }
}
