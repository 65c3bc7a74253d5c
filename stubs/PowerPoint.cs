// Stand-in for PowerPoint's automation objects where Windows is missing: each file in the folder PPTPOINTER_DECKS is an open presentation
// and "<file>.show" beside it runs its slide show (README.md). The files are read afresh on each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PptPointer {
    public static class Marshal {
        public static object GetActiveObject(string progId) {
            string folder = Environment.GetEnvironmentVariable("PPTPOINTER_DECKS");
            if (folder == null) throw new COMException("PowerPoint is not running", unchecked((int)0x800401E3));
            string[] files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".show")).OrderBy(f => f).ToArray();
            return new { Presentations = new { Count = files.Length, Item = (Func<int, object>)(i => new StandinPresentation(files[i - 1])) } };
        }

        /// <summary>
        /// Always false, unlike the library, which returns true for COM wrappers.
        /// </summary>
        public static bool IsComObject(object value) { return false; }

        /// <summary>
        /// Does nothing and returns 0; the library decrements the wrapper's reference count and
        /// throws ArgumentException for non-COM objects.
        /// </summary>
        public static int ReleaseComObject(object value) { return 0; }
    }

    public sealed class StandinPresentation {
        public StandinPresentation(string path) { FullName = path; }

        public string FullName { get; private set; }

        public string Name { get { return Path.GetFileName(FullName); } }

        public object Slides { get { return new { Count = Read().Count }; } }

        public object SlideShowWindow {
            get {
                if (!File.Exists(FullName + ".show")) throw new COMException("No slide show is running");
                string[] show = File.ReadAllText(FullName + ".show").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int index = int.Parse(show[0]);
                List<string> lines = Read()[index - 1];
                object notes = new { Type = 14, PlaceholderFormat = new { Type = 2 }, TextFrame = new { TextRange = new { Text = string.Join("\r", lines.Skip(1)) } } };
                object image = new { Type = 14, PlaceholderFormat = new { Type = 1 } };
                // SlideID equals the index here; PowerPoint gives each slide a separate ID that
                // stays with it.
                object slide = new {
                    Parent = this, SlideIndex = index, SlideID = index,
                    Shapes = new { HasTitle = lines[0].Trim().Length == 0 ? 0 : -1, Title = new { TextFrame = new { TextRange = new { Text = lines[0] } } } },
                    NotesPage = new { Shapes = new { Count = 2, Item = (Func<int, object>)(i => i == 1 ? image : notes) } }
                };
                return new { View = new { State = show.Contains("done") ? 5 : show.Contains("black") ? 3 : 1, Slide = slide, LaserPointerEnabled = show.Contains("laser") } };
            }
        }

        private List<List<string>> Read() {
            var slides = new List<List<string>> { new List<string>() };
            foreach (string line in File.ReadAllLines(FullName)) {
                if (line.Trim() == "---") slides.Add(new List<string>());
                else slides[slides.Count - 1].Add(line);
            }
            return slides;
        }
    }
}
