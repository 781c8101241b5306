/*
 * Holds a job pool's name and task count; a count of 0 is replaced by DEFAULT_NUMBER_OF_TASKS, so
 * new JobPoolConfig("P", 0) gets 5 tasks.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class JobPoolConfig
    {
        public const ushort DEFAULT_NUMBER_OF_TASKS = 5;

        public JobPoolConfig(string jobPoolName, ushort numberOfJobTasks = DEFAULT_NUMBER_OF_TASKS)
        {
            JobPoolName = jobPoolName;
            NumberOfJobTasks = numberOfJobTasks == 0 ? DEFAULT_NUMBER_OF_TASKS : numberOfJobTasks;
        }

        public string JobPoolName { get; private protected set; }
        public ushort NumberOfJobTasks { get; private set; }
    }
}
