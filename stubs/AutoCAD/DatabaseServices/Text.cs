// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices DBText, MText,
// AttributeDefinition and AttributeReference.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Text here is sized by counting characters, not by using fonts. TextMetrics turns a width,
    /// height, attachment point and rotation into the extents box for DBText, its attribute
    /// subclasses and MText, and MText strips its formatting codes and wraps lines by count before
    /// that. The enum lists only some of AutoCAD's AttachmentPoint members, with AutoCAD's numbers.
    /// </summary>
    public enum AttachmentPoint
    {
        TopLeft = 1,
        MiddleCenter = 5,
        BaseLeft = 10,
        BaseCenter = 11,
        BaseRight = 12,
        MiddleAlign = 15,
        TopAlign = 16,
        MiddleFit = 19,
        TopFit = 20,
        BaseMid = 21,
        MiddleMid = 23,
        TopMid = 24,
    }

    /// <summary>
    /// Text measures. The stand-in has no fonts: a character is taken to be 0.6 of the text height wide, and
    /// MText lines are 5/3 of the text height apart.
    /// </summary>
    internal static class TextMetrics
    {
        internal const double CharacterWidth = 0.6;
        internal const double LineSpacing = 5.0 / 3.0;

        /// <summary>Left/centre/right (0, 0.5, 1) and bottom/middle/top (0, 0.5, 1) of an attachment point.</summary>
        internal static (double X, double Y) Fractions(AttachmentPoint attachment)
        {
            int n = (int)attachment;
            if (n >= 1 && n <= 9)
            {
                double x = ((n - 1) % 3) * 0.5;
                double y = 1.0 - ((n - 1) / 3) * 0.5;
                return (x, y);
            }
            switch (attachment)
            {
                case AttachmentPoint.BaseCenter:
                case AttachmentPoint.BaseMid:
                    return (0.5, 0);
                case AttachmentPoint.BaseRight:
                    return (1, 0);
                case AttachmentPoint.MiddleAlign:
                case AttachmentPoint.MiddleFit:
                case AttachmentPoint.MiddleMid:
                    return (0.5, 0.5);
                case AttachmentPoint.TopAlign:
                case AttachmentPoint.TopFit:
                case AttachmentPoint.TopMid:
                    return (0.5, 1);
                default:
                    return (0, 0);
            }
        }

        /// <summary>The box of a width x height rectangle placed by its attachment point at point, turned by rotation.</summary>
        internal static Extents3d Box(Point3d point, double width, double height, AttachmentPoint attachment, double rotation)
        {
            var (fx, fy) = Fractions(attachment);
            var corners = new[]
            {
                new Point3d(-fx * width, -fy * height, 0), new Point3d((1 - fx) * width, -fy * height, 0),
                new Point3d((1 - fx) * width, (1 - fy) * height, 0), new Point3d(-fx * width, (1 - fy) * height, 0),
            };
            Matrix3d place = Matrix3d.Displacement(point - Point3d.Origin) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
            var box = Extents3d.FromPoint(corners[0].TransformBy(place));
            foreach (var c in corners.Skip(1))
            {
                box.AddPoint(c.TransformBy(place));
            }
            return box;
        }
    }

    /// <summary>Single-line text.</summary>
    public class DBText : Entity
    {
        private AttachmentPoint _justify = AttachmentPoint.BaseLeft;

        public DBText()
        {
        }

        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public ObjectId TextStyleId { get; set; }

        public AttachmentPoint Justify
        {
            get => _justify;
            set => _justify = value;
        }

        public bool IsDefaultAlignment => _justify == AttachmentPoint.BaseLeft;

        /// <summary>Where the text hangs from: the position for left-aligned text, else the alignment point.</summary>
        internal Point3d Anchor => IsDefaultAlignment ? Position : AlignmentPoint;

        internal virtual string ShownText => TextString;

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Rotation = Outline.Normalize(Rotation + Curve.TurnAngle(transform));
            Height *= transform.UniformScale;
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            string text = ShownText ?? "";
            extents = TextMetrics.Box(Anchor, text.Length * Height * TextMetrics.CharacterWidth * WidthFactor, Height, Justify, Rotation);
            return text.Length > 0;
        }

        internal override void OnResident()
        {
            if (TextStyleId.IsNull)
            {
                TextStyleId = Database.Textstyle;
            }
        }
    }

    public class AttributeDefinition : DBText
    {
        public AttributeDefinition()
        {
        }

        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }

        /// <summary>A definition is not drawn as part of the block's references; it is drawn where it stands in a drawing.</summary>
        internal override string ShownText => Tag;
    }

    public class AttributeReference : DBText
    {
        public AttributeReference()
        {
        }

        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }

        /// <summary>Takes tag, text, style and placement from the definition, placed by the block reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            // Only these text and placement properties are copied, while AutoCAD's version also
            // carries over the definition's other entity properties, such as layer.
            Tag = attributeDefinition.Tag;
            TextString = attributeDefinition.TextString;
            Invisible = attributeDefinition.Invisible;
            Justify = attributeDefinition.Justify;
            Height = attributeDefinition.Height;
            WidthFactor = attributeDefinition.WidthFactor;
            Rotation = attributeDefinition.Rotation;
            TextStyleId = attributeDefinition.TextStyleId;
            Position = attributeDefinition.Position;
            AlignmentPoint = attributeDefinition.AlignmentPoint;
            Visible = attributeDefinition.Visible;
            TransformBy(blockTransform);
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            return base.TryGetExtents(out extents) && !Invisible;
        }
    }

    /// <summary>Multi-line text: Contents with \P between paragraphs, placed by its attachment point at Location.</summary>
    public class MText : Entity
    {
        public MText()
        {
        }

        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 0.2;

        /// <summary>The width the text wraps at; 0 for no wrapping.</summary>
        public double Width { get; set; }

        public double Height { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public double LineSpacingFactor { get; set; } = 1.0;

        /// <summary>
        /// AutoCAD measures the rendered text, but here each character is 0.6 of TextHeight wide,
        /// so 10 characters at height 0.2 give 1.2.
        /// </summary>
        public double ActualWidth => Lines().Select(l => l.Length * TextHeight * TextMetrics.CharacterWidth).DefaultIfEmpty(0).Max();

        public double ActualHeight
        {
            get
            {
                int count = Lines().Count;
                // This is estimated the same way: three lines at height 0.2 with factor 1 give 0.2
                // + 2 × 0.2 × 5/3 ≈ 0.867, where AutoCAD uses the font's real spacing.
                return count == 0 ? 0 : TextHeight + (count - 1) * TextHeight * TextMetrics.LineSpacing * LineSpacingFactor;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Location = Location.TransformBy(transform);
            Rotation = Outline.Normalize(Rotation + Curve.TurnAngle(transform));
            double scale = transform.UniformScale;
            TextHeight *= scale;
            Width *= scale;
            Height *= scale;
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            extents = TextMetrics.Box(Location, ActualWidth, ActualHeight, Attachment, Rotation);
            return Lines().Any(l => l.Length > 0);
        }

        internal override void OnResident()
        {
            if (TextStyleId.IsNull)
            {
                TextStyleId = Database.Textstyle;
            }
        }

        /// <summary>The lines shown: paragraphs split at \P, formatting codes taken out, wrapped at Width.</summary>
        internal List<string> Lines()
        {
            var lines = new List<string>();
            foreach (string paragraph in StripFormatting(Contents ?? "").Split('\n'))
            {
                if (Width <= 0 || TextHeight <= 0)
                {
                    lines.Add(paragraph);
                    continue;
                }
                // Wrapping counts characters rather than measuring them as AutoCAD does, so Width
                // 1.2 at TextHeight 0.2 allows 10 characters a line.
                int perLine = Math.Max(1, (int)(Width / (TextHeight * TextMetrics.CharacterWidth)));
                var line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length > perLine && line.Length > 0)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                lines.Add(line);
            }
            if (lines.Count == 1 && lines[0].Length == 0)
            {
                lines.Clear();
            }
            return lines;
        }

        /// <summary>Plain text of MText contents: \P breaks the line, {..} groups and \X...; codes are dropped, \\ \{ \} kept.</summary>
        internal static string StripFormatting(string contents)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < contents.Length; i++)
            {
                char c = contents[i];
                if (c == '{' || c == '}')
                {
                    continue;
                }
                if (c != '\\' || i + 1 >= contents.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char code = contents[++i];
                switch (code)
                {
                    case 'P':
                        sb.Append('\n');
                        break;
                    case '\\':
                    case '{':
                    case '}':
                        sb.Append(code);
                        break;
                    case 'L':
                    case 'l':
                    case 'O':
                    case 'o':
                    case 'K':
                    case 'k':
                        break;
                    case '~':
                        sb.Append(' ');
                        break;
                    default:
                        // Any other code, such as \S for stacked fractions, is dropped up to the
                        // next semicolon, whereas AutoCAD draws the stack.
                        int end = contents.IndexOf(';', i);
                        i = end < 0 ? contents.Length : end;
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
