// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.GraphicsInterface.FontDescriptor.
using System;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>A text style's font: type face, bold, italic, character set, pitch and family.</summary>
    public struct FontDescriptor : IEquatable<FontDescriptor>
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
            Bold = bold;
            Italic = italic;
            CharacterSet = characterSet;
            PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }

        public bool Equals(FontDescriptor other) =>
            TypeFace == other.TypeFace && Bold == other.Bold && Italic == other.Italic &&
            CharacterSet == other.CharacterSet && PitchAndFamily == other.PitchAndFamily;

        public override bool Equals(object obj) => obj is FontDescriptor f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(TypeFace, Bold, Italic, CharacterSet, PitchAndFamily);
        public static bool operator ==(FontDescriptor a, FontDescriptor b) => a.Equals(b);
        public static bool operator !=(FontDescriptor a, FontDescriptor b) => !a.Equals(b);
    }
}
