/*
 * Defines the in-memory pattern model. LevelEntity is the base for every drawable record: it
 * carries a key, a line reference, a line style and an extension flag. Each subclass overrides
 * GetEntityType to report its EEntityType tag, and Level collects a numbered list of such
 * entities. The remaining classes hold grading, size-code, part, nest, note and print-box data.
 * int.MaxValue (MissingLineRefConst) is the shared "no line" value that several classes use as the
 * default for their second line reference.
 */
using System.Collections.Generic;
using System;

namespace JPatternImport
{
    /// <summary>
    /// Records one line that a boundary or chain runs along, with intersection choice, corner
    /// rounding and chamfer data. Because the class implements IEquatable,
    /// List&lt;IntersectLine&gt;.Contains and IndexOf compare items through Equals below.
    /// </summary>
    public class IntersectLine : IEquatable<IntersectLine>
    {

        internal enum EFirstLineDirection
        {
            None,
            Reverse
        }
        internal enum EProjectionType
        {
            None,
            Extend1,
            Extend2,
        }
        public IntersectLine()
        {
            LineRef = 0;
            // Starts at the InvalidIsectUsed value (-2000000) so an unset intersection choice can
            // be told apart from any real index, including 0 and negatives near it.
            IntersectUsed = InvalidIsectUsed;
            NumIntersect = 0;
            Radius = 0.0;
            ChamferIn = 0;
            ChamferOut = 0;
            OnBoundStartParam = 0.0;
            OnBoundCrv = null;
            FirstLineDir = EFirstLineDirection.None;
            ProjectionType = EProjectionType.None;
            IsNotch = false;
        }
        /// <summary>
        /// Copies every field except OnBoundCrv and OnBoundStartParam; in the copy these keep their
        /// constructor values, null and 0.0.
        /// </summary>
        public IntersectLine Clone()
        {
            IntersectLine NewIntersectLine = new IntersectLine();
            NewIntersectLine.LineRef = LineRef;
            NewIntersectLine.IntersectUsed = IntersectUsed;
            NewIntersectLine.NumIntersect = NumIntersect;
            NewIntersectLine.Radius = Radius;
            NewIntersectLine.ChamferIn = ChamferIn;
            NewIntersectLine.ChamferOut = ChamferOut;
            NewIntersectLine.FirstLineDir = FirstLineDir;
            NewIntersectLine.ProjectionType = ProjectionType;
            NewIntersectLine.IsNotch = IsNotch;
            return NewIntersectLine;
        }
        /// <summary>
        /// Only LineRef, IntersectUsed and NumIntersect decide equality. Two records that differ
        /// only in radius, chamfers, direction, projection, notch flag or boundary curve compare
        /// equal.
        /// </summary>
        public bool Equals(IntersectLine other)
        {
            return LineRef == other.LineRef && IntersectUsed == other.IntersectUsed
                && NumIntersect == other.NumIntersect;
        }

        internal int LineRef;
        internal int IntersectUsed;
        internal int NumIntersect;
        internal double Radius;
        internal EFirstLineDirection FirstLineDir;
        internal EProjectionType ProjectionType;
        internal bool IsNotch;
        internal double ChamferIn;
        internal double ChamferOut;
        /// <summary>
        /// Starts null and is not copied by Clone, so a clone needs it assigned separately.
        /// </summary>
        internal Rhino.Geometry.Curve OnBoundCrv;
        internal double OnBoundStartParam;
        internal const int InvalidIsectUsed = -2000000;
    }

    /// <summary>
    /// Places a size code on a line. The line reference starts at int.MaxValue, the fractional
    /// position at 0, the scale at 1 and the orientation flag at false.
    /// </summary>
    public class SizeCodePosn
    {
        public SizeCodePosn()
        {
            LineRef = int.MaxValue;
            FractionalPosn = 0;
            Scale = 1;
            Orientation = false;
        }
        public int LineRef;
        public double FractionalPosn;
        public double Scale;
        public bool Orientation;
    }

    /// <summary>
    /// A boundary entity made of the IntersectLines list plus flags for its first and last
    /// segments. It also owns a size-code placement, created by the constructor.
    /// </summary>
    public class Boundary : LevelEntity
    {
        public Boundary()
        {
            FirstSegmentOn = LastSegmentOn = false;
            IntersectLines = new List<IntersectLine>();
            SizeCodePosn = new SizeCodePosn();
            IdType = 0;
        }
        /// <summary>
        /// Reports Boundary so callers can branch on the entity kind without type tests.
        /// </summary>
        public override EEntityType GetEntityType()
        {
            return EEntityType.Boundary;
        }

