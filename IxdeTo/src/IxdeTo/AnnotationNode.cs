using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using System.Drawing;
using Utility = IxdeTo.Utility;
using IxdeTo.Parts;

namespace IxdeTo
{
  /// <summary>
  /// This node represent an annotation that shows the pattern properties as a table of keys and values.
  /// 
  /// The annotation is a set of rectangles, each one containing a piece of text, followed by a rectangle
  /// reserved for the logo.
  /// 
  /// The annotation can have multiple columns and rows to fit the geometry available
  /// 
  /// This node inherits MultiObjectNode to represent geometry made of multiple objects: all the rectangles + all the texts are grouped.
  ///
  /// </summary>
  public class AnnotationNode : MultiObjectNode
  {
    /// <summary>
    /// Origin of the table's upper left corner; every rectangle and text is offset from it.
    /// </summary>
    public Point3d Position = new Point3d (0, 0, 0);

    /// <summary>
    /// Height of one row. The setter ignores zero or negative values, so a bad value keeps the
    /// previous height.
    /// </summary>
    private double m_height = 8;
    public double Height
    {
      get { return m_height; }
      set
      {
        if (value > 0.0)
          m_height = value;
      }
    }

    /// <summary>
    /// Width of one cell. A key and its value take two cells, so each column of the table is 2 *
    /// Width wide.
    /// </summary>
    private double m_width = 40;
    public double Width
    {
      get { return m_width; }
      set
      {
        if (value > 0.0)
          m_width = value;
      }
    }

    private double m_textHeight = 3;
    public double TextHeight
    {
      get { return m_textHeight; }
      set
      {
        if (value > 0.0)
          m_textHeight = value;
      }
    }

    /// <summary>
    /// Number of key/value rows before the table wraps into a new column. It is kept above zero
    /// because the layout takes indY % m_rowCount.
    /// </summary>
    private int m_rowCount = 10;
    public int RowCount
    {
      get { return m_rowCount; }
      set
      {
        if (value > 0)
          m_rowCount = value;
      }
    }

    /// <summary>
    /// Height of the logo box in rows. Zero is allowed and means no logo rectangle is created.
    /// </summary>
    private int m_logoRowCount = 5;
    public int LogoRowCount
    {
      get { return m_logoRowCount; }
      set
      {
        if (value >= 0)
          m_logoRowCount = value;
      }
    }

    private List<Guid> m_idRectangles = new List<Guid>();
    public List<Guid> RectanglesIdList { get { return m_idRectangles; } }

    private List<Guid> m_idTextEntities = new List<Guid>();
    public List<Guid> TextEntitiesIdList { get { return m_idTextEntities; } }

    /// <summary>
    /// Index of the document group that holds all rectangles and texts; -1 means no group has been
    /// created yet.
    /// </summary>
    private int m_groupIndex = -1;

    public AnnotationNode ()
      : base (null)
    {
      // The handler removes itself on the first notification after the node has lost its document.
      PatternProps.UpdateAnnotations += UpdateAnnotations;
    }

    internal AnnotationNode (RhinoDoc doc)
      : base (doc)
    {
      PatternProps.UpdateAnnotations += UpdateAnnotations;
    }

    public static AnnotationNode Create (RhinoDoc doc)
    {
      return new AnnotationNode (doc);
    }

    public void UpdateAnnotations ()
    {
      // A node that no longer has a document unsubscribes here, so the event stops keeping it
      // alive and calling it.
      if (GetDoc () == null) {
        PatternProps.UpdateAnnotations -= UpdateAnnotations;
        return;
      }
      if (IsValid)
        EvaluateNode ();
    }

