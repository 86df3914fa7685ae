// Stand-in for SQLiteNetExtensions.Extensions: InsertOrReplaceWithChildren. In one transaction, the element is inserted
// or replaced; each child of its [OneToMany] lists gets the element's primary key in its [ForeignKey] column, and is
// inserted or replaced in turn (with its own children) when the relationship cascades inserts; else, a child already
// stored is updated with its new foreign key.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    public static class WriteOperations
    {
        public static void InsertOrReplaceWithChildren(this SQLiteConnection conn, object element)
        {
            conn.RunInTransaction(() => InsertOrReplaceTree(conn, element));
        }

        static void InsertOrReplaceTree(SQLiteConnection conn, object element)
        {
            Type type = element.GetType();
            conn.InsertOrReplace(element);
            object key = conn.GetMapping(type).PK.GetValue(element);
            foreach (PropertyInfo property in type.GetProperties())
            {
                var relationship = property.GetCustomAttribute<OneToManyAttribute>(true);
                if (relationship == null || !(property.GetValue(element) is IEnumerable children))
                    continue;
                Type childType = property.PropertyType.IsArray ? property.PropertyType.GetElementType() : property.PropertyType.GetGenericArguments()[0];
                PropertyInfo foreignKey = childType.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ForeignKeyAttribute>(true)?.ForeignType == type)
                    ?? throw new InvalidOperationException(childType.Name + " has no [ForeignKey(typeof(" + type.Name + "))] property for " + type.Name + "." + property.Name);
                foreach (object child in children)
                {
                    foreignKey.SetValue(child, key);
                    if (relationship.CascadeOperations.HasFlag(CascadeOperation.CascadeInsert))
                        InsertOrReplaceTree(conn, child);
                    else
                        conn.Update(child);
                }
            }
        }
    }
}
