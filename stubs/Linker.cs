// Stand-in for the host's linker library (Linker): tells its owner when a linked model attribute changes.
using ArchitectureLayer.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;

namespace Linker
{
    /// <summary>Told of each change of the attributes it linked.</summary>
    public interface ILinkerOwner
    {
        void NotificationLinkedDataHasChanged(object objectId, object newValue);
    }

    /// <summary>Links model attributes to its owner.</summary>
    public interface ILinker
    {
        void RegisterLink(string id, string attributePath);
    }

    /// <summary>The linker of one owner within a kernel.</summary>
    public partial class Linker : ILinker
    {
        private readonly ILinkerOwner owner;
        private readonly IKernel kernel;

        public Linker(ILinkerOwner owner, IKernel kernel)
        {
            this.owner = owner;
            this.kernel = kernel;
        }

        /// <summary>
        /// The path is the parameters manager's id in the kernel, '|', then the attribute's path in it;
        /// each change of that attribute calls the owner with this id and the new value.
        /// </summary>
        public void RegisterLink(string id, string attributePath)
        {
            IAttribute attribute = ElementPath.GetExistingAttribute(attributePath, kernel);
            attribute.ValueChanged += (sender, changed) => owner.NotificationLinkedDataHasChanged(id, changed.AsObject());
        }
    }
}
