// Replacement of the netDxf library: the base of the named table records (netDxf.Tables.TableObject).
namespace netDxf.Tables
{
    /// <summary>
    /// A named record of one of the drawing's tables (layers, linetypes, dimension styles,
    /// blocks). Names compare without regard to case, as in DXF.
    /// </summary>
    public abstract class TableObject
    {
        protected TableObject(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
