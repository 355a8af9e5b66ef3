/*
 * Exposes administration and data operations for database connections, data object links, data
 * object types, their column definitions and data object rows, all run with the caller's
 * _userToken. Most methods build a fresh backend service with that token, load backend objects,
 * and check permissions either with CheckPermissions or by testing a bit in an object's
 * ObjectPermissions mask. Results are converted with Converter.Import into contract types and
 * wrapped in a List holding TotalItemCnt and Items, or flattened into object[][] rows whose
 * meaning depends on element position. SaveAndCreateDataObjectTable must run its steps in order:
 * generate the table name, save the type to get its SID, create the table, then insert ten
 * standard column records that point at that SID.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Activation;
using Obvetro.Workflow.AppService;
using MelreTix.Service.Contracts;
using System.Runtime.ConstrainedExecution;
using DatabaseConnection = MelreTix.Service.Contracts.DatabaseConnection;
using DataObjectLink = MelreTix.Service.Contracts.DataObjectLink;
using DataObjectType = MelreTix.Service.Contracts.DataObjectType;
using DataObject = MelreTix.Service.Contracts.DataObject;
using DataObjectTypeColumn = Obvetro.Workflow.AppService.DataObjectTypeColumn;
using InstanceRecipientTask = Obvetro.Workflow.AppService.InstanceRecipientTask;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public DatabaseConnection.List ListDBConnsForAdmin(string page, string count, string sort, string dir, string filters)
        {
            // One service instance serves both permission checks below, so both are evaluated for
            // the same user token.
            DatabaseConnectionService dbConnService = new DatabaseConnectionService(_userToken);


            // ViewConfig is the minimum right; without it nothing is listed and the caller gets a
            // plain Exception.
            if (!dbConnService.CheckPermissions(ObjectType.DatabaseConnection, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view connections denied");
            }

            // The full list is fetched and returned whole, so the page, count, sort, dir and
            // filters arguments do not change the result.
            DatabaseConnectionList dbConnections = dbConnService.List();

            List<DatabaseConnection> dbConnList = new List<DatabaseConnection>(
                        from dbconn in dbConnections
                        select DatabaseConnection.Converter.Import(dbconn));

            DatabaseConnection.List retConnList = new DatabaseConnection.List();

            // Users who can view but not edit still get every connection, but with credentials,
            // custom connection string and server blanked, leaving fields such as the name usable.
            if (!dbConnService.CheckPermissions(ObjectType.DatabaseConnection, PermissionType.Edit))
            {
                //Clear out the details for users that don't have the permissions to see this data
                dbConnList.ForEach(delegate(DatabaseConnection c)
                {
                    c.DBPassword = string.Empty;
                    c.DBUserName = string.Empty;
                    c.CustomConnString = string.Empty;
                    c.Server = string.Empty;
                });
            }


            // TotalItemCnt is the backend count before conversion, which equals Items.Count
            // because every backend connection is imported.
            retConnList.TotalItemCnt = dbConnections.Count;
            retConnList.Items = dbConnList;



            return retConnList;

        }

        /// <summary>
        /// Lists connections for ordinary users with no permission check; the four sensitive fields
        /// are always cleared, whatever rights the caller has.
        /// </summary>
        public DatabaseConnection.List ListDBConnsForUsers()
        {
            DatabaseConnectionList dbConnections = new DatabaseConnectionService(_userToken).List();

            List<DatabaseConnection> dbConnList = new List<DatabaseConnection>(
                    from dbconn in dbConnections
                    select DatabaseConnection.Converter.Import(dbconn));

            DatabaseConnection.List retConnList = new DatabaseConnection.List();


            dbConnList.ForEach(delegate(DatabaseConnection c)
            {
                c.DBPassword = string.Empty;
                c.DBUserName = string.Empty;
                c.CustomConnString = string.Empty;
                c.Server = string.Empty;
            });

            retConnList.TotalItemCnt = dbConnections.Count;
            retConnList.Items = dbConnList;

            return retConnList;

        }

        /// <summary>
        /// Returns the connections with every field as imported, without the masking that
        /// ListDBConnsForAdmin and ListDBConnsForUsers apply.
        /// </summary>
        public DatabaseConnection.List ListDBConnsForNode()
        {
            DatabaseConnectionList dbConnections = new DatabaseConnectionService(_userToken).List();

            List<DatabaseConnection> dbConnList = new List<DatabaseConnection>(
                    from dbconn in dbConnections
                    select DatabaseConnection.Converter.Import(dbconn));

            DatabaseConnection.List retConnList = new DatabaseConnection.List();

            retConnList.TotalItemCnt = dbConnections.Count;
            retConnList.Items = dbConnList;
            return retConnList;

        }

        /// <summary>
        /// Returns whatever Delete reports for the single connection; a missing SID or a missing
        /// Delete bit throws before anything is deleted.
        /// </summary>
        public int DeleteDatabaseConnection(string sid)
        {
            int retVal = 0;
            DatabaseConnectionService dbconnService = new DatabaseConnectionService(_userToken);
            Obvetro.Workflow.AppService.DatabaseConnection conn = dbconnService.Select(sid);
            if (conn == null)
            {
                throw new Exception("Object not found");
            }

            // ObjectPermissions is a bit mask, and the AND keeps only the Delete bit, so the test
            // passes only when that bit is set, whatever other bits are present.
            if ((conn.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
            {
                throw new Exception("Permission denied");
            }

            retVal = dbconnService.Delete(conn);
            
            return retVal;
        }

        public int DeleteDatabaseConnections(string[] connSids)
        {
            DatabaseConnectionService dbConnService = new DatabaseConnectionService(_userToken);
            // Held as object so it can hold whatever Delete returns; it keeps only the result of
            // the last deletion in the loop.
            object retVal = 0;
            // Connections are handled one at a time in array order; any exception stops the loop,
            // so later SIDs in the array are not processed.
            Array.ForEach<string>(connSids, delegate(string connSid)
            {
                Obvetro.Workflow.AppService.DatabaseConnection conn = dbConnService.Select(connSid);
                // A connection with an empty SID is skipped without a permission check or a
                // delete.
                if (!string.IsNullOrEmpty(conn.SID))
                {
                    // This overload checks the Delete right on this particular connection SID,
                    // unlike the type-wide check in ListDBConnsForAdmin.
                    if (dbConnService.CheckPermissions(ObjectType.DatabaseConnection, conn.SID, PermissionType.Delete))
                    {
                        retVal = dbConnService.Delete(conn);
                    }
                    else
                    {
                        throw new Exception("Permission to delete denied");
                    }
                }
                // A boolean false result from Delete is turned into an exception, which ends the
                // loop at this connection.
                if (retVal.GetType() == typeof(bool) && !(bool)retVal)
                {
                    throw new Exception("This connection cannot be deleted");
                }

            });

            // Converts the last stored result back to int through its string form; with an empty
            // array the initial 0 is returned.
            return int.Parse(retVal.ToString());
        }

        public String SaveDataObjectLink(DataObjectLink contract)
        {
            DataObjectLinkService doLinkService = new DataObjectLinkService(_userToken);
            // The token is put on the contract before export so the exported backend link carries
            // the caller's identity.
            contract.Token = _userToken;
            Obvetro.Workflow.AppService.DataObjectLink link = DataObjectLink.Converter.Export(contract);
            // A link saved without a table name gets one generated from its Name before any save,
            // so insert and update both see a table name.
            if (string.IsNullOrEmpty(link.TableName))
            {
                link.TableName = doLinkService.GenerateUniqueTableName(link.Name);
            }
            try
            {
                if (link == null)
                {
                    throw new Exception("Unable to save object");
                }

                // Edit rights are read from the exported link's own permission mask, so they
                // depend on what the contract supplied.
                if ((link.ObjectPermissions & (int)PermissionType.Edit) != (int)PermissionType.Edit)
                {
                    throw new Exception("You do not have permission to update data object types");
                }

                // A null SID on the incoming contract is what marks a new link. An insert also
                // creates the link table from LinkedTypes, and an update changes it to match the
                // link.
                if (contract.SID == null)
                {
                    doLinkService.Insert(link);
                    doLinkService.CreateDataObjectLinkTable(link.TableName, link.LinkedTypes);
                }
                else
                {
                    doLinkService.Update(link);
                    doLinkService.UpdateDataObjectLinkTable(link);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Returns the exported link's SID after the save, which for an insert is whatever
            // Insert leaves on it.
            return link.SID;
        }


        public DataObjectLink GetDataObjectLink(string sid)
        {
            DataObjectLink ret = null;

            DataObjectLinkService doLinkService = new DataObjectLinkService(_userToken);
            Obvetro.Workflow.AppService.DataObjectLink link = doLinkService.Select(sid);

            if (link == null)
            {
                throw new Exception("Object not found");
            }

            // ViewConfig, not a read right, is what gates fetching a link's definition.
            if ((link.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
            {
                throw new Exception("Permission denied");
            }


            ret = DataObjectLink.Converter.Import(link);

            return ret;
        }

        public int DeleteDataObjectLink(string sid)
        {
            int retVal = 0;
            DataObjectLinkService doLinkService = new DataObjectLinkService(_userToken);
            Obvetro.Workflow.AppService.DataObjectLink link = doLinkService.Select(sid);
            if (link == null)
            {
                throw new Exception("Object not found");
            }

            if ((link.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
            {
                throw new Exception("Permission denied");
            }

            // Returns Delete's result unchanged; a missing link or a missing Delete bit throws
            // first.
            retVal = doLinkService.Delete(link);
            return retVal;

        }

        /// <summary>
        /// Lists every link for the caller's token with no extra permission test; the paging and
        /// filter arguments do not affect the result.
        /// </summary>
        public DataObjectLink.List ListDOLinksForAdmin(string page, string count, string sort, string dir, string filters)
        {

            DataObjectLinkList links = new DataObjectLinkService(_userToken).List();
            List<DataObjectLink> linkList = new List<DataObjectLink>(
                                        from doLink in links
                                        select DataObjectLink.Converter.Import(doLink)
                                        );

            DataObjectLink.List retVal = new DataObjectLink.List();
            retVal.TotalItemCnt = links.Count;
            retVal.Items = linkList;
            return retVal;

        }
        #region DataObjectType

        /// <summary>
        /// Private save path for a data object type, which SaveAndCreateDataObjectTable calls. Like
        /// SaveDataObjectLink it picks insert or update from the contract's SID and needs the Edit
        /// bit on the exported object.
        /// </summary>
        private string SaveDataObjectType(DataObjectType contract)
        {
            DataObjectTypeService doTypeService = new DataObjectTypeService(_userToken);
            contract.Token = _userToken;
            Obvetro.Workflow.AppService.DataObjectType doType = DataObjectType.Converter.Export(contract);
            try
            {
                if (doType == null)
                {
                    throw new Exception("Unable to save object");
                }

                if ((doType.ObjectPermissions & (int)PermissionType.Edit) != (int)PermissionType.Edit)
                {
                    throw new Exception("You do not have permission to update data object types");
                }

                // A null SID means insert; any other value, even an empty string, goes to Update.
                if (contract.SID == null)
                {
                    doTypeService.Insert(doType);
                }
                else
                {
                    doTypeService.Update(doType);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return doType.SID;
        }


        public DataObjectType GetDataObjectType(string sid)
        {
            DataObjectType ret = null;

            DataObjectTypeService doTypeService = new DataObjectTypeService(_userToken);
            Obvetro.Workflow.AppService.DataObjectType doType = doTypeService.Select(sid);

            if (doType == null)
            {
                throw new Exception("Object not found");
            }

            // Reading a type's definition needs the ViewConfig bit on that type.
            if ((doType.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
            {
                throw new Exception("Permission denied");
            }


            ret = DataObjectType.Converter.Import(doType);

            return ret;
        }



        /// <summary>
        /// Returns every type for the token in one list; the paging and filter parameters do not
        /// affect the result.
        /// </summary>
        public DataObjectType.List ListDOTypesForAdmin(string page, string count, string sort, string dir, string filters)
        {

            DataObjectTypeList doTypes = new DataObjectTypeService(_userToken).List();
            List<DataObjectType> doTypeList = new List<DataObjectType>(
                                        from dotype in doTypes
                                        select DataObjectType.Converter.Import(dotype)
                                        );

            DataObjectType.List retVal = new DataObjectType.List();
            retVal.TotalItemCnt = doTypes.Count;
            retVal.Items = doTypeList;
            return retVal;

        }

        /// <summary>
        /// Produces two-element rows of SID then Name, one per type, in the order List returns
        /// them.
        /// </summary>
        public object[][] ListDOTypesForSimpleSelect()
        {

            DataObjectTypeList doTypes = new DataObjectTypeService(_userToken).List();

            return doTypes.Select(g => new object[] { g.SID, g.Name }).ToArray();
        }

        public int DeleteDataObjectType(string sid)
        {
            int retVal = 0;
            DataObjectTypeService doTypeService = new DataObjectTypeService(_userToken);
            Obvetro.Workflow.AppService.DataObjectType doType = doTypeService.Select(sid);
            if (doType == null)
            {
                throw new Exception("Object not found");
            }

            // Only the Delete bit is required; the type's columns and table are not touched here.
            if ((doType.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
            {
                throw new Exception("Permission denied");
            }

            retVal = doTypeService.Delete(doType);
            return retVal;
        }

        #endregion


        #region DataObjectTypeColumn

        /// <summary>
        /// Full column rows for a type; see the private overload for the element layout.
        /// </summary>
        public object[][] GetDataObjectTypeColumnsList(string dataobjtype_sid)
        {
            return GetDataObjectTypeColumnsList(dataobjtype_sid, false);

        }

        /// <summary>
        /// Only columns marked for the form, reduced to name and label.
        /// </summary>
        public object[][] GetDataObjectTypeColumnsListSimple(string dataobjtype_sid)
        {
            return GetDataObjectTypeColumnsList(dataobjtype_sid, true);
        }

        /// <summary>
        /// Both public variants share one List call on the type SID and differ only in how rows are
        /// shaped.
        /// </summary>
        private object[][] GetDataObjectTypeColumnsList(string dataobjtype_sid, bool bSimple)
        {
            DataObjectTypeColumnService dotColService = new DataObjectTypeColumnService(_userToken);
            DataObjectTypeColumnList cols = dotColService.List(dataobjtype_sid);
            object[][] retVal;
            if (!bSimple)
            {
                // Full rows are SID, Name, ColumnLabel, ColumnType, width as int, Required,
                // Ordinal, ExtraConfig, MandatoryColumn. A null width becomes 200 and a width of
                // "150" becomes 150; a non-numeric width string makes int.Parse throw.
                retVal = cols.Select(c => new Object[] { c.SID, c.Name, c.ColumnLabel, c.ColumnType, c.ColumnWidth != null ? int.Parse(c.ColumnWidth) : 200, c.Required, c.Ordinal, c.ExtraConfig, c.MandatoryColumn }).ToArray();
            }
            else
            {
                // The match is the exact string "Yes", so any other value, including null, hides
                // the column.
                retVal = cols.Where(col => col.ShowOnForm == "Yes")
                             .Select(c => new Object[] { c.Name, c.ColumnLabel }).ToArray();
            }

            return retVal;
        }




        /// <summary>
        /// Each row of columnData must have at least seven elements in the order SID, Name, Label,
        /// Type, Width, Required, ExtraConfig; rows are saved one at a time in array order.
        /// </summary>
        public string SaveDataObjectTypeColumns(string dataobjtype_sid, object[][] columnData)
        {
            DataObjectTypeColumnService dotColService = new DataObjectTypeColumnService(_userToken);
            for (int i = 0; i < columnData.Length; i++)
            {
                DataObjectTypeColumn col = null;
                object[] newCol = columnData[i];
                bool bIsNew = false;
                // A null or empty SID in element 0 marks a new column. New columns get ShowOnForm
                // Yes and MandatoryColumn No, while existing ones keep their stored values for
                // those fields.
                if (string.IsNullOrEmpty(newCol[0] as string)) //Indicates this is a new row
                {
                    
                    col = new DataObjectTypeColumn(_userToken);
                    bIsNew = true;
                    col.ShowOnForm = "Yes";
                    col.MandatoryColumn = "No";


                }
                else
                {
                    // Loads the stored column so fields this method doesn't set, such as Ordinal,
                    // keep their values on update.
                    col = dotColService.Select(newCol[0] as string).FirstOrDefault(); //SID

                }
                col.Name = newCol[1] as string; //Name
                col.ColumnLabel = newCol[2] as string; //Column Label
                col.ColumnType = newCol[3] as string; //Column Type
                // Width may arrive as any object and is stored as its string form; a missing width
                // is stored as "50", which differs from the 200 that the reading path shows for a
                // null width.
                if (newCol[4] != null)
                {
                    col.ColumnWidth = newCol[4].ToString();
                }
                else
                {
                    col.ColumnWidth = "50";
                }

                col.Required = newCol[5] as string;
                col.ExtraConfig = newCol[6] as string;
                col.DataObjectTypeSID = dataobjtype_sid;


                if (bIsNew)
                {
                    // Reads the type's columns again for every new row, after earlier rows in the
                    // loop have been inserted.
                    DataObjectTypeColumnList currentCols = dotColService.List(dataobjtype_sid);

                    if (currentCols != null && currentCols.Count() > 0)
                    {
                        //Add it to the end
                        col.Ordinal = currentCols.Max(cc => cc.Ordinal) + 1;
                    }
                    else
                    {
                        col.Ordinal = 0; //If There are no cols, just set the ordinal to 0;
                    }
                    dotColService.Insert(col);
                }
                else
                {
                    dotColService.Update(col); //Update Column
                }


            }


            return dataobjtype_sid;
        }


        /// <summary>
        /// Deletes one column and then renumbers the rest of its type so ordinals run from 0 with
        /// no gaps. It returns the owning type's SID.
        /// </summary>
        public string DeleteDataObjectTypeColumn(string column_sid)
        {

            int newOrdinal;
            DataObjectTypeColumnService dotColService = new DataObjectTypeColumnService(_userToken);
            // First throws if no column has this SID, so nothing is deleted in that case.
            DataObjectTypeColumn col = dotColService.Select(column_sid).First(); //SID
            // The owning type SID is read before the delete because it is needed afterwards to
            // list the remaining columns.
            string dataobjtype_sid = col.DataObjectTypeSID;


            dotColService.Delete(col);

            DataObjectTypeColumnList currentCols = dotColService.List(dataobjtype_sid);

            if (currentCols != null && currentCols.Count > 0)
            {
                newOrdinal = 0;
                //Fix the ordinals
                currentCols.ForEach(delegate(DataObjectTypeColumn c)
                                        {
                                            if (c.Ordinal != newOrdinal)
                                            {
                                                c.Ordinal = newOrdinal;
                                                dotColService.Update(c);
                                            }
                                            newOrdinal++;
                                        }
                );
            }


            return dataobjtype_sid;
        }

        /// <summary>
        /// Loads the type and asks the backend to bring its table in line with its definition; it
        /// always returns null.
        /// </summary>
        public string UpdateDataObjectTable(string dataobjtype_sid)
        {
            DataObjectTypeService dotService = new DataObjectTypeService(_userToken);

            Obvetro.Workflow.AppService.DataObjectType doType = dotService.Select(dataobjtype_sid);

            dotService.UpdateDataObjectTypeTable(doType);
            return null;


        }

        /// <summary>
        /// Builds a new data object type with a fresh table. The steps run in order: a unique table
        /// name, the type record, the physical table, then ten standard column records for the
        /// type.
        /// </summary>
        public string SaveAndCreateDataObjectTable(DataObjectType dotype)
        {

            string tableName;


            DataObjectTypeService dotService = new DataObjectTypeService(_userToken);

            // The name is unique within the chosen database connection and is reused as the prefix
            // for the key columns.
            dotype.TableName = dotService.GenerateUniqueTableName(dotype.Name, dotype.DatabaseConnectionSid);

            tableName = dotype.TableName;

            // The name, ID and description columns are named from the table, so a table named
            // ORDERS gets ORDERS_NAME, ORDERS_GUID and ORDERS_DESC.
            dotype.NameColumn = tableName + "_NAME";
            dotype.IDColumn = tableName + "_GUID";
            dotype.DescColumn = tableName + "_DESC";    

            // Saving first supplies the SID that every column record below must reference.
            string newSid = SaveDataObjectType(dotype);


            dotService.CreateDataObjectTypeTable(tableName, dotype.DatabaseConnectionSid);

            //Create the required columns.
            string[] colNames = new string[]{tableName+"_GUID",
                                             tableName+"_ID",
                                             tableName+"_NAME",
                                             tableName+"_DESC",
                                             "CREATED_DATE",
                                             "CREATED_BY",
                                             "MODIFIED_DATE",
                                             "MODIFIED_BY",
                                             "DELETED_DATE",
                                             "DELETED_BY"};

            string[] colTypes = new string[] { "GUID",
                                               "INT",
                                               "TEXT",                                               
                                               "TEXT",
                                               "DATETIME",
                                               "GUID",
                                               "DATETIME",
                                               "GUID",
                                               "DATETIME",
                                               "GUID"};
            string[] colWidths = new string[] { "100",
                                                "100",
                                                "200",
                                                "200",
                                                "100",
                                                "100",
                                                "100",
                                                "100",
                                                "100",
                                                "100"};
            // Only the description column is non-mandatory.
            string[] mandatoryCol = new string[] { "Yes",
                                                   "Yes",
                                                   "Yes",
                                                   "No", 
                                                   "Yes",
                                                   "Yes",
                                                   "Yes",
                                                   "Yes",
                                                   "Yes",
                                                   "Yes"};
            // Only the name and description columns are shown on the form, so only they come back
            // from GetDataObjectTypeColumnsListSimple.
            string[] showOnForm = new string[] { "No",
                                                 "No",
                                                 "Yes",
                                                 "Yes",
                                                 "No",
                                                 "No",
                                                 "No",
                                                 "No",
                                                 "No",
                                                 "No"};
            string[] required = new string[] { "Yes",
                                                 "Yes",
                                                 "Yes",
                                                 "No",
                                                 "Yes",
                                                 "Yes",
                                                 "No",
                                                 "No",
                                                 "No",
                                                 "No"};

            DataObjectTypeColumnService dotColService = new DataObjectTypeColumnService(_userToken);
            // Each column's ordinal is its array index, giving 0 to 9, and its label is its raw
            // column name.
            for (int i = 0; i < colNames.Length; i++)
            {
                DataObjectTypeColumn newCol = new DataObjectTypeColumn(_userToken);
                newCol.DataObjectTypeSID = newSid;
                newCol.Name = colNames[i];
                newCol.Ordinal = i;
                newCol.ColumnLabel = colNames[i];
                newCol.ColumnType = colTypes[i];
                newCol.ColumnWidth = colWidths[i];
                newCol.MandatoryColumn = mandatoryCol[i];
                newCol.ShowOnForm = showOnForm[i];
                newCol.Required = required[i];
                dotColService.Insert(newCol);

            }

            // The constant "DONE" is returned rather than the new type's SID.
            return "DONE";
        }


        #endregion



        #region DataObject

        /// <summary>
        /// Lists every object of the type, each with only its current requests.
        /// </summary>
        public DataObject.List ListDataObjectsAndCurrentRequests(string data_obj_type_sid)
        {

            return ListDataObjectsAndRequests(data_obj_type_sid, null, true);
        }

        /// <summary>
        /// Lists one object, chosen by its id, with all its requests.
        /// </summary>
        public DataObject.List ListAllRequestsForDataObject(string data_obj_type_sid, string data_obj_id)
        {

            return ListDataObjectsAndRequests(data_obj_type_sid, data_obj_id, false);
        }

        /// <summary>
        /// A non-empty data_obj_id narrows the result to that one object; bCurrentOnly is passed to
        /// FillRequests to choose current or all requests.
        /// </summary>
        private DataObject.List ListDataObjectsAndRequests(string data_obj_type_sid, string data_obj_id, bool bCurrentOnly)
        {
            DataObjectService doService = new DataObjectService(_userToken);
            DataObjectList dObjs = null;
            DataObjectList newObjs;

            doService.List(data_obj_type_sid);

            if (!string.IsNullOrEmpty(data_obj_id)) //Just one.
            {
                dObjs = new DataObjectList();
                // The selected object is wrapped in a one-item list so both branches feed
                // FillRequests the same shape.
                Obvetro.Workflow.AppService.DataObject obj = doService.Select(data_obj_type_sid, data_obj_id);
                dObjs.Add(obj);
            }
            else //Get All
            {



                dObjs = doService.List(data_obj_type_sid);
            }

            newObjs = doService.FillRequests(dObjs, bCurrentOnly);


            List<Contracts.DataObject> objList = new List<Contracts.DataObject>(
                                    from dobj in newObjs
                                    select Contracts.DataObject.Converter.Import(dobj));

            Contracts.DataObject.List retList = new Contracts.DataObject.List();
            // The count comes from the list FillRequests returns, which is also what gets
            // converted.
            retList.TotalItemCnt = newObjs.Count;
            retList.Items = objList;
            return retList;


        }





        /// <summary>
        /// Finds the data object type a task works on and lists that type's objects.
        /// </summary>
        public DataObject.List ListDataObjectsFromTask(string task_sid)
        {

            string data_obj_type_sid = "";

            InstanceRecipientTask.InstanceRecipientTaskService taskService = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            InstanceRecipientTask task = taskService.Select(task_sid);

            TaskAttributeService taService = new TaskAttributeService(_userToken);

            // Attributes belong to the task's base task, not to the recipient task instance.
            TaskAttributeList attributeCol = taService.List(task.BaseTask.SID);
            // Looks for the attribute keyed exactly "DataObjectTypeSid". If none matches, Find
            // returns null and reading Value throws.
            data_obj_type_sid = attributeCol.Find(ta => ta.KeyID == "DataObjectTypeSid").Value;

            return ListDataObjects(data_obj_type_sid);



        }



        public DataObject.List ListDataObjects(string data_obj_type_sid)
        {
            Obvetro.Workflow.AppService.DataObjectList dataObjList = new DataObjectService(_userToken).List(data_obj_type_sid);


            List<Contracts.DataObject> convertedList = new List<Contracts.DataObject>(
                        from dobj in dataObjList
                        select Contracts.DataObject.Converter.Import(dobj));

            Contracts.DataObject.List retList = new Contracts.DataObject.List();
            retList.TotalItemCnt = dataObjList.Count;
            retList.Items = convertedList;

            return retList;

        }

        /// <summary>
        /// Two-element rows of SID then Name for each object of the type.
        /// </summary>
        public object[][] ListDataObjectsForSimpleSelect(string data_obj_type_sid)
        {

            DataObjectList doList = new DataObjectService(_userToken).List(data_obj_type_sid);

            return doList.Select(g => new object[] { g.SID, g.Name }).ToArray();
        }

        /// <summary>
        /// Returns the id it was given, after Delete returns.
        /// </summary>
        public string DeleteDataObject(string data_obj_type_sid, string data_object_id)
        {
            DataObjectService dobService = new DataObjectService(_userToken);

            dobService.Delete(data_obj_type_sid, data_object_id);

            return data_object_id;
        }



        /// <summary>
        /// Each row holds the SID in element 0 and the Name in element 1. An empty or null SID
        /// inserts a new object, and any other value updates an existing one.
        /// </summary>
        public String SaveDataObjects(string data_obj_type_sid, object[][] objectData)
        {
            DataObjectService dobService = new DataObjectService(_userToken);
            for (int i = 0; i < objectData.Length; i++)
            {
                Obvetro.Workflow.AppService.DataObject dobj = null;
                object[] newData = objectData[i];
                bool bIsNew = false;
                if (string.IsNullOrEmpty(newData[0] as string)) //Indicates this is a new row
                {

                    dobj = new Obvetro.Workflow.AppService.DataObject(_userToken);
                    bIsNew = true;
                }
                else
                {
                    // An existing object is not loaded first: a fresh object with only SID and
                    // Name set is passed to Update.
                    dobj = new Obvetro.Workflow.AppService.DataObject(_userToken) { SID = newData[0] as string };
                }
                dobj.Name = newData[1] as string; //Name





                if (bIsNew)
                {

                    dobService.Insert(data_obj_type_sid, dobj);
                }
                else
                {
                    dobService.Update(data_obj_type_sid, dobj); //Update Data Object
                }


            }

            // Returns the type SID it was given, not the saved objects' SIDs.
            return data_obj_type_sid;
        }





        #endregion

    }

}
