using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using NAudio.Midi;

namespace MIDI_Listener
{
    public class MIDI_Listener : GH_Component
    {
        private bool _ccDirty = false;           // true when CC values changed
        private bool _velocityDirty = false;     // true when note velocity values changed
        private MidiIn _midiIn = null;
        private int _channelFilter;
        private bool _runMidi = false;

        // Thread-safe storage for CC (0–127) and note velocity (0–127) values
        private readonly int[] _cc = new int[128];
        private readonly int[] _noteVelocity = new int[128];

        private readonly object _sync = new object();

        // Track which MIDI device our _midiIn is currently bound to.
        // -1 = none open.
        private int _currentDeviceIndex = -1;

        private int _cooldownMs = 100;            // minimal interval between solutions
        private bool _timerScheduled = false;     // prevent duplicate scheduling

        public MIDI_Listener()
          : base("MIDI Listener", "MIDI IN",
              "A simple MIDI IN node to connect physical controllers with Grasshopper. Outputs CC and note velocities as trees.",
              "Params", "Input")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Device index", "ID",
                "Index of the MIDI input device to read.", GH_ParamAccess.item, 0);

            pManager.AddIntegerParameter("Channel", "Ch",
                "MIDI channel 1–16, or 0 to read all channels.", GH_ParamAccess.item, 0);

            pManager.AddBooleanParameter(
                "Listen/Stop",
                "⏻",
                "True to listen and update; false to stop the block.",
                GH_ParamAccess.item,
                true
            );

