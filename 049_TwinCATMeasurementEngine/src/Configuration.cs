/*
 * Keeps the input sources, pipelines and job pools of one measurement instance as members of one
 * container and drives them as a group. The Create methods build each object from its config and
 * add it, and the typed properties filter the members back out by type. StartAll starts input
 * sources before pipelines and StopAll stops them in reverse. A start or run failure calls
 * Reanimate before false is returned.
 */
using TwinCAT.Measurement.Server.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using TwinCAT.Measurement.Server.Common;

namespace TwinCAT.Measurement.Engine
{
    internal class Configuration : EngineContainer<MeasurementObjectContent>
    {
        /// <summary>
        /// The container name is the instance id with a "Config_" prefix, so "A1" gives
        /// "Config_A1".
        /// </summary>
        internal Configuration(Environment env, string instanceId)
            : base(env, "Config_" + instanceId)
        {
        }

        /// <summary>
        /// These filters run again on each access, so members added later show up in the next
        /// enumeration.
        /// </summary>
        internal IEnumerable<InputSource_Base> InputSources => SubMember.OfType<InputSource_Base>();
        internal IEnumerable<Pipeline> Pipelines => SubMember.OfType<Pipeline>();
        internal IEnumerable<JobPool> JobPools => SubMember.OfType<JobPool>();

        public IJobPool CreateJobPool(JobPoolConfig jobPoolConfig)
        {
            // The counter is the total job task count of the pools already added, plus 5. With
            // existing pools of 3 and 4 tasks it is 12, with none it is 5, and the sum is narrowed
            // to ushort.
            var counter = (ushort)(JobPools.Sum(a => a.Config.NumberOfJobTasks) + 5);
            var pool = new JobPool(this.Env, jobPoolConfig, counter);
            this.Add(pool);
            this.SetOp<JobPool>();
            return pool;
        }

        public Pipeline CreatePipeline(PipelineConfig config)
        {
            // A multi-task pipeline whose TaskId is 0 is bound to the environment's default job
            // pool. The caller's config object is changed in place, so it keeps that id
            // afterwards.
            if (config.Type == (uint)Server.Common.PipelineType.MultiTask && config.TaskId == 0)
            {
                config.TaskId = Env.GetOrCreateDefaultJobPool().Id;
            }

            var pipeline = new Pipeline(this.Env, config);
            this.Add(pipeline);
            return pipeline;
        }

        internal InputSource_Base CreateInputSource(InputSourceConfig_Base config, bool newSource = false)
        {
            InputSource_Base result = null;

            // Unless a new source is requested, a source whose config compares equal with == is
            // returned and nothing is added.
            if (!newSource)
            {
                result = this.InputSources.FirstOrDefault(ips => ips.ConfigBase == config);
            }

            if (result == null)
            {
                // Type cases are tried in order and the first match wins. An unlisted config type
                // leaves result null, so null is returned and nothing is added.
                switch (config)
                {
                    case InputSourceConfig_ADS adsConfig:
                        result = new InputSource_ADS(this.Env, adsConfig);
                        break;
                    case InputSourceConfig_MQTT mqttConfig:
                        result = new InputSource_MQTT(this.Env, mqttConfig);
                        break;
                    case InputSourceConfig_AnalyticsFile afConfig:
                        result = new InputSource_AnalyticsFile(this.Env, afConfig);
                        break;
                    case InputSourceConfig_OPC opcConfig:
                        result = new InputSource_OPC(this.Env, opcConfig);
                        break;
                    case InputSourceConfig_DB dbConfig:
                        result = new InputSource_DB(this.Env, dbConfig);
                        break;
                    case InputSourceConfig_StorageProvider memConfig:
                        result = new InputSource_StorageProvider(this.Env, memConfig);
                        break;
                    case InputSourceConfig_Camera camConfig:
                        result = new InputSource_Camera(this.Env, camConfig);
                        break;
                    case InputSourceConfig_ImageFile imgConfig:
                        result = new InputSource_ImageFile(this.Env, imgConfig);
                        break;
                    case InputSourceConfig_StorageProviderSlave memSlaveConfig:
                        result = new InputSource_StorageProviderSlave(this.Env, memSlaveConfig);
                        break;
                    case InputSourceConfig_VirtualSource virtualConfig:
                        result = new InputSource_VirtualSource(this.Env, virtualConfig);
                        break;
                    case InputSourceConfig_ScopeFile scopeconfig:
                        result = new InputSource_ScopeFile(this.Env, scopeconfig);
                        break;
                    default:
                        break;
                }
                if (result != null)
                {
                    this.Add(result);
                }
            }

            return result;
        }

        private protected override MeasurementObjectContent CreateMOC()
        {
            return null;
        }

        /// <summary>
        /// Runs lazily: no pipeline is asked until the result is enumerated, and the groups come
        /// out pipeline by pipeline.
        /// </summary>
        internal IEnumerable<ReceiveGroup> InitSendGroups()
        {
            foreach (var pipeline in this.Pipelines)
            {
                foreach (var sendGroup in pipeline.InitSendGroups())
                {
                    yield return sendGroup;
                }
            }
        }

        /// <summary>
        /// The first failure ends the loop, resets every pipeline and source through Reanimate and
        /// gives false, so later items are never started.
        /// </summary>
        internal bool StartAll()
        {
            foreach (var inputSource in this.InputSources)
            {
                if (!inputSource.Start())
                {
                    this.Reanimate();
                    return false;
                }
            }

            foreach (var pipe in this.Pipelines)
            {
                if (!pipe.Start())
                {
                    this.Reanimate();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only pipelines are run here. A failing pipeline triggers Reanimate and false, and the
        /// pipelines after it are not run.
        /// </summary>
        internal bool RunAll()
        {
            foreach (var pipe in this.Pipelines)
            {
                if (!pipe.Run())
                {
                    this.Reanimate();
                    return false;
                }
            }

            return true;
        }

        internal void BreakAll()
        {
            foreach (var pipe in this.Pipelines)
            {
                pipe.Break(1000);
            }
        }
        internal void ResumeAll()
        {
            foreach (var pipe in this.Pipelines)
            {
                pipe.Resume(1000);
            }
        }

        /// <summary>
        /// Results are not checked, so every pipeline and source gets its Stop call even when an
        /// earlier one fails.
        /// </summary>
        internal void StopAll()
        {
            foreach (var pipe in this.Pipelines)
            {
                pipe.Stop();
            }

            foreach (var inputSource in this.InputSources)
            {
                inputSource.Stop();
            }
        }

        internal void Reanimate()
        {
            foreach (var pipe in this.Pipelines)
            {
                pipe.Reanimate();
            }

            foreach (var inputSource in this.InputSources)
            {
                inputSource.ResetSafeOp();
            }
        }

        internal void SetDataContext(IDataContext context, IStage stage)
        {
            stage.SelectedDataContext = context;
        }

        protected override void Dispose(bool disposing)
        {
            // A disposing call with no runtime client returns before base.Dispose, so the base
            // cleanup does not run on that call. The finalizer passes false and always reaches it.
            if (disposing && this.Env.RuntimeClient == null)
            {            
                return;
            }
            if (!this._Disposed)
            {
            }
            base.Dispose(disposing);
        }
        ~Configuration()
        {
            this.Dispose(false);
        }
    }
}
