/*
 * Describes a job pool as a measurement object. The constructor fixes its name, the number of
 * tasks to create and the task index to start from, and sets the title to "JobPool_" plus the
 * name. BuildCreationPayload turns these values into a list of TComTask entries. Instanciate sends
 * the base's CreationPayload with the name and converted state to the runtime client, and
 * SetJobTasks asks the base to update the configuration.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_JobPool : MeasurementObjectContent<Server.Client.JobPool>
    {
        internal string JobPoolName { get; private set; }
        internal ushort NumberOfJobTasks { get; private set; }
        internal ushort TasksInUse { get; private set; }

        internal MOC_JobPool(string jobPoolName, ushort numberOfJobTasks, ushort tasksInUse) : base(0)
        {
            JobPoolName = jobPoolName;
            NumberOfJobTasks = numberOfJobTasks;
            TasksInUse = tasksInUse;
            Title = "JobPool_" + JobPoolName;
        }

        internal void SetJobTasks(Environment env)
        {
            UpdateConfig(env);
        }

        private protected override Server.Client.JobPool BuildCreationPayload(Environment env)
        {
            PayloadCollection<TComTask> taskPayload = new PayloadCollection<TComTask>();

            int skipped = 0;
            // Example: TasksInUse 7 and NumberOfJobTasks 5 give indices 7, 8, 10, 11 and 12, since
            // reaching 9 moves to 10 and lifts the bound from 12 to 13; a count of 0 yields an
            // empty list.
            for (ushort index = TasksInUse; index < NumberOfJobTasks + TasksInUse + skipped; index++)
            {
                // Index 9 is skipped. Raising skipped also moves the loop bound up by one, so
                // the pool still gets its full count of tasks.
                if (index == 9)
                {
                    index++;
                    skipped++;
                }

                TComTask tComTask = new TComTask();

                // Each field derives from the index: index 10 gives port 360, name "JobPoolTask10"
                // and priority 12.
                tComTask.Port = (ushort)(350 + index);
                tComTask.Name = "JobPoolTask" + index;
                tComTask.Priority = (ushort)(index + 2);

                taskPayload.Add(tComTask);
            }

            Server.Client.JobPool jobPool = new Server.Client.JobPool();
            jobPool.Tasks = taskPayload;

            return jobPool;
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var jobpoolIndication = new CreateJobPoolIndication(CreationPayload)
            {
                Name = JobPoolName,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };

            return env.RuntimeClient.CreateJobPool(jobpoolIndication);
        }
    }
}
