using System;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;

namespace IxdeTo
{
    public delegate MultiObjectUserData CreateMultiObjectDataDelegate(Guid current, Guid reference);

    /// <summary>
    /// User data that ties an object (CurrentObject) to the multi-object node identified by
    /// ReferenceObject.
    /// </summary>
    public abstract class MultiObjectUserData : UserData
    {
        public Guid CurrentObject { get; private set; }
        public Guid ReferenceObject { get; private set; }

        /// <summary>
        /// Set by SetCreationMethod; Create throws a NullReferenceException if this has not been
        /// set.
        /// </summary>
        static CreateMultiObjectDataDelegate s_creationFunc;

        protected MultiObjectUserData() { }

        protected MultiObjectUserData(Guid currObject, Guid refObject)
        {
            CurrentObject = currObject;
            ReferenceObject = refObject;
        }

        /// <summary>
        /// Determines whether the given RhinoObject is in the multi-node.
        /// In other words, if the required object has not been deleted or otherwise messed up.
        /// </summary>
        public bool BelongsToMultiNode(RhinoDoc doc, RhinoObject obj)
        {
            // The reference object is checked first, so data whose node object is gone never
            // matches.
            if (Utility.FindObject(doc, ReferenceObject) == null)
            {
                return false;
            }

            //If two exactly same objects are in the same document, there's a consistency problem;
            //Therefore, here we solve the problem by taking one of them as cache.
            if (obj.Id != CurrentObject)
            {
                return false;
            }

            //If it belongs to multi-node that has not been initiated, return false. (resolve problem during opening)
            var multiNode = NodeRegistry.Get<MultiObjectNode>(doc, ReferenceObject);
            if (multiNode == null)
            {
                return false;
            }

            // check whether the multi-node actually contains the given object.
            // e.g. If object attributes are copied and pasted, the Reinitiate process will be halted for bringing the copied one,
            // causing the missing (deletion) issue.
            return multiNode.ContainsObject(CurrentObject);
        }

        /// <summary>
        /// Gets a multi-object node for the given RhinoObject.
        /// It tries first from Node Registry, and then from User Data.
        /// </summary>
        public static PatternNode GetMultiObjectNode(RhinoObject obj)
        {
            if (obj == null)
            {
                return null;
            }

            var nodeFromReg = NodeRegistry.Get<MultiObjectNode>(obj.Document, obj.Id);
            if (nodeFromReg != null && nodeFromReg.IsValid)
            {
                return nodeFromReg;
            }

            // The user data is tried only when the registry has no node at all; a node that is
            // found but invalid gives null.
            if (nodeFromReg == null)
            {
                // ActualType must have been set by SetCreationMethod before any lookup here.
                if (obj.Attributes.UserData.Find(ActualType) is MultiObjectUserData data)
                {
                    var node = NodeRegistry.Get(obj.Document, data.ReferenceObject);
                    if (node != null && node.IsValid)
                    {
                        return node;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a multi object Id for the given RhinoObject.
        /// </summary>
        public static Guid GetMultiObjectId(RhinoObject obj)
        {
            // Guid.Empty means the object carries no multi-object data.
            if (obj.Attributes.UserData.Find(ActualType) is MultiObjectUserData data)
            {
                return data.ReferenceObject;
            }

            return Guid.Empty;
        }
        #region Rhino Common Override
        /// <summary>
        /// Data that was never given a current object is not saved with the file.
        /// </summary>
        public override bool ShouldWrite => CurrentObject != Guid.Empty;

        /// <summary>
        /// Read must take the two Guids in the same order they are written here.
        /// </summary>
        protected override bool Write(BinaryArchiveWriter archive)
        {
            archive.WriteGuid(CurrentObject);
            archive.WriteGuid(ReferenceObject);
            return true;
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            CurrentObject = archive.ReadGuid();
            ReferenceObject = archive.ReadGuid();
            return true;
        }

        /// <summary>
        /// Copies both ids, so a duplicated object still names the original's CurrentObject until
        /// Cleanup removes it.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            var multiData = source as MultiObjectUserData;
            if (multiData != null)
            {
                CurrentObject = multiData.CurrentObject;
                ReferenceObject = multiData.ReferenceObject;
            }
        }
        #endregion

        #region Factory
        internal static Type ActualType { get; private set; }

        public static void SetCreationMethod(CreateMultiObjectDataDelegate func, Type type)
        {
            s_creationFunc = func;
            ActualType = type;
        }

        internal static MultiObjectUserData Create(Guid current, Guid reference)
        {
            return s_creationFunc(current, reference);
        }

        #endregion

        /// <summary>
        /// Removes multi-object user data if the object is not eligible.
        /// </summary>
        internal static void Cleanup(RhinoObject obj)
        {
            //This will make that the seed object will always have to be among the oldest.
            if (obj.Attributes.UserData.Find(ActualType) is MultiObjectUserData data)
            {
                // The data stays only on the object whose id it records; copies carrying someone
                // else's id lose it.
                if (data.CurrentObject != obj.Id)
                {
                    obj.Attributes.UserData.Remove(data);
                    obj.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Remaps both stored ids through the substitution table; ids not in the table are kept.
        /// </summary>
        internal static void ReassignIds(List<File3dmObject> objs, Dictionary<Guid, Guid> substitutedIds)
        {
            foreach (var obj in objs)
            {
                if (obj.Attributes.UserData.Find(ActualType) is MultiObjectUserData data)
                {
                    if (substitutedIds.ContainsKey(data.CurrentObject))
                    {
                        data.CurrentObject = substitutedIds[data.CurrentObject];
                    }

                    if (substitutedIds.ContainsKey(data.ReferenceObject))
                    {
                        data.ReferenceObject = substitutedIds[data.ReferenceObject];
                    }
                }
            }
        }
    }
}