        public bool FirstSegmentOn;
        public bool LastSegmentOn;
        public List<IntersectLine> IntersectLines;

        public SizeCodePosn SizeCodePosn; 
        public int IdType;
    }

    /// <summary>
    /// Same shape as Boundary, but with no size-code placement, and it reports Chain.
    /// </summary>
    public class Chain : LevelEntity
    {
        public Chain()
        {
            FirstSegmentOn = LastSegmentOn = false;
            IntersectLines = new List<IntersectLine>();
            IdType = 0;
        }
        public override EEntityType GetEntityType()
        {
            return EEntityType.Chain;
        }

        public bool FirstSegmentOn;
        public bool LastSegmentOn;
        public List<IntersectLine> IntersectLines;
        public int IdType;
    }

    /// <summary>
    /// The constructor sets nothing, so Ratio, IntersectUsed and NumIntersect start at 0 and
    /// ProjectionType at Null, its first member. Length, Angle and LineRef2 take the field
    /// initialisers: 10.0, 90.0 and int.MaxValue.
    /// </summary>
    internal class Construction : LevelEntity
	{
		public Construction()
		{
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Construction;
        }

        public double Ratio;
        public int IntersectUsed;
		public int NumIntersect;
		public double Length = 10.0;
		public double Angle = 90.0;
		public int LineRef2 = int.MaxValue;
        /// <summary>
        /// EProjectiontype is nested in LevelEntity and is reached here by inheritance.
        /// </summary>
        public EProjectiontype ProjectionType;
    }

    public class FeatureLine
    {
        public FeatureLine()
        {
            LineRef = int.MaxValue;
        }
        public int LineRef;
    }

    /// <summary>
    /// Places features along one or more lines listed in Lines. Gradeable is a string that starts
    /// empty, and both gaps and both intersection counts start at zero.
    /// </summary>
    public class Feature : LevelEntity
    {
        public Feature()
        {
            FeaturesOnLine = 0;
            Gradeable = "";
            StartGap = 0.0;
            EndGap = 0.0;
            Intersects = 0;
            IntersectUsed = 0;
            Advanced = false;
            Lines = new List<FeatureLine>();
        }
        public override EEntityType GetEntityType()
        {
            return EEntityType.Feature;
        }

        public int FeaturesOnLine;
        public string Gradeable;
        public double StartGap;
        public double EndGap;
        public int Intersects;
        public int IntersectUsed;
        public bool Advanced;
        public List<FeatureLine> Lines;
    }

    /// <summary>
    /// Both line references start at MissingLineRefConst, and both scales start at 1.0 so the
    /// default scaling leaves sizes unchanged.
    /// </summary>
    internal class Gimp : LevelEntity
	{
		public Gimp()
		{
			StartGap	= 0;
			EndGap		= 0;
			xScale		= 1.0;
			yScale		= 1.0;
			Line1Ref	= MissingLineRefConst;
			Line2Ref	= MissingLineRefConst;
			SharpCorners	= false;
			LineDirection	= ELineDirection.None;
		}
        public enum ELineDirection
        {
            None,
            Reverse
        }
        public override EEntityType GetEntityType()
        {
            return EEntityType.Gimp;
        }


        public double StartGap;
        public double EndGap;
		public double xScale;
		public double yScale;
		public int Line1Ref;
		public int Line2Ref;
		public bool SharpCorners;
		public ELineDirection LineDirection;
	}

	/// <summary>
	/// The multipliers start at 1.0. The four size and fitting increments start at -1.0 and Diecode
	/// at "-1". ShellWidth, ShellLength and the intersection fields stay at 0, and ProjectionType
	/// stays at Null, because the constructor sets nothing.
	/// </summary>
	public class GradeCentre : LevelEntity
	{
		public GradeCentre()
		{
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.GradeCentre;
        }

