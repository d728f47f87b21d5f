// Stand-in for the host's API (Autodesk Revit 2025): annotation (text notes, tags, filled regions).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only Center is declared here, while Revit's HorizontalTextAlignment also has Left and Right.
    /// </summary>
    public enum HorizontalTextAlignment
    {
        Center = 128,
    }

    /// <summary>
    /// Only Middle is declared here, while Revit's VerticalTextAlignment also has Top and Bottom.
    /// </summary>
    public enum VerticalTextAlignment
    {
        Middle = 1024,
    }

    public partial class TextNoteOptions
    {
        public TextNoteOptions() { }

        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }

        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public HorizontalTextAlignment HorizontalAlignment { get; set; }

        public VerticalTextAlignment VerticalAlignment { get; set; }

        public bool KeepRotatedTextReadable { get; set; }

        public double Rotation { get; set; }
    }

    public partial class TextNote : Element
    {
        internal TextNote() { }

        private string text = "";

        public string Text
        {
            get => text;
            set
            {
                Document?.EnsureModifiable();
                text = value;
            }
        }

        internal XYZ Coord;

        internal double Rotation;

        internal override void MoveBy(XYZ translation)
        {
            Document.EnsureModifiable();
            Coord = Coord + translation;
        }

        /// <summary>
        /// Of the options, only TypeId and Rotation reach the note here. The alignments and
        /// KeepRotatedTextReadable are ignored, whereas Revit applies them to the new note.
        /// </summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Exceptions.ArgumentException("viewId is not a view.");
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Exceptions.ArgumentException("The options' TypeId is not a text note type.");
            var note = new TextNote
            {
                TypeId = options.TypeId,
                OwnerViewId = viewId,
                Coord = position,
                Rotation = options.Rotation,
            };
            document.AddElement(note);
            note.Text = text;
            return note;
        }
    }

    /// <summary>
    /// Only AnyModelDirection is declared here, while Revit's TagOrientation also has Horizontal
    /// and Vertical.
    /// </summary>
    public enum TagOrientation
    {
        AnyModelDirection = 2,
    }

    public enum LeaderEndCondition
    {
        Attached = 0,
        Free = 1,
    }

    /// <summary>
    /// A tag of one or more references; leader ends and elbows are kept per tagged element.
    /// Collections are replaced, never changed in place, so a rollback restores them.
    /// </summary>
    public partial class IndependentTag : Element
    {
        internal IndependentTag() { }

        internal List<Reference> References = new List<Reference>();
        internal Dictionary<long, XYZ> LeaderEnds = new Dictionary<long, XYZ>();
        internal Dictionary<long, XYZ> LeaderElbows = new Dictionary<long, XYZ>();
        private XYZ tagHeadPosition;
        private bool hasLeader;
        private LeaderEndCondition leaderEndCondition = LeaderEndCondition.Attached;

        /// <summary>
        /// This stub ignores tagOrientation and stores no orientation on the tag, whereas Revit
        /// creates the tag with the orientation it is given.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(ownerDBViewId) is View))
                throw new Exceptions.ArgumentException("ownerDBViewId is not a view.");
            if (document.GetElement(referenceToTag) == null)
                throw new Exceptions.ArgumentException("The reference is not an element of the document.");
            var symbol = document.GetElement(symbolId);
            var tag = new IndependentTag
            {
                TypeId = symbolId,
                OwnerViewId = ownerDBViewId,
                Category = symbol?.Category,
                References = new List<Reference> { referenceToTag },
                tagHeadPosition = pnt,
                hasLeader = addLeader,
            };
            return document.AddElement(tag);
        }

        public XYZ TagHeadPosition
        {
            get => tagHeadPosition;
            set { Modify(); tagHeadPosition = value; }
        }

        public bool HasLeader
        {
            get => hasLeader;
            set { Modify(); hasLeader = value; }
        }

        public LeaderEndCondition LeaderEndCondition
        {
            get => leaderEndCondition;
            set { Modify(); leaderEndCondition = value; }
        }

        public IList<Reference> GetTaggedReferences() => References.ToList();

        public void AddReferences(IList<Reference> references)
        {
            Modify();
            References = References.Concat(references.Where(r => References.All(o => Key(o) != Key(r)))).ToList();
        }

        /// <summary>
        /// The stored free end, or else the tagged element's point (an attached end), or the tag head.
        /// </summary>
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            CheckTagged(referenceTagged);
            if (LeaderEnds.TryGetValue(Key(referenceTagged), out var end)) return end;
            return (Document.GetElement(referenceTagged)?.Location as LocationPoint)?.Point ?? tagHeadPosition;
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd)
        {
            CheckTagged(referenceTagged);
            if (!hasLeader || leaderEndCondition != LeaderEndCondition.Free)
                throw new InvalidOperationException("The tag has no leader with a free end.");
            Modify();
            LeaderEnds = new Dictionary<long, XYZ>(LeaderEnds) { [Key(referenceTagged)] = pntEnd };
        }

        public bool HasLeaderElbow(Reference referenceTagged) => LeaderElbows.ContainsKey(Key(referenceTagged));

        public XYZ GetLeaderElbow(Reference referenceTagged)
            => LeaderElbows.TryGetValue(Key(referenceTagged), out var elbow) ? elbow : throw new InvalidOperationException("The leader has no elbow.");

        public void SetLeaderElbow(Reference referenceTagged, XYZ pntElbow)
        {
            CheckTagged(referenceTagged);
            if (!hasLeader) throw new InvalidOperationException("The tag has no leader.");
            Modify();
            LeaderElbows = new Dictionary<long, XYZ>(LeaderElbows) { [Key(referenceTagged)] = pntElbow };
        }

        private static long Key(Reference reference) => reference.ElementId.Value;

        private void CheckTagged(Reference reference)
        {
            if (reference == null || References.All(r => Key(r) != Key(reference)))
                throw new Exceptions.ArgumentException("The reference is not tagged by this tag.");
        }

        private void Modify() => Document?.EnsureModifiable();

        internal override void MoveBy(XYZ translation)
        {
            Modify();
            tagHeadPosition = tagHeadPosition + translation;
            LeaderEnds = LeaderEnds.ToDictionary(p => p.Key, p => p.Value + translation);
            LeaderElbows = LeaderElbows.ToDictionary(p => p.Key, p => p.Value + translation);
        }
    }

    public partial class FilledRegion : Element
    {
        internal FilledRegion() { }

        internal List<List<Curve>> Boundaries = new List<List<Curve>>();

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(document.GetElement(viewId) is View))
                throw new Exceptions.ArgumentException("viewId is not a view.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l == null || l.IsOpen()))
                throw new Exceptions.ArgumentException("The boundaries are empty or not closed.");
            var region = new FilledRegion
            {
                TypeId = typeId,
                OwnerViewId = viewId,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents),
                Boundaries = boundaries.Select(l => l.ToList()).ToList(),
            };
            region.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return document.AddElement(region);
        }

        internal override void MoveBy(XYZ translation)
        {
            Document.EnsureModifiable();
            var transform = Transform.CreateTranslation(translation);
            Boundaries = Boundaries.Select(l => l.Select(c => c.CreateTransformed(transform)).ToList()).ToList();
        }

        public IList<CurveLoop> GetBoundaries() => Boundaries.Select(l => CurveLoop.Create(l)).ToList();
    }
}
