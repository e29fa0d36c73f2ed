// Stand-in for the host frame's architecture library (ArchitectureLayer): the kernel of one device
// project, its registry of elements and the synchronous service base the host calls by id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchitectureLayer.Architecture
{
    /// <summary>An element of the host's architecture, known by its id.</summary>
    public partial interface IArchitectureElement
    {
        IKernel Kernel { get; }
    }

    /// <summary>The kernel of one device project.</summary>
    public partial interface IKernel
    {
        string DomainId { get; }
        ElementsProvider ElementsProvider { get; }
        ServicesManager ServicesManager { get; }
    }

    public partial class Kernel : IKernel
    {
        public Kernel(string domainId)
        {
            DomainId = domainId;
            ElementsProvider = new ElementsProvider();
            ServicesManager = new ServicesManager();
        }

        public string DomainId { get; private set; }
        public ElementsProvider ElementsProvider { get; private set; }
        public ServicesManager ServicesManager { get; private set; }
    }

    /// <summary>The kernel's registry of elements by id.</summary>
    public partial class ElementsProvider
    {
        private readonly Dictionary<string, object> elements = new Dictionary<string, object>();

        public void Register(string id, object element)
        {
            elements[id] = element;
        }

        public T GetElement<T>(string id) where T : class
        {
            object element;
            elements.TryGetValue(id, out element);
            return element as T;
        }

        /// <summary>The registered elements of type T, in the order they were registered.</summary>
        public IList<T> GetElements<T>() where T : class
        {
            return elements.Values.OfType<T>().ToList();
        }
    }

    /// <summary>The kernel's services manager.</summary>
    public partial class ServicesManager
    {
    }
}

namespace ArchitectureLayer.Architecture.Attributes
{
    /// <summary>Flags a class as a default service of its owner.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultServiceAttribute : Attribute
    {
        public DefaultServiceAttribute(bool isDefault)
        {
        }
    }
}

namespace ArchitectureLayer.Services
{
    using ArchitectureLayer.Architecture;

    /// <summary>An element that owns services.</summary>
    public partial interface IServiceOwner : IArchitectureElement
    {
    }

    /// <summary>
    /// A service the host runs synchronously: BeforeExecute, then DoExecute when that allowed it,
    /// then EndExecute.
    /// </summary>
    public abstract partial class SynchronousService
    {
        protected SynchronousService(string serviceId, IArchitectureElement serviceOwner)
        {
            Id = serviceId;
            ServiceOwner = serviceOwner;
        }

        public string Id { get; private set; }
        public IArchitectureElement ServiceOwner { get; private set; }

        public object[] Execute(params object[] arguments)
        {
            object[] result = null;
            try
            {
                if (BeforeExecute())
                {
                    result = DoExecute(arguments);
                }
            }
            finally
            {
                EndExecute();
            }
            return result;
        }

        public virtual bool BeforeExecute()
        {
            return true;
        }

        protected abstract object[] DoExecute(params object[] arguments);

        public virtual void EndExecute()
        {
        }
    }
}
