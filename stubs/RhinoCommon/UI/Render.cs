// Stand-in of the CAD host's library (RhinoCommon): Rhino.Render (render materials and texture mappings).
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
  /// <summary>Base of render contents: a name and an id.</summary>
  public abstract class RenderContent
  {
    protected RenderContent()
    {
      Id = Guid.NewGuid();
    }

    public Guid Id { get; internal set; }
    public string Name { get; set; }
    public virtual string TypeName => GetType().Name;
    public RhinoDoc DocumentOwner { get; internal set; }
  }

  /// <summary>Render material: here the basic (plaster-like) material built from a document material.</summary>
  public class RenderMaterial : RenderContent
  {
    protected RenderMaterial() { }

    /// <summary>The document material this render material was made from (a copy of its values).</summary>
    internal Material SimulatedMaterial { get; private set; }

    /// <summary>Makes a basic render material with the name, colours, transparency and textures of a material.</summary>
    public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
    {
      var rm = new RenderMaterial { SimulatedMaterial = material, DocumentOwner = doc };
      if (material != null)
        rm.Name = material.Name;
      return rm;
    }

    public static RenderMaterial CreateBasicMaterial(Material material) => CreateBasicMaterial(material, null);

    public Material ToMaterial(RenderTexture.TextureGeneration tg) => SimulatedMaterial;
  }

  public abstract class RenderTexture : RenderContent
  {
    public enum TextureGeneration { Allow = 0, Disallow = 1, Skip = 2 }
  }

  /// <summary>The render materials of a document.</summary>
  public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
  {
    readonly List<RenderMaterial> m_items = new List<RenderMaterial>();

    internal RenderMaterialTable(RhinoDoc doc) { Document = doc; }

    public RhinoDoc Document { get; }
    public int Count => m_items.Count;

    /// <summary>Adds the material to the document; false when it is null or already there.</summary>
    public bool Add(RenderMaterial c)
    {
      if (c == null || m_items.Contains(c)) return false;
      c.DocumentOwner = Document;
      m_items.Add(c);
      return true;
    }

    public bool Remove(RenderMaterial c) => c != null && m_items.Remove(c);

    public RenderMaterial Find(Guid id)
    {
      foreach (var m in m_items)
        if (m.Id == id) return m;
      return null;
    }

    public IEnumerator<RenderMaterial> GetEnumerator() => m_items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public enum TextureMappingType
  {
    None = 0,
    SurfaceParameters = 1,
    PlaneMapping = 2,
    CylinderMapping = 3,
    SphereMapping = 4,
    BoxMapping = 5,
  }

  /// <summary>
  /// A texture mapping. A plane mapping takes the point's coordinates in the plane and maps the
  /// intervals dx, dy, dz onto 0..1 texture space.
  /// </summary>
  public class TextureMapping
  {
    Plane m_plane;
    Interval m_dx, m_dy, m_dz;

    TextureMapping() { Id = Guid.NewGuid(); }

    public Guid Id { get; }
    public TextureMappingType MappingType { get; private set; }

    public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
    {
      return new TextureMapping { MappingType = TextureMappingType.PlaneMapping, m_plane = plane, m_dx = dx, m_dy = dy, m_dz = dz };
    }

    public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
      => CreatePlaneMapping(plane, dx, dy, dz);

    public bool TryGetMappingPlane(out Plane plane, out Interval dx, out Interval dy, out Interval dz)
    {
      plane = m_plane; dx = m_dx; dy = m_dy; dz = m_dz;
      return MappingType == TextureMappingType.PlaneMapping;
    }

    /// <summary>Texture coordinates of a point: its plane coordinates as normalized parameters of dx, dy, dz.</summary>
    public virtual int Evaluate(Point3d p, Vector3d n, out Point3d t)
    {
      t = Point3d.Unset;
      if (MappingType != TextureMappingType.PlaneMapping) return 0;
      Vector3d v = p - m_plane.Origin;
      double x = v * m_plane.XAxis, y = v * m_plane.YAxis, z = v * m_plane.ZAxis;
      t = new Point3d(Normalized(m_dx, x), Normalized(m_dy, y), Normalized(m_dz, z));
      return 1;
    }

    static double Normalized(Interval i, double value)
    {
      double len = i.T1 - i.T0;
      return Math.Abs(len) > RhinoMath.ZeroTolerance ? (value - i.T0) / len : 0.0;
    }
  }
}

namespace Rhino.Render.ChangeQueue
{
  /// <summary>Change queue of the renderer: the project only names the namespace.</summary>
  public abstract class ChangeQueue
  {
    protected ChangeQueue() { }
  }
}
