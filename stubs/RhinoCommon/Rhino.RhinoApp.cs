// Stand-in for the Rhino namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Drawing.Imaging;
using System.IO;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Rhino
{
    /// <summary>
    /// The command line: prompts are written to an output and answered one line at a time from an
    /// input. At any prompt a mouse line (<c>drag</c>, <c>move</c>, <c>click</c>) is carried out in a
    /// view and <c>'Capture [view] file.png</c> writes a view's frame; <c>Esc</c> cancels.
    /// </summary>
    public static partial class RhinoApp
    {
        internal static TextReader In = TextReader.Null;
        internal static TextWriter Out = Console.Out;
        internal static RhinoDoc Document;
        static bool _echo, _ended;

        /// <summary>Lets queued work run; nothing is ever queued here.</summary>
        public static void Wait() { }

        public static void WriteLine(string message) => Out.WriteLine(message);

        /// <summary>
        /// Stand-in only: runs the command line on <paramref name="doc"/> until <c>Exit</c> or the end of
        /// the input. At <c>Command:</c> the name of one of <paramref name="commands"/> runs it, and
        /// <c>Undo</c>/<c>Redo</c> call the document's. Answers read from anything but an interactive
        /// console are echoed after their prompt, so the output reads as a transcript.
        /// </summary>
        public static void RunCommandLine(RhinoDoc doc, TextReader input, TextWriter output, params Command[] commands)
        {
            Document = doc;
            In = input;
            Out = output;
            _ended = false;
            _echo = input != Console.In || Console.IsInputRedirected;
            Eto.Forms.CommandLine.Ask = Ask;
            while (true)
            {
                var line = ReadAnswer("Command");
                if (line == null)
                {
                    if (_ended) return;
                    continue;
                }
                var name = line.TrimStart('_', '!', ' ');
                if (name.Length == 0) continue;
                if (Same(name, "Exit")) return;
                if (Same(name, "Undo"))
                {
                    if (!doc.Undo()) WriteLine("Nothing to undo.");
                    continue;
                }
                if (Same(name, "Redo"))
                {
                    if (!doc.Redo()) WriteLine("Nothing to redo.");
                    continue;
                }
                var command = Array.Find(commands, c => Same(c.EnglishName, name));
                if (command == null)
                {
                    WriteLine("Unknown command: " + name);
                    continue;
                }
                try { command.Run(doc); }
                catch (Exception ex) { WriteLine($"{command.EnglishName} failed: {ex}"); }
            }
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Eto's way in: the text's lines are printed, its last line is the prompt.</summary>
        static string Ask(string text)
        {
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length - 1; i++) WriteLine(lines[i]);
            return ReadAnswer(lines[lines.Length - 1]);
        }

        /// <summary>
        /// Prints <c>prompt:</c> and reads the answer: the typed text ("" for Enter), or null for Esc and
        /// at the end of the input. Mouse lines and captures are carried out on the way; a click that
        /// ends <paramref name="pick"/> returns "".
        /// </summary>
        internal static string ReadAnswer(string prompt, GetPoint pick = null)
        {
            while (true)
            {
                Out.Write(prompt + ": ");
                var line = _ended ? null : In.ReadLine();
                if (line == null)
                {
                    _ended = true;
                    Out.WriteLine();
                    return null;
                }
                if (_echo) Out.WriteLine(line);
                line = line.Trim();
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (Same(line, "Esc")) return null;
                if (words.Length > 0 && Same(words[0], "'Capture")) Capture(words);
                else if (words.Length > 0 && (Same(words[0], "drag") || Same(words[0], "move") || Same(words[0], "click")))
                {
                    MouseCallback.Deliver(words, Document, pick);
                    if (pick != null && pick.Picked) return "";
                }
                else return line;
            }
        }

        /// <summary><c>'Capture [view] file.png</c>: redraws the view (the active one by default) and writes its frame.</summary>
        static void Capture(string[] words)
        {
            if (words.Length < 2 || words.Length > 3)
            {
                WriteLine("Capture takes a file name, after a view's name if not the active view.");
                return;
            }
            var view = Document.Views.ActiveView;
            if (words.Length == 3)
            {
                view = null;
                foreach (var v in Document.Views)
                    if (Same(v.ActiveViewport.Name, words[1])) view = v;
                if (view == null)
                {
                    WriteLine($"No view is named {words[1]}.");
                    return;
                }
            }
            try
            {
                using var frame = view.CaptureToBitmap();
                frame.Save(words[words.Length - 1], ImageFormat.Png);
            }
            catch (Exception ex) { WriteLine($"Could not write {words[words.Length - 1]}: {ex.Message}"); }
        }
    }
}