        public double ShellWidth;
        public double ShellLength;
		public int GradeCentreNumber;
		public double LengthMultiplier = 1.0;
        public double WidthMultiplier = 1.0;
        public double LengthIncSize = -1.0;
        public double WidthIncSize = -1.0;
        public double LengthIncFitting = -1.0;
        public double WidthIncFitting = -1.0;
		public int NumIntersects;
		public int IntersectUsed;
        public EProjectiontype ProjectionType;
        public int Line2Ref = int.MaxValue;
		public string Diecode = "-1";
	}

    /// <summary>
    /// Base of every level entity. A subclass that does not override GetEntityType reports
    /// EndExtender; BaseLine is one such class.
    /// </summary>
    public class LevelEntity
    {
        public enum EProjectiontype
        {
            Null,
            ReverseLine1,
            ReverseLine2,
            ReverseBothLines
        }
        public LevelEntity()
        {
            Key = 0;
            // A new entity refers to no line until LineRef is assigned.
            LineRef = MissingLineRefConst;
            LineStyle = new LineStyle();
            IsExtended = false;
        }
        public virtual EEntityType GetEntityType()
        {
            return EEntityType.EndExtender;
        }
        public int Key;
        public int LineRef;
        public LineStyle LineStyle;
        public bool IsExtended;
        public const int MissingLineRefConst = int.MaxValue;
    }

    /// <summary>
    /// Value starts at -1 until a level number is assigned. Entities holds mixed subclasses, which
    /// callers tell apart through GetEntityType.
    /// </summary>
    public class Level
    {
        public Level()
        {
            Value = -1;
            Entities = new List<LevelEntity>();
        }
        public int Value;
        public List<LevelEntity> Entities;
    }

    /// <summary>
    /// One offset step of a margin, with its distance and a point count, both starting at zero.
    /// </summary>
    public class MarginOffset
    {
        public MarginOffset()
        {
            Offset = 0.0;
            NumPoints = 0;
        }
        public double Offset;
        public int NumPoints;
    }

    /// <summary>
    /// PartialStart 0 and PartialEnd 1 make the default span the whole range from 0 to 1. T1 and T2
    /// both start at its midpoint, 0.5.
    /// </summary>
    public class Margin : LevelEntity
    {
        public Margin()
        {
            MarginOffset	= new List<MarginOffset>();
            PartialStart	= 0;
            PartialEnd	    = 1;
            T1 = T2			= 0.5;
            Detail			= 0;
        }
        public override EEntityType GetEntityType()
        {
            return EEntityType.Margin;
        }

        public List<MarginOffset> MarginOffset;
        public double PartialStart;
        public double PartialEnd;
        public double T1;
        public double T2;
        public int Detail;
    }

    public class FractionalPosition
    {
        public FractionalPosition()
        {
            FractionalPosStart = 0;
            FractionalPosEnd = 0;
        }
        public double FractionalPosStart;
        public double FractionalPosEnd;
    }

    /// <summary>
    /// FirstSegment starts true, unlike most flags in this model. Every gap, width, height and
    /// offset starts at zero, and the fractional-position list starts empty.
    /// </summary>
    internal class Marker : LevelEntity
	{
		public Marker()
		{
			FirstSegment	= true;
			SegmentsOnLine	= 0;
			StartGap		= 0;
			EndGap			= 0;
			SlotWidth		= 0;
			BadSideWidth	= 0;
			BadSideHeight	= 0;
			Offset			= 0;
			Discrete		= false;
			// Each FractionalPosition holds a start and end pair, both starting at 0.
			FractionalPositions =	new List<FractionalPosition>();
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Marker;
        }
        
        public bool FirstSegment;
		public int SegmentsOnLine;
		public double SlotWidth;
        public double StartGap;
        public double EndGap;
		public double Offset;
		public double BadSideWidth;
		public double BadSideHeight;
        public List<FractionalPosition> FractionalPositions;
        public bool Discrete;
	}

	/// <summary>
	/// Reflects about a second line, LineRef2, which starts at MissingLineRefConst. The partial
	/// range defaults to 0 to 1 and Type to 0.
	/// </summary>
	public class Mirror : LevelEntity
	{
		public Mirror()
		{
			LineRef2		= MissingLineRefConst;
			PartialStart	= 0;
			PartialEnd		= 1;
			Type			= 0;
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Mirror;
        }

        public int LineRef2;
        public double PartialStart;
        public double PartialEnd;
		public int Type;
	}

