/*
 * Describes the plugin library to Grasshopper, giving its name, shared icon, description and fixed
 * identifier, and reading the version from the compiled assembly.
 */
using System;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;

namespace MIDI_Listener
{
    public class MIDI_ListenerInfo : GH_AssemblyInfo
    {
        public override string Name => "MIDI Listener";

        public override System.Drawing.Bitmap Icon => Properties.Resources.MIDI_Listener;

        public override string Description => "This is a single node library designed to listen to MIDI input and output CC and note velocities as trees.";

        public override Guid Id => new Guid("48aa5aaa-f92e-44c0-ab7f-d35ae109c4a4");

        
        public override string AuthorName => "Example Author";
        public override string AuthorContact => "author@contact.example";

        /// <summary>
        /// The version comes from the assembly's own metadata, so it follows each build instead of
        /// a hard-coded string.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
