/*
 * Defines input types that read from external sources, each passing its typed source description
 * to the Input_ExternalSource base unchanged. Input_VirtualSource is the only one with extra
 * behaviour: at construction it may create and own a constant generator, and it answers the
 * IEngineObject members by delegating to that generator. When no generator exists, those members
 * return fixed defaults. Disposal releases the generator through the standard dispose pattern.
 */
using System;

using TwinCAT.Ads;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_ScopeFile : Input_ExternalSource
    {
        internal Input_ScopeFile(Environment env, InputConfiguration_Base inputConfig,
            InputSource_ScopeFile inSource) : base(env, inputConfig, inSource)
        {
        }
    }


    internal class Input_StorageProviderSlave : Input_ExternalSource
    {
        internal Input_StorageProviderSlave(Environment env, InputConfiguration_Base inputConfig,
            InputSource_StorageProviderSlave inSource) : base(env, inputConfig, inSource)
        {
        }
    }


    internal class Input_StorageProvider : Input_ExternalSource
    {
        internal Input_StorageProvider(Environment env, InputConfiguration_Base inputConfig,
            InputSource_StorageProvider inSource) : base(env, inputConfig, inSource)
        {
        }
    }

    internal class Input_VirtualSource : Input_ExternalSource, IEngineObject
    {
        /// <summary>
        /// Guards against running cleanup twice, so the generator is disposed at most once even if
        /// Dispose is called repeatedly.
        /// </summary>
        protected bool disposed = false;

        /// <summary>
        /// Without a generator, Id and SortPriority read 0, State is Invalid and
        /// ModuleManagerHelper is null; setting SortPriority is then silently ignored.
        /// </summary>
        public uint Id => (Generator == null) ? 0 : Generator.Id;
        public uint SortPriority { 
                                   get { return (Generator != null) ? Generator.SortPriority : 0; }
                                   set { if (Generator != null) Generator.SortPriority = value; } }
        public ObjectState State => (Generator == null) ? ObjectState.Invalid : Generator.State;
        public ModuleManagerHelper ModuleManagerHelper => Generator?.ModuleManagerHelper;

        internal Generator_Base<MOC_ConstGenerator> Generator {  get; private set; }

        internal Input_VirtualSource(Environment env, InputConfiguration_Base inputConfig,
            InputSource_VirtualSource inSource) : base(env, inputConfig, inSource)
        {
            // Other configuration types leave Generator null. A virtual-source configuration whose
            // generator config is not a ConstGeneratorConfig also leaves it null.
            if (inputConfig is InputConfiguration_VirtualSource) CreateGenerator();
        }

        private void CreateGenerator()
        {
            InputConfiguration_VirtualSource cfg = InputConfig as InputConfiguration_VirtualSource;

            if (cfg != null)
            {
                ConstGeneratorConfig gc = cfg.GeneratorConfig as ConstGeneratorConfig;

                if (gc != null)
                {
                    Generator = new ConstGenerator(Env, gc);

                    // Ties the input symbol's index group to the new generator's Id.
                    Symbol.IndexGroup = Generator.Id;

                    // The generator is moved to safe-op before op, so it is running once
                    // construction returns.
                    Generator.SetSafeOp();
                    Generator.SetOp();
                }
            }
        }

        public TwinCAT.Measurement.Server.Client.ObjectInfo GetObjectInfo()
        {
            return (Generator == null) ? null : Generator.GetObjectInfo();
        }

        public string ReadObjectInfo()
        {
            return (Generator == null) ? string.Empty : Generator.ReadObjectInfo();
        }

        /// <summary>
        /// The generator is released only on the explicit Dispose path; the finalizer path just
        /// marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Generator != null)
                    {
                        Generator.Dispose();
                        // Clearing the reference makes the delegating members fall back to their
                        // defaults after disposal.
                        Generator = null;
                    }
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            // Dont change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // The finalizer is suppressed because cleanup has already run.
            System.GC.SuppressFinalize(this);
        }

        ~Input_VirtualSource()
        {
            // Dont change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }
}