	/// <summary>
	/// Pairs a part and a line with a 4x4 matrix, which the constructor fills as the identity. For
	/// example, the loop stores Matrix[2,2] = 1 because j equals i, and Matrix[2,3] = 0.
	/// </summary>
	public class NestTransform
	{
		public NestTransform()
        {
            PartRef = 0;
            LineRef = 0;
			Matrix = new double[4, 4];
			// The nested loops visit all 16 cells, so no cell keeps an unassigned value.
			for (int i = 0; i < 4; ++i)
			{
				for (int j = 0; j < 4; ++j)
				{
					if (j == i)
					{
						Matrix[i, j] = 1;
					}
					else
					{
						Matrix[i, j] = 0;
					}
				}
			}
		}

		public double[,] Matrix;
		public int PartRef;
		public int LineRef;
	}

	/// <summary>
	/// AssessmentType starts at 2 rather than 0. The list of transforms starts empty, and one
	/// NestTransform is added per placed part.
	/// </summary>
	public class Nest : LevelEntity
	{
		public Nest()
        {
            AssessmentType = 2;
            MaterialType = "";
            Efficiency = 0.0;
            PartRef = 0;
            BoundaryRef = 0;
            Name = "";
            MaterialName = "";
            TransfMatrixes = new List<NestTransform>();
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Nest;
        }

        public int AssessmentType;
        public string MaterialType;
        public double Efficiency;
		public int PartRef;
		public int BoundaryRef;
		public string Name;
		public string MaterialName;
		public List<NestTransform> TransfMatrixes;
	}

    public class Notch : LevelEntity
	{
		/// <summary>
		/// Null is pinned to 0, so default(EShape) and a fresh Notch both report no shape.
		/// </summary>
		public enum EShape
		{
			Null = 0,
			V,
			Tab,
			U,
			Arc1,
			Arc2
		}

		public Notch()
		{
			Shape			= EShape.Null;
            ProjectionType  = EProjectiontype.Null;
			Height			= 0;
			Width			= 0;
			OffsetFraction	= 0;
			LineRef2		= MissingLineRefConst;
			IntersectUsed	= 0;
			NumIntersect	= 0;
			NotchConst		= false;
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Notch;
        }

		public EShape Shape;
        public EProjectiontype ProjectionType;
        public double Height;
		public double Width;
		public double OffsetFraction;
        public int LineRef2;
        public int IntersectUsed;
        public int NumIntersect;
		public bool NotchConst;
	}

	/// <summary>
	/// A stab position along a line, with an integer file reference and a position value, both
	/// starting at zero.
	/// </summary>
	public class StabCentre
	{
        public StabCentre()
        {
            IncFileRef = 0;
            Posn = 0;
        }
        public int	 IncFileRef;
		public double Posn;
	}

	/// <summary>
	/// In EStabType, DataPoint is 0, so default(EStabType) would be DataPoint. The constructor
	/// therefore sets StabType to None explicitly. IntersectUsed starts at 1 here, while Notch
	/// starts it at 0.
	/// </summary>
	public class StabSet : LevelEntity
	{
		public enum EStabType
		{
            DataPoint=0,
            None=1,
		}
		public StabSet()
		{
			Radius			= 0;
			QuantityOnLine	= 0;
			IntersectUsed	= 1;
			NumIntersect	= 0;
			Advanced		= false;
			StartGap		= 0;
			EndGap			= 0;
			Offset			= 0;
			StabCentres		=new List<StabCentre>();
            ProjectionType  = EProjectiontype.Null;
			Line2Ref		= MissingLineRefConst;
			Separation		= 0;
			StabType		= EStabType.None;
		}

        public override EEntityType GetEntityType()
        {
            return EEntityType.StabSet;
        }

        public double Radius;
		public int QuantityOnLine;
		public int IntersectUsed;
		public int NumIntersect;
		public bool Advanced;
		public double StartGap;
        public double EndGap;
        public double Offset;
		public List<StabCentre> StabCentres;
		public EProjectiontype ProjectionType;
		public int Line2Ref;
		public double Separation;
		public EStabType StabType;
	}

