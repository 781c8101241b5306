/*
 * Mirrors the template manager's recording templates to the instance server, one send per template
 * Guid, and keeps a dictionary of the templates it has announced. Start attaches the connection
 * handler and the add/update/delete handlers, asks the manager to initialize its templates, then
 * sends each one. Sending a Guid with a null template is how this class withdraws it. Reload and
 * Stop withdraw every held template that way. Reload then resends the set the manager currently
 * returns, and so does every established connection. Add/update events upsert into the dictionary
 * and send; delete events remove and withdraw.
 */
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Provider
{
    internal class ProvideRecordingTemplatesService : IProviderService
    {
        /// <summary>
        /// Supplies the template set and raises the add/update and delete events this class
        /// forwards.
        /// </summary>
        private IRecordTemplateMan RecordDataMan;
        /// <summary>
        /// Templates currently announced to the instance server, keyed by Guid; its keys drive the
        /// null sends that withdraw them.
        /// </summary>
        private Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc> TemplateList;

        internal ProvideRecordingTemplatesService(ITcAlyStorageProviderInstanceServer instanceServer, IRecordTemplateMan recordDataMan)
        {
            InstanceServer = instanceServer;
            RecordDataMan = recordDataMan;
            TemplateList = new Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc>();
        }

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        /// <summary>
        /// First withdraws each held template by sending its Guid with null, then clears the
        /// dictionary, takes RecordingTemplates and sends each entry. Example: holding {A, B} with
        /// the manager returning {B, C}, it sends A→null, B→null, then B and C.
        /// </summary>
        public void Reload()
        {
            if (TemplateList.Count > 0)
            {
                foreach (Guid key in TemplateList.Keys)
                {
                    sendRecordingTemplate(key, null);
                }
                // Clear comes after the loop because changing a Dictionary during foreach throws
                // InvalidOperationException.
                TemplateList.Clear();
            }

            TemplateList = RecordDataMan.RecordingTemplates;
            foreach (TcIoTAlySPRecordingTemplate_Desc template in TemplateList.Values)
            {
                sendRecordingTemplate(template.RecordingTemplateGuid, template);
            }
        }

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            RecordDataMan.RecordingTemplateAddedOrUpdated += Received_NewOrChangedRecordingTemplate;
            RecordDataMan.RecordingTemplateDeleted += Received_DeletedRecordingTemplateList;

            // Runs after the handlers are attached, so any add/update events raised during
            // initialization are handled as well.
            RecordDataMan.InitRecordingTemplates();


            // The dictionary is replaced by whatever RecordingTemplates returns; its entries are
            // what Stop and Reload later withdraw.
            TemplateList = RecordDataMan.RecordingTemplates;
            ASP_Logging.LogServerDebug($"ProvideRecordingTemplates: Start with {TemplateList.Count} Templates");
            foreach (TcIoTAlySPRecordingTemplate_Desc desc in TemplateList.Values)
            {
                sendRecordingTemplate(desc.RecordingTemplateGuid, desc);
            }
        }

        /// <summary>
        /// Detaches the manager's events before the withdrawal loop, so no template handler runs
        /// while each held Guid is sent with null. The dictionary is then cleared.
        /// </summary>
        public void Stop()
        {
            RecordDataMan.RecordingTemplateAddedOrUpdated -= Received_NewOrChangedRecordingTemplate;
            RecordDataMan.RecordingTemplateDeleted -= Received_DeletedRecordingTemplateList;

            foreach (Guid key in TemplateList.Keys)
            {
                sendRecordingTemplate(key, null);
            }

            TemplateList.Clear();

            // Communication can be null by the time Stop runs, so detaching the connection handler
            // is guarded.
            if (InstanceServer.Communication != null)
            {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }
        }

        /// <summary>
        /// Upserts by Guid: an existing key is overwritten through the indexer, and a new one is
        /// added. This avoids the ArgumentException that Add throws on a duplicate key. Either way
        /// the template is then sent. Exceptions, for example from a null template, are logged at
        /// debug level only.
        /// </summary>
        private void Received_NewOrChangedRecordingTemplate(object sender, NewRecordingTemplateEventArgs args)
        {
            try
            {
                if (TemplateList.ContainsKey(args.RecordingTemplate.RecordingTemplateGuid))
                {
                    TemplateList[args.RecordingTemplate.RecordingTemplateGuid] = args.RecordingTemplate;
                }
                else
                {
                    TemplateList.Add(args.RecordingTemplate.RecordingTemplateGuid, args.RecordingTemplate);
                }

                sendRecordingTemplate(args.RecordingTemplate.RecordingTemplateGuid, args.RecordingTemplate);

            }
            catch (System.Exception e)
            {
                ASP_Logging.LogServerDebug("ProvideRecordingTemplates: New RecordingTemplate Error: " + e.Message);
            }
        }
        private void Received_DeletedRecordingTemplateList(object sender, DeletedRecordingTemplateEventArgs args)
        {
            try
            {

                // Remove on a Guid that is not held returns false without throwing, so the null
                // send below still goes out.
                TemplateList.Remove(args.TemplateGuid);

                sendRecordingTemplate(args.TemplateGuid, null);
            }
            catch (System.Exception e)
            {
                ASP_Logging.LogServerDebug("ProvideRecordingTemplates: Deleted RecordingTemplate Error: " + e.Message);
            }
        }

        /// <summary>
        /// A null template withdraws the Guid. A nonzero result is logged and otherwise ignored.
        /// </summary>
        private void sendRecordingTemplate(Guid templateGuid, TcIoTAlySPRecordingTemplate_Desc template)
        {
            int errorCode = InstanceServer.SendRecordingTemplate(templateGuid, template);
            if (errorCode != 0)
            {
                ASP_Logging.LogServerError($"Provide RecordingTemplates: Send Recording Template. Error Code: {errorCode}");
            }
        }

        /// <summary>
        /// A Reload on each established connection means the server sees a full withdraw-and-resend
        /// after every connection.
        /// </summary>
        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide RecordingTemplates: Connection Established");
            Reload();
        }

        /// <summary>
        /// Reads the delegate once into a local so a concurrent unsubscribe cannot null it between
        /// the check and the call.
        /// </summary>
        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            EventHandler<ProviderErrorEventArgs> handler = ProviderError;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Holds no resources; cleanup of handlers and announced templates happens in Stop.
        /// </summary>
        public void Dispose()
        {

        }
    }

}