            pManager.AddIntegerParameter("Output rate (ms)", "Rate",
                "Interval in milliseconds between two subsequent outputs.", GH_ParamAccess.item, 100);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Available MIDI Inputs IDs", "ID?",
                "Message listing available MIDI input devices.", GH_ParamAccess.item);

            // Tree outputs: 128 lists each, path {0}
            pManager.AddIntegerParameter("CC", "CC",
                "List of 128 CC values (CC number = index).", GH_ParamAccess.tree);

            pManager.AddIntegerParameter("Note Velocity", "Vel",
                "List of 128 note velocities (note number = index).", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Read and validate inputs
            int deviceIndex = 0;
            int channelIn = 0;
            bool run = true;
            int cooldown = 100;

            if (!DA.GetData(0, ref deviceIndex))
                return;
            if (!DA.GetData(1, ref channelIn))
                return;
            if (!DA.GetData(2, ref run))
                return;
            if (!DA.GetData(3, ref cooldown))
                return;

            // Clamp channel to [0,16]: 0 = all, 1–16 = specific channel
            channelIn = Math.Max(0, Math.Min(16, channelIn));
            // cooldown must be at least 1 ms, so a rate of 0 outputs as often as the host allows
            if (cooldown < 1)
                cooldown = 1;


            _cooldownMs = cooldown;
            _channelFilter = channelIn;    // 0 = all channels, 1–16 = specific
            _runMidi = run;

            // 1) List available input devices (for debugging / output 0)
            string devices;
            try
            {
                var deviceList = new List<string>();
                // Re-enumerated on every solution so newly attached devices appear in the list
                // without reloading the node.
                int count = MidiIn.NumberOfDevices;

                for (int i = 0; i < count; i++)
                {
                    var info = MidiIn.DeviceInfo(i);
                    deviceList.Add($"{i}: {info.ProductName}");
                }
                devices = deviceList.Count > 0
                    ? string.Join(Environment.NewLine, deviceList)
                    : "No MIDI input devices found.";
            }
            catch (Exception ex)
            {
                devices = "MIDI error: " + ex.Message;
            }

            // 2) MIDI device lifecycle management
            if (!_runMidi)
            {
                // Stopping closes the port, which also zeroes all values.
                CloseMidiIn();
            }
            else
            {
                try
                {
                    int deviceCount = MidiIn.NumberOfDevices;

                    // Validate device index
                    if (deviceIndex >= 0 && deviceIndex < deviceCount)
                    {
                        // Only (re)open if device index actually changed
                        if (_midiIn == null || _currentDeviceIndex != deviceIndex)
                        {
                            // Closing before opening also clears the stored values, so a new
                            // device starts from all zeros.
                            CloseMidiIn();

                            _midiIn = new MidiIn(deviceIndex);
                            // The handler is attached before Start so no message arrives before it
                            // is in place.
                            _midiIn.MessageReceived += OnMidiMessage;
                            _midiIn.Start();

                            _currentDeviceIndex = deviceIndex;
                        }
                    }
                    else
                    {
                        // Invalid device index: make sure nothing is open
                        CloseMidiIn();
                    }
                }
                catch (Exception ex)
                {
                    // If this fails (e.g. MIDI route not found), ensure no MIDI in and say why
                    CloseMidiIn();
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "MIDI error: " + ex.Message);
                }
            }

            // 3) Snapshot CC and note velocity values under lock
            int[] ccSnapshot;
            int[] velSnapshot;
            // The handler thread may write during the copy; cloning under the lock gives one
            // consistent moment for both outputs.
            lock (_sync)
            {
                ccSnapshot = (int[])_cc.Clone();
                velSnapshot = (int[])_noteVelocity.Clone();
            }

            // 4) Build GH trees: single branch {0} with 128 items each
            var path0 = new GH_Path(0);

            var ccTree = new GH_Structure<GH_Integer>();
            var velTree = new GH_Structure<GH_Integer>();

            for (int i = 0; i < 128; i++)
            {
                ccTree.Append(new GH_Integer(ccSnapshot[i]), path0);
                velTree.Append(new GH_Integer(velSnapshot[i]), path0);
            }

            // 5) Set outputs
            DA.SetData(0, devices);         // output 0: device list
            DA.SetDataTree(1, ccTree);      // output 1: CC tree
            DA.SetDataTree(2, velTree);     // output 2: note velocity tree
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            // Only one timer chain may exist: _timerScheduled stays true until the callback stops
            // rescheduling, so repeated solutions do not stack extra timers.
            if (_runMidi && !_timerScheduled)
            {
                _timerScheduled = true;

                var doc = OnPingDocument();
                doc?.ScheduleSolution(_cooldownMs, TimerCallback);
            }
        }

        /// <summary>
        /// Polls the dirty flags at the output rate instead of expiring on every MIDI message, so a
        /// fast controller triggers at most one solution per interval, e.g. 100 ms gives at most 10
        /// recomputes per second.
        /// </summary>
        private void TimerCallback(GH_Document doc)
        {
            if (!_runMidi)
            {
                _timerScheduled = false;
                return;
            }

            bool changed = false;

            lock (_sync)
            {
                if (_ccDirty || _velocityDirty)
                {
                    changed = true;
                    _ccDirty = false;
                    _velocityDirty = false;
                }
            }

            // The document solves right after its scheduled callbacks, so marking the component is
            // enough; a recompute here would start a solution inside that one.
            if (changed)
                ExpireSolution(recompute: false);

            // A stop ends the chain and clears the flag, letting a later solution start a fresh one.
            if (_runMidi)
                doc?.ScheduleSolution(_cooldownMs, TimerCallback);
            else
                _timerScheduled = false;
        }

        /// <summary>
        /// Runs on the MIDI driver's thread, not the canvas thread, so every write to the shared
        /// arrays and flags is taken under _sync.
        /// </summary>
        private void OnMidiMessage(object sender, MidiInMessageEventArgs e)
        {
            var evInput = e.MidiEvent;
            if (evInput == null)
                return;

            int eventChannel = GetChannel(evInput);
            // With filter 0 this is irrelevant; events of unknown type report -1 and pass through
            // unfiltered only when all channels are read.
            bool inChannel = (eventChannel == _channelFilter);

            // If filter is on (1–16) and this message is on another channel → skip
            if (_channelFilter != 0 && (eventChannel < 0 || !inChannel))
                return;

            // Control Change (CC)
            if (evInput is ControlChangeEvent cc)
            {
                int controller = (int)cc.Controller; // 0–127
                if (controller >= 0 && controller < 128)
                {
                    lock (_sync)
                    {
                        _cc[controller] = cc.ControllerValue;
                        _ccDirty = true;
                    }
                }
                return;
            }

            // Explicit note off: reset velocity
            if (evInput is NoteEvent noteOff &&
                noteOff.CommandCode == MidiCommandCode.NoteOff)
            {
                int note = noteOff.NoteNumber;
                if (note >= 0 && note < 128)
                {
                    lock (_sync)
                    {
                        _noteVelocity[note] = 0;
                        _velocityDirty = true;
                    }
                }
                return;
            }

            // Note On: set velocity
            if (evInput is NoteOnEvent noteOn)
            {
                int note = noteOn.NoteNumber; // 0–127
                if (note >= 0 && note < 128)
                {
                    lock (_sync)
                    {
                        _noteVelocity[note] = noteOn.Velocity;
                        _velocityDirty = true;
                    }
                }
                return;
            }

            // Some MIDI stacks send "Note On" with velocity 0 as note off
            if (evInput is NoteEvent noteEv && noteEv.Velocity == 0)
            {
                int note = noteEv.NoteNumber;
                if (note >= 0 && note < 128)
                {
                    lock (_sync)
                    {
                        _noteVelocity[note] = 0;
                        _velocityDirty = true;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// The NoteOnEvent case comes first, although it is also a NoteEvent; only note and CC
        /// events report a channel, everything else yields -1.
        /// </summary>
        private static int GetChannel(MidiEvent ev)
        {
            if (ev is NoteOnEvent noteOn)
                return noteOn.Channel;
            if (ev is ControlChangeEvent cc)
                return cc.Channel;
            if (ev is NoteEvent ne)
                return ne.Channel;

            // fallback: unknown, we treat it as "no channel info"
            return -1;
        }
        /// <summary>
        /// Safe to call repeatedly: returns early when nothing is open. Teardown errors are
        /// swallowed so the fields are still reset.
        /// </summary>
        private void CloseMidiIn()
        {
            if (_midiIn == null)
                return;

            try
            {
                _midiIn.MessageReceived -= OnMidiMessage;
                _midiIn.Stop();
                _midiIn.Dispose();
            }
            catch
            {
            }

            _midiIn = null;
            _currentDeviceIndex = -1;

            // Reset all controller values to 0 so the grid clears immediately
            lock (_sync)
            {
                Array.Clear(_cc, 0, _cc.Length);
                Array.Clear(_noteVelocity, 0, _noteVelocity.Length);
                _ccDirty = true;
                _velocityDirty = true;
            }

        }

        /// <summary>
        /// Deleting the component, or closing its document, lets the device go to other programs.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            CloseMidiIn();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
                CloseMidiIn();
            base.DocumentContextChanged(document, context);
        }

        public override GH_Exposure Exposure => GH_Exposure.quinary;

        protected override Bitmap Icon => Properties.Resources.MIDI_Listener;

        public override Guid ComponentGuid =>
            new Guid("5b608b7e-52a1-4c15-ad9e-b15a236dd432");
    }
}