	/// <summary>
	/// Stores a 4x4 matrix as sixteen fields named by row and column. The constructor sets M00,
	/// M11, M22 and M33 to 1 and all other fields to 0, giving the identity, which leaves geometry
	/// unchanged until values are read in.
	/// </summary>
	internal class Transformation : LevelEntity
	{
        public Transformation()
        {
            M00 = 1;
            M01 = M02 = M03 = 0;
            M10 = 0;
            M11 = 1;
            M12 = M13 = 0;
            M20 = M21 = 0;
            M22 = 1;
            M23 = 0;
            M30 = M31 = M32 = 0;
            M33 = 1;
        }
        public override EEntityType GetEntityType()
        {
            return EEntityType.Transformation;
        }

        public double M00;
        public double M01;
        public double M02;
        public double M03;
        public double M10;
        public double M11;
        public double M12;
        public double M13;
        public double M20;
        public double M21;
        public double M22;
        public double M23;
        public double M30;
		public double M31;
		public double M32;
		public double M33;
	}

        /// <summary>
        /// FromStart starts true. Rotation keeps its default 0.0, and Line2Ref starts at
        /// int.MaxValue through its initialiser.
        /// </summary>
        internal class RotationEntity : LevelEntity
	{
        
        public RotationEntity()
		{
            FromStart = true;
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Rotation;
        }

        public bool FromStart;
    public double Rotation;
		public int Line2Ref = int.MaxValue;
	}



    /// <summary>
    /// The constructor sets nothing, so X and Y start at 0.0.
    /// </summary>
    internal class OffsetEntity : LevelEntity
	{
        
        public OffsetEntity()
		{
		}
        public override EEntityType GetEntityType()
        {
            return EEntityType.Offset;
        }

        public double X;
		public double Y;
	}

    /// <summary>
    /// Holds the same list of symbol-and-pattern pairs as SizeCodePatterns, but for fittings.
    /// </summary>
    public class FittingPatterns
    {
        public FittingPatterns()
        {
            CodePatterns = new List<CodePattern>();
        }

        public List<CodePattern> CodePatterns;  
    }
    public class GradeIncrement
    {
        public GradeIncrement()
        {
            StartSizeAndFitting = "";
            SizeLength = 0.0;
            SizeWidth = 0.0;
            FittingLength = 0.0;
            FittingWidth = 0.0;
        }
        public string StartSizeAndFitting;
        public double SizeLength;
        public double SizeWidth;
        public double FittingLength;
        public double FittingWidth;
    }
    /// <summary>
    /// Both grade modes start Undefined. The constructor creates every nested object and list, so a
    /// fresh Grading can be filled without null checks.
    /// </summary>
    public class Grading
    {
        public enum EGrade
        {
            Undefined,
            Arithmetic
        }
        public Grading()
        {
            LengthGrade = EGrade.Undefined;
            WidthGrade = EGrade.Undefined;
            GradeAngles = 0.0;
            SizeCodeSymbols = new SizeCodeSymbols();
            SizeCodePatterns = new SizeCodePatterns();
            FittingPatterns = new FittingPatterns();
            GradeIncrements = new List<GradeIncrement>();
            GroupGrades = new GroupGrades();
            GradeCentres = new List<GradeCentre>();
        }

        public EGrade LengthGrade;
        public EGrade WidthGrade;
        public double GradeAngles;
        public SizeCodeSymbols SizeCodeSymbols;
        public SizeCodePatterns SizeCodePatterns;
        public FittingPatterns FittingPatterns; 
        public List<GradeIncrement> GradeIncrements;
        public GroupGrades GroupGrades;
        public List<GradeCentre> GradeCentres;
    }
    public class GroupSize
    {
        public GroupSize()
        {
            Size = "";
            Fitting = "";
        }
        public string Size;
        public string Fitting;
    }
    public class Group
    {
        public Group()
        {
            SmallestSize = "";
            ModelSize = "";
            ModelFitting = "";
            LargestSize = "";
            GroupSizes = new List<GroupSize>();
        }
        public string SmallestSize;
        public string ModelSize;
        public string ModelFitting;
        public string LargestSize;
        public List<GroupSize> GroupSizes;
    }
    /// <summary>
    /// GradeType starts at Null (0) and GradeRef empty. Groups lists size ranges, each with its own
    /// smallest, model and largest size.
    /// </summary>
    public class GroupSet
    {
        public enum EGradeType
        {
            Null=0,
            WidthAndLength=1,
        }
        public GroupSet()
        {
            GradeType = EGradeType.Null;
            GradeRef = "";
            Groups = new List<Group>();
        }
        public EGradeType GradeType;
        public string GradeRef;
        public List<Group> Groups;
    }
    public class GroupGrades
    {
        public GroupGrades()
        {
            GroupSets = new List<GroupSet>();
        }
        public List<GroupSet> GroupSets;
    }

