namespace Nebula.Launcher {
    // What a capture found: a button, or one direction of an axis.
    internal enum SourceKind {
        Button,
        AxisPositive,
        AxisNegative
    }

    // The input a player moved, as the kind and the button or axis number.
    internal struct InputSource {
        public InputSource(SourceKind kind, int index) {
            Kind = kind;
            Index = index;
        }

        public SourceKind Kind { get; }

        public int Index { get; }
    }
}
