/*
 * Two user-data types that only forward their constructors to their base classes. Each fixed Guid
 * attribute gives its class a stable type id, under which Rhino identifies that data when it is
 * saved and read back.
 */
using System;
using Rhino.FileIO;
using System.Runtime.InteropServices;

namespace FenreRio
{
  /// <summary>
  /// For UserData that has Guid as its only property
  /// </summary>
  [System.Runtime.InteropServices.Guid("73F4B17A-CEE4-466D-8708-8776225DC7F6")]
  public class ConcreteUserData : IxdeTo.NodeUserData
  {
    public ConcreteUserData()
      : base()
    {
    }

    public ConcreteUserData(IxdeTo.PatternNode node)
      : base(node)
    {
    }
  }

  [System.Runtime.InteropServices.Guid("D02FC1EF-01C1-43D4-983B-A661D4F742F5")]
  public class ConcreteMultiObjectData : IxdeTo.MultiObjectUserData
  {
    public ConcreteMultiObjectData() : base()
    {
    }
    public ConcreteMultiObjectData(Guid fst, Guid snd)
      : base(fst, snd)
    {

    }
  }

}
