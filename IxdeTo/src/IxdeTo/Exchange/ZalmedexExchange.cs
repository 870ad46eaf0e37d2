/*
 * Stores and loads Item-derived objects in a LiteDB file, with one collection per registered type.
 * RegisterType maps a type's full name to a collection name, and Initialize records the file path.
 * Open hands out a Transaction, which opens its own LiteDatabase on that path and closes it in
 * Dispose. Every typed Transaction operation finds its collection through GetTableName, so a type
 * must be registered first, either directly or from its static constructor.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;


namespace IxdeTo.Exchange
{
    /// <summary>
    /// Static class responsible for writing and reading data to the database
    /// </summary>
    public static class ZalmedexExchange
    {
        /// <summary>
        /// Shared by every Transaction and filled only through RegisterType, keyed by the type's
        /// FullName.
        /// </summary>
        private static Dictionary<string, string> s_tableNames = new Dictionary<string, string>();
        private static string s_filename = null;
        /// <summary>
        /// Open throws while this is true; Dispose clears it.
        /// </summary>
        private static bool s_isTransactionActive = false;

        /// <summary>
        /// Uniqueue ID of an object in the database
        /// </summary>
        public abstract class Item
        {
            /// <summary>
            /// LiteDB treats a property named Id as the document key, so Read, Delete and the
            /// Update calls match documents by this value.
            /// </summary>
            public Guid Id { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            protected Item()
            {
                Id = Guid.NewGuid();
            }
        }

        public static bool RegisterType<T>(string tablename)
        {
            Type type = typeof(T);
            // A second registration of the same type returns false and keeps the first table name.
            if (s_tableNames.ContainsKey(type.FullName))
                return false;
            s_tableNames[type.FullName] = tablename;
            return true;
        }

        public static string GetTableName<T>() where T : Item
        {
            var type = typeof(T);
            if (!s_tableNames.ContainsKey(type.FullName))
            {
                // Running T's static constructor lets a type that registers itself there do so
                // before the lookup fails; RunClassConstructor does nothing if that constructor
                // has already run.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                if (!s_tableNames.ContainsKey(type.FullName))
                    throw new KeyNotFoundException("Table name was not found");
            }
            return s_tableNames[type.FullName];
        }

        /// <summary>
        /// Initialize the exchange class
        /// </summary>
        public static bool Initialize(string path)
        {
            // Only the path is stored, and each Transaction opens the file later, so Initialize
            // must come before Open.
            s_filename = path;
            return true;
        }

        public static Transaction Open()
        {
            if (s_isTransactionActive)
                throw new InvalidOperationException("Cannot start multiple transaction");
            return new Transaction(s_filename);
        }

        public class Transaction : IDisposable
        {
            private LiteDatabase m_db;

            internal Transaction(string filename)
            {
                // The database stays open for the Transaction's lifetime and is released only in
                // Dispose, so callers should wrap it in using.
                m_db = new LiteDatabase(filename);
            }

            public T Read<T>(Guid objid) where T:Item
            {
                var query = m_db.GetCollection<T>(GetTableName<T>()).Query().Where(x => x.Id == objid);
                // The query is evaluated twice, once for Count and once for First; a missing Id
                // gives null, and a duplicated Id is logged with the first match still returned.
                int n = query.Count();
                if (n == 0)
                    return null;
                if (n > 1)
                    JalriMex.LicensingLogger.Error((string.Format("Request for ID {0} returned more than 1 object", objid)));               
                return query.First();
            }

            public bool Write<T>(T obj) where T : Item
            {
                // Update only changes an existing document with the same Id and returns false when
                // there is none; unlike WriteMany, nothing is inserted.
                return m_db.GetCollection<T>(GetTableName<T>()).Update(obj);
            }

            public bool Delete<T>(Guid id) where T : Item
            {
                return m_db.GetCollection<T>(GetTableName<T>()).Delete(id);
            }

            public int WriteMany<T>(IEnumerable<T> objs) where T: Item
            {
                var col = m_db.GetCollection<T>(GetTableName<T>());
                int n = 0;
                foreach(var obj in objs)
                {
                    // Objects whose Id exists are updated and the rest are inserted; the result
                    // counts only inserts, so three objects of which one is new give 1.
                    if (!col.Update(obj))
                    {
                        col.Insert(obj);
                        n++;
                    }
                }
                return n;
            }

            /// <summary>
            /// Retrieves the Id of all objects of a given type <T>
            /// </summary>
            public List<Guid> GetAllIds<T>() where T : Item
            {
                var col = m_db.GetCollection<T>(GetTableName<T>());
                List<Guid> ids = new List<Guid>();
                foreach(var obj in col.FindAll())
                    ids.Add(obj.Id);
                return ids;
            }

            /// <summary>
            /// Retrieves a list of all items from the database whose type is T
            /// </summary>
            public List<T> GetAllObjects<T>() where T: Item
            {
                var col = m_db.GetCollection<T>(GetTableName<T>());
                List<T> items = new List<T>();
                items.AddRange(col.FindAll());
                return items;
            }

            public List<T> GetObjectsFromTableName<T>(string name) where T : Item
            {
                // The name is used as given, without the type registry, so T need not be
                // registered.
                var col = m_db.GetCollection<T>(name);
                List<T> items = new List<T>();
                items.AddRange(col.FindAll());
                return items;
            }

            public void Dispose()
            {
                m_db.Dispose();
                s_isTransactionActive = false;
            }
        }
    }
}
