/*
 * Runs a SQL query through sqlite-net and returns each result row as a dictionary keyed by column
 * name, with no mapping to a class. CustomQuery gets the command text from the connection,
 * prepares a raw statement on the connection's handle, binds the arguments by position through
 * BindAll, then steps through the rows and converts each cell by its storage type. The statement
 * is finalized on the way out, whether the query succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using SQLite;

namespace Dalrenix.Mobile.Xam.Services
{
    public static class SQLiteExtensions
    {
        /// <summary>
        /// Gives an empty list when no row matches. Each cell's CLR type follows the storage class
        /// SQLite reports for that cell, so one column can yield different types in different rows.
        /// A repeated column name overwrites the earlier value in the row's dictionary.
        /// </summary>
        public static List<Dictionary<string, object>> CustomQuery(this SQLiteConnection connection, string query, params object[] args)
        {            
            var statement = connection.CreateCommand(query, args);

            // Only the command's text is used here. The statement is prepared on the same
            // connection handle, so it sees that connection's data and transactions.
            var stmt = SQLite3.Prepare2(connection.Handle, statement.CommandText);
            try
            {
                // Parameters must be bound before the first Step, because stepping runs the
                // statement with whatever is bound at that point.
                BindAll(stmt, args);
                // The column count is read once and then used for every row.
                var columnCount = SQLite3.ColumnCount(stmt);
                var resultList = new List<Dictionary<string, object>>();
                // The loop goes on only while Step reports Row, and any other result ends it.
                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    var resultRow = new Dictionary<string, object>();
                    // The row is added to the list before its columns are filled. The list holds
                    // the same dictionary, so the values still appear in the result.
                    resultList.Add(resultRow);                    
                    for (var i = 0; i < columnCount; i++)
                    {                        
                        var name = SQLite3.ColumnName(stmt, i);
                        // The switch uses the type of the value in this row, not the column's
                        // declared type.
                        switch (SQLite3.ColumnType(stmt, i))
                        {
                            case SQLite3.ColType.Blob:
                                resultRow[name] = SQLite3.ColumnBlob(stmt, i);
                                break;
                            case SQLite3.ColType.Float:
                                resultRow[name] = SQLite3.ColumnDouble(stmt, i);
                                break;
                            case SQLite3.ColType.Integer:
                                // Integers in the int range come back as int; wider ones, such as
                                // ticks stored by BindAll or large file sizes, as long.
                                var integer = SQLite3.ColumnInt64(stmt, i);
                                // For example, 42 is returned as an int, while 3000000000 is
                                // larger than int.MaxValue (2147483647) and stays a long.
                                resultRow[name] = integer >= int.MinValue && integer <= int.MaxValue ? (object)(int)integer : integer;
                                break;
                            case SQLite3.ColType.Null:
                                resultRow[name] = null;
                                break;
                            case SQLite3.ColType.Text:
                                resultRow[name] = SQLite3.ColumnString(stmt, i);
                                break;
                        }
                    }                    
                }
                return resultList;
            }
            finally
            {
                // Finalizes the statement on every exit path, including when binding, a step or a
                // read throws.
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Binds args in order to parameters 1, 2, 3 and so on, since SQLite numbers its parameters
        /// from 1. The checks run from top to bottom and the first type that matches decides how
        /// the value is stored.
        /// </summary>
        static void BindAll(SQLitePCL.sqlite3_stmt statement, params object[] args)
        {
            // In SQLite, -1 as the destructor argument means SQLITE_TRANSIENT, which makes SQLite
            // copy the text or blob at bind time, so the managed buffer need not outlive the call.
            var nTransient = new IntPtr(-1);
            var firstAt = 1;
            foreach (var a in args)
            {
                if (a == null)
                {
                    SQLite3.BindNull(statement, firstAt);
                }
                else if (a is int)
                {
                    SQLite3.BindInt(statement, firstAt, (int)a);
                }
                else if (a is string)
                {
                    // A negative length makes SQLite read the string up to its terminator.
                    SQLite3.BindText(statement, firstAt, (string)a, -1, nTransient);
                }
                else if (a is byte || a is ushort || a is sbyte || a is short)
                {
                    // Small integer types are widened to int and stored as INTEGER.
                    SQLite3.BindInt(statement, firstAt, Convert.ToInt32(a));
                }
                else if (a is bool)
                {
                    // True is stored as 1 and false as 0.
                    SQLite3.BindInt(statement, firstAt, (bool)a ? 1 : 0);
                }
                else if (a is uint || a is long)
                {
                    // These use the 64-bit bind because a uint can reach 4294967295, which does
                    // not fit in an int.
                    SQLite3.BindInt64(statement, firstAt, Convert.ToInt64(a));
                }
                else if (a is float || a is double || a is decimal)
                {
                    SQLite3.BindDouble(statement, firstAt, Convert.ToDouble(a));
                }
                else if (a is TimeSpan)
                {
                    // A TimeSpan is stored as a tick count. For example, one second is 10,000,000
                    // ticks, which is why the read side in CustomQuery has to handle values wider
                    // than int.
                    SQLite3.BindInt64(statement, firstAt, ((TimeSpan)a).Ticks);
                }
                else if (a is DateTime)
                {
                    // The "o" round-trip format writes ISO 8601 text that includes the DateTime's
                    // kind or offset information.
                    SQLite3.BindText(statement, firstAt, ((DateTime)a).ToString("o"), -1, nTransient);
                }
                else if (a is DateTimeOffset)
                {
                    // Only the UTC tick count is stored, so the original offset is not kept.
                    SQLite3.BindInt64(statement, firstAt, ((DateTimeOffset)a).UtcTicks);
                }
                else if (a.GetType().GetTypeInfo().IsEnum)
                {
                    // An enum is stored as its underlying numeric value.
                    SQLite3.BindInt(statement, firstAt, Convert.ToInt32(a));
                }
                else if (a is byte[])
                {
                    SQLite3.BindBlob(statement, firstAt, (byte[])a, ((byte[])a).Length, nTransient);
                }
                else if (a is Guid)
                {
                    SQLite3.BindText(statement, firstAt, ((Guid)a).ToString(), 72, nTransient);
                }
                else
                {
                    // Arguments before this one are already bound when this throws. The finally
                    // block in CustomQuery still finalizes the statement.
                    throw new NotSupportedException("Cannot store type: " + a.GetType());
                }
                // The index moves on for every argument, including nulls, so the positions stay
                // lined up with args.
                firstAt += 1;
            }
        }
    }
}
