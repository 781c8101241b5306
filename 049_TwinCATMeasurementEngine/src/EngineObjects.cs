/*
 * Models a runtime virtual machine as an engine object. VirtualMachine is a container that builds
 * its MOC_VirtualMachine content during construction. That content turns the config's title and
 * dependency into a create request sent through the runtime client. Symbol generation is passed on
 * to the sub-members that can emit ADS symbols.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_VirtualMachine : MeasurementObjectContent<TwinCAT.Measurement.Server.Client.VirtualMachine>
    {
        /// <summary>
        /// Passes 0 to the base, where MOC_Trigger passes its config's TaskId; Instanciate matches
        /// this by sending TaskId 0.
        /// </summary>
        internal MOC_VirtualMachine(VirtualMachineConfig config) : base(0)
        {
            Config = config;
            Title = config.Title;
        }

        internal VirtualMachineConfig Config { get; }

        private protected override TwinCAT.Measurement.Server.Client.VirtualMachine BuildCreationPayload(Environment env)
        {
            return new TwinCAT.Measurement.Server.Client.VirtualMachine();
        }

        private protected override TwinCAT.Measurement.Server.Client.ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            Server.Client.CreateVirtualMachineIndication indication = new Server.Client.CreateVirtualMachineIndication(CreationPayload);

            indication.TaskId = 0;
            indication.Name = Title;
            indication.State = (ushort)ObjectStateConverter.ToClientState(initialState);
            // Declares exactly one dependency, the object named by Config.DependencyObject.
            indication.SetDependsOn(new string[] { Config.DependencyObject });

            return env.RuntimeClient.CreateVirtualMachine(indication);
        }
    }

    internal class VirtualMachine : EngineContainer<MOC_VirtualMachine>, IVirtualMachine
    {
        internal VirtualMachineConfig Config { get; private protected set; }

        internal VirtualMachine(Environment env, VirtualMachineConfig virtualMachineConfig) : base(env, virtualMachineConfig.Title)
        {
            Config = virtualMachineConfig;
            // Config must be assigned before this call, because CreateMOC reads it to build the
            // content.
            InitMOC(initNow: true);
        }

        private protected override MOC_VirtualMachine CreateMOC()
        {
            return new MOC_VirtualMachine(Config);
        }

        public void GenerateSymbolic(Privalix.TwinCAT.TypeSystem.ITcAdsSymbolInfoGen symGen, int port)
        {
            // Only sub-members implementing IGenerateAdsSymbolInfo emit symbols; all others are
            // skipped.
            foreach (var item in SubMember.OfType<IGenerateAdsSymbolInfo>())
            {
                item.GenerateSymbolic(symGen, port);
            }
        }
    }
}
