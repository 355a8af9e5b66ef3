/*
 * Builds the display choices for a .NET enum type from the enum database table and adds rows for
 * any enum names the table lacks. EnumService reads the rows whose enum_type is the type's full
 * name and matches each name from Enum.GetNames to a row by enum_key. Each match, or a default
 * when there is no match, is wrapped in an EnumChoice, whose private fields only the nested
 * service fills. The result is an EnumList, reordered by a DynamicComparer when a Sort string is
 * given.
 */
namespace Obvetro.Workflow.AppService
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class EnumChoice
    {
        string _enumkey = null;
        string _enumval = null;
        string _enumtype = null;

        public EnumChoice()
        {
        }

        public string EnumType
        {
            get { return _enumtype; }
        }

        public string EnumKey
        {
            get { return _enumkey; }
        }

        public string EnumVal
        {
            get { return _enumval; }
        }

        public static object GetNames(Type type)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public class EnumService : BaseService
        {
            #region Private Fields

            private Type _enumtype = null;
            private EnumList _enumlist = null;
            private string _sort = string.Empty;

            #endregion

            /// <summary>
            /// Loads the choices at once, so this list is unsorted because Sort is still empty.
            /// </summary>
            public EnumService(Token t, Type EnumType)
                : base(t)
            {
                _enumtype = EnumType;
                _enumlist = GetEnumList();
            }

            /// <summary>
            /// The chained constructor has already loaded an unsorted list, so loading again runs
            /// the query a second time and applies the sort.
            /// </summary>
            public EnumService(Token t, Type EnumType, string sort)
                : this(t, EnumType)
            {
                _sort = sort;
                _enumlist = GetEnumList();
            }

            public EnumList EnumChoices
            {
                get { return _enumlist; }
            }

            public Type EnumType
            {
                get { return _enumtype; }
                set { _enumtype = value; _enumlist = GetEnumList(); }
            }

            public string Sort
            {
                get { return _sort; }
                // Changing Sort alone does not reorder EnumChoices; only a later EnumType
                // assignment reloads and sorts the list.
                set { _sort = value; }
            }

            private EnumList GetEnumList()
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                EnumList enums = new EnumList();
                sql = @"select * from enum where enum_type = @enum_type";
                ds.Provider.AddParameter("@enum_type", DbType.String, _enumtype.ToString());
                try
                {
                    dt = ds.Provider.DataTable(sql);

                    // Enum.GetNames orders names by underlying value, which is the list order when
                    // no sort is set; table rows for names the enum does not define are left out.
                    string[] names = Enum.GetNames(_enumtype);
                    for (int i = 0; i < names.Length; ++i)
                    {
                        DataRow[] rows = dt.Select("enum_key='" + names[i] + "'");
                        if (rows.Length > 0)
                        {
                            enums.Add(GetEnumChoiceFromRow(rows[0]));
                        }
                        else
                        {
                            // A name with no row gets a choice whose key and display value are
                            // both the name, and a row is inserted so that later loads read it
                            // from the table.
                            EnumChoice c = new EnumChoice();
                            c._enumtype = _enumtype.ToString();
                            c._enumval = names[i];
                            c._enumkey = names[i];
                            enums.Add(c);

                            // Without a column list, the values fill the table's columns in
                            // declared order: type, key, then display value.
                            sql = @"insert into enum values(@enum_type, @enum_key, @enum_val)";                        
                            ds.Provider.AddParameter("@enum_type", DbType.String, c.EnumType);
                            ds.Provider.AddParameter("@enum_key", DbType.String, c.EnumKey);
                            ds.Provider.AddParameter("@enum_val", DbType.String, c.EnumVal);
                            ds.Provider.ExecuteNonQuery(sql);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including one from an insert, is logged with the last SQL text,
                    // and the choices built so far are still returned.
                    LogError(e, sql);
                }

                if (_sort != string.Empty) {
                  DynamicComparer<EnumChoice> comp = new DynamicComparer<EnumChoice>(_sort);
                  enums.Sort(comp.Compare);
                }

                return enums;
            }

            private EnumChoice GetEnumChoiceFromRow(DataRow r)
            {
                EnumChoice c = new EnumChoice();
                c._enumtype = r["enum_type"].ToString();
                c._enumval = r["enum_string"].ToString();
                c._enumkey = r["enum_key"].ToString();
                return c;            
            }
        }
    }

    public class EnumList : List<Obvetro.Workflow.AppService.EnumChoice>
    {
        public EnumList() : base() { }
    }
}
