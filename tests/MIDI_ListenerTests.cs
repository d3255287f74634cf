using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Xunit;

namespace MIDI_Listener.Tests
{
    /// <summary>
    /// Drives MIDI_Listener as the host does, on a document of the Grasshopper stand-in, with device
    /// files read by the MIDI device stand-in. Timings are noisy here, so waits leave wide margins.
    /// </summary>
    public class MIDI_ListenerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh random directory,
        /// which Dispose deletes.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly GH_Document _doc = new GH_Document();
        private readonly MIDI_Listener _component = new MIDI_Listener();
        /// <summary>
        /// Counts only solutions that solved the component, since SolutionEnd fires just then; the
        /// rate test resets it mid-test.
        /// </summary>
        private int _solutions;

        public MIDI_ListenerTests()
        {
            _doc.AddObject(_component);
            _doc.SolutionEnd += (sender, e) => _solutions++;
        }

        public void Dispose()
        {
            // Listening is switched off and pending scheduled solutions are given 100 ms before
            // the device files are deleted.
            Solve(0, 0, false, 100);
            Directory.Delete(_dir, true);
        }

        /// <summary>Makes one device for each "name|line|line…", its file holding lines "ms status data1 data2".</summary>
        private void Devices(params string[] namesAndLines)
        {
            // Select is lazy: the files are written only when string.Join at the end enumerates
            // the paths.
            var paths = namesAndLines.Select(device => device.Split('|')).Select(device =>
            {
                var path = Path.Combine(_dir, device[0]);
                File.WriteAllLines(path, device.Skip(1));
                return path;
            });
            // Paths are joined with colons; an empty value means no devices, as the device-list
            // test checks.
            Environment.SetEnvironmentVariable("MIDI_IN_DEVICES", string.Join(":", paths));
        }

        /// <summary>Sets the inputs as a user would, solves, then runs the scheduled solutions for ms.</summary>
        private void Solve(int device, int channel, bool listen, int rate, int ms = 0)
        {
            _component.Inputs[0].Value = device;
            _component.Inputs[1].Value = channel;
            _component.Inputs[2].Value = listen;
            _component.Inputs[3].Value = rate;
            // With recompute the document solves now; RunScheduled then handles whatever the
            // solution scheduled, and with ms 0 only what is already due.
            _component.ExpireSolution(true);
            _doc.RunScheduled(ms);
        }

        private int[] Tree(int output)
        {
            var tree = (GH_Structure<GH_Integer>)_component.Outputs[output].Value;
            // Single throws unless the tree holds exactly one branch, "{0}".
            Assert.Equal("{0}", tree.Branches.Keys.Single());
            return tree.Branches["{0}"].Select(item => item.Value).ToArray();
        }

        [Fact]
        public void HostSeesTheLibraryAndTheComponent()
        {
            var info = new MIDI_ListenerInfo();
            Assert.Equal("MIDI Listener", info.Name);
            Assert.Contains("listen to MIDI input", info.Description);
            Assert.Equal(typeof(MIDI_ListenerInfo).Assembly.GetName().Version.ToString(), info.AssemblyVersion);
            Assert.Equal(24, info.Icon.Width);

            // Defaults are device 0, channel 0 (all), listening on, rate 100.
            Assert.Equal(new object[] { 0, 0, true, 100 }, _component.Inputs.Select(input => input.Value));
            Assert.Equal(new[] { "ID", "Ch", "⏻", "Rate" }, _component.Inputs.Select(input => input.NickName));
            Assert.Equal(new[] { "ID?", "CC", "Vel" }, _component.Outputs.Select(output => output.NickName));
            Assert.Equal(GH_ParamAccess.tree, _component.Outputs[1].Access);
            Assert.Equal(24, _component.Icon_24x24.Height);
        }

        [Fact]
        public void DeviceListNamesEveryInputOrSaysThereIsNone()
        {
            Devices("Keys|", "Pads|");
            Solve(0, 0, true, 100);
            Assert.Equal("0: Keys" + Environment.NewLine + "1: Pads", _component.Outputs[0].Value);

            Environment.SetEnvironmentVariable("MIDI_IN_DEVICES", "");
            Solve(0, 0, true, 100);
            Assert.Equal("No MIDI input devices found.", _component.Outputs[0].Value);
        }

