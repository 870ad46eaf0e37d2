/*
 * Reads a pattern XML file into a PatternModel by walking a forward-only XmlReader. InputFile
 * finds the Pattern element and hands each top-level section to a handler picked by element name.
 * Those handlers call smaller readers for child elements, and each reader returns when it reaches
 * its element's end tag. Three lookup tables, built in Init, pick the handler for a section, for
 * an entity inside a Level, and for a directive. MissingTags records element names no handler
 * claims, and CurrentAttrs tracks attributes an element carries but no reader consumes. Base point
 * coordinates pass through a digit rotation that depends on every coordinate read before them in
 * the same BaseLines section.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Forms;

namespace JPatternImport
{
  /// <summary>
  /// Holds parse state between calls, so one instance fills one model. The tables, the missing-tag
  /// set and the coordinate rotation state all live on the instance.
  /// </summary>
  internal class XmlPatternReader
  {
    /// <summary>
    /// Target of every reader. Each section handler writes into its collections or sub-objects
    /// rather than returning values.
    /// </summary>
    PatternModel Model;

    /// <summary>
    /// Three handler shapes: top-level sections take only the reader, Level entities also receive
    /// the Level they are added to, and directive readers receive the shared Directives object.
    /// </summary>
    private delegate void ReadDelegate(XmlReader reader);
    private delegate void ReadDirectivesObject(XmlReader reader, Directives directives);
    private delegate void ReadLevelEntity(XmlReader reader, Level level);

    /// <summary>
    /// Top-level section handlers keyed by element name. InputFile looks up each non-empty element
    /// directly under the document here.
    /// </summary>
    private Dictionary<string, ReadDelegate> ReadDelegates;
    /// <summary>
    /// Entity handlers keyed by element name. ReadEntities uses them for elements that follow a
    /// Level start tag.
    /// </summary>
    private Dictionary<string, ReadLevelEntity> ReadLevelDelegates;
    /// <summary>
    /// Directive handlers keyed by element name. ReadDirectives uses them for the children of the
    /// Directives section.
    /// </summary>
    private Dictionary<string, ReadDirectivesObject> ReadDirectivesDelegates;

    /// <summary>
    /// Attribute names left unconsumed, grouped by element kind such as "Part" or "Boundary". When
    /// this stays null, no attribute tracking happens and ExportLogInfo writes nothing.
    /// </summary>
    private Dictionary<string, HashSet<string> > CoveredAttrs { get; set; }
    /// <summary>
    /// Element names that had no handler, prefixed with their section where one applies, for
    /// example "PatternInfo/Foo" or "Entities/Foo".
    /// </summary>
    private HashSet<string> MissingTags { get; set; }
    /// <summary>
    /// The group set being filled for the element currently under the reader. Every ReadAttribute
    /// and SkipAttribute call removes its name from it, so after an element is read only unread
    /// names remain.
    /// </summary>
    private HashSet<string> CurrentAttrs { get; set; }
    /// <summary>
    /// Shift value produced by the previous ReadAttributeWithShift call. It feeds into the next
    /// call's shift, so coordinates must be read in document order.
    /// </summary>
    private int m_Shift_i;
    /// <summary>
    /// Sliding window of the last six digit sums mod 3, oldest in slot 0 and newest in slot 5.
    /// ReadBaseLines resets it and seeds slot 5 before any base point is read.
    /// </summary>
    private int[] m_Remainder_i = new int[6];

    /// <summary>
    /// Takes the model to fill. Attribute tracking starts switched off because CoveredAttrs and
    /// CurrentAttrs start null.
    /// </summary>
    public XmlPatternReader(PatternModel model)
    {
      Model = model;
      ReadDelegates = new Dictionary<string, ReadDelegate>();
      ReadLevelDelegates = new Dictionary<string, ReadLevelEntity>();
      ReadDirectivesDelegates = new Dictionary<string, ReadDirectivesObject>();
      CurrentAttrs = null;
      MissingTags = new HashSet<string>();
      CoveredAttrs = null;

      // The lookup tables must be filled before InputFile runs. Otherwise every element would land
      // in MissingTags.
      Init();
    }

    /// <summary>
    /// Registers every element name this reader understands. Any name missing from these tables is
    /// skipped and logged, so adding support for a new element means adding an entry here and a
    /// matching handler.
    /// </summary>
    public void Init()
    {
      // Clearing first lets Init be called again and rebuild the tables from a known state.
      ReadDelegates.Clear();
      ReadDelegates["PatternInfo"] = new ReadDelegate(ReadPatternInfo);
      ReadDelegates["Notes"] = new ReadDelegate(ReadNotes);
      ReadDelegates["BaseLines"] = new ReadDelegate(ReadBaseLines);
      ReadDelegates["Entities"] = new ReadDelegate(ReadEntities);
      ReadDelegates["Parts"] = new ReadDelegate(ReadParts);
      ReadDelegates["Grading"] = new ReadDelegate(ReadGrading);
      ReadDelegates["Layers"] = new ReadDelegate(ReadLayers);
      ReadDelegates["To3D"] = new ReadDelegate(ReadTo3D);
      ReadDelegates["Directives"] = new ReadDelegate(ReadDirectives);

      ReadLevelDelegates.Clear();
      ReadLevelDelegates["GradeCentre"] = new ReadLevelEntity(ReadGradeCentre);
      ReadLevelDelegates["Margin"] = new ReadLevelEntity(ReadLevelMargin);
      ReadLevelDelegates["Marker"] = new ReadLevelEntity(ReadLevelMarker);
      ReadLevelDelegates["Mirror"] = new ReadLevelEntity(ReadLevelMirror);
      ReadLevelDelegates["Gimp"] = new ReadLevelEntity(ReadLevelGimp);
      ReadLevelDelegates["Feature"] = new ReadLevelEntity(ReadLevelFeature);
      ReadLevelDelegates["Boundary"] = new ReadLevelEntity(ReadLevelBoundary);
      ReadLevelDelegates["Chain"] = new ReadLevelEntity(ReadLevelChain);
      ReadLevelDelegates["Notch"] = new ReadLevelEntity(ReadLevelNotch);
      ReadLevelDelegates["StabSet"] = new ReadLevelEntity(ReadLevelStabSet);
      ReadLevelDelegates["Nest"] = new ReadLevelEntity(ReadLevelNest);
      ReadLevelDelegates["Transformation"] = new ReadLevelEntity(ReadLevelTransformation);

      ReadLevelDelegates["Offset"] = new ReadLevelEntity(ReadLevelOffset);
      ReadLevelDelegates["Rotation"] = new ReadLevelEntity(ReadLevelRotation);
      ReadLevelDelegates["Construction"] = new ReadLevelEntity(ReadLevelConstruction);

      ReadDirectivesDelegates.Clear();

      ReadDirectivesDelegates["Coords"] = new ReadDirectivesObject(ReadDirectivesCoords);
      ReadDirectivesDelegates["Thickness"] = new ReadDirectivesObject(ReadDirectivesThickness);
      ReadDirectivesDelegates["Index"] = new ReadDirectivesObject(ReadDirectivesIndex);
      ReadDirectivesDelegates["Speed"] = new ReadDirectivesObject(ReadDirectivesSpeed);
      ReadDirectivesDelegates["Density"] = new ReadDirectivesObject(ReadDirectivesDensity);
      ReadDirectivesDelegates["Dwell"] = new ReadDirectivesObject(ReadDirectivesDwell);
      ReadDirectivesDelegates["BackstitchStart"] = new ReadDirectivesObject(ReadDirectivesBackstitchStart);
      ReadDirectivesDelegates["BackstitchEnd"] = new ReadDirectivesObject(ReadDirectivesBackstitchEnd);
      ReadDirectivesDelegates["Oversews"] = new ReadDirectivesObject(ReadDirectivesOversews);
      ReadDirectivesDelegates["Count"] = new ReadDirectivesObject(ReadDirectivesCount);
      ReadDirectivesDelegates["Pitch"] = new ReadDirectivesObject(ReadDirectivesPitch);
      ReadDirectivesDelegates["Width"] = new ReadDirectivesObject(ReadDirectivesWidth);
    }

    /// <summary>
    /// Returns false when there is no model or no Pattern element, and true otherwise, including
    /// when some sections were unknown. Exceptions from opening the file or from number parsing
    /// propagate to the caller, because nothing here catches them.
    /// </summary>
    public bool InputFile(string fileName)
    {
      if (Model == null){
        return false;
      }

      using (XmlReader reader = XmlReader.Create(fileName))
      {
        // ReadToFollowing skips any prolog and leading content, and it stops at the first Pattern
        // element at any depth.
        if (!reader.ReadToFollowing("Pattern"))
        {
          MessageBox.Show("Pattern entry not found");
          return false;
        }

        // The reader is still on the Pattern start tag here, so these two attributes come from it.
        // If either is absent, the model's current value is left as it was.
        ReadAttribute(reader, "formatVersion", ref Model.FormatVersion);
        ReadAttribute(reader, "programVersion", ref Model.ProgramVersion);

        // Each section handler consumes its own subtree, up to its end tag, so this loop mostly
        // sees section start tags. Children of an unknown section are not consumed, so they are
        // looked up and logged one by one here.
        while (reader.Read())
        {
          switch (reader.NodeType)
          {
          case XmlNodeType.Element:
            // An empty section such as <Layers/> has no end tag, and most handlers loop until an
            // end tag. Dispatching one here would let the handler swallow the following sections.
            if (!reader.IsEmptyElement)
            {
              ReadDelegate del;
              if (ReadDelegates.TryGetValue(reader.Name, out del)){
                del(reader);
              }
              else{
                MissingTags.Add(reader.Name);
              }
            }
            break;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Writes the unconsumed attribute sets and the unknown tags to a log next to the input file.
    /// It does nothing while attribute tracking is off.
    /// </summary>
    public void ExportLogInfo(string fileName)
    {
      if (CoveredAttrs == null){
        return;
      }

      string dirPath = Path.GetDirectoryName(fileName);
      string file = Path.GetFileNameWithoutExtension(fileName);

      // The log name is built from the input path, for example "patterns\shoe.xml" gives
      // "patterns\shoe- info.log", with a backslash separator.
      using (StreamWriter writer = new StreamWriter(dirPath + "\\" + file + "- info.log")){

        writer.WriteLine("--- Missing Attributes ---");
        // Each group prints its name even when its set is empty. A listed name is an attribute
        // that appeared in the file but that no reader or SkipAttribute call removed.
        foreach (KeyValuePair<string, HashSet<string>> kv in CoveredAttrs){
          writer.WriteLine("[" + kv.Key + "]");
          if (kv.Value.Count > 0){
            foreach(string s in kv.Value) {
              writer.WriteLine("   -> " + s);
            }
          }
        }

        writer.WriteLine("");

        // The tag section is only written when at least one unknown element name was collected.
        if (MissingTags.Count > 0){
          writer.WriteLine("--- Missing Tags ---");
          foreach(string tag in MissingTags) {
            writer.WriteLine("   -> " + tag);
          }
        }
      }
    }
    /// <summary>
    /// Parses a number with invariant rules after turning every comma into a period, so "1,5" and
    /// "1.5" both give 1.5. A value with both a thousands comma and a decimal point, such as
    /// "1,234.5", becomes "1.234.5" and fails to parse.
    /// </summary>
    private double ConvertDouble(string txt)
    {
      txt = txt.Replace(',', '.');

      NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;
      double value = 0;
      switch (txt)
      {
      // These exact spellings are mapped to NaN and positive infinity before parsing, because
      // Double.Parse does not accept them. Other spellings fall through to Parse.
      case "-1.#IND":
      case "-1.#IND00":
        value = Double.NaN;
        break;
      case "INF":
        value = Double.PositiveInfinity;
        break;
      default:
        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces,
        // but not thousands separators. Text that does not parse throws FormatException.
        value = Double.Parse(txt, NumberStyles.Float, nfi);
        break;
      }
      return value;
    }

    /// <summary>
    /// Single-precision twin of ConvertDouble, with the same comma handling and special tokens.
    /// </summary>
    private float ConvertFloat(string txt)
    {
      txt = txt.Replace(',', '.');

      NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;
      float value = 0;
      switch (txt)
      {
      case "-1.#IND":
      case "-1.#IND00":
        value = Single.NaN;
        break;
      case "INF":
        value = Single.PositiveInfinity;
        break;
      default:
        value = Single.Parse(txt, NumberStyles.Float, nfi);
        break;
      }
      return value;
    }

    /// <summary>
    /// Starts attribute tracking for one element. It adds every attribute name on the element to
    /// the group's set and makes that set current, so each later ReadAttribute removes what it
    /// reads. It returns null and changes nothing while CoveredAttrs is null. It must run before
    /// the element's ReadAttribute calls.
    /// </summary>
    private HashSet<string> CheckAttributesSet(string attrsGroup, XmlReader reader)
    {
      if (CoveredAttrs == null){
        return null;
      }
      HashSet<string> set = null;
      // A group's set is created on first use and then shared by every element of that kind. A
      // name therefore stays listed if any element of that kind kept it unread.
      if (!CoveredAttrs.TryGetValue(attrsGroup, out set))
      {
        set = new HashSet<string>();
        CoveredAttrs[attrsGroup] = set;
      }

      CurrentAttrs = set;
      int N = reader.AttributeCount;
      // This leaves the reader on the last attribute. That is harmless, because MoveToAttribute by
      // name and Read both work from an attribute position.
      if (reader.MoveToFirstAttribute()){
        for(int i=0;i<N;++i){
          string name = reader.Name;
          set.Add(name);
          reader.MoveToNextAttribute();
        }
      }
      return set;
    }

    /// <summary>
    /// Marks an attribute as handled without reading it. It is used for names that are deliberately
    /// ignored and for x and y, which ReadAttributeWithShift reads without touching the tracked
    /// set.
    /// </summary>
    private void SkipAttribute(string name)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
    }

    /// <summary>
    /// Reads the two LineStyle attributes into the style object passed by the caller. It always
    /// returns true.
    /// </summary>
    private bool ReadLineStyle(XmlReader reader, LineStyle lineStyle)
    {
      CheckAttributesSet("LineStyle", reader);
      ReadAttribute(reader, "markSpace", ref lineStyle.MarkSpace);
      ReadAttribute(reader, "colorRef", ref lineStyle.ColorRef);
      // Clearing the current set stops the parent reader's later calls from editing the LineStyle
      // group. Parents clear their own set before reading children for the same reason.
      CurrentAttrs = null;
      return true;
    }

    /// <summary>
    /// The ReadAttribute overloads share one pattern. They remove the name from the tracked set
    /// even when the attribute is absent, and they leave value unchanged and return false when it
    /// is missing. Callers rely on this to keep defaults or earlier values.
    /// </summary>
    private bool ReadAttribute(XmlReader reader, string name, ref int value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        // Convert.ToInt32 accepts only whole-number text, so "12" gives 12 while "1.5" throws
        // FormatException.
        value = Convert.ToInt32(reader.Value);
        return true;
      }
      return false;
    }

    private bool ReadAttribute(XmlReader reader, string name, ref double value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        // The double and float overloads both accept a comma or a period as the decimal mark,
        // through ConvertDouble and ConvertFloat.
        value = ConvertDouble(reader.Value);
        return true;
      }
      return false;
    }

    private bool ReadAttribute(XmlReader reader, string name, ref float value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        value = ConvertFloat(reader.Value);
        return true;
      }
      return false;
    }

    private bool ReadAttribute(XmlReader reader, string name, ref string value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        // Leading and trailing whitespace is trimmed, so " Upper " is stored as "Upper".
        value = reader.Value.Trim();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reads a flag that may be written as "y" or "n", or as a number. Any text other than "n" or
    /// "0" counts as true, so "1", "true" and even an empty value set true.
    /// </summary>
    private bool ReadAttribute(XmlReader reader, string name, ref bool value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        if(reader.Value == "y"){
          value = true;
        }
        else{
          if (reader.Value == "n"){
            value = false;
          }
          else{
            value = (reader.Value != "0");
          }
        }
        return true;
      }
      return false;
    }

    private bool ReadAttribute(XmlReader reader, string name, ref DateTime value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        return true;
      }
      return false;
    }

    private bool ReadAttributeTime(XmlReader reader, string name, ref DateTime value)
    {
      if(CurrentAttrs != null){
        CurrentAttrs.Remove(name);
      }
      if (reader.MoveToAttribute(name)){
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reads the PatternInfo section. It accepts key info, pattern properties and user properties,
    /// and logs any other child as "PatternInfo/&lt;name&gt;".
    /// </summary>
    private void ReadPatternInfo(XmlReader reader)
    {
      PatternInfo patternInfo = Model.PatternInfo;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "PatternKeyInfo"){
            PatternKeyInfo keyInfo = patternInfo.KeyInfo;
            ReadPatternKeyInfo(reader, ref keyInfo);
          }
          else{
            if(reader.Name == "PatternProperty"){
              ReadPatternProperty(reader, ref patternInfo.Properties);
            }
            else {
              if(reader.Name == "UserProperty") {
                ReadUserProperty(reader, ref patternInfo.UserProperties);
              }
              else {
                MissingTags.Add("PatternInfo/" + reader.Name);
              }
            }
          }
          break;
        // The first end tag met ends the section, so its children are expected to be self-closing
        // elements.
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads the summary attributes of the pattern. Each two-dimensional point is built from an x
    /// and a y attribute pair, and the modified date and time are marked as handled without being
    /// read.
    /// </summary>
    private void ReadPatternKeyInfo(XmlReader reader, ref PatternKeyInfo keyInfo)
    {
      CheckAttributesSet("PatternKeyInfo", reader);
      ReadAttribute(reader, "numParts", ref keyInfo.NumParts);
      ReadAttribute(reader, "description", ref keyInfo.Description);
      ReadAttribute(reader, "creationDate", ref keyInfo.CreationDate);
      ReadAttribute(reader, "creationTime", ref keyInfo.CreationTime);
      ReadAttribute(reader, "modelSize", ref keyInfo.ModelSize);
      ReadAttribute(reader, "modelFitting", ref keyInfo.ModelFitting);
      // The same pX and pY are reused for all four points. A missing coordinate therefore keeps
      // the previous point's value: x1=5, y1=7, then only y2=9 gives WidthPoint2 = (5, 9).
      double pX = 0, pY = 0;
      ReadAttribute(reader, "x1WidthPoint", ref pX);
      ReadAttribute(reader, "y1WidthPoint", ref pY);
      keyInfo.WidthPoint1 = new Point2d(pX, pY);
      ReadAttribute(reader, "x2WidthPoint", ref pX);
      ReadAttribute(reader, "y2WidthPoint", ref pY);
      keyInfo.WidthPoint2 = new Point2d(pX, pY);
      ReadAttribute(reader, "x1LengthPoint", ref pX);
      ReadAttribute(reader, "y1LengthPoint", ref pY);
      keyInfo.LengthPoint1 = new Point2d(pX, pY);
      ReadAttribute(reader, "x2LengthPoint", ref pX);
      ReadAttribute(reader, "y2LengthPoint", ref pY);
      keyInfo.LengthPoint2 = new Point2d(pX, pY);
      ReadAttribute(reader, "patternLength", ref keyInfo.PatternLength);
      ReadAttribute(reader, "patternWidth", ref keyInfo.PatternWidth);
      SkipAttribute("modifiedDate");
      SkipAttribute("modifiedTime");
      CurrentAttrs = null;
    }

    /// <summary>
    /// Stores one name and value pair. A repeated name overwrites the earlier value, so the last
    /// occurrence wins.
    /// </summary>
    private void ReadPatternProperty(XmlReader reader, ref Dictionary<string, string> keyProps)
    {
      CheckAttributesSet("PatternKeyProperty", reader);
      string name = "";
      string val = "";
      ReadAttribute(reader, "name", ref name);
      ReadAttribute(reader, "value", ref val);
      keyProps[name] = val;
      CurrentAttrs = null;
    }

    /// <summary>
    /// Same storage rule as ReadPatternProperty, but tracked under the "UserProperty" group.
    /// </summary>
    private void ReadUserProperty(XmlReader reader, ref Dictionary<string, string> keyProps)
    {
      CheckAttributesSet("UserProperty", reader);
      string name = "";
      string val = "";
      ReadAttribute(reader, "name", ref name);
      ReadAttribute(reader, "value", ref val);
      keyProps[name] = val;
      CurrentAttrs = null;
    }

    /// <summary>
    /// Sends each child of Directives to its directive reader. Unknown children are logged as
    /// "Directives/&lt;name&gt;".
    /// </summary>
    private void ReadDirectives(XmlReader reader)
    {
      Directives directives = Model.Directives;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          ReadDirectivesObject del;
          if(ReadDirectivesDelegates.TryGetValue(reader.Name, out del)){
            del(reader, directives);
          }
          else{
            MissingTags.Add("Directives/" + reader.Name);
          }
          break;
        case XmlNodeType.EndElement:
          // Only the Directives end tag stops the loop. End tags of non-empty directive children
          // are passed over.
          if (reader.Name == "Directives"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// The directive readers copy attributes into the matching part of the shared Directives
    /// object. None of them start attribute tracking, so their unread attributes never reach the
    /// log.
    /// </summary>
    private void ReadDirectivesCoords(XmlReader reader, Directives directives)
    {
      Directives.Coords coords = directives.DirCoords;
      ReadAttribute(reader, "xmin", ref coords.xmin);
      ReadAttribute(reader, "xmax", ref coords.xmax);
      ReadAttribute(reader, "ymin", ref coords.ymin);
      ReadAttribute(reader, "ymax", ref coords.ymax);
      ReadAttribute(reader, "xorigin", ref coords.xorigin);
      ReadAttribute(reader, "yorigin", ref coords.yorigin);
    }

    /// <summary>
    /// Each of the following directive readers reads the same default, maximum and minimum triple,
    /// and an absent attribute leaves its field as it was.
    /// </summary>
    private void ReadDirectivesThickness(XmlReader reader, Directives directives)
    {
      Directives.Thickness thickness = directives.DirThickness;
      ReadAttribute(reader, "default", ref thickness.Default);
      ReadAttribute(reader, "maximum", ref thickness.Maximum);
      ReadAttribute(reader, "minimum", ref thickness.Minimum);
    }

    private void ReadDirectivesIndex(XmlReader reader, Directives directives)
    {
      Directives.Index index = directives.DirIndex;
      ReadAttribute(reader, "default", ref index.Default);
      ReadAttribute(reader, "maximum", ref index.Maximum);
      ReadAttribute(reader, "minimum", ref index.Minimum);
    }

    private void ReadDirectivesSpeed(XmlReader reader, Directives directives)
    {
      Directives.Speed speed = directives.DirSpeed;
      ReadAttribute(reader, "default", ref speed.Default);
      ReadAttribute(reader, "maximum", ref speed.Maximum);
      ReadAttribute(reader, "minimum", ref speed.Minimum);
    }

    private void ReadDirectivesDensity(XmlReader reader, Directives directives)
    {
      Directives.Density density = directives.DirDensity;
      ReadAttribute(reader, "default", ref density.Default);
      ReadAttribute(reader, "maximum", ref density.Maximum);
      ReadAttribute(reader, "minimum", ref density.Minimum);
    }

    private void ReadDirectivesDwell(XmlReader reader, Directives directives)
    {
      Directives.Dwell dwell = directives.DirDwell;
      ReadAttribute(reader, "default", ref dwell.Default);
      ReadAttribute(reader, "maximum", ref dwell.Maximum);
      ReadAttribute(reader, "minimum", ref dwell.Minimum);
    }

    private void ReadDirectivesBackstitchStart(XmlReader reader, Directives directives)
    {
      Directives.BackstitchStart backstitchStart = directives.DirBackstitchStart;
      ReadAttribute(reader, "default", ref backstitchStart.Default);
      ReadAttribute(reader, "maximum", ref backstitchStart.Maximum);
      ReadAttribute(reader, "minimum", ref backstitchStart.Minimum);
    }

    private void ReadDirectivesBackstitchEnd(XmlReader reader, Directives directives)
    {
      Directives.BackstitchEnd backstitchEnd = directives.DirBackstitchEnd;
      ReadAttribute(reader, "default", ref backstitchEnd.Default);
      ReadAttribute(reader, "maximum", ref backstitchEnd.Maximum);
      ReadAttribute(reader, "minimum", ref backstitchEnd.Minimum);
    }

    private void ReadDirectivesOversews(XmlReader reader, Directives directives)
    {
      Directives.Oversews oversews = directives.DirOversews;
      ReadAttribute(reader, "default", ref oversews.Default);
      ReadAttribute(reader, "maximum", ref oversews.Maximum);
      ReadAttribute(reader, "minimum", ref oversews.Minimum);
    }

    private void ReadDirectivesCount(XmlReader reader, Directives directives)
    {
      Directives.Count count = directives.DirCount;
      ReadAttribute(reader, "default", ref count.Default);
      ReadAttribute(reader, "maximum", ref count.Maximum);
      ReadAttribute(reader, "minimum", ref count.Minimum);
    }

    private void ReadDirectivesPitch(XmlReader reader, Directives directives)
    {
      Directives.Pitch pitch = directives.DirPitch;
      ReadAttribute(reader, "default", ref pitch.Default);
      ReadAttribute(reader, "maximum", ref pitch.Maximum);
      ReadAttribute(reader, "minimum", ref pitch.Minimum);
    }

    private void ReadDirectivesWidth(XmlReader reader, Directives directives)
    {
      Directives.Width width = directives.DirWidth;
      ReadAttribute(reader, "default", ref width.Default);
      ReadAttribute(reader, "maximum", ref width.Maximum);
      ReadAttribute(reader, "minimum", ref width.Minimum);
    }

    private void ReadTo3D(XmlReader reader)
    {
    }

    /// <summary>
    /// Reads one layer's name, id and visibility flag into an object the caller has already added
    /// to the model.
    /// </summary>
    private void ReadLayer(XmlReader reader, ref PatternLayer layer)
    {
      CheckAttributesSet("Layer", reader);
      ReadAttribute(reader, "name", ref layer.Name);
      ReadAttribute(reader, "id", ref layer.Id);
      ReadAttribute(reader, "visibility", ref layer.Visibility);
      CurrentAttrs = null;
    }

    /// <summary>
    /// Adds one PatternLayer per Layer child, in document order. Other child elements are passed
    /// over without being logged.
    /// </summary>
    private void ReadLayers(XmlReader reader)
    {
      // An empty Layers element has no end tag. Without this check the loop would read on into the
      // following sections.
      if (reader.IsEmptyElement){
        return;
      }
      while (reader.Read())
      {
        switch(reader.NodeType)
        {
        case XmlNodeType.Element:
          if(reader.Name == "Layer"){
            PatternLayer layer = new PatternLayer();
            Model.Layers.Add(layer);
            ReadLayer(reader, ref layer);
          }
          break;
        case XmlNodeType.EndElement:
          if(reader.Name == "Layers"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads grading options from the Grading element's own attributes, then sends each known child
    /// to its reader until the Grading end tag.
    /// </summary>
    private void ReadGrading(XmlReader reader)
    {
      CheckAttributesSet("Grading", reader);
      Grading grading = Model.Grading;
      ReadAttribute(reader, "gradeAngles", ref grading.GradeAngles);
      string lengthGrade = "";
      ReadAttribute(reader, "lengthGrade", ref lengthGrade);
      // Only "arithmetic" changes the length grade mode. Any other value, or a missing attribute,
      // keeps the Grading default. The width grade below follows the same rule.
      if(lengthGrade == "arithmetic"){
        grading.LengthGrade = Grading.EGrade.Arithmetic;
      }
      string widthGrade = "";
      ReadAttribute(reader, "widthGrade", ref widthGrade);
      if(widthGrade == "arithmetic"){
        grading.WidthGrade = Grading.EGrade.Arithmetic;
      }
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch(reader.NodeType)
        {
        case XmlNodeType.Element:
          if(reader.Name == "SizeCodeSymbols"){
            ReadSizeCodeSymbols(reader, ref grading.SizeCodeSymbols);
          }
          else{
            if (reader.Name == "SizeCodePatterns"){
              ReadSizeCodePatterns(reader, ref grading.SizeCodePatterns);
            }
            else{
              if (reader.Name == "FittingPatterns"){
                ReadFittingPatterns(reader, ref grading.FittingPatterns);
              }
              else{
                if (reader.Name == "GradeIncrements"){
                  // Each GradeIncrements element builds a fresh list and replaces the previous
                  // one, so if the element appears twice only the last list survives.
                  List<GradeIncrement> gradeIncrements = new List<GradeIncrement>();
                  ReadGradeIncrements(reader, gradeIncrements);
                  grading.GradeIncrements = gradeIncrements;
                }
                else{
                  if (reader.Name == "GroupGrades"){
                    ReadGroupGrades(reader, ref grading.GroupGrades);
                  }
                }
              }
            }
          }
          break;
        case XmlNodeType.EndElement:
          if(reader.Name == "Grading"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads the symbol order and separation, then appends one SizeCodeSymbol per child. Only
    /// "sizeFirst" changes the order from its default.
    /// </summary>
    private void ReadSizeCodeSymbols(XmlReader reader, ref SizeCodeSymbols sizeCodeSymbols)
    {
      string order = "";
      ReadAttribute(reader, "order", ref order);
      if(order == "sizeFirst"){
        sizeCodeSymbols.Order = SizeCodeSymbols.EOrder.SizeFirst;
      }
      ReadAttribute(reader, "separation", ref sizeCodeSymbols.Separation);
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "SizeCodeSymbol")
          {
            SizeCodeSymbol szCodeSymbol = new SizeCodeSymbol();
            ReadAttribute(reader, "code", ref szCodeSymbol.Code);
            ReadAttribute(reader, "height", ref szCodeSymbol.Height);
            ReadAttribute(reader, "width", ref szCodeSymbol.Width);
            ReadAttribute(reader, "actualWidth", ref szCodeSymbol.ActualWidth);
            sizeCodeSymbols.SzCodeSymbolList.Add(item: szCodeSymbol);
          }
          break;
        case XmlNodeType.Whitespace:
          // A whitespace node of exactly two newlines followed by two spaces also ends the list,
          // just like an end tag. The stop point therefore depends on the file's layout.
          if (reader.Value == "\n\n  ")
          {
            return;
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Appends one CodePattern per CodePattern child and stops at the first end tag.
    /// </summary>
    private void ReadSizeCodePatterns(XmlReader reader, ref SizeCodePatterns sizeCodePatterns)
    {
      // An empty element has no end tag, so reading on would pull in the sibling sections. The
      // same check protects the readers that follow.
      if (reader.IsEmptyElement)
      {
        return;
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "CodePattern")
          {
            CodePattern codePattern = new CodePattern();
            ReadAttribute(reader, "symbol", ref codePattern.Symbol);
            ReadAttribute(reader, "pattern", ref codePattern.Pattern);
            sizeCodePatterns.CodePatterns.Add(item: codePattern);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Same shape as ReadSizeCodePatterns, but the patterns go into the fitting collection.
    /// </summary>
    private void ReadFittingPatterns(XmlReader reader, ref FittingPatterns fittingPatterns)
    {
      if (reader.IsEmptyElement)
      {
        return;
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "CodePattern")
          {
            CodePattern codePattern = new CodePattern();
            ReadAttribute(reader, "symbol", ref codePattern.Symbol);
            ReadAttribute(reader, "pattern", ref codePattern.Pattern);
            fittingPatterns.CodePatterns.Add(item: codePattern);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Fills the caller's list with one GradeIncrement per child, each holding its start key and
    /// the size and fitting increments for length and width.
    /// </summary>
    private void ReadGradeIncrements(XmlReader reader, List<GradeIncrement> gradeIncrements)
    {
      if (reader.IsEmptyElement)
      {
        return;
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "GradeIncrement")
          {
            GradeIncrement gradeIncrement = new GradeIncrement();
            ReadAttribute(reader, "startSizeAndFitting", ref gradeIncrement.StartSizeAndFitting);
            ReadAttribute(reader, "sizeLength", ref gradeIncrement.SizeLength);
            ReadAttribute(reader, "sizeWidth", ref gradeIncrement.SizeWidth);
            ReadAttribute(reader, "fittingLength", ref gradeIncrement.FittingLength);
            ReadAttribute(reader, "fittingWidth", ref gradeIncrement.FittingWidth);
            gradeIncrements.Add(item: gradeIncrement);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Adds one GroupSet per GroupSet child and reads its groups straight away. Only
    /// "widthAndLength" changes the grade type from its default.
    /// </summary>
    private void ReadGroupGrades(XmlReader reader, ref GroupGrades groupGrades)
    {
      if (reader.IsEmptyElement)
      {
        return;
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "GroupSet")
          {
            GroupSet groupSet = new GroupSet();
            // The set joins the collection before its groups are read, so groups read below go
            // into the object that is already listed.
            groupGrades.GroupSets.Add(item: groupSet);
            string gradeType = "";
            ReadAttribute(reader, "gradeType", ref gradeType);
            if (gradeType == "widthAndLength")
            {
              groupSet.GradeType = GroupSet.EGradeType.WidthAndLength;
            }
            ReadAttribute(reader, "gradeRef", ref groupSet.GradeRef);
            ReadGroups(reader, ref groupSet);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads Group children into the set. It stops at the first end tag it sees that is not
    /// consumed by ReadGroupSizes.
    /// </summary>
    private void ReadGroups(XmlReader reader, ref GroupSet groupSet)
    {
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Group")
          {
            Group group = new Group();
            ReadAttribute(reader, "smallestSize", ref group.SmallestSize);
            ReadAttribute(reader, "modelSize", ref group.ModelSize);
            ReadAttribute(reader, "modelFitting", ref group.ModelFitting);
            ReadAttribute(reader, "largestSize", ref group.LargestSize);
            // A group with a largestSize value is taken as a range and is expected to have no
            // children. Without one, nested Group children list the sizes one by one, and
            // ReadGroupSizes consumes them up to this group's end tag.
            if (String.IsNullOrEmpty(group.LargestSize)){
              ReadGroupSizes(reader, ref group.GroupSizes);
            }
            groupSet.Groups.Add(item: group);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Collects the size and fitting pairs from nested Group elements. It returns at the enclosing
    /// group's end tag, so the caller's loop continues with the next sibling.
    /// </summary>
    private void ReadGroupSizes(XmlReader reader, ref List<GroupSize> sizes)
    {
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Group")
          {
            GroupSize groupSize = new GroupSize();
            ReadAttribute(reader, "size", ref groupSize.Size);
            ReadAttribute(reader, "fitting", ref groupSize.Fitting);
            sizes.Add(item: groupSize);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a grade centre. The same object is registered both in the model's grading data and in
    /// the level's entity list, so later edits show in both.
    /// </summary>
    private void ReadGradeCentre(XmlReader reader, Level level)
    {
      CheckAttributesSet("GradeCentre", reader);
      GradeCentre gradeCentre = new GradeCentre();
      Model.Grading.GradeCentres.Add(item: gradeCentre);
      level.Entities.Add((LevelEntity) gradeCentre);
      ReadAttribute(reader, "key", ref gradeCentre.Key);
      ReadAttribute(reader, "lengthMultiplier", ref gradeCentre.LengthMultiplier);
      ReadAttribute(reader, "widthMultiplier", ref gradeCentre.WidthMultiplier);
      ReadAttribute(reader, "shellWidth", ref gradeCentre.ShellWidth);
      ReadAttribute(reader, "shellLength", ref gradeCentre.ShellLength);
      ReadAttribute(reader, "lengthIncSize", ref gradeCentre.LengthIncSize);
      ReadAttribute(reader, "widthIncSize", ref gradeCentre.WidthIncSize);
      ReadAttribute(reader, "lengthIncFitting", ref gradeCentre.LengthIncFitting);
      ReadAttribute(reader, "widthIncFitting", ref gradeCentre.WidthIncFitting);
      ReadAttribute(reader, "gradeCentreNumber", ref gradeCentre.GradeCentreNumber);
      ReadAttribute(reader, "intersects", ref gradeCentre.NumIntersects);
      ReadAttribute(reader, "intersectUsed", ref gradeCentre.IntersectUsed);
      ReadAttribute(reader, "line1Ref", ref gradeCentre.LineRef);
      ReadAttribute(reader, "line2Ref", ref gradeCentre.Line2Ref);
      string projType = "";
      ReadAttribute(reader, "projectionType", ref projType);
      // Only the three reverse values change the projection type. Anything else keeps the default,
      // unlike Notch and Construction, which set Null explicitly.
      if(projType == "reverseLine1"){
        gradeCentre.ProjectionType = LevelEntity.EProjectiontype.ReverseLine1;
      }
      else{
        if(projType == "reverseLine2"){
          gradeCentre.ProjectionType = LevelEntity.EProjectiontype.ReverseLine2;
        }
        else{
          if(projType == "reverseBothLines"){
            gradeCentre.ProjectionType = LevelEntity.EProjectiontype.ReverseBothLines;
          }
        }
      }
      ReadAttribute(reader, "diecode", ref gradeCentre.Diecode);
      SkipAttribute("sm");
      CurrentAttrs = null;

      // The entity reads optional LineStyle children and returns at its own end tag. A
      // self-closing GradeCentre gives no end tag, so this loop would run into the next element.
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            ReadLineStyle(reader, gradeCentre.LineStyle);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Adds each Part that ReadPart finishes. The loop ends at the Parts end tag, so end tags of
    /// nested elements are passed over.
    /// </summary>
    private void ReadParts(XmlReader reader)
    {
      Part part = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Part"){
            part = new Part();
            if(ReadPart(reader, ref part)){
              Model.Parts.Add(part);
            }
          }
          break;
        case XmlNodeType.EndElement:
          if(reader.Name == "Parts"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads a part's scalar attributes, then its print boxes, line and note references, and size
    /// fit. It returns at the Part end tag, or when the input ends.
    /// </summary>
    private bool ReadPart(XmlReader reader, ref Part part)
    {
      CheckAttributesSet("Part", reader);
      ReadAttribute(reader, "piecesInPair", ref part.PiecesInPair);
      ReadAttribute(reader, "materialFactor", ref part.MaterialFactor);
      ReadAttribute(reader, "area", ref part.Area);
      ReadAttribute(reader, "circumference", ref part.Circumference);
      ReadAttribute(reader, "name", ref part.Name);
      ReadAttribute(reader, "material", ref part.Material);
      ReadAttribute(reader, "colorName", ref part.ColorName);
      ReadAttribute(reader, "quality", ref part.Quality);
      ReadAttribute(reader, "angle", ref part.Angle);
      ReadAttribute(reader, "thickness", ref part.Thickness);
      CurrentAttrs = null;
      // Trailing carets are dropped and the remaining ones become spaces, so "Left^Sleeve^^"
      // becomes "Left Sleeve".
      part.Name = part.Name.TrimEnd('^');
      part.Name = part.Name.Replace('^', ' ');

      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "PrintBoxes"){
            // Print boxes may appear grouped under PrintBoxes or directly under Part. Both paths
            // append to the same list in document order.
            ReadPrintBoxes(reader, ref part);
          }
          else{
            if (reader.Name == "PrintBox"){
              PrintBox printBox = new PrintBox();
              part.PrintBoxes.Add(item: printBox);
              ReadPrintBox(reader, ref printBox);
            }
            else{
              if (reader.Name == "PartLineRef"){
                int lineRef = 0;
                // A reference is added only when its attribute is present, so a bare PartLineRef
                // or PartNoteRef adds nothing rather than a zero.
                if (ReadAttribute(reader, "lineRef", ref lineRef)){
                  part.PartLineRefs.Add(item: lineRef);
                }
              }
              else{
                if (reader.Name == "PartNoteRef"){
                  int nodeRef = 0;
                  if (ReadAttribute(reader, "noteRef", ref nodeRef)){
                    part.PartNodeRefs.Add(item: nodeRef);
                  }
                }
                else{
                  if (reader.Name == "SizeFit"){
                    ReadSizeFit(reader, ref part.SizeFit);
                  }
                }
              }
            }
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "Part"){
            return true;
          }
          break;
        }
      }
      return true;
    }

    /// <summary>
    /// Reads placement attributes, then the Style and Options children, until the PrintBox end tag.
    /// </summary>
    private bool ReadPrintBox(XmlReader reader, ref PrintBox printBox)
    {
      CheckAttributesSet("PrintBox", reader);
      ReadAttribute(reader, "boundaryLineRef", ref printBox.BoundaryLineRef);
      ReadAttribute(reader, "lockPointRef", ref printBox.LockPointRef);
      ReadAttribute(reader, "xOffset", ref printBox.xOffset);
      ReadAttribute(reader, "yOffset", ref printBox.yOffset);
      ReadAttribute(reader, "boxRotation", ref printBox.BoxRotation);
      ReadAttribute(reader, "name", ref printBox.Name);
      CurrentAttrs = null;

      while(reader.Read()){
        switch(reader.NodeType){
        case XmlNodeType.Element:
          if(reader.Name == "Style"){
            ReadPrintBoxStyle(reader, ref printBox.Style);
          } else {
            if(reader.Name == "Options") {
              ReadPrintBoxOptions(reader, ref printBox.Options);
            }
          }
          break;
        case XmlNodeType.EndElement:
          if(reader.Name == "PrintBox") {
            return true;
          }
          break;
        }
      }
      return true;
    }

    /// <summary>
    /// Appends a PrintBox for each child, and stops only at the PrintBoxes end tag, since each
    /// ReadPrintBox consumes its own end tag.
    /// </summary>
    private bool ReadPrintBoxes(XmlReader reader, ref Part part)
    {
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "PrintBox"){
            PrintBox printBox = new PrintBox();
            part.PrintBoxes.Add(item: printBox);
            ReadPrintBox(reader, ref printBox);
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "PrintBoxes"){
            return true;
          }
          break;
        }
      }
      return true;
    }

    /// <summary>
    /// Reads the text size from a TextStyle child and returns at the first end tag, which is
    /// Style's own when its children are self-closing.
    /// </summary>
    private void ReadPrintBoxStyle(XmlReader reader, ref Style style)
    {
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "TextStyle"){
            ReadAttribute(reader, "size", ref style.TextStyleSize);
            // The stored size is the file value plus 2, so size="10" is kept as 12. The 2 is added
            // even when the attribute is missing, so the existing value grows by 2.
            style.TextStyleSize += 2;
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Fills the option flags in child order, so the nth Option element sets opts[n]. The array
    /// must have at least as many slots as there are Option children, or the index runs past its
    /// end.
    /// </summary>
    private void ReadPrintBoxOptions(XmlReader reader, ref bool[] opts)
    {
      int index = 0;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Option")
          {
            ReadAttribute(reader, "value", ref opts[index]);
            ++index;
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads the left and right values from a LeftRight child and stops at the SizeFit end tag. An
    /// empty SizeFit is returned from at once, since it has no end tag.
    /// </summary>
    private void ReadSizeFit(XmlReader reader, ref SizeFit sizeFit)
    {
      if (reader.IsEmptyElement)
      {
        return;
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LeftRight")
          {
            ReadAttribute(reader, "left", ref sizeFit.Left);
            ReadAttribute(reader, "right", ref sizeFit.Right);
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "SizeFit"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads one coordinate and rotates its digits by an amount that depends on earlier
    /// coordinates. It keeps the first three digits, moves the next newShift digits to the end,
    /// then puts back the sign and the decimal mark at their original positions. After reading it
    /// advances the shift state, so every base point coordinate must go through here once, in file
    /// order.
    /// </summary>
    private bool ReadAttributeWithShift(XmlReader reader, string name, ref double value)
    {
      if (reader.MoveToAttribute(name))
      {
        // The digit sum counts only 0 to 9 and skips the sign and the decimal mark. "123.4567"
        // sums to 28, and 28 % 3 is 1. Rotation keeps the same digits, so this equals the sum of
        // the rebuilt value.
        int digitSum = 0;
        foreach (char c in reader.Value)
        {
          if (c >= '0' && c <= '9'){
            digitSum += Convert.ToInt32(c - '0');
          }
        }
        digitSum %= 3;
        // The shift combines the oldest window slot, the newest slot and the previous shift. With
        // slot 0 = 1, slot 5 = 2 and the previous shift 0, it is (2*1 + 2 + 0) % 3 = 1. A shift of
        // 0 leaves the text as it is.
        int newShift = (2 * m_Remainder_i[0] + m_Remainder_i[5] + m_Shift_i) % 3;
        string val = reader.Value;
        if (newShift > 0)
        {
          // The separator position is found in the original text, counting a leading minus. The
          // rebuilt string also starts with the minus, so the mark goes back at the same offset. A
          // value with neither '.' nor ',' gives -1 here and cannot be rebuilt.
          int decimalPosition = reader.Value.IndexOf('.');
          bool commaDelimiter = false;
          if (decimalPosition == -1)
          {
            commaDelimiter = true;
            decimalPosition = reader.Value.IndexOf(',');
          }
          string digits = "";
          foreach (char c2 in reader.Value)
          {
            if (c2 >= '0' && c2 <= '9'){
              digits += c2;
            }
          }
          // Sign is taken from the parsed value, because the digit string has lost the minus.
          bool isNeg = ConvertDouble(reader.Value) < 0.0;
          // Needs at least 3 + newShift digits. Example, shift 1: "123.4567" gives digits 1234567,
          // keeps 123, rotates 4567 into 5674, and yields "123.5674". For "-12.3456" it keeps 123,
          // rotates 456 into 564, and yields "-12.3564".
          string ss0 = digits.Substring(0, 3);
          digits = digits.Remove(0, 3);
          string ss1 = digits.Substring(0, newShift);
          digits = digits.Remove(0, newShift);
          digits += ss1;
          if(isNeg){
            digits = "-" + ss0 + digits;
          }
          else {
            digits = ss0 + digits;
          }
          // The original separator character is put back, and ConvertDouble accepts either one.
          if (commaDelimiter){
            digits = digits.Insert(decimalPosition, ",");
          }
          else{
            digits = digits.Insert(decimalPosition, ".");
          }
          val = digits;
        }

        value = ConvertDouble(val);
        m_Shift_i = newShift;
        // The window moves left by one and the new digit sum goes into slot 5. A sum therefore
        // reaches slot 0 five reads later and is used as the oldest term on the sixth read after
        // its own.
        for (int i = 1; i < m_Remainder_i.Length; ++i)
        {
          m_Remainder_i[i - 1] = m_Remainder_i[i];
        }
        m_Remainder_i[5] = digitSum;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reads a base point's corner and grade, then its x and y through the rotation. It always
    /// returns true, so every BasePoint is kept.
    /// </summary>
    private bool ReadBasePoint(XmlReader reader, BasePoint point)
    {
      CheckAttributesSet("BasePoint", reader);
      // x and y are read without the tracked set, so they are marked handled here to keep them out
      // of the log.
      SkipAttribute("x");
      SkipAttribute("y");
      ReadAttribute(reader, "corner", ref point.Corner);
      ReadAttribute(reader, "grade", ref point.Grade);
      double val = 0;
      double val2 = 0;
      // x must be read before y. Both calls advance the shared window, so swapping them changes
      // both results.
      if(ReadAttributeWithShift(reader, "x", ref val)){
        point.Point.X = val;
      }
      if(ReadAttributeWithShift(reader, "y", ref val2)){
        point.Point.Y = val2;
      }
      CurrentAttrs = null;
      return true;
    }

    /// <summary>
    /// Reads a base line's key and reference, then its LineStyle and BasePoint children. It returns
    /// true at the first end tag, which is the BaseLine's own because its children are
    /// self-closing, and false only if the input ends first.
    /// </summary>
    private bool ReadBaseLine(XmlReader reader, ref BaseLine baseLine)
    {
      CheckAttributesSet("BaseLine", reader);
      ReadAttribute(reader, "key", ref baseLine.Key);
      ReadAttribute(reader, "line1Ref", ref baseLine.LineRef);
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle")
          {
            LineStyle lineStyle = baseLine.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "BasePoint")
          {
            BasePoint basePoint = new BasePoint();
            if (ReadBasePoint(reader, basePoint))
            {
              baseLine.Points.Add(item: basePoint);
            }
          }
          break;
        case XmlNodeType.EndElement:
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Reads every base line in the section. It starts the coordinate rotation fresh, so results
    /// depend only on this section's point order and the creation-based seed.
    /// </summary>
    private void ReadBaseLines(XmlReader reader)
    {
      m_Shift_i = 0;
      for (int i = 0; i < this.m_Remainder_i.Length; i++)
      {
        this.m_Remainder_i[i] = 0;
      }
      // The seed comes from the pattern key info, so PatternInfo must come before BaseLines in the
      // file for the seed to reflect that file's creation data.
      this.m_Remainder_i[5] = Model.PatternInfo.KeyInfo.GetShiftFromCreation();

      List<BaseLine> lines = Model.BaseLines;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "BaseLine")
          {
            BaseLine baseLine = new BaseLine();
            if (ReadBaseLine(reader, ref baseLine))
            {
              // Index is the position the line is about to take, so if the list starts empty the
              // lines get 0, 1, 2 in file order.
              baseLine.Index = lines.Count;
              lines.Add(item: baseLine);
            }
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Groups the entities under Level markers. A Level start tag opens a new level, and every
    /// later element up to the next Level is sent to an entity reader for that level. The loop ends
    /// at the Entities end tag and counts every dispatched entity in TotalEntitiesCount.
    /// </summary>
    private void ReadEntities(XmlReader reader)
    {
      Level level = null;
      Model.TotalEntitiesCount = 0;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Level")
          {
            level = new Level();
            // Without a value attribute the level keeps its constructor's Value and is stored
            // under that key.
            if (reader.MoveToAttribute("value")){
              level.Value = Convert.ToInt32(reader.Value);
            }
            // Levels are keyed by value, so a later Level with the same value replaces the earlier
            // one in the map. Entities already read into the earlier object stay only in that
            // object.
            Model.Levels[level.Value] = level;
          }
          else{
            // Elements before the first Level are ignored, and they are not logged as missing.
            if (level != null)
            {
              ReadLevelEntity del;
              if (ReadLevelDelegates.TryGetValue(reader.Name, out del)){
                del(reader, level);
                // Only entities that have a handler are counted. Their LineStyle and other
                // children are consumed by the handler, so they are not counted again.
                Model.TotalEntitiesCount++;
              }
              else{
                MissingTags.Add("Entities/" + reader.Name);
              }
            }
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "Entities"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads a margin's line reference, partial range and T1 and T2 values, then its LineStyle and
    /// MarginOffset children. The entity is added to the level before its attributes are read.
    /// </summary>
    private void ReadLevelMargin(XmlReader reader, Level level)
    {
      CheckAttributesSet("Margin", reader);
      Margin margin = new Margin();
      level.Entities.Add((LevelEntity)margin);
      ReadAttribute(reader, "key", ref margin.Key);
      ReadAttribute(reader, "line1Ref", ref margin.LineRef);
      ReadAttribute(reader, "partialStart", ref margin.PartialStart);
      ReadAttribute(reader, "partialEnd", ref margin.PartialEnd);
      ReadAttribute(reader, "T1", ref margin.T1);
      ReadAttribute(reader, "T2", ref margin.T2);
      SkipAttribute("sm");
      CurrentAttrs = null;
      // Returns at the first end tag, which is Margin's own as long as its children are
      // self-closing. The other entity readers below end the same way unless noted.
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = margin.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else{
            if (reader.Name == "MarginOffset"){
              MarginOffset marginOffset = new MarginOffset();
              ReadMarginOffset(reader, marginOffset);
              margin.MarginOffset.Add(item: marginOffset);
            }
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a marker's slot and gap dimensions, then its LineStyle and the fractional start and
    /// end positions along its line.
    /// </summary>
    private void ReadLevelMarker(XmlReader reader, Level level)
    {
      CheckAttributesSet("Marker", reader);
      Marker marker = new Marker();
      level.Entities.Add((LevelEntity)marker);
      ReadAttribute(reader, "key", ref marker.Key);
      ReadAttribute(reader, "line1Ref", ref marker.LineRef);
      ReadAttribute(reader, "slotWidth", ref marker.SlotWidth);
      ReadAttribute(reader, "badSideWidth", ref marker.BadSideWidth);
      ReadAttribute(reader, "badSideHeight", ref marker.BadSideHeight);
      ReadAttribute(reader, "startGap", ref marker.StartGap);
      ReadAttribute(reader, "endGap", ref marker.EndGap);
      ReadAttribute(reader, "offset", ref marker.Offset);
      ReadAttribute(reader, "firstSegmentOn", ref marker.FirstSegment);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = marker.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "FractionalPosition")
          {
            FractionalPosition fractionalPos = new FractionalPosition();
            // Each FractionalPosition is appended before its values are read, so a child with no
            // attributes still adds an entry with default values.
            marker.FractionalPositions.Add(item: fractionalPos);
            ReadAttribute(reader, "start", ref fractionalPos.FractionalPosStart);
            ReadAttribute(reader, "end", ref fractionalPos.FractionalPosEnd);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a mirror's two line references and partial range, plus an optional LineStyle.
    /// </summary>
    private void ReadLevelMirror(XmlReader reader, Level level)
    {
      CheckAttributesSet("Mirror", reader);
      Mirror mirror = new Mirror();
      level.Entities.Add(item: (LevelEntity) mirror);
      ReadAttribute(reader, "key", ref mirror.Key);
      ReadAttribute(reader, "line1Ref", ref mirror.LineRef);
      ReadAttribute(reader, "line2Ref", ref mirror.LineRef2);
      ReadAttribute(reader, "partialStart", ref mirror.PartialStart);
      ReadAttribute(reader, "partialEnd", ref mirror.PartialEnd);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if(reader.Name == "LineStyle"){
            LineStyle lineStyle = mirror.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads gimp gaps, scales, line references and the corner flag, then maps the line direction
    /// text.
    /// </summary>
    private void ReadLevelGimp(XmlReader reader, Level level)
    {
      CheckAttributesSet("Gimp", reader);
      Gimp gimp = new Gimp();
      level.Entities.Add(item: (LevelEntity) gimp);
      ReadAttribute(reader, "key", ref gimp.Key);
      ReadAttribute(reader, "startGap", ref gimp.StartGap);
      ReadAttribute(reader, "endGap", ref gimp.EndGap);
      ReadAttribute(reader, "xScale", ref gimp.xScale);
      ReadAttribute(reader, "yScale", ref gimp.yScale);
      ReadAttribute(reader, "line1Ref", ref gimp.Line1Ref);
      ReadAttribute(reader, "line2Ref", ref gimp.Line2Ref);
      ReadAttribute(reader, "corner", ref gimp.SharpCorners);
      string direction = "";
      ReadAttribute(reader, "lineDirection", ref direction);
      // A missing or empty direction sets None and "reverse" sets Reverse. Any other text leaves
      // the default.
      if(direction == ""){
        gimp.LineDirection = Gimp.ELineDirection.None;
      }
      else {
        if(direction == "reverse"){
          gimp.LineDirection = Gimp.ELineDirection.Reverse;
        }
      }
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = gimp.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a feature's placement attributes, then its LineStyle and one FeatureLine per child,
    /// kept in file order.
    /// </summary>
    private void ReadLevelFeature(XmlReader reader, Level level)
    {
      CheckAttributesSet("Feature", reader);
      Feature feature = new Feature();
      level.Entities.Add(item: (LevelEntity) feature);
      ReadAttribute(reader, "key", ref feature.Key);
      ReadAttribute(reader, "line1Ref", ref feature.LineRef);
      ReadAttribute(reader, "featuresOnLine", ref feature.FeaturesOnLine);
      ReadAttribute(reader, "featureGradeable", ref feature.Gradeable);
      ReadAttribute(reader, "startGap", ref feature.StartGap);
      ReadAttribute(reader, "endGap", ref feature.EndGap);
      ReadAttribute(reader, "intersects", ref feature.Intersects);
      ReadAttribute(reader, "intersectUsed", ref feature.IntersectUsed);
      ReadAttribute(reader, "advanced", ref feature.Advanced);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = feature.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "FeatureLine")
          {
            FeatureLine featureLine = new FeatureLine();
            ReadFeatureLine(reader, featureLine);
            feature.Lines.Add(item: featureLine);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a boundary's segment flags, then its style, intersect and notch lines, and the
    /// size-code position, until the Boundary end tag.
    /// </summary>
    private void ReadLevelBoundary(XmlReader reader, Level level)
    {
      CheckAttributesSet("Boundary", reader);
      Boundary boundary = new Boundary();
      level.Entities.Add(item: (LevelEntity) boundary);
      ReadAttribute(reader, "key", ref boundary.Key);
      ReadAttribute(reader, "firstSegmentOn", ref boundary.FirstSegmentOn);
      ReadAttribute(reader, "lastSegmentOn", ref boundary.LastSegmentOn);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = boundary.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "IntersectLine")
          {
            IntersectLine intersectLine = new IntersectLine();
            ReadIntersectLine(reader, intersectLine);
            boundary.IntersectLines.Add(item: intersectLine);
          }
          else if (reader.Name == "NotchLine")
          {
            // Notch lines are parsed like intersect lines, flagged with IsNotch, and put in the
            // same list, so the file order of both kinds is kept.
            IntersectLine intersectLine = new IntersectLine();
            ReadIntersectLine(reader, intersectLine);
            intersectLine.IsNotch = true;
            boundary.IntersectLines.Add(item: intersectLine);
          }
          else if (reader.Name == "SizeCodePosn")
          {
            // The size-code position is written into the object the boundary already owns, not
            // into a new one, so a second SizeCodePosn overwrites the first.
            SizeCodePosn sizeCodePosn = boundary.SizeCodePosn;
            ReadSizeCodePosn(reader, sizeCodePosn);
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "Boundary"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads the line reference, position and scale, and maps the numeric orientation to a flag:
    /// only 1 gives true, while 0, 2 or a missing value give false.
    /// </summary>
    private bool ReadSizeCodePosn(XmlReader reader, SizeCodePosn sizeCodePosn)
    {
      ReadAttribute(reader, "lineRef", ref sizeCodePosn.LineRef);
      ReadAttribute(reader, "fractionalPosn", ref sizeCodePosn.FractionalPosn);
      ReadAttribute(reader, "scale", ref sizeCodePosn.Scale);
      int orientation = 0;
      ReadAttribute(reader, "orientation", ref orientation);
      sizeCodePosn.Orientation = orientation == 1;
      return true;
    }

    /// <summary>
    /// Reads one intersection's direction, radius, chamfers, intersect choice and line reference.
    /// It is shared by Boundary, Chain and the notch lines.
    /// </summary>
    private bool ReadIntersectLine(XmlReader reader, IntersectLine intersectLine)
    {
      CheckAttributesSet("IntersectLine", reader);
      string firstLineDir = "";
      ReadAttribute(reader, "firstLineDirection", ref firstLineDir);
      if(firstLineDir == "reverse"){
        intersectLine.FirstLineDir = IntersectLine.EFirstLineDirection.Reverse;
      }
      ReadAttribute(reader, "radius", ref intersectLine.Radius);
      ReadAttribute(reader, "chamferIn", ref intersectLine.ChamferIn);
      ReadAttribute(reader, "chamferOut", ref intersectLine.ChamferOut);
      ReadAttribute(reader, "intersects", ref intersectLine.NumIntersect);
      ReadAttribute(reader, "intersectUsed", ref intersectLine.IntersectUsed);
      ReadAttribute(reader, "line1Ref", ref intersectLine.LineRef);
      // The string is reset because ReadAttribute leaves it unchanged when projectionType is
      // absent. Without the reset, a "reverse" left over from firstLineDirection would be tested
      // below.
      firstLineDir = "";
      ReadAttribute(reader, "projectionType", ref firstLineDir);
      // The projection type is set to None first, so only "extend1" or "extend2" change it,
      // whatever value the object had before.
      intersectLine.ProjectionType = IntersectLine.EProjectionType.None;
      if (firstLineDir == "extend1"){
        intersectLine.ProjectionType = IntersectLine.EProjectionType.Extend1;
      }
      if (firstLineDir == "extend2"){
        intersectLine.ProjectionType = IntersectLine.EProjectionType.Extend2;
      }
      CurrentAttrs = null;
      return true;
    }

    /// <summary>
    /// Like a boundary, but only intersect lines and a LineStyle are read, and the loop ends at the
    /// Chain end tag.
    /// </summary>
    private void ReadLevelChain(XmlReader reader, Level level)
    {
      CheckAttributesSet("Chain", reader);
      Chain chain = new Chain();
      level.Entities.Add(item: (LevelEntity) chain);
      ReadAttribute(reader, "key", ref chain.Key);
      ReadAttribute(reader, "firstSegmentOn", ref chain.FirstSegmentOn);
      ReadAttribute(reader, "lastSegmentOn", ref chain.LastSegmentOn);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = chain.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "IntersectLine")
          {
            IntersectLine intersectLine = new IntersectLine();
            ReadIntersectLine(reader, intersectLine);
            chain.IntersectLines.Add(item: intersectLine);
          }
          break;
        case XmlNodeType.EndElement:
          if (reader.Name == "Chain"){
            return;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Reads a notch's shape, size, offset and intersect data. Unlike some other readers it always
    /// sets Shape and ProjectionType, so unknown text falls back to V and Null.
    /// </summary>
    private void ReadLevelNotch(XmlReader reader, Level level)
    {
      CheckAttributesSet("Notch", reader);
      Notch notch = new Notch();
      level.Entities.Add(item: (LevelEntity) notch);
      ReadAttribute(reader, "key", ref notch.Key);
      ReadAttribute(reader, "line1Ref", ref notch.LineRef);
      string shape = "";
      ReadAttribute(reader, "shape", ref shape);
      if (shape == "V")
      {
        notch.Shape = Notch.EShape.V;
      }
      else if (shape == "Tab")
      {
        notch.Shape = Notch.EShape.Tab;
      }
      else if (shape == "U")
      {
        notch.Shape = Notch.EShape.U;
      }
      else if (shape == "Arc1")
      {
        notch.Shape = Notch.EShape.Arc1;
      }
      else if (shape == "Arc2")
      {
        notch.Shape = Notch.EShape.Arc2;
      }
      else
      {
        // An unrecognised or missing shape is treated as V.
        notch.Shape = Notch.EShape.V;
      }
      ReadAttribute(reader, "height", ref notch.Height);
      ReadAttribute(reader, "width", ref notch.Width);
      ReadAttribute(reader, "offsetFraction", ref notch.OffsetFraction);
      ReadAttribute(reader, "intersects", ref notch.NumIntersect);
      ReadAttribute(reader, "intersectUsed", ref notch.IntersectUsed);
      ReadAttribute(reader, "notchconst", ref notch.NotchConst);
      string projectionType = "";
      ReadAttribute(reader, "projectionType", ref projectionType);
      if (projectionType == "reverseLine1")
      {
        notch.ProjectionType = LevelEntity.EProjectiontype.ReverseLine1;
      }
      else if (projectionType == "reverseLine2")
      {
        notch.ProjectionType = LevelEntity.EProjectiontype.ReverseLine2;
      }
      else if (projectionType == "reverseBothLines")
      {
        notch.ProjectionType = LevelEntity.EProjectiontype.ReverseBothLines;
      }
      else
      {
        notch.ProjectionType = LevelEntity.EProjectiontype.Null;
      }
      ReadAttribute(reader, "line2Ref", ref notch.LineRef2);
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = notch.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a stab set's spacing and intersect attributes, then its LineStyle and one StabCentre
    /// per child. Only "DataPoint" sets that stab type, and anything else sets None.
    /// </summary>
    private void ReadLevelStabSet(XmlReader reader, Level level)
    {
      CheckAttributesSet("StabSet", reader);
      StabSet stabSet = new StabSet();
      level.Entities.Add(item: (LevelEntity) stabSet);
      ReadAttribute(reader, "key", ref stabSet.Key);
      ReadAttribute(reader, "line1Ref", ref stabSet.LineRef);
      ReadAttribute(reader, "radius", ref stabSet.Radius);
      ReadAttribute(reader, "qtyOnLine", ref stabSet.QuantityOnLine);
      ReadAttribute(reader, "intersects", ref stabSet.NumIntersect);
      ReadAttribute(reader, "intersectUsed", ref stabSet.IntersectUsed);
      ReadAttribute(reader, "advanced", ref stabSet.Advanced);
      ReadAttribute(reader, "startGap", ref stabSet.StartGap);
      ReadAttribute(reader, "endGap", ref stabSet.EndGap);
      ReadAttribute(reader, "offset", ref stabSet.Offset);
      ReadAttribute(reader, "line2Ref", ref stabSet.Line2Ref);
      ReadAttribute(reader, "separation", ref stabSet.Separation);
      string stabType = "";
      ReadAttribute(reader, "stabType", ref stabType);
      if (stabType == "DataPoint"){
        stabSet.StabType = StabSet.EStabType.DataPoint;
      }
      else{
        stabSet.StabType = StabSet.EStabType.None;
      }
      SkipAttribute("sm");
      CurrentAttrs = null;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = stabSet.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "StabCentre")
          {
            StabCentre stabCentre = new StabCentre();
            ReadStabCentre(reader, stabCentre);
            stabSet.StabCentres.Add(item: stabCentre);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads sixteen matrix entries named m&lt;row&gt;&lt;column&gt;. A missing entry keeps the
    /// Transformation's default. Tracking is not started here, so its extra attributes are not
    /// logged.
    /// </summary>
    private void ReadLevelTransformation(XmlReader reader, Level level)
    {
      Transformation transform = new Transformation();
      level.Entities.Add(item: (LevelEntity) transform);
      ReadAttribute(reader, "key", ref transform.Key);
      ReadAttribute(reader, "line1Ref", ref transform.LineRef);
      ReadAttribute(reader, "m00", ref transform.M00);
      ReadAttribute(reader, "m01", ref transform.M01);
      ReadAttribute(reader, "m02", ref transform.M02);
      ReadAttribute(reader, "m03", ref transform.M03);
      ReadAttribute(reader, "m10", ref transform.M10);
      ReadAttribute(reader, "m11", ref transform.M11);
      ReadAttribute(reader, "m12", ref transform.M12);
      ReadAttribute(reader, "m13", ref transform.M13);
      ReadAttribute(reader, "m20", ref transform.M20);
      ReadAttribute(reader, "m21", ref transform.M21);
      ReadAttribute(reader, "m22", ref transform.M22);
      ReadAttribute(reader, "m23", ref transform.M23);
      ReadAttribute(reader, "m30", ref transform.M30);
      ReadAttribute(reader, "m31", ref transform.M31);
      ReadAttribute(reader, "m32", ref transform.M32);
      ReadAttribute(reader, "m33", ref transform.M33);
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = transform.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a key, a line reference and an x and y offset, plus an optional LineStyle.
    /// </summary>
    private void ReadLevelOffset(XmlReader reader, Level level)
    {
      OffsetEntity offset = new OffsetEntity();
      level.Entities.Add(item: (LevelEntity) offset);
      ReadAttribute(reader, "key", ref offset.Key);
      ReadAttribute(reader, "line1Ref", ref offset.LineRef);
      ReadAttribute(reader, "xOffset", ref offset.X);
      ReadAttribute(reader, "yOffset", ref offset.Y);
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle styleLine = offset.LineStyle;
            ReadLineStyle(reader, styleLine);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads the rotation angle and references. FromStart is true only when line2RotationCentre is
    /// exactly "start", so a missing value gives false.
    /// </summary>
    private void ReadLevelRotation(XmlReader reader, Level level)
    {
      RotationEntity rotation = new RotationEntity();
      level.Entities.Add(item: (LevelEntity) rotation);
      ReadAttribute(reader, "key", ref rotation.Key);
      ReadAttribute(reader, "line1Ref", ref rotation.LineRef);
      ReadAttribute(reader, "line2Ref", ref rotation.Line2Ref);
      ReadAttribute(reader, "rotation", ref rotation.Rotation);
      string rotationCentre = "";
      ReadAttribute(reader, "line2RotationCentre", ref rotationCentre);
      rotation.FromStart = rotationCentre == "start";
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle styleLine = rotation.LineStyle;
            ReadLineStyle(reader, styleLine);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads a construction's length, angle, ratio and intersect data, and maps the projection type
    /// as Notch does, with Null for any other value.
    /// </summary>
    private void ReadLevelConstruction(XmlReader reader, Level level)
    {
      Construction construction = new Construction();
      level.Entities.Add(item: (LevelEntity) construction);
      ReadAttribute(reader, "key", ref construction.Key);
      ReadAttribute(reader, "line1Ref", ref construction.LineRef);
      ReadAttribute(reader, "length", ref construction.Length);
      ReadAttribute(reader, "angle", ref construction.Angle);
      ReadAttribute(reader, "ratio", ref construction.Ratio);
      ReadAttribute(reader, "intersects", ref construction.NumIntersect);
      ReadAttribute(reader, "intersectUsed", ref construction.IntersectUsed);
      ReadAttribute(reader, "line2Ref", ref construction.LineRef2);
      string projectionType = "";
      ReadAttribute(reader, "projectionType", ref projectionType);
      if (projectionType == "reverseLine1"){
        construction.ProjectionType = LevelEntity.EProjectiontype.ReverseLine1;
      }
      else
      {
        if (projectionType == "reverseLine2"){
          construction.ProjectionType = LevelEntity.EProjectiontype.ReverseLine2;
        }
        else
        {
          if (projectionType == "reverseBothLines"){
            construction.ProjectionType = LevelEntity.EProjectiontype.ReverseBothLines;
          }
          else{
            construction.ProjectionType = LevelEntity.EProjectiontype.Null;
          }
        }
      }
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle styleLine = construction.LineStyle;
            ReadLineStyle(reader, styleLine);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// The attribute-only readers below read a self-closing element and do not move past it, so the
    /// caller's loop goes on with the next sibling.
    /// </summary>
    private bool ReadMarginOffset(XmlReader reader, MarginOffset marginOffset)
    {
      CheckAttributesSet("MarginOffset", reader);
      ReadAttribute(reader, "offset", ref marginOffset.Offset);
      ReadAttribute(reader, "noPoints", ref marginOffset.NumPoints);
      CurrentAttrs = null;
      return true;
    }

    private bool ReadFeatureLine(XmlReader reader, FeatureLine featureLine)
    {
      CheckAttributesSet("FeatureLine", reader);
      ReadAttribute(reader, "lineRef", ref featureLine.LineRef);
      CurrentAttrs = null;
      return true;
    }

    private bool ReadStabCentre(XmlReader reader, StabCentre stabCentre)
    {
      CheckAttributesSet("StabCentre", reader);
      ReadAttribute(reader, "posn", ref stabCentre.Posn);
      ReadAttribute(reader, "incFileRef", ref stabCentre.IncFileRef);
      CurrentAttrs = null;
      return true;
    }

    /// <summary>
    /// Reads a nest's assessment and material settings and its references, then its LineStyle and
    /// one NestTransform per child, kept in order.
    /// </summary>
    private void ReadLevelNest(XmlReader reader, Level level)
    {
      Nest nest = new Nest();
      level.Entities.Add(item: (LevelEntity) nest);
      ReadAttribute(reader, "key", ref nest.Key);
      ReadAttribute(reader, "line1Ref", ref nest.LineRef);
      ReadAttribute(reader, "assessmentType", ref nest.AssessmentType);
      ReadAttribute(reader, "materialType", ref nest.MaterialType);
      ReadAttribute(reader, "efficiency", ref nest.Efficiency);
      ReadAttribute(reader, "partRef", ref nest.PartRef);
      ReadAttribute(reader, "boundaryRef", ref nest.BoundaryRef);
      ReadAttribute(reader, "name", ref nest.Name);
      ReadAttribute(reader, "materialName", ref nest.MaterialName);
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "LineStyle"){
            LineStyle lineStyle = nest.LineStyle;
            ReadLineStyle(reader, lineStyle);
          }
          else if (reader.Name == "NestTransform")
          {
            NestTransform transform = new NestTransform();
            ReadNestTransform(reader, transform);
            nest.TransfMatrixes.Add(item: transform);
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }

    /// <summary>
    /// Reads only six cells of the 4x4 matrix: the first three diagonal entries, two entries of row
    /// 3 and the corner. All other cells keep the values the NestTransform was created with.
    /// </summary>
    private bool ReadNestTransform(XmlReader reader, NestTransform nestTransform)
    {
      ReadAttribute(reader, "partRef", ref nestTransform.PartRef);
      ReadAttribute(reader, "lineRef", ref nestTransform.LineRef);
      ReadAttribute(reader, "m00", ref nestTransform.Matrix[0, 0]);
      ReadAttribute(reader, "m11", ref nestTransform.Matrix[1, 1]);
      ReadAttribute(reader, "m22", ref nestTransform.Matrix[2, 2]);
      ReadAttribute(reader, "m30", ref nestTransform.Matrix[3, 0]);
      ReadAttribute(reader, "m31", ref nestTransform.Matrix[3, 1]);
      ReadAttribute(reader, "m33", ref nestTransform.Matrix[3, 3]);
      return true;
    }

    /// <summary>
    /// Reads a note's text and arrow positions and its colour. Multi-line text comes as TextLine
    /// children, which are read only when the text attribute leaves Text equal to "".
    /// </summary>
    private void ReadNote(XmlReader reader, ref Note note)
    {
      CheckAttributesSet("Note", reader);
      ReadAttribute(reader, "textX", ref note.X);
      ReadAttribute(reader, "textY", ref note.Y);
      ReadAttribute(reader, "arrowX", ref note.ArrowX);
      ReadAttribute(reader, "arrowY", ref note.ArrowY);
      ReadAttribute(reader, "text", ref note.Text);
      ReadAttribute(reader, "colorRef", ref note.ColorRef);
      CurrentAttrs = null;
      // A note whose text attribute held a value is treated as complete, so its reader stays on
      // the Note element and the caller's loop moves on from there.
      if (note.Text == ""){
        if (reader.IsEmptyElement){
          return;
        }
        while (reader.Read())
        {
          switch (reader.NodeType)
          {
          case XmlNodeType.Element:
            if (reader.Name == "TextLine"){
              string text = "";
              ReadAttribute(reader, "text", ref text);
              note.TextLines.Add(text);
            }
            if (reader.IsEmptyElement){
              return;
            }
            break;
          case XmlNodeType.EndElement:
            return;
          }
        }
      }
    }

    /// <summary>
    /// Appends one Note per child in file order. It stops at the first end tag or at a whitespace
    /// node of exactly two newlines and two spaces, the same layout-based stop used for size code
    /// symbols.
    /// </summary>
    private void ReadNotes(XmlReader reader)
    {
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
        case XmlNodeType.Element:
          if (reader.Name == "Note"){
            Note note = new Note();
            ReadNote(reader, ref note);
            Model.Notes.Add(item: note);
          }
          break;
        case XmlNodeType.Whitespace:
          if (reader.Value == "\n\n  "){
            return;
          }
          break;
        case XmlNodeType.EndElement:
          return;
        }
      }
    }
  }
}
