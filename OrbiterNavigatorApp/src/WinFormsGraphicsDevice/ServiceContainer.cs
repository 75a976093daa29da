using System;
using System.Collections.Generic;

namespace WinFormsGraphicsDevice {

    /// <summary>
    /// A simple IServiceProvider implementation. Used by the GraphicsDeviceControl to pass
    /// itself to the GraphicsDeviceManager, would normally be provided by the games hosting environment.
    /// </summary>
    public class ServiceContainer : IServiceProvider {

        #region Methods

        /// <summary>
        /// Add a service to the collection
        /// </summary>
        public void AddService<T>(T service) {
            // Dictionary.Add throws if a service of the same type T is registered twice; the key
            // is the static type argument, not the runtime type of the object.
            services.Add(typeof(T), service);
        }

        /// <summary>
        /// Gets the requested service by type.
        /// </summary>
        public object GetService(Type serviceType) {
            object s;
            // Unknown types return null rather than throwing, as IServiceProvider callers expect.
            services.TryGetValue(serviceType, out s);
            return s;
        }

        #endregion

        #region Fields

        Dictionary<Type, object> services = new Dictionary<Type, object>();

        #endregion
    }
}
