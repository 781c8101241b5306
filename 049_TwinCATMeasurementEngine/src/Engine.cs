using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Definition;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// The engine's entry point: it opens a session and a runtime at the measurement server
    /// (<see cref="EngineConfig.ServerPort"/>), holds the configuration (job pools, input sources,
    /// pipelines) and links members. Messages of the members and the server's log lines arrive at
    /// <see cref="MessageEvent"/> and <see cref="LogEvent"/>.
    /// </summary>
    public class Engine : IDisposable
    {
        private readonly Environment _Env;
        private readonly bool _OwnsEnvironment;
        private readonly Configuration _Configuration;
        private readonly LogBridge _LogBridge;
        private bool _ShutDown;
        private bool _Disposed;

        /// <summary>
        /// Connects to the server and creates the runtime; throws when the server cannot be reached
        /// or refuses the session or runtime.
        /// </summary>
        public Engine(EngineConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (config.MessageHandler != null) MessageEvent += config.MessageHandler;
            if (config.LogHandler != null) LogEvent += config.LogHandler;

            // The bridge must be set before the environment is created: its clients report through it.
            _LogBridge = new LogBridge(this);
            config.EnvLogHandler = _LogBridge;
            _OwnsEnvironment = config.SharedEnvironment == null;
            _Env = config.SharedEnvironment ?? new Environment(config);
            _Configuration = new Configuration(_Env, _Env.InstanceId);
            _Configuration.MessageEvent += (s, e) => MessageEvent?.Invoke(s, e);
        }

        /// <summary>Messages of the engine and its members.</summary>
        public event EventHandler<MessageEventArgs>? MessageEvent;

        /// <summary>Log lines of the measurement server (session and runtime).</summary>
        public event EventHandler<MessageEventArgs>? LogEvent;

        /// <summary>All members of the configuration, nested ones included.</summary>
        public IEnumerable<IEngineMember> SubmemberRecursive => _Configuration.SubMemberRecursive;

        #region Create

        public IJobPool CreateJobPool(JobPoolConfig config) => _Configuration.CreateJobPool(config);

        /// <summary>
        /// An input source of the config's kind; without <paramref name="newSource"/> a source made
        /// from the same config object is reused. Null for an unknown kind of config.
        /// </summary>
        public IExternalSource CreateInputSource(InputSourceConfig_Base config, bool newSource = false)
            => _Configuration.CreateInputSource(config, newSource);

        public IPipeline CreatePipeline(PipelineConfig config) => _Configuration.CreatePipeline(config);

        /// <summary>
        /// Links a source to a sink: a data pointer source (module output, parameter, mapped input)
        /// to a module input or to a sink of loggers and triggers; an external input (of an input
        /// source) is mapped into the pipeline that holds the sink first. With
        /// <paramref name="copyValue"/> a sink that can copy the value does so instead of pointing
        /// to it. Returns the link (the module input's link, the mapped input or the sink), or null
        /// when the pair cannot be linked.
        /// </summary>
        public IEngineMember? CreateLink(IEngineMember source, IEngineMember sink, bool copyValue = false, string? customSymbolName = null)
        {
            if (source == null || sink == null) return null;
            if (copyValue && sink is ICopyValueSink copySink) copySink.CopyValue = true;

            switch (source)
            {
                case IDataPointerSource_Internal pointerSource when sink is IModuleInputPointer_Internal input:
                    input.AddLink(_Env, pointerSource, null, false);
                    return input.Link;
                case IDataPointerSource_Internal pointerSource when sink is IDataPointerSink pointerSink:
                    pointerSink.AddLink(pointerSource, customSymbolName);
                    return sink;
                case IExternalInput externalInput:
                    var pipeline = _Configuration.Pipelines.FirstOrDefault(p => p.SubMemberRecursive.Contains(sink));
                    return pipeline?.InputMapping.CreateLink(externalInput, sink, customSymbolName);
                default:
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// Removes (and disposes) a member, wherever in the configuration it is; a module with the links of its inputs, a link
        /// from its module input, an input from its source or input mapping. True for no member (null: nothing is left to
        /// remove), false when no container holds the member.
        /// </summary>
        public bool Remove(IEngineMember member)
        {
            if (member == null) return true;
            if (member is ILink link)
            {
                if (link.Sink is IModuleInputPointer input && input.IsLinkedTo(link.Source as IDataPointerSource))
                {
                    input.RemoveLink();
                    return true;
                }
                return false;
            }
            // a module's links live at its inputs and go with it, so the inputs they were linked to can be removed after it
            if (member is IModule module)
                foreach (var input in module.SubMemberRecursive.OfType<IModuleInputPointer>()) input.RemoveLink();
            if (_Configuration.Remove(member)) return true;
            // an input of a source or of an input mapping is held by that container, not as its member
            if (member is IInputBase held && _Configuration.SubMemberRecursive.OfType<IInputBaseContainer>().FirstOrDefault(c => c.Contains(held)) is IInputBaseContainer holder)
            {
                holder.Remove(held);
                return true;
            }
            return false;
        }

        /// <summary>Loads the data types of an ADS symbol upload (header version 3) into the type system; returns their number.</summary>
        public int LoadTypesFromAdsSymbolInfo(byte[] symbolInfo)
        {
            if (symbolInfo == null || symbolInfo.Length == 0) return 0;
            return _Env.TypeSystemHelper.LoadTypesFromAdsSymbolInfo(symbolInfo, TcSymbolHdrVer.Ver3);
        }

        /// <summary>Memory left in the runtime (RT) and the system (OS).</summary>
        public RuntimeMemory AvailableMemory() => _Env.AvailableMemory();

        /// <summary>
        /// Stops the pipelines and sources, removes all members and deletes runtime and session at
        /// the server. The engine cannot be used afterwards.
        /// </summary>
        public void ShutDown()
        {
            if (_ShutDown) return;
            _ShutDown = true;
            try
            {
                if (_Env.RuntimeClient != null)
                {
                    _Configuration.StopAll();
                }
            }
            catch (Exception ex)
            {
                _LogBridge.OnMessage(new MessageEventArgs($"Engine shutdown: {ex.Message}", MessageEventArgs.MessageType.Warning));
            }
            finally
            {
                _Configuration.Dispose();
                if (_OwnsEnvironment) _Env.Dispose();
            }
        }

        public void Dispose()
        {
            if (_Disposed) return;
            _Disposed = true;
            ShutDown();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The environment's log handler: engine messages go to <see cref="MessageEvent"/>, the
        /// server's log lines to <see cref="LogEvent"/>.
        /// </summary>
        private sealed class LogBridge : ILogHandler
        {
            private readonly Engine _Engine;

            internal LogBridge(Engine engine) => _Engine = engine;

            public void OnMessage(MessageEventArgs e) => _Engine.MessageEvent?.Invoke(_Engine, e);

            public void OnLog(LogEventArgs e)
                => _Engine.LogEvent?.Invoke(_Engine, new MessageEventArgs(e.Message, EngineLogHandler.SeverityTypeToMessageType(e.Type)));
        }
    }
}
