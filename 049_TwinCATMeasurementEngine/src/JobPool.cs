using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// A pool of processing jobs to handle CPU intensive input source object tasks
    /// </summary>
    internal class JobPool : EngineContainer<MOC_JobPool>, IJobPool
    {
        /// <summary>
        /// The container name is built from the pool name, e.g. "Main" gives "JobPool_Main".
        /// </summary>
        internal JobPool(Environment env, JobPoolConfig config, ushort tasksInUse): base(env, $"JobPool_{config.JobPoolName}")
        {
            this.Config = config;
            this.TasksInUse = tasksInUse;
            // Config and task count must be set before InitMOC, since CreateMOC reads both.
            this.InitMOC(true);
        }

        /// <summary>
        /// Configuaration of the job pool
        /// </summary>
        internal JobPoolConfig Config { get; private protected set; }
        /// <summary>
        /// Number of tasks in use inside the pool
        /// </summary>
        internal ushort TasksInUse { get; private protected set; }

        /// <summary>
        /// Instanciate the underlying measurement object content object
        /// </summary>
        /// <returns></returns>
        private protected override MOC_JobPool CreateMOC()
        {
            return new MOC_JobPool(this.Config.JobPoolName, this.Config.NumberOfJobTasks, this.TasksInUse);
        }
    }
}
