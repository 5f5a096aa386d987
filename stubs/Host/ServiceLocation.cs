/*
 * Stand-in for the CMS's service location (the host): the attribute that marks a class as the
 * implementation of a service, and the static entry to the host's container.
 */
namespace EPiServer.ServiceLocation
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    public static class ServiceLocator
    {
        /// <summary>
        /// The host's container, set by the host once it is built.
        /// </summary>
        public static IServiceProvider Current { get; set; }
    }
}
