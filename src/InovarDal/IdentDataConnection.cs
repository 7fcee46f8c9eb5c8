using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using InovarMais.Core;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;

namespace InovarDal
{
    /// <summary>The identity database through OrmLite: DBFactory opens its connection (BdItem.Ident).</summary>
    public static class IdentDataConnection
    {
        public static class DBFactory
        {
            /// <summary>An open OrmLite connection to the identity database; the caller disposes it.</summary>
            public static IDbConnection OpenDbConnection()
            {
                return new OrmLiteConnection(SQL.Open(BdItem.Ident));
            }
        }

        public static List<T> Select<T>(Expression<Func<T, bool>> predicate)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Select(predicate);
            }
        }

        /// <summary>Saves each object (insert or update by primary key, with the audit fields) in one transaction.</summary>
        public static void SaveAll<T>(IEnumerable<T> objs, string by)
        {
            using (var db = DBFactory.OpenDbConnection())
            using (var trans = db.OpenTransaction())
            {
                foreach (var obj in objs)
                {
                    db.Save(obj, by);
                }
                trans.Commit();
            }
        }
    }
}
