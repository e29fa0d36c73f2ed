// Stand-in for the host's protocols manager (DD.ProtMgr.Architecture): the port through which the
// services reach the drive.
namespace DD.ProtMgr.Architecture
{
    /// <summary>The protocols manager's port: the session with the drive and its communication services.</summary>
    public partial interface IProtocolsManagerPort
    {
        string GetWorkingPhysicalProtocol();
        object[] GetUserConnectionInfoAsObjects();
        object[] Connect(params object[] connectionInfo);
        object[] Disconnect(params object[] arguments);
        string GetActiveProtocol();
        bool IsInTimeout();
        object[] ExecuteCommunicationService(string serviceId, params object[] arguments);
    }
}