    /// <summary>
    /// Create the EvaluatedCurve for the AnnotationNode
    /// </summary>
    public override bool EvaluateNode (string targetSize = "")
    {
      // we are creating the rectangles and the texts 
      List<Curve> rectangles = CreateRectangles (Position);
      List<TextEntity> textEntities = CreateText (Position);
      var doc = GetDoc ();

      // With no pattern properties, CreateText returns nothing, so the node is not evaluated and
      // no geometry is touched.
      if (textEntities.Count == 0 || rectangles.Count == 0)
        return false;

      // we cache the rectangles
      SetMultiCacheCurve (rectangles, targetSize);
      var group = Utility.FindObject (doc, RhinoId);
      var currentGroupMembers = doc.Groups.GroupMembers (m_groupIndex);

      // StartAnnotationEval runs only when geometry already exists, while EndAnnotationEval below
      // always runs.
      if (m_idFullGeometry.Count != 0)
        PartManager.StartAnnotationEval ();

      // did we preview all the annotation rectangles and texts? In this case we just update them (we hope nothing has changed
      // in their number into the annotation!)
      if (RhinoId != Guid.Empty && group != null && (rectangles.Count + textEntities.Count == currentGroupMembers.Length)) {
        // The first rectangle is the node's own object (RhinoId), so it is replaced with the extra
        // flag that the others don't get.
        ReplaceCurve (doc, m_idRectangles [0], rectangles [0], targetSize, true);

        for (int i = 1; i < m_idRectangles.Count; ++i) {
          ReplaceCurve (doc, m_idRectangles [i], rectangles [i], targetSize);
        }
        for (int i = 0; i < m_idTextEntities.Count; i++) {
          ReplaceText (doc, m_idTextEntities [i], textEntities [i]);
        }
      }
      else {
        // otherwise, we delete the previous geometry and we create new curves in the document
        Guid idRect = Guid.Empty;

        ObjectAttributes attributes = doc.CreateDefaultAttributes ();
        attributes.Name = GenerateName ();

        // RhinoId is reused for the first rectangle so the node keeps its identity.
        // DeleteAllObjects skips RhinoId when it removes the rest.
        if (RhinoId != Guid.Empty && group != null) {
          ReplaceCurve (doc, RhinoId, rectangles [0], targetSize, true);
          DeleteAllObjects ();
        }
        else {
          DeleteAllObjects ();
          RhinoId = AddCurve (doc, rectangles [0], attributes, targetSize);
        }

        m_idRectangles.Add (RhinoId);

        for (int i = 1; i < rectangles.Count; ++i) {
          Curve rect = rectangles [i];
          idRect = AddCurve (doc, rect, attributes, targetSize);
          var addedObject = Utility.FindObject (doc, idRect);
          if (addedObject != null) {
            // Each child object records RhinoId in its user data, which links it back to this
            // node.
            addedObject.Attributes.UserData.Add (MultiObjectUserData.Create (idRect, RhinoId));
            addedObject.CommitChanges ();
          }
          m_idRectangles.Add (idRect);
        }

        for (int i = 0; i < textEntities.Count; i++) {
          idRect = doc.Objects.AddText (textEntities [i]);
          var addedObject = Utility.FindObject (doc, idRect);
          if (addedObject != null) {
            addedObject.Attributes.UserData.Add (MultiObjectUserData.Create (idRect, RhinoId));
            addedObject.CommitChanges ();
          }
          m_idTextEntities.Add (idRect);
        }

        // The full geometry list is rebuilt in order: rectangles, then texts. The group is made
        // from this list.
        m_idFullGeometry.AddRange (m_idRectangles);
        m_idFullGeometry.AddRange (m_idTextEntities);

        m_groupIndex = doc.Groups.Add (m_idFullGeometry);
        doc.Groups.ChangeGroupName (m_groupIndex, MultiObjectGroupName);
      }

      PartManager.EndAnnotationEval ();

      return true;
    }