    public class CodePattern
    {
        public CodePattern()
        {
            Symbol = "";
            Pattern = "";
        }
        public string Symbol;
        public string Pattern;
    }

    public class SizeCodePatterns
    {
        public SizeCodePatterns()
        {
            CodePatterns = new List<CodePattern>();
        }

        public List<CodePattern> CodePatterns;
    }

    public class SizeCodeSymbol
    {
        public SizeCodeSymbol()
        {
            Code = "";
            Height = 0.0;
            Width = 0.0;
            ActualWidth = 0.0;
        }
        public string Code;
        public double Height;
        public double Width;
        public double ActualWidth;
    }
    /// <summary>
    /// EOrder has a single member, SizeFirst, so Order can only hold that named value.
    /// </summary>
    public class SizeCodeSymbols
    {
        public enum EOrder
        {
            SizeFirst =0
        }
        public SizeCodeSymbols()
        {
            SzCodeSymbolList = new List<SizeCodeSymbol>();
            Order = EOrder.SizeFirst;
            Separation = 0.0;
        }

        public List<SizeCodeSymbol> SzCodeSymbolList;
        public EOrder Order;
        public double Separation;
    }
    public class PatternLayer
    {
        public PatternLayer()
        {
        }
        public int Id;
        public string Name = "";
        public double Visibility = 1.0;
    }

    /// <summary>
    /// ArrowX and ArrowY start as NaN, not 0, so a note with no arrow can be told apart from one
    /// whose arrow sits at the origin. Test them with double.IsNaN, because NaN never equals
    /// itself.
    /// </summary>
    public class Note
    {
        public Note()
        {
        }
        public System.Guid TextObjectId;
        public double X;
        public double Y;
        public double ArrowX = Double.NaN;
        public double ArrowY = Double.NaN;
        public string Text = "";
        public int ColorRef = 1;
        public List<string> TextLines = new List<string>();
    }

    public class Style
    {
        public Style() 
        {
            TextStyleSize = 0;
        }
        public int TextStyleSize;
    }

    /// <summary>
    /// Options always starts as nine flags, with indices 1 to 4 and 6 true and the others false.
    /// Code that reads it by index relies on that length of nine.
    /// </summary>
    public class PrintBox
    {
        public PrintBox()
        {
            BoundaryLineRef = 0;
            LockPointRef = 0;
            xOffset = 0;
            yOffset = 0;
            BoxRotation = 0;
            Name = "";
            Style = new Style();
            Options = new bool[9] { false, true, true, true, true, false, true, false, false };
        }

        public int BoundaryLineRef;
        public int LockPointRef;
        public double xOffset;
        public double yOffset;
        public double BoxRotation;
        public string Name;
        public Style Style;
        public bool[] Options;
    }
    
    /// <summary>
    /// Left and Right are integer size indices and both start at 0.
    /// </summary>
    public class SizeFit
    {
        public SizeFit() 
        {
            Left = Right = 0;
        }
        public int Left;
        public int Right;
    }

    /// <summary>
    /// MaterialFactor starts at 1.0 and the other numbers at zero. The print-box list and the line
    /// and node reference lists are created empty.
    /// </summary>
    public class Part
    {
        public Part()
        {
            PiecesInPair = 0;
            MaterialFactor = 1.0;
            Area = 0.0;
            Circumference = 0.0;
            Name = "";
            Material = "";
            ColorName = "";
            Quality = 0;
            Angle = 0.0;
            Thickness = 0.0;
            PrintBoxes = new List<PrintBox>();
            PartLineRefs = new List<int>();
            PartNodeRefs = new List<int>();
            SizeFit = new SizeFit();
        }

        public int PiecesInPair;
        public double MaterialFactor;
        public double Area;
        public double Circumference;
        public string Name;
        public string Material;
        public string ColorName;
        public int Quality;
        public double Angle;
        public double Thickness;
        public List<PrintBox> PrintBoxes;
        public List<int> PartLineRefs;
        public List<int> PartNodeRefs;
        public SizeFit SizeFit;
    }
}
