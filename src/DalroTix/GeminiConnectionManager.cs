/*
 * Shares one hub link by counting client ids. Connecting opens the link if it is closed and
 * records the id. Disconnecting drops the id and closes the link once no ids are left. All three
 * calls take the same lock, so one client's open and another's close cannot interleave.
 */
using System;
using System.Collections.Generic;

namespace DalroTix
{
    /// <summary>
    /// Shares one hub link among driver objects: each has a client id, the first to connect opens
    /// the link and the last to disconnect closes it.
    /// </summary>
    public class GeminiConnectionManager
    {
        private readonly HashSet<Guid> clients = new HashSet<Guid>();

        public GeminiConnectionManager(HubController hubController)
        {
            HubController = hubController;
        }

        public HubController HubController { get; }

        /// <summary>
        /// The id is not recorded here; only ConnectClient adds it.
        /// </summary>
        public Guid GetNewClientId()
        {
            return Guid.NewGuid();
        }

        public void SetHubConnectionEndpoint(string endpoint)
        {
            HubController.Endpoint = endpoint;
        }

        public void ConnectClient(Guid clientId)
        {
            lock (clients)
            {
                if (!HubController.IsOpen)
                {
                    HubController.Open();
                }

                // If Open throws, the id is never added.
                clients.Add(clientId);
            }
        }

        public void DisconnectClient(Guid clientId)
        {
            lock (clients)
            {
                clients.Remove(clientId);
                // The link is closed whenever the set ends up empty, even when the removed id was
                // never connected.
                if (clients.Count == 0)
                {
                    HubController.Close();
                }
            }
        }

        public bool IsClientConnected(Guid clientId)
        {
            lock (clients)
            {
                // The id must be recorded and the link must also still be open.
                return clients.Contains(clientId) && HubController.IsOpen;
            }
        }
    }
}
