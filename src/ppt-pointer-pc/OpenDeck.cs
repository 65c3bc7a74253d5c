/*
 * Wraps a dynamic COM presentation and a display name, which ToString returns.
 */
namespace PptPointer {
    public sealed class OpenDeck {
        public readonly dynamic Com;
        public readonly string Name;

        public OpenDeck(dynamic com, string name) {
            Com = com;
            Name = name;
        }

        public override string ToString() { return Name; }
    }
}