        [Fact]
        public void CcValuesAndNoteVelocitiesReachTheirTrees()
        {
            // Status B0 is a control change and 90 a note-on on channel 1, with hex data, so "B0
            // 07 64" sets CC 7 to 100. Note 64 ends with a note-off (80) and note 67 with a
            // note-on of velocity 0, and both must read 0.
            Devices("Keys|0 B0 07 64|0 B0 0A 30|0 90 3C 50|0 90 40 7F|50 80 40 00|0 90 43 60|50 90 43 00");
            Solve(0, 0, true, 20, 400);

            var cc = Tree(1);
            var velocity = Tree(2);
            Assert.Equal(128, cc.Length);
            Assert.Equal(128, velocity.Length);
            Assert.Equal(100, cc[7]);
            Assert.Equal(48, cc[10]);
            Assert.Equal(80, velocity[60]);
            Assert.Equal(0, velocity[64]);
            Assert.Equal(0, velocity[67]);
            // Only CC 7, CC 10 and note 60 may be nonzero across the 256 values.
            Assert.Equal(128 + 128 - 3, cc.Concat(velocity).Count(value => value == 0));
        }

        [Theory]
        [InlineData(0, 1, 2, 3)]
        [InlineData(2, 0, 2, 0)]
        [InlineData(20, 0, 0, 3)]
        [InlineData(-4, 1, 2, 3)]
        public void ChannelFilterReadsAllOrOneClampedChannel(int channel, int cc1, int cc2, int cc3)
        {
            // B0, B1 and BF are control changes on channels 1, 2 and 16. Channel 20 must act as 16
            // and -4 as 0 (all channels).
            Devices("Keys|0 B0 01 01|0 B1 02 02|0 BF 03 03");
            Solve(0, channel, true, 20, 400);
            Assert.Equal(new[] { cc1, cc2, cc3 }, Tree(1).Skip(1).Take(3));
        }

        [Fact]
        public void StopAndDeviceChangesClearTheValues()
        {
            // "Gone" is listed but its file is missing, so index 2 names an absent device and
            // index 3 lies past the list. The Keys line at 700 ms falls outside the 300 ms runs.
            Devices("Keys|0 B0 01 01|700 B0 02 02", "Pads|100 B0 03 03", "Gone|");
            File.Delete(Path.Combine(_dir, "Gone"));
            Solve(0, 0, true, 20, 300);
            Assert.Equal(1, Tree(1)[1]);

            // Changing device must zero every CC value at once, before any scheduled solution.
            Solve(1, 0, true, 20);
            Assert.All(Tree(1), value => Assert.Equal(0, value));
            _doc.RunScheduled(300);
            Assert.Equal(3, Tree(1)[3]);

            foreach (var device in new[] { 3, 2 })
            {
                Solve(0, 0, true, 20, 300);
                Assert.Equal(1, Tree(1)[1]);
                Solve(device, 0, true, 20, 100);
                Assert.All(Tree(1), value => Assert.Equal(0, value));
            }

            Solve(0, 0, true, 20, 300);
            // The 800 ms with listening off span the Keys line at 700 ms, so CC 2 must stay 0.
            Solve(0, 0, false, 20, 800);
            Solve(0, 0, false, 20);
            Assert.All(Tree(1), value => Assert.Equal(0, value));

            // Deleted from its document, or the document closed, a listener lets its device go.
            foreach (var close in new[] { false, true })
            {
                // A second listener takes device 0 and is then deleted or its document closed;
                // this test's listener must still read CC 1 from that device afterwards.
                var doc = new GH_Document();
                var other = new MIDI_Listener();
                doc.AddObject(other);
                other.ExpireSolution(true);
                if (close)
                    doc.Close();
                else
                    doc.RemoveObject(other);
                Solve(0, 0, true, 20, 300);
                Assert.Equal(1, Tree(1)[1]);
                Solve(0, 0, false, 20);
            }
        }

        [Fact]
        public void OutputRateThrottlesTheScheduledSolutions()
        {
            // Thirty CC 1 messages 10 ms apart from 100 ms, values 0 to 29.
            Devices("Keys|" + string.Join("|", Enumerable.Range(0, 30).Select(i => $"{100 + i * 10} B0 01 {i:X2}")));
            Solve(0, 0, true, 0, 500);
            Assert.Equal(29, Tree(1)[1]);

            // Device 1 does not exist here, so this clears the values before the timed run.
            Solve(1, 0, true, 0, 100);
            _solutions = 0;
            Solve(0, 0, true, 150, 1000);
            Assert.Equal(29, Tree(1)[1]);
            // Messages span about 290 ms, so a 150 ms rate should allow only a few solutions, not
            // one per message.
            Assert.InRange(_solutions, 2, 5);
        }
    }
}
