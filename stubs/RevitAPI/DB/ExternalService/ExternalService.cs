// Stand-in for the host's API (Autodesk Revit 2025): the external service registry with its DirectContext3D multi-server service.
using System;
using System.Collections.Generic;
using System.Linq;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }
    }

    public static partial class ExternalServices
    {
        public static partial class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("2A2E8E36-4F45-46B8-9A4D-7C3C53B4F5A1"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();

        ExternalServiceId GetServiceId();

        string GetName();

        string GetVendorId();

        string GetDescription();
    }

    public partial class ExternalService
    {
        internal ExternalService(ExternalServiceId serviceId) { ServiceId = serviceId; }

        internal ExternalServiceId ServiceId { get; }

        /// <summary>
        /// The registered servers by server id.
        /// </summary>
        internal readonly Dictionary<Guid, IExternalServer> Servers = new Dictionary<Guid, IExternalServer>();

        public void AddServer(IExternalServer server)
        {
            if (server.GetServiceId()?.Guid != ServiceId.Guid) throw new ArgumentException("The server does not support this service.");
            if (Servers.ContainsKey(server.GetServerId())) throw new ArgumentException("A server with this id is already registered.");
            Servers.Add(server.GetServerId(), server);
        }

        public void RemoveServer(Guid serverId)
        {
            if (!Servers.Remove(serverId)) throw new ArgumentException("No server with this id is registered.");
            OnServerRemoved(serverId);
        }

        internal virtual void OnServerRemoved(Guid serverId) { }
    }

    public partial class MultiServerService : ExternalService
    {
        private List<Guid> activeServerIds = new List<Guid>();

        internal MultiServerService(ExternalServiceId serviceId) : base(serviceId) { }

        public IList<Guid> GetActiveServerIds() => new List<Guid>(activeServerIds);

        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(id => !Servers.ContainsKey(id))) throw new ArgumentException("A server to activate is not registered.");
            activeServerIds = serverIds.Distinct().ToList();
        }

        internal override void OnServerRemoved(Guid serverId) => activeServerIds.Remove(serverId);
    }

    public static partial class ExternalServiceRegistry
    {
        private static readonly MultiServerService directContext3D = new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService);

        /// <summary>
        /// Only the DirectContext3D service exists here; any other id gives null.
        /// </summary>
        public static ExternalService GetService(ExternalServiceId serviceId)
            => serviceId?.Guid == directContext3D.ServiceId.Guid ? directContext3D : null;
    }
}
