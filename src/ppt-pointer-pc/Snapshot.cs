/*
 * Public fields become the JSON keys LiveSender sends, nulls included.
 */
namespace PptPointer {
    public sealed class Snapshot {
        public string kind, title, slideId, slideTitle, notes;
        public int page, pages;
        public bool truncated, black;
        public bool? pointer;
    }
}
