// Stand-in for Microsoft.Office.Core (Office's shared COM object model), which is not on the
// package feed: the VBE's command bars, reduced to the members the program calls. The command
// bars hold the controls whoever builds them adds; FindControl searches them by type and id, and
// a control's Execute runs the command it was given.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoControlType
    {
        msoControlButton = 1
    }

    public interface _CommandBars
    {
        /// <summary>The first control of that type and id, or null.</summary>
        CommandBarControl FindControl(object Type, object Id);
    }

    public class CommandBars : _CommandBars
    {
        private readonly List<CommandBarControl> controls = new List<CommandBarControl>();

        public void Add(CommandBarControl control)
        {
            this.controls.Add(control);
        }

        public CommandBarControl FindControl(object Type, object Id)
        {
            return this.controls.Find(c => c.Type.Equals(Type) && c.Id.Equals(Id));
        }
    }

    public class CommandBarControl
    {
        private readonly Action command;

        public CommandBarControl(MsoControlType type, int id, Action command)
        {
            this.Type = type;
            this.Id = id;
            this.command = command;
        }

        public MsoControlType Type { get; }

        public int Id { get; }

        public bool Enabled { get; set; } = true;

        public void Execute()
        {
            this.command();
        }
    }
}
