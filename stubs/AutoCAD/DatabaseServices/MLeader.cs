// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices MLeader and
// MLeaderStyle, with their enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates AutoCAD's multileader and multileader style as property bags plus per-line vertex
    /// lists and a private copy of the text or block content. Several of its enums keep only some
    /// of AutoCAD's members: ContentType, for one, has no NoneContent or ToleranceContent.
    /// </summary>
    public enum ContentType
    {
        BlockContent = 1,
        MTextContent = 2,
    }

    public enum BlockConnectionType
    {
        ConnectExtents = 0,
        ConnectBase = 1,
    }

    public enum LeaderType
    {
        StraightLeader = 1,
    }

    public enum TextAttachmentType
    {
        AttachmentMiddle = 2,
    }

    public enum TextAttachmentDirection
    {
        AttachmentHorizontal = 0,
    }

    public enum TextAlignmentType
    {
        LeftAlignment = 0,
    }

    public enum TextAngleType
    {
        HorizontalAngle = 1,
    }

    public enum DrawLeaderOrderType
    {
        DrawLeaderHeadFirst = 0,
    }

    public enum DrawMLeaderOrderType
    {
        DrawLeaderFirst = 1,
    }

    public enum AngleConstraint
    {
        DegreesAny = 0,
    }

    public enum MoveType
    {
        MoveAllPoints = 0,
        MoveAllExceptArrowHeaderPoints = 1,
        MoveContentAndDoglegPoints = 2,
    }

    /// <summary>The look shared by multileaders: content, text, block, arrow, leader line and landing.</summary>
    public class MLeaderStyle : DBObject
    {
        public MLeaderStyle()
        {
        }

        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public double ArrowSize { get; set; } = 0.18;
        public ObjectId ArrowSymbolId { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public BlockConnectionType BlockConnectionType { get; set; } = BlockConnectionType.ConnectExtents;
        public ObjectId BlockId { get; set; }
        public double BlockRotation { get; set; }
        public Scale3d BlockScale { get; set; } = new Scale3d(1.0);
        public double BreakSize { get; set; } = 0.125;
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText DefaultMText { get; set; }
        public double DoglegLength { get; set; } = 0.36;
        public DrawLeaderOrderType DrawLeaderOrderType { get; set; } = DrawLeaderOrderType.DrawLeaderHeadFirst;
        public DrawMLeaderOrderType DrawMLeaderOrderType { get; set; } = DrawMLeaderOrderType.DrawLeaderFirst;
        public bool EnableBlockRotation { get; set; } = true;
        public bool EnableBlockScale { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public bool EnableFrameText { get; set; }
        public bool EnableLanding { get; set; } = true;
        public bool ExtendLeaderToText { get; set; }
        public AngleConstraint FirstSegmentAngleConstraint { get; set; } = AngleConstraint.DegreesAny;
        public AngleConstraint SecondSegmentAngleConstraint { get; set; } = AngleConstraint.DegreesAny;
        public double LandingGap { get; set; } = 0.09;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public int MaxLeaderSegmentsPoints { get; set; } = 2;
        public double Scale { get; set; } = 1.0;
        public bool TextAlignAlwaysLeft { get; set; }
        public TextAlignmentType TextAlignmentType { get; set; } = TextAlignmentType.LeftAlignment;
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public TextAttachmentDirection TextAttachmentDirection { get; set; } = TextAttachmentDirection.AttachmentHorizontal;
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double TextHeight { get; set; } = 0.18;
        public ObjectId TextStyleId { get; set; }

        internal override void OnResident()
        {
            if (TextStyleId.IsNull)
            {
                TextStyleId = Database.Textstyle;
            }
        }
    }

    /// <summary>
    /// A multileader: leaders (each with leader lines of vertices, a dogleg direction and length) pointing at one
    /// content, an MText or a block with attribute values. Vertices and content are kept apart: moving one does
    /// not move the other, except through MoveMLeader and TransformBy.
    /// </summary>
    public class MLeader : Entity
    {
        private SortedDictionary<int, LeaderData> _leaders = new SortedDictionary<int, LeaderData>();
        private SortedDictionary<int, List<Point3d>> _lines = new SortedDictionary<int, List<Point3d>>();
        private Dictionary<ObjectId, string> _attributeValues = new Dictionary<ObjectId, string>();
        private MText _mtext;
        private ObjectId _style;
        private double _textHeight = 0.18;
        private ObjectId _textStyleId;

        public MLeader()
        {
        }

        // ---- style ----

        /// <summary>The multileader style; setting it takes over the style's values.</summary>
        public ObjectId MLeaderStyle
        {
            get => _style;
            set
            {
                _style = value;
                if (value.Target is MLeaderStyle style)
                {
                    ApplyStyle(style);
                }
            }
        }

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public double ArrowSize { get; set; } = 0.18;
        public ObjectId ArrowSymbolId { get; set; }
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public double LandingGap { get; set; } = 0.09;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 0.36;
        public bool EnableFrameText { get; set; }
        public bool ExtendLeaderToText { get; set; }
        public double Scale { get; set; } = 1.0;
        public TextAlignmentType TextAlignmentType { get; set; } = TextAlignmentType.LeftAlignment;
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public TextAttachmentDirection TextAttachmentDirection { get; set; } = TextAttachmentDirection.AttachmentHorizontal;
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        public double TextHeight
        {
            get => _textHeight;
            set
            {
                _textHeight = value;
                if (_mtext != null)
                {
                    _mtext.TextHeight = value;
                }
            }
        }

        public ObjectId TextStyleId
        {
            get => _textStyleId;
            set
            {
                _textStyleId = value;
                if (_mtext != null)
                {
                    _mtext.TextStyleId = value;
                }
            }
        }

        // ---- content ----

        /// <summary>
        /// A copy of the text content (an empty text in the leader's text height and style while none is set, for an
        /// MText leader; null for other content); set it back to change the leader's text.
        /// </summary>
        public MText MText
        {
            get => _mtext != null ? (MText)_mtext.DetachedCopy()
                : ContentType == ContentType.MTextContent ? new MText { TextHeight = TextHeight, TextStyleId = TextStyleId }
                : null;
            set
            {
                _mtext = value == null ? null : (MText)value.DetachedCopy();
            }
        }

        public ObjectId BlockContentId { get; set; }
        public Point3d BlockPosition { get; set; }
        public Scale3d BlockScale { get; set; } = new Scale3d(1.0);
        public double BlockRotation { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public BlockConnectionType BlockConnectionType { get; set; } = BlockConnectionType.ConnectExtents;

        /// <summary>The attribute of the block content made from the given attribute definition, with the value the leader holds.</summary>
        public AttributeReference GetBlockAttribute(ObjectId attributeDefinitionId)
        {
            if (!(attributeDefinitionId.Target is AttributeDefinition definition))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not an attribute definition.");
            }
            var attribute = new AttributeReference();
            attribute.SetAttributeFromBlock(definition, BlockContentTransform);
            if (_attributeValues.TryGetValue(attributeDefinitionId, out string value))
            {
                attribute.TextString = value;
            }
            return attribute;
        }

        public void SetBlockAttribute(ObjectId attributeDefinitionId, AttributeReference attribute)
        {
            if (!(attributeDefinitionId.Target is AttributeDefinition))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not an attribute definition.");
            }
            _attributeValues[attributeDefinitionId] = attribute.TextString;
        }

        /// <summary>The box around the content (text or block with its attribute values); eNullExtents when there is none.</summary>
        public Extents3d GetContentGeomExtents() =>
            TryGetContentExtents(out Extents3d extents) ? extents : throw new Runtime.Exception(ErrorStatus.NullExtents);

        // ---- leaders, leader lines and vertices ----

        /// <summary>Adds an empty leader and returns its index.</summary>
        public int AddLeader()
        {
            int index = _leaders.Count == 0 ? 0 : _leaders.Keys.Max() + 1;
            _leaders[index] = new LeaderData { DoglegLength = DoglegLength };
            return index;
        }

        /// <summary>Adds an empty leader line to the leader and returns the line's index.</summary>
        public int AddLeaderLine(int leaderIndex)
        {
            LeaderData leader = Leader(leaderIndex);
            int index = _lines.Count == 0 ? 0 : _lines.Keys.Max() + 1;
            _lines[index] = new List<Point3d>();
            leader.Lines.Add(index);
            return index;
        }

        public ArrayList GetLeaderIndexes() => new ArrayList(_leaders.Keys.ToList());

        public ArrayList GetLeaderLineIndexes(int leaderIndex) => new ArrayList(Leader(leaderIndex).Lines.ToList());

        public int VerticesCount(int leaderLineIndex) => Line(leaderLineIndex).Count;

        public void AddFirstVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Insert(0, point);

        public void AddLastVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Add(point);

        public void RemoveLastVertex(int leaderLineIndex) => RemoveAt(leaderLineIndex, Line(leaderLineIndex).Count - 1);

        public Point3d GetFirstVertex(int leaderLineIndex) => Vertex(leaderLineIndex, 0);

        public Point3d GetLastVertex(int leaderLineIndex) => Vertex(leaderLineIndex, Line(leaderLineIndex).Count - 1);

        public Point3d GetVertex(int leaderLineIndex, int index) => Vertex(leaderLineIndex, index);

        public void SetVertex(int leaderLineIndex, int index, Point3d position)
        {
            List<Point3d> line = Line(leaderLineIndex);
            if (index < 0 || index >= line.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            line[index] = position;
        }

        public Vector3d GetDogleg(int leaderIndex) => Leader(leaderIndex).Dogleg;

        public void SetDogleg(int leaderIndex, Vector3d vector) => Leader(leaderIndex).Dogleg = vector.IsZeroLength() ? vector : vector.GetNormal();

        public double GetDoglegLength(int leaderIndex) => Leader(leaderIndex).DoglegLength;

        public void SetDoglegLength(int leaderIndex, double value) => Leader(leaderIndex).DoglegLength = value;

        /// <summary>Moves the leader: all of it, all but the arrow heads, or the content with the last (dogleg) vertices.</summary>
        public void MoveMLeader(Vector3d vector, MoveType moveType) => MoveMLeader(vector, moveType, true);

        /// <summary>
        /// In this stub, autoSwitchDogleg is ignored and each leader's dogleg direction stays as it
        /// was. AutoCAD can use this argument to flip the dogleg when the content moves to the
        /// other side of the leader.
        /// </summary>
        public void MoveMLeader(Vector3d vector, MoveType moveType, bool autoSwitchDogleg)
        {
            foreach (List<Point3d> line in _lines.Values)
            {
                for (int i = 0; i < line.Count; i++)
                {
                    bool first = i == 0, last = i == line.Count - 1;
                    bool move = moveType == MoveType.MoveAllPoints
                                || (moveType == MoveType.MoveAllExceptArrowHeaderPoints && !first)
                                || (moveType == MoveType.MoveContentAndDoglegPoints && last && line.Count > 1);
                    if (move)
                    {
                        line[i] += vector;
                    }
                }
            }
            MoveContent(vector);
        }

        public override void TransformBy(Matrix3d transform)
        {
            foreach (List<Point3d> line in _lines.Values)
            {
                for (int i = 0; i < line.Count; i++)
                {
                    line[i] = line[i].TransformBy(transform);
                }
            }
            double scale = transform.UniformScale;
            foreach (LeaderData leader in _leaders.Values)
            {
                leader.Dogleg = leader.Dogleg.TransformBy(transform).GetNormal();
                leader.DoglegLength *= scale;
            }
            _mtext?.TransformBy(transform);
            BlockPosition = BlockPosition.TransformBy(transform);
            BlockRotation = Outline.Normalize(BlockRotation + Curve.TurnAngle(transform));
            BlockScale = BlockScale * scale;
            ArrowSize *= scale;
            LandingGap *= scale;
            DoglegLength *= scale;
            _textHeight *= scale;
        }

        // ---- stand-in plumbing ----

        internal override bool TryGetExtents(out Extents3d extents)
        {
            Extents3d? result = TryGetContentExtents(out Extents3d content) ? content : null;
            foreach (var leader in _leaders.Values)
            {
                foreach (int lineIndex in leader.Lines)
                {
                    List<Point3d> line = _lines[lineIndex];
                    foreach (Point3d p in line)
                    {
                        result = Add(result, p);
                    }
                    if (line.Count > 0 && EnableDogleg && EnableLanding)
                    {
                        result = Add(result, line[line.Count - 1] + leader.Dogleg * leader.DoglegLength);
                    }
                }
            }
            extents = result ?? default;
            return result != null;
        }

        internal override IEnumerable<Outline.Piece> Pieces()
        {
            var pieces = new List<Outline.Piece>();
            foreach (var line in _lines.Values)
            {
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    pieces.Add(Outline.Piece.Segment(line[i], line[i + 1]));
                }
            }
            if (TryGetContentExtents(out Extents3d content))
            {
                pieces.AddRange(Outline.Box(content));
            }
            return pieces;
        }

        internal override Entity GeometryCopy()
        {
            var copy = (MLeader)base.GeometryCopy();
            copy._leaders = new SortedDictionary<int, LeaderData>(_leaders.ToDictionary(l => l.Key, l => l.Value.Copy()));
            copy._lines = new SortedDictionary<int, List<Point3d>>(_lines.ToDictionary(l => l.Key, l => l.Value.ToList()));
            copy._attributeValues = new Dictionary<ObjectId, string>(_attributeValues);
            copy._mtext = _mtext == null ? null : (MText)_mtext.DetachedCopy();
            return copy;
        }

        internal override void OnResident()
        {
            if (_style.IsNull && Database.MLeaderStyleDictionaryId.Target is DBDictionary styles && styles.Contains("Standard"))
            {
                MLeaderStyle = styles.GetAt("Standard");
            }
            if (_textStyleId.IsNull)
            {
                TextStyleId = Database.Textstyle;
            }
        }

        private Matrix3d BlockContentTransform
        {
            get
            {
                Point3d origin = BlockContentId.Target is BlockTableRecord block ? block.Origin : Point3d.Origin;
                var scale = new Matrix3d(new double[]
                {
                    BlockScale.X, 0, 0, 0,
                    0, BlockScale.Y, 0, 0,
                    0, 0, BlockScale.Z, 0,
                    0, 0, 0, 1
                });
                return Matrix3d.Displacement(BlockPosition - Point3d.Origin)
                       * Matrix3d.Rotation(BlockRotation, Vector3d.ZAxis, Point3d.Origin)
                       * scale
                       * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        private bool TryGetContentExtents(out Extents3d extents)
        {
            Extents3d? result = null;
            if (ContentType == ContentType.MTextContent && _mtext != null && _mtext.TryGetExtents(out Extents3d text))
            {
                result = text;
            }
            else if (ContentType == ContentType.BlockContent && BlockContentId.Target is BlockTableRecord block)
            {
                Matrix3d transform = BlockContentTransform;
                foreach (Entity entity in block.Entities.Where(e => e.Visible))
                {
                    Entity shown;
                    if (entity is AttributeDefinition definition && !definition.Constant)
                    {
                        shown = GetBlockAttribute(definition.ObjectId);
                    }
                    else
                    {
                        shown = entity.GeometryCopy();
                        shown.TransformBy(transform);
                    }
                    if (shown.TryGetExtents(out Extents3d box))
                    {
                        result = result == null ? box : Extents3d.Union(result.Value, box);
                    }
                }
            }
            extents = result ?? default;
            return result != null;
        }

        private void MoveContent(Vector3d vector)
        {
            if (_mtext != null)
            {
                _mtext.Location += vector;
            }
            BlockPosition += vector;
        }

        private void ApplyStyle(MLeaderStyle style)
        {
            ContentType = style.ContentType;
            ArrowSize = style.ArrowSize;
            ArrowSymbolId = style.ArrowSymbolId;
            LeaderLineType = style.LeaderLineType;
            LeaderLineColor = style.LeaderLineColor;
            LeaderLineTypeId = style.LeaderLineTypeId;
            LeaderLineWeight = style.LeaderLineWeight;
            LandingGap = style.LandingGap;
            EnableLanding = style.EnableLanding;
            EnableDogleg = style.EnableDogleg;
            DoglegLength = style.DoglegLength;
            EnableFrameText = style.EnableFrameText;
            ExtendLeaderToText = style.ExtendLeaderToText;
            Scale = style.Scale;
            TextAlignmentType = style.TextAlignmentType;
            TextAngleType = style.TextAngleType;
            TextAttachmentDirection = style.TextAttachmentDirection;
            TextAttachmentType = style.TextAttachmentType;
            TextColor = style.TextColor;
            TextHeight = style.TextHeight;
            TextStyleId = style.TextStyleId;
            BlockContentId = style.BlockId;
            BlockColor = style.BlockColor;
            BlockConnectionType = style.BlockConnectionType;
            BlockScale = style.BlockScale;
            BlockRotation = style.BlockRotation;
        }

        private static Extents3d? Add(Extents3d? box, Point3d p)
        {
            if (box == null)
            {
                return Extents3d.FromPoint(p);
            }
            Extents3d e = box.Value;
            e.AddPoint(p);
            return e;
        }

        private LeaderData Leader(int index) =>
            _leaders.TryGetValue(index, out var leader) ? leader : throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No leader " + index);

        private List<Point3d> Line(int index) =>
            _lines.TryGetValue(index, out var line) ? line : throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No leader line " + index);

        private Point3d Vertex(int lineIndex, int index)
        {
            List<Point3d> line = Line(lineIndex);
            if (index < 0 || index >= line.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            return line[index];
        }

        private void RemoveAt(int lineIndex, int index)
        {
            List<Point3d> line = Line(lineIndex);
            if (index < 0 || index >= line.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            line.RemoveAt(index);
        }

        private sealed class LeaderData
        {
            internal List<int> Lines = new List<int>();
            internal Vector3d Dogleg = Vector3d.XAxis;
            internal double DoglegLength;

            internal LeaderData Copy() => new LeaderData { Lines = Lines.ToList(), Dogleg = Dogleg, DoglegLength = DoglegLength };
        }
    }
}
