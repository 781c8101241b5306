/*
 * Holds the settings that a data pool sink is built from and defines when two such settings count
 * as equal. The constructor builds the sink name from the dependency object, task id and pool
 * number, then passes it with the symbols to the base class. The equality operators and Equals all
 * route through EqualTarget.
 */
namespace TwinCAT.Measurement.Engine
{
	using TwinCAT.Measurement.Server.Client;
	using System;
	using System.Collections.Generic;
	using TwinCAT.Ads;
	using TwinCAT.TypeSystem;

	/// <summary>
	/// Configuration for <see cref="DataPoolSink"/>
	/// </summary>
	public class DataPoolConfig : SinkConfig_Base
	{
		/// <summary>
		/// For internal use only
		/// </summary>
		/// <param name="taskId"></param>
		/// <param name="dependencyObject"></param>
		/// <param name="symbols"></param>
		/// <param name="properties"></param>
		/// <param name="dataPoolNumber"></param>
		/// <param name="level"></param>
		/// <param name="blockSize"></param>
		/// <param name="flags"></param>
		/// <param name="samplesPerFrame"></param>
        internal DataPoolConfig(uint taskId, string dependencyObject, uint samplesPerFrame, IEnumerable<Symbol> symbols,
                                PayloadCollection<Property> properties, int dataPoolNumber =0,
								uint level =2, uint blockSize =16,uint flags=0x1F)
			:base($"DataPool_{dependencyObject}_x{taskId:X8}_#{dataPoolNumber}",symbols)
		{
			// For dependencyObject "Obj", taskId 0x1A and dataPoolNumber 0, the base receives the
			// name DataPool_Obj_x0000001A_#0, because X8 pads the id to eight hex digits.
			this.TaskId = taskId;
			this.DependencyObject = dependencyObject;
			this.Flags  = flags;
			this.Level = level;
			this.Blocksize = blockSize;
			this.SamplesPerFrame = samplesPerFrame;
			this.Properties = properties;
        }

		internal uint TaskId { get; private set; }
		internal string DependencyObject { get; private set; }
		internal uint Flags { get; private set; }
		internal uint Level { get; private set; }
		public uint Blocksize { get; private set; }
		internal uint SamplesPerFrame { get; private set; }
		internal PayloadCollection<Property> Properties { get; private set; }


		public static bool operator ==(DataPoolConfig first, DataPoolConfig second)
		{
			// Two nulls are equal, and a null against an instance is not, so EqualTarget is never
			// reached with a null argument.
			if ((first is null) || (second is null))
				return (first is null) && (second is null);

			return first.EqualTarget(second);
		}

		public static bool operator !=(DataPoolConfig first, DataPoolConfig second)
		{
			return !(first == second);
		}

		public override bool Equals(object? obj)
		{
			return obj is DataPoolConfig config && this.EqualTarget(config);
		}

		protected virtual bool EqualTarget(DataPoolConfig config)
		{
			// TaskId is not compared, so two configs that differ only in task id are equal.
			return Flags == config.Flags && Level == config.Level
				&& Blocksize == config.Blocksize
				&& SamplesPerFrame == config.SamplesPerFrame
				&& Symbols == config.Symbols
				&& Properties == config.Properties && this.DependencyObject.Equals(config.DependencyObject);
		}

		public override int GetHashCode()
		{
			// Every instance returns the same hash, so configs that EqualTarget treats as equal
			// also share a hash code.
			return 0;
		}
    }

}
