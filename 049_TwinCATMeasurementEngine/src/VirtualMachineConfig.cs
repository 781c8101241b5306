/*
 * Holds the settings of one virtual machine, namely flags, stack size and call stack size, under a
 * generated title. It defines value equality over them. The == and != operators and Equals all go
 * through the same virtual EqualTarget comparison.
 */
using System;
using System.Security.Cryptography;

namespace TwinCAT.Measurement.Engine
{
    public class VirtualMachineConfig
    {
        internal VirtualMachineConfig(string dependencyObject, uint flags, uint stacksize, uint callstacksize, int virtualMachineNumer = 0)
        {
            // For example, dependency object "Cam" with number 2 yields "VirtualMachine_Cam_#2".
            // Because the title encodes both, EqualTarget checks DependencyObject and the number
            // only through Title.
            this.Title = $"VirtualMachine_{dependencyObject}_#{virtualMachineNumer}";
            this.DependencyObject = dependencyObject;
            this.Flags = flags;
            this.StackSize = stacksize;
            this.CallStackSize = callstacksize;
        }
        public string Title { get; private protected set; }
        internal string DependencyObject { get; private set; }
        internal uint Flags { get; private set; }
        internal uint StackSize { get; private set; }
        internal uint CallStackSize { get; private set; }

        public static bool operator ==(VirtualMachineConfig first, VirtualMachineConfig second)
        {
            // Null handling keeps the comparison from calling into a null instance, and two nulls
            // compare equal.
            if (!(first is null) && !(second is null))
            {
                return first.EqualTarget(second);
            }
            else
            {
                return (first is null) && (second is null) ? true : false;
            }
        }

        public static bool operator !=(VirtualMachineConfig first, VirtualMachineConfig second)
        {
            return !(first == second);
        }

        public override bool Equals(object obj)
        {
            return obj is VirtualMachineConfig config && this.EqualTarget(config);
        }

        protected virtual bool EqualTarget(VirtualMachineConfig config)
        {
            return this.Title == config.Title &&
                this.Flags == config.Flags &&
                this.StackSize == config.StackSize &&
                this.CallStackSize == config.CallStackSize;
        }

        /// <summary>
        /// Returning one constant for every instance keeps the hash consistent with EqualTarget,
        /// including in subclasses that override it.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
