/*
 * Attaches to a running PowerPoint instance over COM, lists its open presentations, and reports
 * the slideshow state of one chosen presentation as Snapshot values. Callers run List first, pass
 * one of the returned decks to Select, then call Poll repeatedly, and finish with Dispose. The
 * decks list, the application object, the selected deck and the shown flag are shared across these
 * calls. Each COM object obtained along the way is released in a finally block, so a failed read
 * does not leave references behind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PptPointer {
    public sealed class PowerPointReader : IDisposable {
        /// <summary>
        /// Holds COM references that stay alive until the next List or Dispose releases them.
        /// </summary>
        private readonly List<OpenDeck> decks = new List<OpenDeck>();
        private dynamic app;
        private OpenDeck selected;
        /// <summary>
        /// Becomes true once Poll returns a slide after Select, so a missing slideshow window later
        /// reads as "ended" instead of "waiting".
        /// </summary>
        private bool shown;

        private static void Release(object value) {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        /// <summary>
        /// Refuses to run while a deck is selected, because it releases every listed deck's COM
        /// object, including the selected one's.
        /// </summary>
        public IList<OpenDeck> List() {
            if (selected != null) throw new InvalidOperationException("STOP_FIRST");
            foreach (OpenDeck open in decks) Release(open.Com);
            decks.Clear();
            Release(app);
            app = null;
            app = Marshal.GetActiveObject("PowerPoint.Application");
            dynamic presentations = app.Presentations;
            try {
                int n = (int)presentations.Count;
                // The COM collection is indexed from 1, so the loop runs 1 through Count
                // inclusive.
                for (int i = 1; i <= n; i++) {
                    dynamic presentation = presentations.Item(i);
                    decks.Add(new OpenDeck(presentation, (string)presentation.Name));
                }
                return decks.AsReadOnly();
            } finally { Release(presentations); }
        }

        public void Select(OpenDeck deck) {
            if (!decks.Contains(deck)) throw new ArgumentException("SELECT_OPEN_DECK");
            selected = deck;
            // Resetting shown makes a newly selected deck start as "waiting" until its show
            // produces a slide.
            shown = false;
        }

        private static string Limit(string text, int max) {
            if (text.Length <= max) return text;
            // Avoids splitting a surrogate pair: with max 200, if the character at index 199 is a
            // high surrogate, the result has 199 characters.
            int cut = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
            return text.Substring(0, cut);
        }

        private static string Text(dynamic shape) {
            dynamic frame = null, range = null;
            try {
                frame = shape.TextFrame;
                range = frame.TextRange;
                // CRLF is replaced before single CR so each Windows break becomes one "\n", not
                // two.
                return ((string)range.Text).Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000B', '\n');
            } finally { Release(range); Release(frame); }
        }

        private static string Notes(dynamic slide) {
            dynamic page = null, shapes = null;
            string text = "";
            try {
                page = slide.NotesPage;
                shapes = page.Shapes;
                int count = (int)shapes.Count;
                for (int i = 1; i <= count; i++) {
                    dynamic shape = null, placeholder = null;
                    try {
                        shape = shapes.Item(i);
                        if ((int)shape.Type != 14) continue;
                        placeholder = shape.PlaceholderFormat;
                        // Matching shapes are joined with "\n" only between entries, so no matches
                        // yields an empty string.
                        if ((int)placeholder.Type == 2) text += (text.Length == 0 ? "" : "\n") + Text(shape);
                    } finally { Release(placeholder); Release(shape); }
                }
                return text;
            } finally { Release(shapes); Release(page); }
        }

        public Snapshot Poll() {
            if (selected == null) return new Snapshot();
            dynamic window = null, view = null, slide = null, presentation = null, slides = null, shapes = null, titleShape = null;
            try {
                try {
                    window = selected.Com.SlideShowWindow;
                } catch (COMException) {
                    // A COMException here means no slideshow window is available.
                    return new Snapshot { kind = shown ? "ended" : "waiting", title = Limit(selected.Name, 200) };
                }
                view = window.View;
                int state = (int)view.State;
                if (state == 5) return new Snapshot { kind = "ended", title = Limit(selected.Name, 200) };
                slide = view.Slide;
                presentation = slide.Parent;
                // Rejects a slide whose parent presentation is not the selected deck.
                if ((string)presentation.FullName != (string)selected.Com.FullName) throw new InvalidOperationException("EMBEDDED_DECK");
                slides = selected.Com.Slides;
                int pages = (int)slides.Count;
                if (pages < 1 || pages > 10000) throw new InvalidOperationException("SLIDE_LIMIT");
                int page = (int)slide.SlideIndex;
                // Used when the slide has no title shape.
                string title = "Slide " + page;
                shapes = slide.Shapes;
                if ((int)shapes.HasTitle != 0) {
                    titleShape = shapes.Title; title = Text(titleShape);
                }
                string notes = Notes(slide);
                bool? pointer = null;
                // Pointer stays null when the view cannot report this property.
                try { pointer = (bool)view.LaserPointerEnabled; }
                catch (COMException) { }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                shown = true;
                return new Snapshot { kind = "slide", title = Limit(selected.Name, 200), page = page, pages = pages, slideId = Convert.ToString(slide.SlideID), slideTitle = Limit(title, 500), notes = Limit(notes, 50000), truncated = notes.Length > 50000, pointer = pointer, black = state == 3 };
            } catch (Exception) {
                return new Snapshot { kind = "unavailable", title = Limit(selected.Name, 200) };
            } finally { Release(presentation); Release(titleShape); Release(shapes); Release(slides); Release(slide); Release(view); Release(window); }
        }

        public void Dispose() {
            // Clears selected so a later List call is allowed.
            selected = null;
            foreach (OpenDeck deck in decks) Release(deck.Com);
            decks.Clear();
            Release(app);
            app = null;
        }
    }
}
