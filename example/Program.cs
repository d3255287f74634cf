using System;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace MIDI_Listener.Example
{
    /// <summary>
    /// Plays the host's part: shows the library and the component, puts one MIDI_Listener on a
    /// document, then for each input line "&lt;device&gt; &lt;channel&gt; &lt;listen&gt; &lt;rate&gt; &lt;ms&gt;" sets
    /// the four inputs as a user would on the canvas, solves, and runs the scheduled solutions for
    /// ms milliseconds, printing the outputs and warnings after every solution. At the end of the
    /// input it closes the document.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var info = new MIDI_ListenerInfo();
            Console.WriteLine($"{info.Name} {info.AssemblyVersion} by {info.AuthorName}: {info.Description}");
            var component = new MIDI_Listener();
            Console.WriteLine($"{component.Name} ({component.NickName}) in {component.Category} > {component.SubCategory}");

            var doc = new GH_Document();
            doc.AddObject(component);
            var clock = Stopwatch.StartNew();
            doc.SolutionEnd += (sender, e) => Print(component, clock.ElapsedMilliseconds);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 5)
                    continue;
                component.Inputs[0].Value = int.Parse(words[0]);
                component.Inputs[1].Value = int.Parse(words[1]);
                component.Inputs[2].Value = bool.Parse(words[2]);
                component.Inputs[3].Value = int.Parse(words[3]);
                component.ExpireSolution(true);
                doc.RunScheduled(int.Parse(words[4]));
            }
            doc.Close();
        }

        private static void Print(GH_Component component, long ms)
        {
            Console.WriteLine($"-- solution at {ms} ms");
            Console.WriteLine(component.Outputs[0].Value);
            foreach (var warning in component.RuntimeMessages(GH_RuntimeMessageLevel.Warning))
                Console.WriteLine("Warning: " + warning);
            foreach (var output in component.Outputs.Skip(1))
            {
                var items = ((GH_Structure<GH_Integer>)output.Value).Branches["{0}"];
                var set = Enumerable.Range(0, items.Count).Where(i => items[i].Value != 0).Select(i => $"{i}={items[i].Value}");
                Console.WriteLine($"{output.NickName}: {string.Join(" ", set)}");
            }
        }
    }
}
