using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>
    /// A MeasurementMultiCommands is a special MeasurementCommand
    /// that aggregates multiple MeasurementCommands.
    /// </summary>
    public class MeasurementMultiCommand : MeasurementCommand
    {
        #region fields

        /// <summary>
        /// Always holds at least the command passed to the constructor, unless later code clears
        /// the list.
        /// </summary>
        private List<MeasurementCommand> subCommands = new List<MeasurementCommand>();

        #endregion fields

        #region constructor

        /// <summary>
        /// constructor with the first command this measurement command
        /// is set to be equal to the measurementcommand
        /// </summary>
        /// <param name="first">MeasurementCommand</param>
        internal MeasurementMultiCommand(MeasurementCommand first)
            : base(first.Name, first.Namespace)
        {
            this.subCommands.Add(first);
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// adds a subcommand to this MultiCommand
        /// </summary>
        /// <param name="cmd">MeasurementCommand</param>
        internal void AddSubCommand(MeasurementCommand cmd)
        {
            // Null or already skipped commands are ignored rather than stored.
            if (cmd != null && !cmd.Skipped)
                this.subCommands.Add(cmd);
        }

        #endregion public methods

        #region overrides

        /// <summary>
        /// redoing means redoing all subcommands
        /// </summary>
        public override void Redo()
        {
            if (this.subCommands.Count == 0)
                this.Skipped = true;

            if (this.Skipped)
                return;

            // If any subcommand throws, the whole group is marked skipped and later Redo and Undo
            // calls do nothing. Subcommands already run stay applied.
            try
            {
                for (int i = 0; i < this.subCommands.Count; i++)
                {
                    this.subCommands[i].Redo();
                }
            }
            catch (Exception)
            {
                this.Skipped = true;
                throw;
            }
        }

        /// <summary>
        /// undoing means undoing all subcommands in backwards order
        /// </summary>
        public override void Undo()
        {
            if (this.subCommands.Count == 0)
                this.Skipped = true;

            if (this.Skipped)
                return;

            try
            {
                // Runs in reverse so later changes are undone before the ones they depend on.
                for (int i = this.subCommands.Count - 1; i >= 0; i--)
                {
                    this.subCommands[i].Undo();
                }
            }
            catch (Exception)
            {
                // Marks the group skipped after a failed undo; the subcommands undone before the
                // failure stay undone.
                this.Skipped = true;
                throw;
            }
        }

        #endregion overrides
    }
}
