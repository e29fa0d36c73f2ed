namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>A set of states a states synchronization service brings up to date after its own, each cycle.</summary>
    public interface IStateComputationManager
    {
        /// <summary>The id passed to AfterSynchronize once this manager has run.</summary>
        string StateManagerId { get; }

        bool Synchronize();
    }
}