    public List<Curve> CreateRectangles (Point3d position)
    {
      // we save the curve for the UI
      List<Curve> rectangles = new List<Curve> ();

      // we get the properties for the annotations as keys and values and add them to the list of Rectangles
      var annotations = PatternProps.Read (GetDoc ());

      // we create an dummy rectangle of width Width and height Height with its upper left corner in (0, 0)
      var rectangle = Curve.CreateInterpolatedCurve (new Point3d [] {new Point3d (0, 0, 0), new Point3d (Width, 0, 0), new Point3d (Width, -Height, 0), new Point3d (0, -Height, 0), new Point3d (0, 0, 0)}, 1);

      // we position the rectangles through a translation vector
      var translationVector = new Vector3d (position);

      // Cursor over the grid: indY is the row inside the column, indX is the column of key/value
      // pairs.
      int indY = 0;
      int indX = 0;

      foreach (var kvp in annotations) {
        var rect = rectangle.DuplicateCurve ();
        // The key cell goes at x = indX * 2 * Width. For example, with Width 40 and indX 1, it
        // goes at 80 and its value cell at 120. Rows go downward by Height.
        rect.Translate (new Vector3d (indX * 2 * Width, -(indY * Height), 0) + translationVector);
        rectangles.Add (rect);
        var rect2 = rectangle.DuplicateCurve ();
        rect2.Translate (new Vector3d ((indX * 2 + 1) * Width, -(indY * Height), 0) + translationVector);
        rectangles.Add (rect2);
        indY++;
        if (indY % m_rowCount == 0) {
          indY = 0;
          indX++;
        }
      }

      // The logo box is two cells wide and LogoRowCount rows tall.
      if (m_logoRowCount > 0) {
        rectangle = Curve.CreateInterpolatedCurve (new Point3d [] {new Point3d (0, 0, 0), new Point3d (2 * Width, 0, 0), new Point3d (2 * Width, -m_logoRowCount * Height, 0), new Point3d (0, -m_logoRowCount * Height, 0), new Point3d (0, 0, 0)}, 1);
        // translate the curve in the right place
        if (indY == 0 || (indX == 0 && indY < m_rowCount)) {
          // do nothing, we can put the logo in the same row as we are in now
        }
        else if (indY + m_logoRowCount > m_rowCount) {
          indY = 0;
          indX++;
        }
        rectangle.Translate (new Vector3d (indX * 2 * Width, -(indY * Height), 0) + translationVector);
        rectangles.Add (rectangle);
      }

      return rectangles;
    }

    /// <summary>
    /// We create the text entities for the annotation
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public List<TextEntity> CreateText (Point3d position)
    {
      // we make the distance from centrer from the rectangle position to the text position horizontally
      // and vertically
      var halveHeight = Math.Abs (0.5 * (Height - TextHeight));
      // we save the curve for the UI
      var texts = new List<TextEntity> ();
      var doc = GetDoc ();
      // we get the properties for the annotations as keys and values
      var annotations = PatternProps.Read (doc);
      // we position the rectangles through a translation vector
      var translationVector = new Vector3d (position);

      // Texts use the same row and column walk as CreateRectangles, so the text list lines up by
      // index with the key/value rectangles.
      int indY = 0;
      int indX = 0;

      // Use the Default dimension style of the document, or the current one
      var style = doc.DimStyles?.FindName("Default");
      // The "Default" dimension style is used when present. Otherwise the current style is used.
      // An empty style table gives no texts, and then evaluation fails.
      if (style == null) {
        if (doc.DimStyles.Count == 0) {
          Logger.Error ("Cannot find any DimStyle for annotation node creation");
          return new List<TextEntity>();
        }
        else {
          style = doc.DimStyles.Current;
        }
      }
            
      if (style == null) {
        return new List<TextEntity> ();
      }
      
      foreach (var kvp in annotations) {
        var te1 = new TextEntity ();
        var te2 = new TextEntity ();

        te1.DimensionStyleId = style.Id;
        te2.DimensionStyleId = style.Id;
        te1.TextVerticalAlignment = TextVerticalAlignment.Bottom;
        te2.TextVerticalAlignment = TextVerticalAlignment.Bottom;
        te1.PlainText = kvp.Key;
        // An empty value is replaced by a single space so the value text entity still has content.
        te2.PlainText = string.IsNullOrEmpty (kvp.Value) ? " " : kvp.Value;

        te1.TextHeight = TextHeight;

        // The text is aligned to the bottom of the cell and sits on the row's lower edge, raised
        // by the inset.
        te1.Translate (new Vector3d (indX * 2 * Width + halveHeight, -(indY + 1) * Height + halveHeight, 0) + translationVector);

        texts.Add (te1);

        te2.TextHeight = TextHeight;

        te2.Translate (new Vector3d ((indX * 2 + 1) * Width + halveHeight, -(indY + 1) * Height + halveHeight, 0) + translationVector);

        texts.Add (te2);

        // move to the next row
        indY++;
        if (indY % m_rowCount == 0) {
          indY = 0;
          indX++;
        }
      }

      return texts;
    }


