/*
 * Wraps a loadable module as a measurement object with a per-process unique title. Init looks up
 * the module instance by its info and title, loads its dependencies and fetches init data if none
 * was supplied, then hands over to the base Init. Instanciate sends a create request built from
 * title, library id, init data and task. If that request throws an ADS error, it records the error
 * and creates the object again in the Error state.
 */
using Privalix.TwinCAT.TypeSystem;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Measurement.Engine.Helper;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_Module : MeasurementObjectContent
    {
        private readonly ModuleInfo _ModuleInfo;
        private byte[] _InitData;

        /// <summary>
        /// Shared by all modules; Interlocked keeps suffixes unique when modules are built on
        /// several threads.
        /// </summary>
        private static long _ModuleCounter = 0;

        internal MOC_Module(ModuleInfo moduleInfo, byte[] initData, uint taskId) : base(taskId)
        {
            this._ModuleInfo = moduleInfo;
            this._InitData = initData;

            long counter = Interlocked.Increment(ref _ModuleCounter);

            // For example, the third module created whose info is named "Scope" gets the title
            // "Scope_3".
            this.Title = $"{this._ModuleInfo.Name}_{counter}";
        }

        internal ITcModuleInst Instance { get; private set; }

        public ModuleErrorInfo ErrorInfo { get; private set; }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var createIndication = ObjectCreateIndication.Create(Title, _ModuleInfo.LibraryId, _InitData, Task);
            createIndication.Object.ObjectState = ObjectStateConverter.ToClientState(initialState);

            try
            {
                return env.CreateObject(createIndication);
            }
            catch (AdsErrorException ex)
            {
                // License failures are reported apart from other initialization failures, keeping
                // the ADS code and message.
                ErrorInfo = new ModuleErrorInfo(ex.IsLicenseError() ? ModuleError.LicenseError : ModuleError.InitializationError, (int)ex.ErrorCode, ex.Message);
                createIndication.Object.ObjectState = Server.Client.ObjectState.Error;
                // The second request still creates the object, marked as Error; an exception from
                // this call is not caught here.
                return env.CreateObject(createIndication);
            }
        }

        internal override ObjectCreateResponse Init(Environment env, ObjectState initialState)
        {
            this.Instance = env.ModuleManagerHelper.GetInstance(_ModuleInfo, 0x12345678, Title);

            env.LoadDependencies(this.Instance);

            // Init data passed to the constructor is kept; it is only read from the instance when
            // none was given.
            this._InitData ??= env.ModuleManagerHelper.GetInitData(this.Instance);

            return base.Init(env, initialState);
        }
    }
}