    // the next methods are here only to respect interfaces and are not really necessary for this node
    public override List<Curve> CreateGeometry (Curve targetCurve = null, string size = "")
    {
      return CreateRectangles (Position);
    }

    public override Curve GetFullCurve ()
    {
      return null;
    }

    protected override void FillWithSpecificAncestors (List<PatternNode> ancestors) { }

    protected override bool ExecuteReplacement (PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      return false;
    }

    protected override DependantNode CloneNode ()
    {
      var clone = Create (GetDoc ());
      clone.Height = Height;
      clone.Width = Width;
      clone.TextHeight = TextHeight;
      clone.RowCount = RowCount;
      clone.LogoRowCount = LogoRowCount;
      clone.Position = Position;
      return clone;
    }

    protected override System.Drawing.Color ExtractNodeColor ()
    {
      var rhObj = Utility.FindObject (GetDoc (), RhinoId);
      return rhObj != null ? rhObj.Attributes.ObjectColor : Color.Black;
    }

    protected internal override string GenerateName ()
    {
      if (ProgressiveId == -1)
        SetProgressiveId ();
      return I18n.Tr ("annotation") + " (" + ProgressiveId + ")";
    }

    protected internal override void Write (IOutputArchive archive, uint version)
    {
      archive.WriteGuid (RhinoId);
      archive.WriteDouble (Height);
      archive.WriteDouble (Width);
      archive.WriteDouble (TextHeight);
      archive.WriteInt (RowCount);
      archive.WriteInt (LogoRowCount);
      // Field order here must match Read exactly. Part names are read only from Version2020R0 on.
      archive.WriteInt (m_groupIndex);
      archive.WritePoint3d (Position);
      archive.WriteGuidArray (m_idRectangles);
      archive.WriteGuidArray (m_idTextEntities);
      archive.WriteStringArray (GetPartNames ());
    }

    protected internal override void Read (IInputArchive archive, uint version)
    {
      var rhinoId = archive.ReadGuid ();
      Height = archive.ReadDouble ();
      Width = archive.ReadDouble ();
      TextHeight = archive.ReadDouble ();
      RowCount = archive.ReadInt ();
      LogoRowCount = archive.ReadInt ();
      var groupIndex = archive.ReadInt ();
      Position = archive.ReadPoint3d ();
      var idRects = archive.ReadGuidArray ();
      var idTextEntities = archive.ReadGuidArray ();

      // Reading into a node that already holds ids first deletes those objects and clears the
      // lists, so ids are not duplicated.
      if (m_idRectangles.Count > 0 || m_idTextEntities.Count > 0)
        DeleteAllObjects ();
      RhinoId = rhinoId;
      m_groupIndex = groupIndex;

      for (int i = 0; i < idRects.Length; ++i)
        m_idRectangles.Add (idRects [i]);

      for (int i = 0; i < idTextEntities.Length; ++i)
        m_idTextEntities.Add (idTextEntities [i]);

      m_idFullGeometry.AddRange (m_idRectangles);
      m_idFullGeometry.AddRange (m_idTextEntities);

      if (version >= Persistency.Version2020R0) {
        var partNames = archive.ReadStringArray ();
        foreach (var partName in partNames)
          AddPartName (partName);
      }
    }

    void DeleteAllObjects ()
    {
      var doc = GetDoc ();
      // The group is removed before its member objects.
      if (m_groupIndex != -1)
        doc.Groups.Delete (m_groupIndex);

      for (int i = 0; i < m_idRectangles.Count; ++i) {
        // The node's own object is kept, because EvaluateNode replaces it instead of recreating
        // it.
        if (this.RhinoId == m_idRectangles [i])
          continue;
        DeleteCurve (doc, m_idRectangles [i]);
      }
      m_idRectangles.Clear ();
      for (int i = 0; i < m_idTextEntities.Count; ++i) {
        DeleteCurve (doc, m_idTextEntities [i]);
      }
      m_idTextEntities.Clear ();
      m_idFullGeometry.Clear ();
    }

    protected internal override bool FillWithPreview (ref Dictionary<Guid, Curve> previewDict)
    {
      return true;
    }

    public override NodeSemantic GetNodeSemantic ()
    {
      return NodeSemantic.Annotation;
    }
  }
}
