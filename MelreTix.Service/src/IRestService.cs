using Obvetro.Workflow.AppService;
using Obvetro.Workflow.AppService.Central;
using static Obvetro.Workflow.AppService.Report50;
using MelreTix.Service.Core;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Task = MelreTix.Service.Contracts.Task;

namespace MelreTix.Service
{
    using MelreTix.Service.Contracts;

    /// <summary>
    /// Every operation below is exposed over WCF Web HTTP, and this namespace forms part of the
    /// contract's identity. Changing it changes the contract that clients and bindings see.
    /// </summary>
    [ServiceContract(Namespace = "api.obvetro.com")]
    public interface IRestService
    {
        /// <summary>
        /// Enumerate help map
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
        [WebGet(UriTemplate = "central/{contactSid}/{customerId}/help/helpmap", BodyStyle = WebMessageBodyStyle.Bare)]
        List<HelpMap> HelpMap(string contactSid, string customerId);

        /// <summary>
        /// Enumerate help pages
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
        [WebGet(UriTemplate = "central/{contactSid}/{customerId}/help/{featureID}", BodyStyle = WebMessageBodyStyle.Bare)]
        List<Help> GetHelp(string contactSid, string customerId, string featureID);

        /*
         * BIZTIME
         */
        #region BizTime
        /// <summary>
        /// Returns a list of all the business times
        /// </summary>
        /// <returns>A BizTime.List object that contains a list of all the business times</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "biztimes", BodyStyle = WebMessageBodyStyle.Bare)]
        BizTime.List BizTimes_List();

        /// <summary>
        /// Returns the business time with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the business time</param>
        /// <returns>A BizTime object of the Business Time with the specified sid</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "biztimes/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        BizTime GetBizTime(string sid);

        /// <summary>
        /// Saves (creates/updates) the passed BizTime object
        /// </summary>
        /// <returns>A BizTime object of the business time that was saved</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "biztimes/save", BodyStyle = WebMessageBodyStyle.Bare)]
        BizTime SaveBizTime(BizTime h);
        #endregion

        
        /// <summary>
        /// Access here is granted by consumer credentials (ByConsumer), not by a signed-in user.
        /// The item is returned as a plain string through a GET with no parameters.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible=EndpointAccessible.ByConsumer)]
        [WebGet(UriTemplate = "consumer-cache/item/get")]
        string GetConsumerCacheItem();

		/*
         * CATEGORIES
         */
		#region Categories

		/// <summary>
		/// Returns a list of all categories
		/// </summary>
		/// <returns>A Category.List object that contains a list of categories</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "categories", BodyStyle = WebMessageBodyStyle.Bare)]
		Category.List Categories_List();

		/// <summary>
		/// Returns a list of categories for Form creation
		/// </summary>
		/// <returns>A Category.List object that contains a list of categories</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "categories/form", BodyStyle = WebMessageBodyStyle.Bare)]
		Category.List Categories_List_Form();

		/// <summary>
		/// Returns a list of categories for Process creation (taking into account process creation permissions)
		/// </summary>
		/// <returns>A Category.List object that contains a list of categories</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "categories/process/?mode={viewMode}", BodyStyle = WebMessageBodyStyle.Bare)]
		Category.List Categories_List_Process(string viewMode);

		/// <summary>
		/// This route uses a variable segment where Categories_List_Process uses the literal
		/// "process". UriTemplate matching prefers the literal, so "categories/process/..." never
		/// reaches this method. This route only matches when a category sid is supplied in that
		/// position.
		/// </summary>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "categories/{category_sid}/process", BodyStyle = WebMessageBodyStyle.Bare)]
		Category.List Category_List_Process(string category_sid);

		/// <summary>
		/// Returns a list of report categories 
		/// </summary>
		/// <returns>A Category.List object that contains a list of categories</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "categories/report/?report_type={report_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		Category.List Categories_List_Report(string report_type);

		/// <summary>
		///	Enumerates Categories by object type (forms, procs, reports) 
		/// </summary>
		/// <param name="object_type">f=form,p=process,r=report</param>
		/// <param name="publish_status">0=all,1=published:saved,2=unpublished:saved,3=unpublished:complex,4=published:complex</param>
		/// <returns>A Category.List object that contains a list of categories</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "categories/admin/{object_type}/?publish_status={publish_status}", BodyStyle = WebMessageBodyStyle.Bare)]
        Category.List AdminCategoriesByObject(string object_type, string publish_status);

        /// <summary>
        /// Enumerate category tree
        /// </summary>
        /// <param name="permission_type">independent secondary permission key</param>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "categories/tree/{object_type}/?permission_type={permission_type}&publish_status={publish_status}&sub_type={sub_type}&mode={view_mode}&node={category_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        List<TreeNode> CategoryTreeList(string object_type, string publish_status, string permission_type, string view_mode, string sub_type, string category_sid);

        /// <summary>
        /// Returns the category object with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the category</param>
        /// <returns>A Category object of the Category with the specified sid</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "categories/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Category GetCategory(string sid);

        /// <summary>
        /// Returns the category name object with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the category</param>
        /// <returns>A string of the name of the category</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "categories/{sid}/name", BodyStyle = WebMessageBodyStyle.Bare)]
        string GetCategoryName(string sid);

        /// <summary>
        /// Deletes the category object with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the category</param>
        /// <returns>An integer of the number of categories affected/deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "categories/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteCategory(string sid);

        /// <summary>
        /// Saves (creates/updates) the passed Category object
        /// </summary>
        /// <returns>A Category object of the category that was saved</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "categories/save", BodyStyle = WebMessageBodyStyle.Bare)]
        Category SaveCategory(Category c);

        #endregion

        /*
         * COMMENTS
         */
        #region Comments

        /// <summary>
        /// Returns a list of comments.
        /// </summary>
        /// <param name="instance_sid">request instance</param>
        /// <returns>Comment.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "comments/byinstancesid/{instance_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Comment.List GetComments(string instance_sid);

        /// <summary>
        /// Gets a comment.List object for a specific task with paging and sorting.
        /// </summary>
        /// <param name="instance_sid">request instance</param>
        /// <returns>Comment.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "comments/instance/{instance_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Comment.List CommentsList(string instance_sid);

        /// <summary>
        /// List all sharable comment threads associated with a request.
        /// </summary>
        /// <param name="instance_sid">request instance</param>
        /// <returns>Comment.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "allcomments/instance/{instance_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Comment.List AllCommentsList(string instance_sid);

        /// <summary>
        /// Delete a comment from the database
        /// </summary>
        /// <param name="comment_sid">comment sid</param>
        /// <param name="instance_sid">task sid</param>
        /// <returns>comment.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "comments/delete/{comment_sid}/{instance_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Comment.List DeleteComment(string comment_sid, string instance_sid);

        /// <summary>
        /// Get the AllowPrivateComments global setting
        /// </summary>
        /// <returns>bool</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "comments/allowprivatecomments", BodyStyle = WebMessageBodyStyle.Bare)]
        bool AllowPrivateComments();
        


        /// <summary>
        /// Inserts a new comment 
        /// </summary>
        /// <param name="instance_sid">request instance</param>
        /// <param name="subj">subject</param>
        /// <param name="message">msg</param>
        /// <param name="thread_sid">threadothread sid (usually 0)</param>
        /// <returns>Comment.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "comments/add/{instance_sid}/?subj={subj}&message={message}&response={response_sid}&thread={thread_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Comment.List AddComment(string instance_sid, string subj, string message, string response_sid, string thread_sid);

        /// <summary>
        /// Posts a massive array of data to the API method. Utilized for upload of comments and attachments
        /// </summary>
        /// <param name="commentData">comment data</param>
        /// <returns>Comment.List</returns>
        [OperationContract]
        [DynamicContentType]
		[WebInvoke(UriTemplate = "comments/post", Method = "POST")]
		Comment.List PostComment(object[][] commentData);

        /// <summary>
        /// Updates a comment.
        /// </summary>
        /// <param name="commentData">comment parameters</param>
        /// <returns>1 - success. 0 - failure</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "comments/update/post", Method = "POST")]
        int UpdateComment(object[][] commentData);
        #endregion
        /*
         * CONTACTS
         */
        #region Contacts

        /// <summary>
        /// Gets a contact object based on the contact's sid.
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
        /// <returns>contact object</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "contacts/detail/{contact_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Contact GetContact(string contact_sid);

        /// <summary>
        /// GetContactAttributes
        /// </summary>
        /// <param name="contact_sid">SID of contact to get details of</param>
        /// <returns>object[][] of attribute label-value pairs</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "contacts/{contact_sid}/attributes", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetContactAttributes(string contact_sid);

        /// <summary>
        /// Returns a list of contacts that contact_sid is delegated to.
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
        /// <returns>List object of contacts</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "contact/{contact_sid}/delegations", BodyStyle = WebMessageBodyStyle.Bare)]
        Contact.List ListDelegationsByUser(string contact_sid);

        /// <summary>
        /// Gets a contact object of current user.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "contacts/current", BodyStyle = WebMessageBodyStyle.Bare)]
        Contact GetCurrentContact();

        /// <summary>
        /// Gets a contact object based on the contact's user ID.
        /// </summary>
        /// <param name="user_id">user id</param>
        /// <returns>contact object</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "contacts/byuserid/{user_id}", BodyStyle = WebMessageBodyStyle.Bare)]
        Contact GetContactByUserId(string user_id);

		
		/// <summary>
		/// Finds contacts with certain search parameters.
		/// </summary>
		/// <param name="search">search parameters</param>
		/// <returns>contact object list</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "contacts/search/?name={search}", BodyStyle = WebMessageBodyStyle.Bare)]
		Contact.List ContactSearch(string search);
		
		/// <summary>
		/// Finds contacts with certain search parameters with more robust textbox search.
		/// </summary>
		/// <param name="page">start</param>
		/// <param name="count">count</param>
		/// <param name="sort">sort</param>
		/// <param name="dir">direction</param>
		/// <param name="filter">filter</param>
		/// <param name="total">total</param>
		/// <returns>contact data item container</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "contacts/search/quick/name/?start={page}&count={count}&sort={sort}&dir={dir}&total={total}&filter={filter}", BodyStyle = WebMessageBodyStyle.Bare)]
		DataItemsContainer QuickContactNameSearch(string page, string count, string sort, string dir, string filter, string total);

		/// <summary>
		/// Gets a list of contacts from a question.
		/// Same as quick contact name search but inputs question sid.
		/// </summary>
		/// <param name="page">page</param>
		/// <param name="count">count</param>
		/// <param name="sort">sort</param>
		/// <param name="dir">dir</param>
		/// <param name="filter">filter</param>
		/// <param name="total">total</param>
		/// <param name="question_sid">question sid instance</param>
		/// <returns>DataITemsContainer</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "contacts/searchfromquestion/quick/name/?start={page}&count={count}&sort={sort}&dir={dir}&total={total}&filter={filter}&question_sid={question_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		DataItemsContainer QuickContactNameSearchFromQuestion(string question_sid, string page, string count, string sort, string dir, string filter, string total);

        /// <summary>
        /// Finds contacts with certain search parameters (see AdvancedContactSearch for more details
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">sort</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filters</param>
        /// <returns>contact object list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "contacts/contactdetailsearch/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Contact.List ContactDetailSearch(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Updates a contact data object.
        /// </summary>
        /// <param name="c">contact data object</param>
        /// <returns>1 for success. 0 for failure</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "contacts/update", Method = "POST")]
        bool UpdateContact(Contact c);


        /// <summary>
        /// Replaces a contact.
        /// </summary>
        /// <param name="replaceFormDetail">replacement details</param>
        /// <returns>1 for success. 0 for failure</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "contacts/replace", Method = "POST")]
        bool ReplaceContact(object[][] replaceFormDetail);

        /// <summary>
        /// Creates a contact object.
        /// </summary>
        /// <param name="c">contact object</param>
        /// <returns>contact sid</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "contacts/save", Method = "POST")]
        string CreateContact(Contact c);
        #endregion

        /*
         * DATABASE CONNECTIONS
         */
        #region Database Connections

        /// <summary>
        /// Returns a list of database connections
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">item count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">sort direction</param>
        /// <param name="filters">filters</param>
        /// <returns>list of connections</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dbconns/list/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        DatabaseConnection.List ListDBConnsForAdmin(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Returns a list of database connections
        /// </summary>
        /// <returns>list of connections</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dbconns/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        DatabaseConnection.List ListDBConnsForUsers();

        /// <summary>
        /// Returns a list of database connections for an org node
        /// </summary>
        /// <returns>list of connections</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dbconns/list/node", BodyStyle = WebMessageBodyStyle.Bare)]
        DatabaseConnection.List ListDBConnsForNode();

        /// <summary>
        /// saves database connections
        /// </summary>
        /// <param name="dbconn">Database Connection</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dbconns/save")]
        string SaveDatabaseConnection(DatabaseConnection dbconn);

        /// <summary>
        /// deletes a database connection
        /// </summary>
        /// <param name="sid">sid for dbconn to delete</param>
        /// <returns>int for number of rows affect (1 or 0)</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dbconns/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteDatabaseConnection(string sid);
        /// <summary>
        /// gets a database connection
        /// </summary>
        /// <param name="sid">sid for dbconn to retrieve</param>
        /// <returns>the requested dbconn</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dbconns/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        DatabaseConnection GetDatabaseConnection(string sid);

        /// <summary>
        /// deletes multiple database connections
        /// </summary>
        /// <param name="connSids">a list of dbconn SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dbconns/delete")]
        int DeleteDatabaseConnections(string[] connSids);
        #endregion

        /*
         * DATA OBJECT LINKS
         */
        #region Data Object Links

        /// <summary>
        /// Returns a list of data object links
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">item count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">sort direction</param>
        /// <param name="filters">filters</param>
        /// <returns>list of data object links</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dolinks/list/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObjectLink.List ListDOLinksForAdmin(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// saves data object link
        /// </summary>
        /// <param name="doLink">data object link</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dolinks/save")]
        string SaveDataObjectLink(DataObjectLink doLink);

        /// <summary>
        /// deletes a data object link
        /// </summary>
        /// <param name="sid">sid for doLink to delete</param>
        /// <returns>int for number of rows affect (1 or 0)</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dolinks/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteDataObjectLink(string sid);
        /// <summary>
        /// gets a data object link
        /// </summary>
        /// <param name="sid">sid for doLink to retrieve</param>
        /// <returns>the requested doLink</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dolinks/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObjectLink GetDataObjectLink(string sid);
        #endregion

        /*
         * DATA OBJECTS
         */
        #region Data Objects

        /// <summary>
        /// Returns a list of data object types
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">item count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">sort direction</param>
        /// <param name="filters">filters</param>
        /// <returns>list of data object types</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/list/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObjectType.List ListDOTypesForAdmin(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Returns a list of Data Object Types
        /// </summary>
        /// <returns>list of DataObjectTypes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListDOTypesForSimpleSelect();

        /// <summary>
        /// deletes a data object type
        /// </summary>
        /// <param name="sid">sid for doType to delete</param>
        /// <returns>int for number of rows affect (1 or 0)</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteDataObjectType(string sid);

        /// <summary>
        /// gets a data object type
        /// </summary>
        /// <param name="sid">sid for doType to retrieve</param>
        /// <returns>the requested doType</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObjectType GetDataObjectType(string sid);

        /// <summary>
        /// Returns a list of Data Object Type Columns
        /// </summary>
        /// <param name="dataobjtype_sid">dataobjtype_sid</param>
        /// <returns>list of DataObjectTypeColumns</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/{dataobjtype_sid}/columns", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetDataObjectTypeColumnsList(string dataobjtype_sid);

        /// <summary>
        /// Returns a list of Data Object Type Columns
        /// </summary>
        /// <param name="dataobjtype_sid">dataobjtype_sid</param>
        /// <returns>list of DataObjectTypeColumns</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/{dataobjtype_sid}/simpleeditablecolumns", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetDataObjectTypeColumnsListSimple(string dataobjtype_sid);

        /// <summary>
        /// Saves data object type columns
        /// </summary>
        /// <param name="dataobjtype_sid">dataobjtype_sid</param>
        /// <param name="columnData">columnData</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dotypes/{dataobjtype_sid}/columns/save")]
        string SaveDataObjectTypeColumns(string dataobjtype_sid, object[][] columnData);

        /// <summary>
        /// Deletes a data object type column
        /// </summary>
        /// <param name="column_sid">sid of column to delete</param>
        /// <returns>int for number of rows affect (1 or 0)</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/columns/{column_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        string DeleteDataObjectTypeColumn(string column_sid);

        /// <summary>
        /// updates data object table structure to match datatype structure
        /// </summary>
        /// <param name="dataobjtype_sid">dataobjtype_sid</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/{dataobjtype_sid}/updatetable", BodyStyle = WebMessageBodyStyle.Bare)]
        string UpdateDataObjectTable(string dataobjtype_sid);

        /// <summary>
        /// saves data object types
        /// </summary>
        /// <param name="dotype">Data Object Type</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dotypes/createtable")]
        string SaveAndCreateDataObjectTable(DataObjectType dotype);

        /// <summary>
        /// Returns a list of data objects
        /// </summary>
        /// <param name="data_obj_type_sid">sid of data object type</param>
        /// <returns>list of data objects</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/list", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObject.List ListDataObjects(string data_obj_type_sid);

        /// <summary>
        /// This lists the data objects reached from a task sid rather than from a data object type
        /// sid. The extra "task" literal keeps this route from being read as
        /// "dataobjects/{data_obj_type_sid}/list".
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/task/{task_sid}/list", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObject.List ListDataObjectsFromTask(string task_sid);

        /// <summary>
        /// Returns a list of data objects with a link to their currently associated request
        /// If there is no link, it creates one. 
        /// </summary>
        /// <param name="data_obj_type_sid">sid of data object type</param>
        /// <returns>list of DOs</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/requestlist/current", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObject.List ListDataObjectsAndCurrentRequests(string data_obj_type_sid);

        /// <summary>
        /// Returns a list of data objects with a link to their currently associated request
        /// If ther is no link, it creates one.
        /// </summary>
        /// <param name="data_obj_type_sid">sid of data object type</param>
        /// <param name="data_obj_id">data object id</param>
        /// <returns>list of DOs</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/requestlist/{data_obj_id}/all", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObject.List ListAllRequestsForDataObject(string data_obj_type_sid, string data_obj_id);
        /// <summary>
        /// Returns a list of Data Objects
        /// </summary>
        /// <param name="data_obj_type_sid">dataobjtype_sid</param>
        /// <returns>list of Data Objects</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListDataObjectsForSimpleSelect(string data_obj_type_sid);

        /// <summary>
        /// Saves data
        /// </summary>
        /// <param name="data_obj_type_sid">data_obj_type_sid</param>
        /// <param name="objectData">objectData</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dataobjects/{data_obj_type_sid}/save")]
        string SaveDataObjects(string data_obj_type_sid, object[][] objectData);

        /// <summary>
        /// deletes a data object
        /// </summary>
        /// <param name="data_obj_type_sid">sid for data obj type</param>
        /// <param name="data_object_id">data object id</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/{data_object_id}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        string DeleteDataObject(string data_obj_type_sid, string data_object_id);

        /// <summary>
        /// Returns a list of data objects attributes
        /// </summary>
        /// <param name="data_obj_type_sid">sid of data object type</param>
        /// <param name="data_object_id">data_object_id</param>
        /// <returns>list of attributes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dataobjects/{data_obj_type_sid}/{data_object_id}/attributes", BodyStyle = WebMessageBodyStyle.Bare)]
        DataObjectAttributeValue.List GetDataObjectAttributeValues(string data_obj_type_sid, string data_object_id);

        /// <summary>
        /// Saves data
        /// </summary>
        /// <param name="data_obj_type_sid">data_obj_type_sid</param>
        /// <param name="data_object_id">data_object_id</param>
        /// <param name="objectData">objectData</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "dataobjects/{data_obj_type_sid}/{data_object_id}/attributes/save")]
        string SaveDataObjectAttributes(string data_obj_type_sid, string data_object_id, object[][] objectData);

        /// <summary>
        /// Returns a list of Data Object Column Types
        /// </summary>
        /// <returns>list of DataObjectColumnTypes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "dotypes/coltypes/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListDOColTypesForSimpleSelect();
        #endregion

        /*
         * EMAIL MONITOR
         */
        /// <summary>
        /// Returns a list of email monitors
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">item count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">sort direction</param>
        /// <param name="filters">filters</param>
        /// <returns>list of email monitors</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "emailmons/list/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        EmailMonitor.List ListEmailMonitors(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// saves email monitors
        /// </summary>
        /// <param name="dbconn">Email Monitor</param>
        /// <returns>string</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "emailmons/save")]
        string SaveEmailMonitor(EmailMonitor dbconn);

        /// <summary>
        /// deletes an email monitor
        /// </summary>
        /// <param name="sid">sid for emailMonitor to delete</param>
        /// <returns>int for number of rows affect (1 or 0)</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "emailmons/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteEmailMonitor(string sid);

        /// <summary>
        /// Gets a email monitor
        /// </summary>
        /// <param name="sid">sid for email monitor to retrieve</param>
        /// <returns>the requested email monitor</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "emailmons/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        EmailMonitor GetEmailMonitor(string sid);

        /// <summary>
        /// Processes the emails of an email monitor
        /// </summary>
        /// <param name="sid">monitor sid to process</param>
        /// <returns>result of process</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "emailmons/{sid}/processemails", BodyStyle = WebMessageBodyStyle.Bare)]
        int ProcessEmails(string sid);

        /// <summary>
        /// deletes multiple email monitors
        /// </summary>
        /// <param name="monitorSids">a list of email monitor SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "emailmons/delete")]
        int DeleteEmailMonitors(string[] monitorSids);

        /*
         * FILES
         */
        #region Files
		/// <summary>
		/// Upload a file attachment
		/// 
		/// Rough Example
        /// var filesData = [['element', 'request_file'], ['owner_sid', '0'], ['owner_type', 'form_task'], ['file', this.files[0]], ['filename', this.files[0].name]];
		/// </summary>
        /// <param name="fileInfo">file data: element, owner sid, owner type ("form_task", "content", "process"), file body and file name</param>
		/// <returns>success</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(AccessLevels = new[] { EndpointContext.DefaultUser }, Accessible = EndpointAccessible.ByUserUnsigned)]
        [WebInvoke(UriTemplate = "files/upload", Method = "POST")]
        string UploadFile(object[][] fileInfo);

        /// <summary>
        /// Get the file encryption key
        /// </summary>
        /// <returns>encryption key</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "files/key", BodyStyle = WebMessageBodyStyle.Bare)]
        string GetFileKey();

        /// <summary>
        /// Verify a file
        /// </summary>
        /// <param name="key">encose file key</param>
        /// <param name="location">where the server should move the file to</param>
        /// <param name="owner_type">owner type</param>
        /// <param name="owner_sid">owner sid</param>
        /// <returns>True for success and false for failure</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "files/verify/?file_key={key}&moveto={location}&owner_type={owner_type}&owner_sid={owner_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        string[][] VerifyFile(string key, string location, string owner_type, string owner_sid);
        
        /// <summary>
        ///Get a file as stream
        /// </summary>
        /// <param name="owner_sid"></param>
        /// <param name="owner_type"></param>
        /// <param name="object_sid"></param>
        /// <param name="object_type"></param>
        /// <param name="file_id"></param>
        /// <returns>Stream</returns>
        [OperationContract]
        [EndpointAccess(AccessLevels = new[] { EndpointContext.GuestUser, EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "files/stream/?owner_sid={owner_sid}&owner_type={owner_type}&object_sid={object_sid}&object_type={object_type}&file_id={file_id}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFile(string owner_sid, string owner_type, string object_sid, string object_type, string file_id);
		
		/// <summary>
        /// for embedded files on an instance, bypass security for image tags etc.
        /// </summary>
        /// <param name="owner_sid"></param>
        /// <param name="owner_type"></param>
        /// <param name="object_sid"></param>
        /// <param name="object_type"></param>
        /// <param name="file_id"></param>
		/// <param name="di">Instance DI</param>
        /// <returns>Stream</returns>
        [OperationContract]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
		[WebGet(UriTemplate = "files/stream-open/?owner_sid={owner_sid}&owner_type={owner_type}&object_sid={object_sid}&object_type={object_type}&file_id={file_id}&di={di}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetInstanceAttachment_NoSecurity(string owner_sid, string owner_type, string object_sid, string object_type, string file_id, string di);
        
        /// <summary>
        /// get a list of validated attached files that belong to the specific instance.
        /// </summary>
        /// <param name="instance_sid"></param>
        /// <returns>List</returns>
        [OperationContract]
        [EndpointAccess(AccessLevels = new[] { EndpointContext.GuestUser })]
        [DynamicContentType]
        [WebGet(UriTemplate = "files/instance/{instance_sid}/list", BodyStyle = WebMessageBodyStyle.Bare)]
        List<AtachmentInfo> GetInstanceFilesInfo(string instance_sid);

        /// <summary>
        /// get the file created from an external link
        /// openURL.aspx?action=file&amp;ownertype=request&amp;ownersid={requestsid}&amp;filesid={filesid}
        /// </summary>
        /// <param name="owner_sid"></param>
        /// <param name="object_sid"></param>
        /// <returns></returns>
        [OperationContract]
        [EndpointAccess(new[] { EndpointContext.GuestUser }, Accessible = EndpointAccessible.ByUserUnsigned, AuthorizeFailMessage = "You do not have access to this file.")]
        [WebGet(UriTemplate = "files/streamexternal/?owner_sid={owner_sid}&object_sid={object_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFileFromExternalLink(string owner_sid, string object_sid);

        #endregion
        /*
         * FORMS
         */
        #region Forms
        /// <summary>
        /// Returns a list of forms.
        /// </summary>
        /// <returns>Form list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms", BodyStyle = WebMessageBodyStyle.Bare)]
        Form.List GetForms();
        
        /// <summary>
        /// Gets a list of forms by category.
        /// </summary>
        /// <param name="category_sid">category sid</param>
		/// <returns>Forms list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{category_sid}/bycategory", BodyStyle = WebMessageBodyStyle.Bare)]
        Form.List GetFormsByCategory(string category_sid);

        /// <summary>
        /// Gets a list of forms by category that you can administer
        /// </summary>
        /// <param name="category_sid">category sid</param>
		/// <returns>Forms list</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "forms/adminbycategory/{category_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
	    Form.List AdministerFormsByCategory(string category_sid);


        /// <summary>
        /// Saves a form
        /// </summary>
        /// <param name="f">Form data object</param>
		/// <returns>Form</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "form/save", BodyStyle = WebMessageBodyStyle.Bare)]
        Form SaveForm(Form f);

        /// <summary>
        /// Saves a form's details
        /// </summary>
        /// <param name="formDetail">details</param>
		/// <returns>Forms Details</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "forms/detail/save")]
        object[][] SaveFormDetail(object[][] formDetail);

        /// <summary>
        /// Gets the blocks used to render on a form
        /// </summary>
        /// <param name="form_sid">form sid</param>
		/// <param name="page_number">page number</param>
		/// <param name="unformatted">unformatted</param>
		/// <returns>Form Page Layout</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{form_sid}/pages/{page_number}/layout/?unformatted={unformatted}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetFormPageLayout(string form_sid, string page_number, string unformatted);

		/// <summary>
		/// Gets a list of pages from a certain form
		/// </summary>
		/// <param name="form_sid">form sid</param>
		/// <returns>Form Page Numbers</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "forms/{form_sid}/pagenumbers", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetFormPageNumbers(string form_sid);

		/// <summary>
		/// Resets the layout back to the system layout
		/// </summary>
		/// <param name="form_sid">form sid</param>
		/// <param name="page_number">page number</param>
		/// <returns>Form Page Layout</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "forms/{form_sid}/pages/{page_number}/layout/restore", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] RestoreDefaultLayout(string form_sid, string page_number);

        /// <summary>
        /// Saves a page layout
        /// </summary>
        /// <param name="form_sid">form sid</param>
        /// <param name="page_number">page number</param>
        /// <param name="layoutData">layout data</param>
		/// <param name="importQuestions"></param>
		/// <returns>Form Page Layout data</returns>

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "forms/{form_sid}/pages/{page_number}/layout/save?import_questions={importQuestions}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream SaveFormPageLayout(string form_sid, string page_number, Stream layoutData, string importQuestions);

        /// <summary>
        /// gets a form based off of the sid
        /// </summary>
        /// <param name="form_sid">form sid</param>
		/// <returns>Form</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "form/{form_sid}/select", BodyStyle = WebMessageBodyStyle.Bare)]
        Form GetForm(string form_sid);

        /// <summary>
        /// Gets a forms name based off of the sid
        /// </summary>
        /// <param name="form_sid">form sid</param>
		/// <returns>form name</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{form_sid}/name", BodyStyle = WebMessageBodyStyle.Bare)]
        string GetFormName(string form_sid);


        /// <summary>
        /// Gets a form detail.
        /// </summary>
        /// <param name="sid">sid of form</param>
		/// <returns>Form Details</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{sid}/detail", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetFormDetail(string sid);

        /// <summary>
        /// Gets the task questions in the form
        /// </summary>
        /// <param name="sid">sid of form</param>
        /// <returns>object[][]</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{sid}/formtaskquestions", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListFormTaskQuestions(string sid);

        /// <summary>
        /// Updates the form object
        /// </summary>
        /// <param name="f">Form Data Object</param>
		/// <returns>Form</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "form/update")]
        Form UpdateForm(Form f);

        /// <summary>
        /// Copies a form
        /// </summary>
        /// <param name="form_sid">form sid</param>
        /// <returns>Form Sid</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{form_sid}/copy")]
        string CopyForm(string form_sid);

        /// <summary>
        /// see if any tasks are created with this form
        /// </summary>
        /// <param name="form_sid">the SID of the form to check</param>
        /// <returns>the number of tasks that have this form assigned</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "form/{form_sid}/formtaskcount")]
        int GetFormTaskCount(string form_sid);

        /// <summary>
        /// This returns a structured page object, while GetFormPageHtml below returns the same page
        /// as a raw stream. Both take the page number as a string path segment.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/page/{form_sid}/{page_number}", BodyStyle = WebMessageBodyStyle.Bare)]
        FormPage GetFormPage(string form_sid, string page_number);

        /// <summary>
        /// The return type is Stream and there is no DynamicContentType attribute, so WCF does not
        /// serialize the result. The implementation must write the bytes and set the content type
        /// itself.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "forms/pagehtml/{form_sid}/{page_number}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFormPageHtml(string form_sid, string page_number);

        /// <summary>
        /// Deletes a form.
        /// </summary>
        /// <param name="form_sid">form sid</param>
		/// <returns>int</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "form/{form_sid}/delete")]
        int DeleteForm(string form_sid);

        #endregion
        /*
         * GROUPS
         */
        #region Groups

        /// <summary>
        /// Returns the list of groups that a contact belongs to
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
        /// <returns>Group List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/select/{contact_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Group.List ListGroupsByMember(string contact_sid);

        /// <summary>
        /// Lists member profiles from a group.
        /// </summary>
        /// <param name="sid">group sid</param>
		/// <returns>Group Member List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/listmembers/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        GroupMember.List ListMembers(string sid);

        /// <summary>
        /// Lists member profiles from a group with paging.
        /// </summary>
        /// <param name="sid">group sid</param>
        /// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filter text</param>
		/// <returns>Group Member List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/listbypage/{sid}/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        GroupMember.List ListMembersWithPaging(string sid, string page, string count, string sort, string dir, string filters);

        /// <summary>
		/// Lists all groups for admin.
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filter text</param>
		/// <returns>Group List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/list/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Group.List ListGroupsForAdmin(string page, string count, string sort, string dir, string filters);

        /// <summary>
		/// Lists all groups for a simple select.
		/// </summary>
        /// <returns>Group List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListGroupsForSimpleSelect();

        /// <summary>
        /// Lists groups that are not the dynamic approval types for the simple select lists in task admin
        /// </summary>
        /// <returns>Group List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/nondynamic/list/simple", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListNonDynamicGroupsForSimpleSelect();

        /// <summary>
        /// Save a group.
        /// </summary>
        /// <param name="g">group data object</param>
		/// <returns>Group</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "groups/save")]
        string SaveGroup(Group g);

        /// <summary>
        /// delete a group.
        /// </summary>
        /// <param name="sid">sid of group to delete</param>
		/// <returns>bool</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        bool DeleteGroup(string sid);

        /// <summary>
        /// add a list of group members to a group.
        /// </summary>
        /// <param name="task_sid">task_sid of recept task associated to a dynamically created group</param>
        /// <param name="members">list of members to add</param>
        /// <returns>GroupMember.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "groups/members/{task_sid}/add")]
        GroupMember.List AddGroupMembers(string task_sid, IEnumerable<GroupMember> members);

        /// <summary>
        /// remove a list of group members to a group.
        /// </summary>
        /// <param name="task_sid">task_sid of recept task associated to a dynamically created group</param>
        /// <param name="members">list of members to add</param>
        /// <returns>GroupMember.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "groups/members/{task_sid}/remove")]
        GroupMember.List RemoveGroupMembers(string task_sid, IEnumerable<GroupMember> members);

        /// <summary>
        /// get a group.
        /// </summary>
        /// <param name="sid">sid of group to get</param>
		/// <returns>Group</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "groups/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Group GetGroup(string sid);

        /// <summary>
        /// Gets the process associations to a group.
        /// </summary>
		/// <param name="sid">sid of group to get</param>
		/// <returns>Object[][] of Process Associations</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "groups/listprocessassociation/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
	    object[][] ListProcessAssociation(string sid);

        /// <summary>
        ///  List the role associations to a group.
        /// </summary>
		/// <param name="sid">sid of group to get</param>
		/// <returns>Object[][] of Role Associations</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "groups/listroleassociation/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
	    object[][] ListRoleAssociation(string sid);
        #endregion

      
        /*
         * HOLIDAYS
         */
        #region Holidays

        /// <summary>
        /// Returns a list of Holidays
        /// </summary>
        /// <param name="start">start</param>
		/// <param name="limit">limit</param>
		/// <returns>A DataItemContainer of Holidays</returns>
		[OperationContract]
        [DynamicContentType]
		[WebGet(UriTemplate = "holidays/?start={start}&limit={limit}", BodyStyle = WebMessageBodyStyle.Bare)]
		Obvetro.Workflow.AppService.DataItemsContainer Holidays_List(string start, string limit);

        /// <summary>
        /// Returns the Holiday object with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the Holiday</param>
		/// <returns>An object array</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "holidays/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetHoliday(string sid);

        /// <summary>
        /// Deletes the Holiday object with the specified sid
        /// </summary>
        /// <param name="sid">The sid of the Holiday</param>
		/// <returns>An int to check if delete succeeded</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "holidays/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteHoliday(string sid);

        /// <summary>
        /// Saves (creates/updates) the passed Holiday object
        /// </summary>
		/// <param name="h">holiday</param>
		/// <returns>An object array</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "holidays/save", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] SaveHoliday(Holiday h);

        /// <summary>
        /// Deletes multiple holidays with the specified sid
        /// </summary>
        /// <param name="holidaySids">a list of holiday SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "holidays/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteHolidays(string[] holidaySids);

        #endregion

        /*
         * REQUEST
         */

        #region Request

        /// <summary>
        /// Lists requests in the system with permission filtering.
        /// NOTE: This method is now deprecated
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">dir</param>
        /// <param name="filters">filters</param>
        /// <returns>instance list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "requests/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance.List AllInstances(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// my requests
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">dir</param>
        /// <param name="filters">filters</param>
        /// <returns>instance list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "requests/myrequests/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance.List UserInstances(string page, string count, string sort, string dir, string filters);
		
        /// <summary>
        /// my completed requests
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">dir</param>
        /// <param name="filters">filters</param>
        /// <returns>instance list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "requests/myrequests/completed/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance.List UserInstancesCompleted(string page, string count, string sort, string dir, string filters);

        /// <summary>
        ///  List of users in progress TASKS.  (Previously, this was “my in progress requests,” 
        ///  but was changed in V8 to reflect that it’s only showing TASKS, not  including Terminal approvals, Forms, or Emailers.   
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">dir</param>
        /// <param name="filters">filters</param>
        /// <returns>instance list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "myinprogressrequests/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare) ]
        Instance.List UserInstancesInProgress(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Lists pending requests.
        /// </summary>
        /// <param name="instance_sid">instance sid</param>
        /// <returns>instance list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{instance_sid}/pending", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance.List PendingRequests(string instance_sid);

        /// <summary>
        /// Cancels a pending request
        /// </summary>
        /// <param name="request_sid">instance sid</param>
        /// <returns>true if successful, false if not</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/cancel", BodyStyle = WebMessageBodyStyle.Bare)]
        bool CancelRequest(string request_sid);

        /// <summary>
        /// gets a list of instances based on process filters
        /// </summary>
        /// <param name="page">page</param>
        /// <param name="count">count</param>
        /// <param name="sort">sort</param>
        /// <param name="dir">dir</param>
        /// <param name="permissiontype">permissiontype</param>
        /// <param name="filters">filters</param>
		/// <returns>Instance List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "instancesbypermission/{page}/{count}/{sort}/{dir}/{permissiontype}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance.List InstancesByPermission(string page, string count, string sort, string dir, string permissiontype, string filters);
       

        /// <summary>
        /// Get request status data, as contained in "deep dive" or odr grids
        /// </summary>
		/// <param name="status">status</param>
		/// <param name="page">page</param>
		/// <param name="count">count</param>
		/// <param name="sort">sort</param>
		/// <param name="dir">dir</param>
		/// <param name="filters">filters</param>
		/// <param name="total">total</param>
		/// <returns>Data Items Container</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "requests/array/{status}/?start={page}&count={count}&sort={sort}&dir={dir}&total={total}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
	    DataItemsContainer GetRequestsArray(string status, string page, string count, string sort, string dir, string filters, string total);

        /// <summary>
        /// Get request status data, as contained in "deep dive" or odr grids
        /// </summary>
		/// <param name="data_obj_type_sid">data_obj_type_sid</param>
		/// <param name="data_obj_id">data_obj_id</param>
		/// <param name="status">status</param>
		/// <param name="page">page</param>
		/// <param name="count">count</param>
		/// <param name="sort">sort</param>
		/// <param name="dir">dir</param>
		/// <param name="filters">filters</param>
		/// <param name="total">total</param>
		/// <returns>Data Items Container</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "/requests/dataobject/array/{data_obj_type_sid}/{data_obj_id}/{status}/?start={page}&count={count}&sort={sort}&dir={dir}&total={total}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
	    DataItemsContainer GetDataObjectsRequestsArray(string data_obj_type_sid, string data_obj_id, string status, string page, string count, string sort, string dir, string filters, string total);


        /// <summary>
        /// Starts a request.
        /// </summary>
        /// <param name="process_sid">instance sid</param>
        /// <param name="client_sid">client sid</param>
        /// <param name="request_name">request name</param>
		/// <returns>Instance</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/start/{process_sid}/?request_name={request_name}&client={client_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance StartRequest(string process_sid, string client_sid, string request_name);

        /// <summary>
        /// Starts multiple requests.
        /// </summary>
		/// <param name="startRequestData">start request data</param>
		/// <returns>Instance List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "request/multistart", BodyStyle = WebMessageBodyStyle.Bare)]
		Instance.List StartMultipleRequestsViaPost(IEnumerable<object[]> startRequestData);

        /// <summary>
        /// Request creation method that accepts arbitrary size post bodies for form solutions (or other solutions that use web events to collect data that generate exceeding long URLs)
        /// </summary>
		/// <param name="startRequestData">start request data</param>
		/// <returns>Instance</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "request/start", BodyStyle = WebMessageBodyStyle.Bare)]
		Instance StartRequestViaPost(IEnumerable<object[]> startRequestData);

        /// <summary>
        /// Starts a request with a file specified.
        /// </summary>
        /// <param name="process_sid">instance sid</param>
        /// <param name="client_sid">client sid</param>
        /// <param name="request_name">request name</param>
        /// <param name="file_key">file key</param>
        /// <param name="form_task_sid">form task sid</param>
        /// <param name="question_id">form question id</param>
		/// <returns>Instance</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/startwithfile/{process_sid}/?request_name={request_name}&client={client_sid}&file_key={file_key}&form_task={form_task_sid}&question_id={question_id}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance StartRequestWithFile(string process_sid, string client_sid, string request_name, string file_key, string form_task_sid, string question_id);

        /// <summary>
        /// Gets the first task details from the given process.
        /// This is used in the request preview pane
        /// </summary>
        /// <param name="process_sid">process sid</param>
        /// <returns>InstanceRecipientTask</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "request/{process_sid}/preview", BodyStyle = WebMessageBodyStyle.Bare)]
        InstanceRecipientTask Inspect(string process_sid);

        /// <summary>
        /// Gets the non-approval task details from the parent instance.  Used in the preview copy
        /// of an approval from a preview pane dialog.
        /// </summary>
        /// <param name="parent_sid">parent instance sid</param>
        /// <returns>InstanceRecipientTask</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{parent_sid}/previewcopy", BodyStyle = WebMessageBodyStyle.Bare)]
        InstanceRecipientTask InspectForCopy(string parent_sid);

        /// <summary>
        /// Gets if a process is previewable.
        /// </summary>
        /// <param name="process_sid">process sid</param>
        /// <returns>if preview or not</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{process_sid}/ispreviewable", BodyStyle = WebMessageBodyStyle.Bare)]
        bool Previewable(string process_sid);

        /// <summary>
        /// Answers, for a process sid, whether the start step may be skipped. The result is a plain
        /// bool, with no further detail about the reason.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{process_sid}/bypassstart", BodyStyle = WebMessageBodyStyle.Bare)]
        bool CanBypassStart(string process_sid);

        /// <summary>
        /// Adds a new child to a request.
        /// </summary>
        /// <param name="request_sid">request sid</param>
        /// <param name="child_sid">child sid</param>
		/// <returns>if was added to child or not</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/newchild/{child_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        bool AddChildToRequest(string request_sid, string child_sid);

        /// <summary>
        /// Gets request detail.
        /// </summary>
        /// <param name="request_sid">instance sid</param>
        /// <returns>Instance</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/detail", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance RequestDetail(string request_sid);

        /// <summary>
        /// Gets request detail by id, targeted for external api requests only!
        /// </summary>
        /// <param name="request_id">instance id</param>
        /// <returns>Instance</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/byid/{request_id}/detail", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance RequestDetailByID(string request_id);

        /// <summary>
        /// Gets request detail.
        /// </summary>
        /// <param name="request_sid">instance sid</param>
		/// <returns>Instance</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "requests/{request_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Instance RequestInfo(string request_sid);

        /// <summary>
        /// Gets the html meta for building an out of band instance.
        /// </summary>
        /// <param name="request_sid">request sid</param>
		/// <returns>Object Array</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/htmlmeta", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetRequestHtmlMeta(string request_sid);

        /// <summary>
        /// Transforms request XML for outside display.
        /// </summary>
        /// <param name="request_sid">instance sid</param>
        /// <param name="resource_url">external URL</param>
		/// <returns>Inner XML Object Array</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/htmldetail/?resource_url={resource_url}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] TransformRequest(string request_sid, string resource_url);

        /// <summary>
        /// Transforms request XML for outside display.
        /// </summary>
        /// <param name="request_sid">instance sid</param>
        /// <param name="resource_url">external URL</param>
        /// <param name="tasks_to_show"> If true, only show completed tasks, if false, show all tasks</param>
		/// <returns>Inner XML Object Array</returns>
	    [OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "request/{request_sid}/htmldetail2/?resource_url={resource_url}&tasks_to_show={tasks_to_show}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] TransformRequest2(string request_sid, string resource_url, string tasks_to_show);

		/// <summary>
        /// Get a request PDF
        /// </summary>
        /// <param name="request_sid">instance sid</param>
		/// <returns>Stream</returns>
	    [OperationContract]
	    [WebGet(UriTemplate = "request/pdfexport/?instance={request_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
	    Stream TransformRequestPDF(string request_sid);

		/// <summary>
		/// Get an HTML-based PDF for a form task
		/// </summary>
		/// <param name="task_sid">sid of the form task</param>
		/// <returns>Stream of the PDF file content</returns>
        [OperationContract]
        [WebGet(UriTemplate = "request/formpdfexport/{task_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ExportFormPDF(string task_sid);

        /// <summary>
        /// Transforms request XML for outside display on a particular tasks
        /// </summary>
        /// <param name="request_sid">request sid</param>
        /// <param name="itask_sid">task sid</param>
		/// <param name="resource_url">resource url</param>
		/// <returns>Inner XML Object Array</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "request/{request_sid}/{itask_sid}/htmldetail/?resource_url={resource_url}", BodyStyle = WebMessageBodyStyle.Bare)]
	    object[][] TransformRequestForTask(string request_sid, string itask_sid, string resource_url);

        /// <summary>
        /// Executes the Reset Task process for the task.  Task will treat this node
        /// only as if the recipient was accepted, and the prior event rule will have fired.
        /// </summary>
        /// <param name="request_sid">request sid</param>
        /// <param name="itask_sid">task sid</param>
		/// <returns>instance sid</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/{itask_sid}/reset", BodyStyle = WebMessageBodyStyle.Bare)]
        string ResetTask(string request_sid, string itask_sid);

        /// <summary>
        /// re-evaluate the event rules without performing more complex instance processing
        /// </summary>
        /// <param name="request_sid">request sid</param>
        /// <param name="itask_sid">task sid</param>
		/// <returns>instance sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "request/{request_sid}/{itask_sid}/refiretransitions", BodyStyle = WebMessageBodyStyle.Bare)]
		string RefireTransitionEvaluation(string request_sid, string itask_sid);
        /// <summary>
        /// gets an instance task for a specific request
        /// </summary>
        /// <param name="sid">sid of instancetask to get</param>
		/// <returns>Instance Task</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/tasks/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        InstanceTask GetInstanceTask(string sid);

        /// <summary>
        /// Updates and/or saves an instance task for a specific request
        /// </summary>
		/// <param name="detailSettings">detail settings</param>
		/// <returns>Instance Task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "request/tasks/detail/save")]
		InstanceTask SaveInstanceTaskDetail(object[][] detailSettings);

        /// <summary>
        /// deletes a request
        /// </summary>
        /// <param name="request_sid">sid for instance to delete</param>
        /// <returns>int for number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "request/{request_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteRequest(string request_sid);
        
        /// <summary>
        /// deletes multiple requests
        /// </summary>
        /// <param name="instanceSIDs">a list of instance SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "requests/delete")]
        int DeleteRequests(string[] instanceSIDs);

        /// <summary>
        /// Profile based databind.  Returns a data table to the ODR of status in the selected profile.
        /// </summary>
        /// <param name="itask_sids">itask_sids</param>
		/// <returns>Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "requests/tasks/tasksummary/?itask_sids={itask_sids}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetInstanceTaskSummary(string itask_sids);

        /// <summary>
        /// Gets an instance recipient task as an ireciptask that has full instance and task
        /// level info, with the way that the grid needs it.
        /// </summary>
        /// <param name="sid">instance recipient task sid</param>
		/// <returns>Instance Recipient Task</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "processes/tasks/irt/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        InstanceRecipientTask GetFirstInstanceRecipTask(string sid);

        /// <summary>
        /// changes time settings for a instancetask
        /// </summary>
        /// <param name="itask_sid">instancetask sid</param>
        /// <param name="timeSettings">timeSettings</param>
        /// <returns>InstanceTask</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "processes/tasks/{itask_sid}/timesettings/change")]
        InstanceRecipientTask ChangeTimeSettings(string itask_sid, object[][] timeSettings);

		/// <summary>
        /// Get request info
        /// </summary>
        /// <param name="process_sid">process sid</param>
        /// <param name="request_sid">request sid</param>
        /// <param name="client_sid">client sid</param>
        /// <param name="request_name">request name</param>
		/// <returns>request info</returns>
        [OperationContract]
        [DynamicContentType]
		[EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "requests/info/?process_sid={process_sid}&request_sid={request_sid}&client_sid={client_sid}&request_name={request_name}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetReqInfo(string process_sid, string request_sid, string client_sid, string request_name);

        /// <summary>
        /// Get details for all the tasks of a request
        /// </summary>
        /// <param name="instance_sid">Instance SID</param>
        /// <returns>task details</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "requests/{instance_sid}/tasks", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetInstanceTasks(string instance_sid);

        /// <summary>
        /// Evaluates the tasks of an instance.
        /// </summary>
        /// <param name="instance_sid">instance sid</param>
		/// <returns>Instance Recipient Task List</returns>
        [OperationContract]
        [DynamicContentType]
		[EndpointAccess(AccessLevels = new[] { EndpointContext.GuestUser, EndpointContext.ApiUser, EndpointContext.DefaultUser }, Accessible = EndpointAccessible.ByUser)]
		[WebGet(UriTemplate = "requests/{instance_sid}/evaluate", BodyStyle = WebMessageBodyStyle.Bare)]
        InstanceRecipientTask[] Evaluate(string instance_sid);
        #endregion


		/*
		 * LANGUAGE
		 */
		#region Localization

		/// <summary>
		/// Save the technical to default localization.
		/// </summary>
		/// <param name="defaultLabels">default language labels in a list</param>
		/// <returns></returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "localization/save-default-list", Method = "POST")]
		int LocalizationSaveDefaultList(string[] defaultLabels);

		/// <summary>
		/// Enumerates the labels translation of certain language ID.
		/// </summary>
		/// <param name="languagesid">languagesid</param>
		/// <param name="start">start</param>
		/// <param name="count">count</param>
		/// <param name="sort">sort</param>
		/// <param name="dir">dir</param>
		/// <param name="filters">filters</param>
		/// <returns>LanguageText List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "localization/admin-label-list/{languagesid}/?start={start}&count={count}&sort={sort}&dir={dir}&filter={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		LanguageText.List LocalizationAdminLabelList(string languagesid, string start, string count, string sort, string dir, string filters);

		/// <summary>
		/// Save the translation of certain key.
		/// This is REST version of API.Localization.SaveTranslation();
		/// /// Vars to be in the object:
		/// strNewDesc = Describes the new System.string to be saved
		/// strOldDesc = Describes the old System.string to be saved
		/// sid = the language sid to be save. this can primary key
		/// key = a key example: Task
		/// value = a value example: Stap #1
		/// </summary>
		/// <param name="l">a LanguageText Object</param>
		/// <returns>LanguageText Object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "localization/save", BodyStyle = WebMessageBodyStyle.Bare)]
		LanguageText LocalizationSaveTranslation(LanguageText l);


		/// <summary>
		/// Gets a list of user ID labels which has default value.
		/// </summary>
		/// <returns>all system labels</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "localization/user-label-list", BodyStyle = WebMessageBodyStyle.Bare)]
		Dictionary<string, string> LocalizationUserLabelList();

		/// <summary>
		/// Get the culture code of the languages.
		/// This method is different then API.Localization api.
		/// </summary>
		/// <returns>Javascript array of language table and the culture code</returns>
		[OperationContract]
		[DynamicContentType]
		[EndpointAccess(Accessible = EndpointAccessible.ByConsumer)]
		[WebGet(UriTemplate = "localization/culture-codes")]
		string LocalCultureCode();

		#endregion

		/*
         * MEMBERS
         */
		#region Members

		/// <summary>
		/// Lists all inclusive members for admin. 
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filter">filter or search value</param>
        /// <param name="include">comma delimited string of column names to include
        /// "full_name": If there’s a comma is found, split it into last/first parts and search each part, like $CONTACT_FILTER$ does for person fields.
        /// "sysname": login name
        /// "login_name"</param>
        /// <returns>a list of all members
		/// columns: sid or global_member_sid
		/// entity_sid or member_sid,
		/// sysname (the name displayed in the grid)
		/// type (group, org or person)
		/// email*
		/// number*
		/// hierarchical name for orgs, list of first and last names for individuals</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "member/{page}/{count}/{sort}/{dir}/?filter={filter}&include={include}", BodyStyle = WebMessageBodyStyle.Bare)]
		GroupMember.List SearchMembers(string page, string count, string sort, string dir, string filter, string include);

		/// <summary>
		/// Search the entire member list, returning one page of members who are NOT in the specified group. To get ALL non-members, iterate through pages beginning at page 1.
		/// </summary>
		/// <param name="group_id">group_id, this is the specific group id we test to see if listed members are not a member of</param>
        /// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filter">filter or search value</param>
        /// <param name="include">comma delimited string of column names to include
        /// "full_name": If there’s a comma is found, split it into last/first parts and search each part, like $CONTACT_FILTER$ does for person fields.
        /// "sysname": login name
        /// "login_name"</param>
		/// <returns>a list of all members whom, which are not part of a specific group
		/// columns: sid or global_member_sid
		/// entity_sid or member_sid,
		/// sysname (the name displayed in the grid)
		/// type (group, org or person)
		/// email*
		/// number*
		/// hierarchical name for orgs, list of first and last names for individuals</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "nonmember/{group_id}/{page}/{count}/{sort}/{dir}/?filter={filter}&include={include}", BodyStyle = WebMessageBodyStyle.Bare)]
		GroupMember.List SearchNonGroupMembers(string group_id, string page, string count, string sort, string dir, string filter, string include);
		#endregion

		/*
         * RECIPIENTS
         */
		#region Recipients

		/// <summary>
		/// Lists the recipients of a process task.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{task_sid}/recipients", BodyStyle = WebMessageBodyStyle.Bare)]
		Recipient.List TaskRecipients(string task_sid);

		/// <summary>
		/// Adds recipients to a process task.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <param name="members">members to add</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/tasks/{task_sid}/recipients/add")]
		Recipient.List AddRecipients(string task_sid, IEnumerable<GroupMember> members);

		/// <summary>
		/// Removes recipients from a process task.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <param name="members">members to remove</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/tasks/{task_sid}/recipients/remove")]
		Recipient.List RemoveRecipients(string task_sid, IEnumerable<GroupMember> members);

		/// <summary>
		/// Updates the order of the recipients of a process task.
		/// </summary>
		/// <param name="recipientOrderData">recipient order data</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/tasks/recipients/updateorder")]
		Recipient.List UpdateRecipientOrder(object[][] recipientOrderData);

		/// <summary>
		/// Searches the dynamic recipients of a process task.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <param name="search">search text</param>
		/// <returns>Group Member List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{task_sid}/recipients/dynamic/?search={search}", BodyStyle = WebMessageBodyStyle.Bare)]
		GroupMember.List DynamicRecipients(string task_sid, string search);

		/// <summary>
		/// Lists the recipients of an instance task.
		/// </summary>
		/// <param name="itask_sid">instance task sid</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "request/tasks/{itask_sid}/recipients", BodyStyle = WebMessageBodyStyle.Bare)]
		Recipient.List InstanceTaskRecipients(string itask_sid);

		/// <summary>
		/// Adds recipients to an instance task.
		/// </summary>
		/// <param name="itask_sid">instance task sid</param>
		/// <param name="members">members to add</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "request/tasks/{itask_sid}/recipients/add")]
		Recipient.List AddInstanceRecipients(string itask_sid, IEnumerable<GroupMember> members);

		/// <summary>
		/// Removes recipients from an instance task.
		/// </summary>
		/// <param name="itask_sid">instance task sid</param>
		/// <param name="members">members to remove</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "request/tasks/{itask_sid}/recipients/remove")]
		Recipient.List RemoveInstanceRecipients(string itask_sid, IEnumerable<GroupMember> members);

		/// <summary>
		/// Updates the order of the recipients of an instance task.
		/// </summary>
		/// <param name="recipientOrderData">recipient order data</param>
		/// <returns>Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "request/tasks/recipients/updateorder")]
		Recipient.List UpdateInstanceRecipientOrder(object[][] recipientOrderData);
		#endregion

		/*
         * NAVIGATION
         */
		#region Navigation

		/// <summary>
		/// Gets the navigation items of a navigation file.
		/// </summary>
		/// <param name="filename">navigation file name</param>
		/// <returns>Navigation items</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "navigation/{filename}", BodyStyle = WebMessageBodyStyle.Bare)]
		List<NavigationItem> GetNavItems(string filename);
		#endregion

		/*
         * POWER FORMS
         */
		#region PowerForms
        /// <summary>
		/// Saves (creates/updates) the passed PowerForm object
		/// </summary>
		/// <returns>A PowerForm object of the powerform that was saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "powerform/save", BodyStyle = WebMessageBodyStyle.Bare)]
		PowerForm SavePowerForm(PowerForm powerform);

		/// <summary>
		/// Deletes the PowerForm object with the specified sid
		/// </summary>
		/// <param name="sid">The sid of the PowerForm</param>
		/// <returns>An integer of the number of PowerForms affected/deleted</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "powerform/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		int DeletePowerForm(string sid);

		/// <summary>
		/// Returns the PowerForm object with the specified sid
		/// </summary>
		/// <param name="sid">The sid of the PowerForm</param>
		/// <returns>A PowerForm object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "powerform/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		PowerForm GetPowerForm(string sid);

		/// <summary>
		/// Saves the details for the saved powerform.
		/// </summary>
		/// <param name="formDetail">form details</param>
		/// <returns>An Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "powerform/detail/save")]
		object[][] SavePowerFormDetail(object[][] formDetail);

		/// <summary>
		/// Gets a power form's details or fields
		/// </summary>
		/// <param name="sid">powerform sid</param>
		/// <returns>An Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "powerform/{sid}/detail", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetPowerFormDetail(string sid);

		/// <summary>
		/// Gets the number of tasks in a powerform.
		/// </summary>
		/// <param name="sid">powerform sid</param>
		/// <returns>Powerform Task count</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "powerform/{sid}/formtaskcount")]
		int GetPowerFormTaskCount(string sid);

		/// <summary>
		/// Sets a powerform's setting value.
		/// </summary>
        /// <param name="sid">powerform sid</param>
        /// <param name="setting_name">powerform's setting signature_flag, captcha_public_key, or captcha_private_key</param>
		/// <param name="value">powerform's setting's new value</param>
		/// <returns>A powerform object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "powerform/{sid}/setting/?name={setting_name}&value={value}")]
		PowerForm SetPowerFormSetting(string sid, string setting_name, string value);
		#endregion

		#region USER_PREFERENCES
        /// <summary>
        /// Sets user preferences
        /// </summary>
        /// <param name="parent_key">parent key, e.g. "reqmgmt"</param>
        /// <param name="preferences">a string containing the preferences (child keys)</param>
        /// <returns></returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "userpreferences/set/?parent_key={parent_key}&prefs={preferences}", BodyStyle = WebMessageBodyStyle.Bare)]
		int SetUserPreferences(string parent_key, string preferences);

        /// <summary>
		/// Sets posted user preferences
		/// </summary>
		/// <param name="parent_key">parent key, e.g. "reqmgmt"</param>
		/// <param name="prefs">the preferences (child keys) and their values</param>
		/// <returns></returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "userpreferences/post/?parent_key={parent_key}")]
		int SetPostedUserPreferences(string parent_key, Dictionary<string, string> prefs);

        /// <summary>
        /// Gets user preferences
        /// </summary>
        /// <param name="parent_key">parent key, e.g. "reqmgmt"</param>
        /// <returns></returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "userpreferences/list/?parent_key={parent_key}", BodyStyle = WebMessageBodyStyle.Bare)]
		string[][] GetUserPreferences(string parent_key);
		#endregion

		/*
         * PROCESSES
         */
		#region Processes

		/// <summary>
		/// Saves (creates/updates) the specified task for a certain process.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="taskProperties">task properties</param>
		/// <returns>A task object of the task that was saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/{process_sid}/tasks/save")]
		Task CreateTask(string process_sid, object[][] taskProperties);

        /// <summary>
        /// Copies a task.
        /// </summary>
		/// <param name="name">name of new task</param>
		/// <param name="task_sid">task_sid of task to copy</param>
		/// <param name="options">process bitmask of options</param>
		/// <returns>Task</returns>
	    [OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "processes/tasks/{task_sid}/copy/?name={name}&options={options}")]
	    Task CopyTask(string task_sid, string name, string options);
		
		/// <summary>
		/// Saves the task Time Settings
		/// </summary>
		/// <param name="timeSettings">timesettings</param>
		/// <returns>Task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/tasks/timesettings/save")]
		Task SaveTimeSettings(object[][] timeSettings);


		/// <summary>
		/// Gets task details.
		/// </summary>
		/// <param name="sid">sid of task to get</param>
		/// <returns>Task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		Task GetTask(string sid);

		
		/// <summary>
		/// deletes a task
		/// </summary>
		/// <param name="sid">sid for task to delete</param>
		/// <returns>string for task sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		string DeleteTask(string sid);

		/// <summary>
		/// deletes multiple tasks
		/// </summary>
		/// <param name="task_sids">task sids</param>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/deletemultiple")]
		int DeleteTasks(string[] task_sids);

		/// <summary>
		/// Lists tasks of a process with detail. Task sorting values = ['sequence', 'recept_task_sid', 'itask_name', 'send_type', 'alloc_type', 'alloc_status', 'display_name', 'detail_json', 'forms_ajax', 'sort_order']
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="sort">sort column</param>
		/// <param name="dir">sort direction</param>
		/// <returns>Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{process_sid}/tasks/?sort={sort}&dir={dir}", BodyStyle = WebMessageBodyStyle.Bare)]
		ObjectArrayList ListTasksWithDetail(string process_sid, string sort, string dir);


		/// <summary>
		/// Gets a task's Name
		/// </summary>
		/// <param name="sid">task sid</param>
		/// <returns>Task's name</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tasks/{sid}/name", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetTaskName(string sid);

		/// <summary>
		/// Gets task's advanced settings.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <returns>Object Array of the Task's Advance Settings</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{task_sid}/advancedsettings", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListAdvancedSettings(string task_sid);

		/// <summary>
		/// Gets task's notification advanced settings.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <returns>Object Array of the Task's Notification Advance Settings</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{task_sid}/notification/advancedsettings", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListAdvancedNotificationSettings(string task_sid);

		/// <summary>
		/// Gets recipient settings.
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <returns>Object Array of the Task's Recipients Settings</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/{task_sid}/recipsettings", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListRecipientSettings(string task_sid);

        ///<summary>
        ///Gets the task notification
        ///</summary>
        ///<param name="task_sid">task SID</param>
		///<returns>Object Array of the Task's Notification Settings</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "processes/tasks/{task_sid}/notification", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetTaskNotification(string task_sid);

        ///<summary>
        ///Gets the task notification default restore
        ///</summary>
        ///<param name="task_sid">task SID</param>
		///<returns>Object Array of the Task's Default Notification Settings</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "processes/tasks/{task_sid}/notification/restore", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] RestoreDefaultNotification(string task_sid);

        /// <summary>
        /// Enables or disables the task notification (hide/display)
        /// </summary>
        /// <param name="task_sid">task sid</param>
        /// <param name="enabledisable">enabledisable (true false)</param>
		/// <returns>Object Array of the Modified Task's Notification Settings</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "processes/tasks/{task_sid}/notification/{enabledisable}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] EnableDisableNotification(string task_sid, string enabledisable);

        /// <summary>
        /// saves notification details for a task
        /// </summary>
        /// <param name="notificationSettings">notification details</param>
		/// <returns>Object Array of the Modified Task's Notification Settings</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/notification/save")]
		object[][] SaveTaskNotification(object[][] notificationSettings);

		/// <summary>
		/// Saves task detail
		/// </summary>
		/// <param name="detailSettings">task detail settings</param>
		/// <returns>task details</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/detail/save")]
		Task SaveTaskDetail(object[][] detailSettings);

		/// <summary>
		/// Saves task dynamic names
		/// </summary>
		/// <param name="detailSettings">dynamic names</param>
		/// <returns>task details</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/dynamicnames/save")]
		Task SaveTaskDynamicNames(object[][] detailSettings);

		/// <summary>
		/// Saves task display settings
		/// </summary>
		/// <param name="displaySettings">task displaysettings</param>
		/// <returns>task details</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/displaysettings/save")]
		Task SaveDisplaySettings(object[][] displaySettings);

		/// <summary>
		/// gets an array of matching icons for the prefill settings in the task
		/// </summary>
		/// <param name="prefillFormat"></param>
		/// <returns></returns>
		[OperationContract]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
		[WebGet(UriTemplate = "processes/tasks/notification/prefillicon?format={prefillFormat}&font={font}&size={size}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetNotificationPrefillIcon(string prefillFormat, string font, string size);

		/// <summary>
		/// Saves task advanced settings
		/// </summary>
		/// <param name="advSettings">task supports advanced settings</param>
		/// <returns>task details</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/tasks/advancedsettings/save")]
		object[][] SaveAdvancedSettings(object[][] advSettings);

		/// <summary>
		/// Enumerates the tasks in a process.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="include">include</param>
		/// <param name="tasktypes">task types</param>
		/// <returns>Array of Process Sids</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "process/{process_sid}/tasks/enum/?include={include}&tasktypes={tasktypes}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListProcessTasks(string process_sid, string include, string tasktypes);

		/// <summary>
		/// Enumerates the form tasks available in a process.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <returns>Array of available form tasks in a process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "process/{process_sid}/formtasks/enum", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListFormProcessTasks(string process_sid);

		/// <summary>
		/// Returns a list of rule properties: Rule Type, Source Type, Column Type
		/// </summary>
		/// <param name="source">Rules Source: form / dataobj / global</param>
		/// <returns>Array of Rule properties</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "process/ruleprops/{source}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] RuleProperties(string source);

		/// <summary>
		/// Lists up to 100 rules (event and transition) for \task.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="action_type">eventrules/transitionrules</param>
		/// <param name="recip_sid">The SID of the recipient to return transition rules for.</param>
		/// <returns>Object Array Of Rules</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/?actionType={action_type}&recip_sid={recip_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListRules(string process_sid, string task_sid, string action_type, string recip_sid);

		/// <summary>
		/// Deletes a rule.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="rule_sid">rule sid</param>
		/// <param name="rule_type">type of rule: eventrule or transitionrule</param>
		/// <returns>Object Array Of Rules for task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/{rule_sid}/{rule_type}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] DeleteRule(string process_sid, string task_sid, string rule_sid, string rule_type);

		/// <summary>
		/// Deletes an array of rules.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="rule_type">type of rule: eventrules or transitionrules</param>
		/// <param name="rule_sids">A list of rule sids to delete</param>
		/// <returns>Object Array Of Rules for task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/{rule_type}/delete")]
		object[][] DeleteRules(string process_sid, string task_sid, string rule_type, string[] rule_sids);

		/// <summary>
		/// Reorders the rule list.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="rule">rules with added rule_order properties</param>
		/// <returns>Object Array Of Rules for process &amp; task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/reorder")]
		object[][] ReorderRules(string process_sid, string task_sid, Condition rule);

		/// <summary>
		/// Updates the rule grouping.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="rule">rules with added tree properties</param>
		/// <returns>Object Array Of Rules for process &amp; task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/updategrouping")]
		object[][] UpdateRuleGrouping(string process_sid, string task_sid, IEnumerable<Condition> rule);

		/// <summary>
		/// Selects details from a rule.
		/// </summary>
		/// <param name="rule_sid">rule sid</param>
		/// <param name="rule_type">type of rule: eventrule or transitionrule</param>
		/// <returns>The Condition Object of the given rule</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/tasks/rules/{rule_sid}/{rule_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		Condition SelectRule(string rule_sid, string rule_type);
		
		/// <summary>
		/// Updates a rule.
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="task_sid">task sid</param>
		/// <param name="ruleProps">rule properties</param>
		/// <returns>rule object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/{process_sid}/tasks/{task_sid}/rules/update")]
		Condition UpdateRule(string process_sid, string task_sid, object[][] ruleProps);

		/// <summary>
		/// Gets types of tasks.
		/// </summary>
		/// <returns>Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tasktypes", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetTaskTypes();

		

		
		/// <summary>
		/// Gets a list of processes.
		/// </summary>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>Process List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		Process.List GetProcesses(string permission_type);

		/// <summary>
		/// Gets a list of processes by category.
		/// </summary>
		/// <param name="category_sid">category sid</param>
		/// <param name="viewMode">mode</param>
		/// <returns>Process List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/bycategory/{category_sid}/?mode={viewMode}", BodyStyle = WebMessageBodyStyle.Bare)]
		Process.List GetProcessesByCategory(string category_sid, string viewMode);

		/// <summary>
		/// Lists administerable processes by category.
		/// </summary>
		/// <param name="category_sid">category sid</param>
		/// <param name="publish_status">process publish status</param>
		/// <returns>Process List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/adminbycategory/{category_sid}/?publish_status={publish_status}", BodyStyle = WebMessageBodyStyle.Bare)]
		Process.List AdministerProcessesByCategory(string category_sid, string publish_status);

		/// <summary>
		/// Saves (creates/updates) the passed process object
		/// </summary>
		/// <returns>A process object of the process that was saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/save")]
		Process SaveProcess(Process p);

		/// <summary>
		/// Get a process.
		/// </summary>
		/// <param name="sid">process sid</param>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>Process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		Process GetProcess(string sid, string permission_type);

		/// <summary>
		/// Get a process' name
		/// </summary>
		/// <param name="sid">process sid</param>
		/// <returns>Name of process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/name", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetProcessName(string sid);

		/// <summary>
		/// Get a process's detail.
		/// </summary>
		/// <param name="sid">process sid</param>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>Process Detail</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/detail/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetProcessDetail(string sid, string permission_type);

		/// <summary>
		/// Gets the advanced settings of a process.
		/// </summary>
		/// <param name="sid">process sid</param>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>Advance settings of a process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/advancedsettings/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		ObjectArrayList GetProcessAdvancedSettings(string sid, string permission_type);
		
		/// <summary>
		/// Get a process's summary info.
		/// </summary>
		/// <param name="sid">process sid</param>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>Summary info of a process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/summary/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetProcessSummary(string sid, string permission_type);

		/// <summary>
		/// Save process detail.
		/// </summary>
		/// <param name="processDetail">process Detail</param>
		/// <param name="apply_instance"></param>
		/// <returns>Saved Process Object Array</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "processes/detail/save/?apply_instance={apply_instance}")]
		object[][] SaveProcessDetail(object[][] processDetail, string apply_instance);

		/// <summary>
		/// Creates a process with defaults for export process.
		/// </summary>
		/// <param name="p">Process Object</param>
		/// <returns>Process</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "process/create")]
		Process CreateProcess(Process p);

		/// <summary>
		/// deletes a process
		/// </summary>
		/// <param name="sid">sid for process to delete</param>
		/// <returns>int</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		int DeleteProcess(string sid);

		/// <summary>
		/// copies a process
		/// </summary>
		/// <param name="sid">sid for process to copy</param>
		/// <returns>string for process sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/copy", BodyStyle = WebMessageBodyStyle.Bare)]
		string CopyProcess(string sid);

		/// <summary>
		/// Creates a new version of a process
		/// </summary>
		/// <param name="sid">sid for process to version</param>
		/// <returns>string for process sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/{sid}/version", BodyStyle = WebMessageBodyStyle.Bare)]
		string VersionProcess(string sid);

		/// <summary>
		/// Export a process to XML
		/// </summary>
		/// <param name="sid">sid for process to export</param>
		/// <returns>Stream</returns>
		[OperationContract]
		[WebGet(UriTemplate = "processes/{sid}/export", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ExportProcess(string sid);

		/// <summary>
		/// Imports a process
		/// </summary>
		/// <param name="commentData">process import data</param>
		/// <returns>New processes sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/import", Method = "POST")]
		string ImportProcess(object[][] commentData);


		/// <summary>
		/// Saves a process attachment
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="attachmentData">attachment data</param>
		/// <returns>File Sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "processes/{process_sid}/attachments/save", Method = "POST")]
		string SaveProcessAttachment(string process_sid, object[][] attachmentData);

		/// <summary>
		/// Removes a process attachment
		/// </summary>
		/// <param name="attachment_sid">attachment sid</param>
		/// <returns>File Sid</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "processes/attachments/{attachment_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		string RemoveProcessAttachment(string attachment_sid);

        /// <summary>
        /// Lists system processes for Navigation configuration
        /// </summary>
        /// <returns>Process List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "systemprocess/list/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Process.List GetSystemProcessList(string filters);

        /// <summary>
        /// Gets the specified system process
        /// </summary>
        /// <returns>Process</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "systemprocess/get/{type}", BodyStyle = WebMessageBodyStyle.Bare)]
        Process GetSystemProcess(string type);

        #endregion

        /*
         * Style Templates
         */
        #region Style Templates
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "styletemplates", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetStyleTemplates();
        #endregion

        /*
       * QUERY
       */
        #region Query

        #region Simple Selects
        /// <summary>
        /// Returns a list of Process Columns
        /// </summary>
        /// <param name="task_or_process_sid">sid of process or task</param>
        /// <returns>list of Process Columns</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "process/{task_or_process_sid}/dataobjectcolumns", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetProcessDataObjectColumnsForSimpleSelect(string task_or_process_sid);

        /// <summary>
        /// Returns a list of Processes available to a given Data object type
        /// </summary>
        /// <param name="data_obj_type_sid">sid of a Data Object Type</param>
        /// <returns>list of available processes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "process/{data_obj_type_sid}/selectlist", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetDataObjectTypeProcessesForSimpleSelect(string data_obj_type_sid);

        /// <summary>
        /// Returns a list of Process attributes
        /// </summary>
        /// <param name="instance_or_process_sid">sid of the current instance or process</param>
        /// <returns>list of available attributes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "process/{instance_or_process_sid}/processattsettings", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetProcessAttributesForSimpleSelect(string instance_or_process_sid);

        /// <summary>
        /// Returns a list of instances in the system for use in a select list
        /// </summary>
        /// <param name="instance_or_process_sid">sid of the current instance or process</param>
        /// <returns>list of available instances</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "process/{instance_or_process_sid}/instancesources/{start}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetInstanceSourcesForSimpleSelect(string instance_or_process_sid, string start);
        #endregion

		/// <summary>
		/// Queries with several methods.
		/// </summary>
		/// <param name="queryObj">The details of the query that is translated to the SQL query.</param>
		/// <returns>A data object container with the data.</returns>
		[OperationContract]
        [DynamicContentType]
		[WebInvoke(UriTemplate = "query", Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        [EndpointAccess(AccessLevels=new []{EndpointContext.ApiUser, EndpointContext.DefaultUser}, Accessible = EndpointAccessible.ByUser)]
		Obvetro.Workflow.AppService.DataItemsContainer Query(OpenQuery queryObj);
        #endregion

        /*
        * QUESTIONS
        */
        #region Questions

        /// <summary>
		/// Enumerates the Questions in a form.
		/// </summary>
		/// <param name="form_sid">form sid</param>
		/// <param name="page">page, 1 indexed</param>
		/// <returns>All the questions in a Form (page)</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/{form_sid}/questions/?page={page}", BodyStyle = WebMessageBodyStyle.Bare)]
        ObjectArrayList GetQuestionList(string form_sid, string page);

        /// <summary>
        /// Saves the Question Data Object to a certain form
        /// </summary>
        /// <param name="form_sid">form sid</param>
        /// <param name="questionData">question data</param>
        /// <returns>A count of how many questions added.</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "forms/{form_sid}/questions/save")]
        int SaveQuestions(string form_sid, object[][] questionData);

		/// <summary>
		/// Re-orders a form question. 
		/// </summary>
		/// <param name="form_sid">form sid</param>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="questionData">question data</param>
		/// <returns>A count of how many questions were reordered.</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "forms/{form_sid}/pages/{page}/questions/reorder")]
		int ReorderQuestions(string form_sid, string page, object[][] questionData);

		/// <summary>
		/// Saves the Question's Attribute
		/// </summary>
		/// <param name="question_sid">question sid</param>
		/// <param name="questionAttributes">Question Attributes</param>
		/// <returns>count of how many attributes saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "forms/questions/{question_sid}/attributes/save")]
		int SaveQuestionAttributes(string question_sid, object[][] questionAttributes);

		/// <summary>
		/// Gets the attributes of a question
		/// </summary>
		/// <param name="question_sid">sid of question</param>
		/// <returns>question attributes</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "/forms/questions/{question_sid}/attributes/list", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetQuestionAttributes(string question_sid);

		/// <summary>
		/// Gets the line item columns of a question
		/// </summary>
		/// <param name="question_sid">sid of question</param>
		/// <returns>question line item columns</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "/forms/questions/{question_sid}/lineitemcolumns", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetQuestionLineItemColumns(string question_sid);

        /// <summary>
        /// Gets the choices of a question
        /// </summary>
        /// <param name="question_sid">sid of question</param>
        /// <returns>question choices</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "/forms/questions/{question_sid}/choices", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] GetChoiceList(string question_sid);

		/// <summary>
		/// Gets the search results from a question's query
		/// </summary>
		/// <param name="question_sid">sid of question</param>
		/// <param name="keyword">keyword in the search box</param>
		/// <param name="task_sid">Task SID</param>
		/// <param name="client_sid">Client SID</param>
		/// <param name="instance_id">Instance ID</param>
		/// <param name="start">Start Row</param>
		/// <param name="count">How many rows to query</param>
		/// <param name="sort">What column to sort</param>
		/// <param name="dir">what direction to sort ('ASC' or 'DESC')</param>
		/// <returns>list of search resutls</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "/forms/questions/{question_sid}/search/{task_sid}/{instance_id}/?keyword={keyword}&client_sid={client_sid}&start={start}&count={count}&sort={sort}&dir={dir}", BodyStyle = WebMessageBodyStyle.Bare)]
		DataItemsContainer GetQuestionSearchResults(string question_sid, string keyword, string task_sid, string client_sid, string instance_id, string start, string count, string sort, string dir);

        /// <summary>
        /// Saves the choice data object to a question
        /// </summary>
        /// <param name="question_sid">question sid</param>
        /// <param name="choiceData">question data</param>
        /// <returns>A count of how many choices added.</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "forms/questions/{question_sid}/choices/save")]
        string SaveChoices(string question_sid, object[][] choiceData);

		/// <summary>
		/// Gets the LineItem columns in a question
		/// </summary>
		/// <param name="question_sid">sid of question</param>
		/// <returns>Line Item Columns list</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "/forms/questions/{question_sid}/lineitems", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetLineItemColumnsList(string question_sid);

        /// <summary>
        /// Saves the line item column data to a lineitem question
        /// </summary>
        /// <param name="question_sid">question sid</param>
        /// <param name="columnData">column data</param>
        /// <returns>A count of how many columns added.</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "forms/questions/{question_sid}/lineitems/save")]
        string SaveLineItemColumns(string question_sid, object[][] columnData);

		/// <summary>
		/// Reorders the LineItem columns in a question
		/// </summary>
		/// <param name="question_sid">question sid</param>
		/// <param name="columnData">column data</param>
		/// <returns>A list of all columns. Columns have the same properties as when adding columns</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "forms/questions/{question_sid}/columns/reorder")]
		string ReorderLineItemColumns(string question_sid, object[][] columnData);

		/// <summary>
        /// Deletes a column
        /// </summary>
        /// <param name="column_sid">column sid</param>
        /// <returns>Status of whether or not the column was deleted.</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/questions/columns/{column_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        string DeleteColumn(string column_sid);

		/// <summary>
		/// Deletes a list of columns
		/// </summary>
		/// <param name="column_sids">column sids</param>
		/// <returns>count how many deleted</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "forms/questions/columns/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		string DeleteColumns(string[] column_sids);

		/// <summary>
		/// Gets the Line Item questions in a form
		/// </summary>
		/// <param name="form_sid">sid of a form</param>
		/// <returns>List of Line Item Questions in a form</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "/forms/questions/{form_sid}/listlineitems", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetLineItemQuestionsList(string form_sid);

        /// <summary>
        /// Reorders the question's choices
        /// </summary>
        /// <param name="question_sid">question sid</param>
        /// <param name="choiceData">choice data</param>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "forms/questions/{question_sid}/choices/reorder")]
        string ReorderChoices(string question_sid, object[][] choiceData);

        /// <summary>
        /// Selects the Form Questions
        /// </summary>
        /// <param name="form_sid">Form SID</param>
        /// <returns>Form Questions</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "questions/{form_sid}/select", BodyStyle = WebMessageBodyStyle.Bare)]
        Question.List GetFormQuestions(string form_sid);

        /// <summary>
        /// Copies a question
        /// </summary>
        /// <param name="question_sid">question sid</param>
        /// <returns>Question SID</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "question/{question_sid}/copy")]
        Question CopyQuestion(string question_sid);


        /// <summary>
        /// Deletes a question.
        /// </summary>
        /// <param name="question_sid">question sid</param>
        /// <returns>int</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "question/{question_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteQuestion(string question_sid);

        /// <summary>
        /// deletes multiple questions
        /// </summary>
        /// <param name="question_sids">a list of question SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "questions/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteQuestions(string[] question_sids);

        /// <summary>
        /// copies multiple questions
        /// </summary>
        /// <param name="question_sids">a list of question SIDs</param>
        /// <returns>number of rows copied</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "/questions/copy", BodyStyle = WebMessageBodyStyle.Bare)]
        int CopyQuestions(string[] question_sids);

        /// <summary>
        /// deletes a choice
        /// </summary>
        /// <param name="choice_sid">sid for the question choice to delete</param>
        /// <returns>sid of deleted question</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "forms/questions/choices/{choice_sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        string DeleteChoice(string choice_sid);

        /// <summary>
        /// deletes multiple choices
        /// </summary>
        /// <param name="choice_sids">a list of question SIDs</param>
        /// <returns>number of rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "forms/questions/choices/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteChoices(object[][] choice_sids);


		/// <summary>
		/// Saves the Question Data Object to a certain form
		/// </summary>
		/// <param name="q">Question Data Object</param>
		/// <returns>Count</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "question/save", BodyStyle = WebMessageBodyStyle.Bare)]
		Question SaveQuestion(Question q);

		/// <summary>
		/// Get form's question.
		/// </summary>
		/// <param name="question_sid">question sid</param>
		/// <returns>A question</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "question/{question_sid}/select", BodyStyle = WebMessageBodyStyle.Bare)]
		Question GetFormQuestion(string question_sid);

		/// <summary>
		/// Get form's question help
		/// </summary>
		/// <param name="question_sid">question sid</param>
        /// <param name="form_sid">form sid</param>
		/// <returns>The question's meta data suggesting formatting and usage</returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "form/{form_sid}/question/{question_sid}/help", BodyStyle = WebMessageBodyStyle.Bare)]
        string GetFormQuestionHelp(string question_sid, string form_sid);

		/// <summary>
		/// Gets the query parameters
		/// </summary>
		/// <param name="question_sid">question sid</param>
		/// <returns>Parameters involved in the question's query</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "question/{question_sid}/queryparams", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetQuestionQueryParameters(string question_sid);

        /// <summary>
        /// Updates the question
        /// </summary>
        /// <param name="q">Question Data Object</param>
        /// <returns>Question</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "question/update")]
        Question UpdateQuestion(Question q);

        /// <summary>
        /// parametrized find on question
        /// </summary>
        /// <param name="start">start</param>
        /// <param name="limit">limit</param>
        /// <param name="sort">sort</param>
        /// <param name="dir">dir</param>
        /// <param name="filters">filters</param>
        /// <returns>list of question objects</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "questions/questiondetailsearch/?start={start}&limit={limit}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Question.List QuestionDetailSearch(string start, string limit, string sort, string dir, string filters);

        /// <summary>
        /// Selects the question's choice list
        /// </summary>
        /// <param name="question_sid">Question SID</param>
        /// <returns>Question Choice List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "questionchoices/{question_sid}/select", BodyStyle = WebMessageBodyStyle.Bare)]
        QuestionChoice.List QuestionChoiceList(string question_sid);

        /// <summary>
        /// Saves (creates/updates) the passed QuestionChoice object
        /// </summary>
        /// <param name="questionChoice">QuestionChoice object</param>
		/// <returns>A position for choices</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "questionchoice/update")]
        QuestionChoice SaveQuestionChoice(QuestionChoice questionChoice);
        #endregion
        /*
         * REPORTS
         */
        
        #region Reports

        /// <summary>
		/// Enumerates reports by cateogory. Returns as just Report.List objects.
		/// </summary>
		/// <param name="category_sid">category sid</param>
		/// <returns>Report List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/adminbycategory/{category_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		Report.List GetAdminReportsByCategory(string category_sid);

        /// <summary>
		/// Save report.
		/// </summary>
		/// <param name="r">report data object</param>
		/// <param name="properties">properties: list of changed columns</param>
		/// <returns>Report</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/save/?properties={properties}", BodyStyle = WebMessageBodyStyle.Bare)]
		Report SaveReport(Report r, string properties);

		/// <summary>
		/// Imports a report.
		/// </summary>
		/// <param name="reportData">report data</param>
		/// <returns>Report</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "reports/import", BodyStyle = WebMessageBodyStyle.Bare)]
		Report ImportReport(IEnumerable<object[]> reportData);

        /// <summary>
		/// Export report.
		/// </summary>
		/// <param name="report_sid">report sid</param>
		/// <returns>Stream</returns>
		[OperationContract]
        [WebGet(UriTemplate = "reports/{report_sid}/export", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ExportReport(string report_sid);

        /// <summary>
        /// deletes a report
        /// </summary>
        /// <param name="sid">report sid</param>
        /// <returns>int</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "reports/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteReport(string sid);

        /// <summary>
		/// Gets a report summary object
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="permission_type">independent secondary permission key</param>
		/// <returns>report object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/detail/?permission_type={permission_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		ObjectArrayList GetReportSummary(string sid, string permission_type);

        /// <summary>
		/// Gets a report name object
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>report name</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/name", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetReportName(string sid);

        /// <summary>
		/// Saves report columns
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="reportCols">report column details</param>
		/// <returns>count of columns saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/columns/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportColumns(string sid, IEnumerable<ReportColumn> reportCols);

		/// <summary>
		/// Saves report filters
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="reportFilters">report filter details</param>
		/// <returns>count of filters saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/filters/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportFilters(string sid, IEnumerable<ReportFilter> reportFilters);

		/// <summary>
		/// Saves report parameters
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="reportParameters">report filter details</param>
		/// <returns>count of parameters saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/parameters/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportParameters(string sid, IEnumerable<ReportParameter> reportParameters);

		/// <summary>
		/// Saves report limits
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="reportLimits">report limit details</param>
		/// <returns>count of limits saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/limits/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportLimits(string sid, IEnumerable<object[]> reportLimits);

		/// <summary>
		/// Saves report query configuration
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="queryConfig">query configuration details</param>
		/// <returns>count of query details saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/queryconfig/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportQueryConfig(string sid, IEnumerable<object[]> queryConfig);

		/// <summary>
		/// Saves report chart options
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="chartOptions">chart option details</param>
		/// <returns>count of chart options saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "reports/{sid}/chartoptions/save", BodyStyle = WebMessageBodyStyle.Bare)]
		int SaveReportChartOptions(string sid, IEnumerable<object[]> chartOptions);

		/// <summary>
		/// Gets report columns
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report columns object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/columns", BodyStyle = WebMessageBodyStyle.Bare)]
		ReportColumn[] GetReportColumns(string sid);
		
		/// <summary>
		/// Auto generates report columns for a report
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report columns object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/autogeneratecolumns", BodyStyle = WebMessageBodyStyle.Bare)]
		ReportColumn[] AutoGenerateReportColumns(string sid);

		/// <summary>
		/// Gets report filters
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report filters object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/filters", BodyStyle = WebMessageBodyStyle.Bare)]
		ReportFilter[] GetReportFilters(string sid);

		/// <summary>
		/// Gets report parameters
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report Parameters object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/parameters", BodyStyle = WebMessageBodyStyle.Bare)]
		ReportParameter[] GetReportParameters(string sid);

		/// <summary>
		/// Gets report limits
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report limits object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/limits", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetReportLimits(string sid);

		/// <summary>
		/// Gets report chart options
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report chart options object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/chartoptions", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetReportChartOptions(string sid);

		/// <summary>
		/// Gets report query settings
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <returns>Report query settings object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{sid}/queryconfig", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetReportQueryConfig(string sid);

        /// <summary>
        /// Gets exposed report filters for run/export settings.
        /// The filters are reformated to work with report filters.
        /// </summary>
        /// <param name="sid">report sid</param>
        /// <returns>Report filter object</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "reports/{sid}/filters/expose", BodyStyle = WebMessageBodyStyle.Bare)]
        DataItemsContainer GetExposedReportFilters(string sid);

        /// <summary>
        /// Generate the SQL query used to run the report. Useful for debugging purposes
        /// </summary>
        /// <param name="sid">report sid</param>
        /// <param name="oArrReportParams">report paramters object</param>
        /// <param name="object_type">object_type(data,request)</param>
		/// <returns>DataObject object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "reports/{sid}/query/?object_type={object_type}", BodyStyle = WebMessageBodyStyle.Bare, Method = "POST")]
		Obvetro.Workflow.AppService.DataItemsContainer GenerateReportQuery(string sid, string object_type, object[][] oArrReportParams);

        /// <summary>
        /// Generate the SQL query used to run the report and return it as a string. Useful for debugging purposes
        /// </summary>
        /// <param name="sid">report sid</param>
        /// <param name="oArrReportParams">report paramters object</param>
        /// <param name="object_type">object_type(data,request)</param>
        /// <returns>string of SQL query</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "reports/{sid}/query/sqlscript/?object_type={object_type}", BodyStyle = WebMessageBodyStyle.Bare, Method = "POST")]
        string GenerateReportScript(string sid, string object_type, object[][] oArrReportParams);

		/// <summary>
		/// Generates a chart if the reports chart options are configured.
		/// </summary>
		/// <param name="sid">report sid</param>
        /// <param name="filters">row filters; heading, title use colum name, operation and value use specific keys. e.g. {name:'Column Name', title:'Column Name', operation: '=', value: 'Search Value'}</param>
		/// <returns>A chart image</returns>
		[OperationContract]
		[WebGet(UriTemplate = "reports/{sid}/query/chart/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GenerateReportChart(string sid, string filters);

		/// <summary>
		/// Generates a report based on the configuration and user's criteria, different from exporting
		/// </summary>
		/// <param name="sid">report sid</param>
		/// <param name="exptype">export type: format</param>
		/// <param name="start">start row</param>
		/// <param name="count">number of rows</param>
		/// <param name="total">flag to get count of rows only</param>
        /// <param name="filters">row filters; heading, title use colum name, operation and value use specific keys. e.g. {name:'Column Name', title:'Column Name', operation: '=', value: 'Search Value'}</param>
		/// <returns>A data items container with the data and file information</returns>
		[OperationContract]
		[WebGet(UriTemplate = "reports/{sid}/export/{exptype}/?start={start}&count={count}&total={total}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ReportExport(string sid, string exptype, string start, string count, string filters, string total);

		/// <summary>
		/// Gets a report's configuration object.
		/// </summary>
		/// <param name="report_sid">report sid</param>
		/// <param name="checkFilters">whether or not to check report/constraint filters</param>
		/// <returns>Report Config Object</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/{report_sid}/?check_filters={checkFilters}", BodyStyle = WebMessageBodyStyle.Bare)]
		Report GetReport(string report_sid, string checkFilters);

		/// <summary>
		/// Enumerates reports by category. Returns as just Report.List objects.
		/// </summary>
		/// <param name="category_sid">category sid</param>
		/// <param name="report_type">report type</param>
		/// <returns>Report List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "reports/?category={category_sid}&report_type={report_type}", BodyStyle = WebMessageBodyStyle.Bare)]
		Report.List GetMyReportsByCategory(string category_sid, string report_type);
        /// <summary>
        /// Enumerates reports
        /// </summary>
        /// <param name="report_type">report type</param>
		/// <param name="search">searches report name</param>
		/// <param name="start">start</param>
		/// <param name="count">count</param>
		/// <returns>Report List</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "reports/list/?report_type={report_type}&search={search}&start={start}&count={count}", BodyStyle = WebMessageBodyStyle.Bare)]
        Report.List GetMyReports(string report_type, string search, int start, int count);


        #endregion
        /*
         * ROLES
         */
        #region Roles

        /// <summary>
        /// Returns a role definition.
        /// </summary>
        /// <param name="sid">sid</param>
		/// <returns>Role</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Role GetRole(string sid);

        /// <summary>
        /// Gets a role's object
        /// </summary>
        /// <param name="sid">role sid</param>
        /// <param name="ownerSid">sid of the object owner</param>
		/// <param name="objectType">object type code</param>
		/// <returns>Role</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/{sid}/{objectType}/{ownerSid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Role GetRoleByObject(string sid, string ownerSid, string objectType);

        /// <summary>
        /// Selects a list of Roles by object and object's sid.
        /// </summary>
		/// <param name="objectSid">object sid</param>
		/// <param name="objectType">fp/rp/dp</param>
		/// <param name="categorySid">category sid</param>
		/// <param name="sort">sort</param>
		/// <returns>Role List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/byobject/{objectType}/{objectSid}/?categorysid={categorySid}&sort={sort}", BodyStyle = WebMessageBodyStyle.Bare)]
        Role.List GetObjectRoles(string objectSid, string objectType, string categorySid, string sort);
        
        /// <summary>
        /// Returns the roles that a contact belongs to
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
        /// <returns>List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/select/{contact_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Role.List ListRolesByMember(string contact_sid);

        /// <summary>
        /// Selects a simple list of Roles by object and object's sid.
        /// </summary>
        /// <param name="objectType">fp/rp/dp</param>
		/// <param name="objectSid">object sid</param>
        /// <returns>Role list</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/simple/byobject/{objectType}/{objectSid}", BodyStyle = WebMessageBodyStyle.Bare)]
        object[][] ListObjectRolesForSimpleSelect(string objectType, string objectSid);

        /// <summary>
        /// deletes a role
        /// </summary>
        /// <param name="sid">sid for role to delete</param>
        /// <returns>int</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteRole(string sid);

		/// <summary>
		/// deletes a role (assuring that the security roles object and code types match before deleting)
		/// </summary>
		/// <param name="sid">sid for role to delete</param>
		/// <param name="objectType">the object type of the owner object, e.g. "fp"</param>
		/// <returns>int</returns>
		[OperationContract]
		[DynamicContentType]
        [WebGet(UriTemplate = "roles/{sid}/deletewithobjecttype/{objectType}", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteRoleCheckObjectType(string sid, string objectType);

        /// <summary>
        /// Saves a role object
        /// </summary>
        /// <param name="r">role data object</param>
        /// <param name="objectType">fp/rp/dp</param>
		/// <returns>Role</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "roles/save/{objectType}", BodyStyle = WebMessageBodyStyle.Bare)]
        Role SaveRole(Role r, string objectType);

        /// <summary>
        /// gets a list of role members.
        /// </summary>
        /// <param name="start">start</param>
        /// <param name="count">count</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">dir</param>
        /// <param name="category_sid">category sid</param>
        /// <param name="filter">filter text</param>
        /// <param name="sid">role sid</param>
        /// <param name="scope_object">The scoping object type, either "organization" or "category"</param>
        /// <param name="object_sid">The specific organization or category object to look at (if the role isn't global)</param>
		/// <returns>GroupMember.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "roles/listmembersbypage/{sid}/{scope_object}/{object_sid}/{start}/{count}/{sort}/{dir}/?category_sid={category_sid}&filter={filter}", BodyStyle = WebMessageBodyStyle.Bare)]
        GroupMember.List RoleMembersByPage(string sid, string scope_object, string object_sid, string category_sid, string start, string count, string sort, string dir, string filter);

        /// <summary>
        /// Adds members to a role for a specific scoping object level.
        /// </summary>
        /// <param name="members">members to add</param>
        /// <param name="sid">role sid</param>
        /// <param name="scope_object">The scoping object type, either "organization" or "category"</param>
        /// <param name="object_sid">The specific organization or category object to look at (if the role isn't global)</param>
		/// <returns>GroupMember.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "roles/members/{sid}/{scope_object}/{object_sid}/add")]
        GroupMember.List AddRoleMembers(IEnumerable<GroupMember> members, string sid, string scope_object, string object_sid);
		
		/// <summary>
		/// Adds members to a role for a specific scoping object level, making sure that the role object type matches the passed type before proceeding.
		/// </summary>
		/// <param name="members">members to add</param>
		/// <param name="sid">role sid</param>
		/// <param name="scope_object">The scoping object type, either "organization" or "category"</param>
		/// <param name="object_sid">The specific organization or category object to look at (if the role isn't global)</param>
		/// <param name="object_type">The object type code, e.g. "fp"</param>
		/// <returns>GroupMember.List if the role matching object type code</returns>
		[OperationContract]
		[DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "roles/members/{sid}/{scope_object}/{object_sid}/addcheckobjecttype/{object_type}")]
        GroupMember.List AddRoleMembersCheckObjectType(IEnumerable<GroupMember> members, string sid, string scope_object, string object_sid, string object_type);
        /// <summary>
        /// Removes members from a role for a specific scoping object level.
        /// </summary>
        /// <param name="members">members to remove</param>
        /// <param name="sid">role sid</param>
        /// <param name="scope_object">The scoping object type, either "organization" or "category"</param>
        /// <param name="object_sid">The specific organization or category object to look at (if the role isn't global)</param>
		/// <returns>GroupMember.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "roles/members/{sid}/{scope_object}/{object_sid}/remove")]
        GroupMember.List RemoveRoleMembers(IEnumerable<GroupMember> members, string sid, string scope_object, string object_sid);

		/// <summary>
		/// Removes members from a role for a specific scoping object level, making sure that the role object type matches the passed type before proceeding.
		/// </summary>
		/// <param name="members">members to remove</param>
		/// <param name="sid">role sid</param>
		/// <param name="scope_object">The scoping object type, either "organization" or "category"</param>
		/// <param name="object_sid">The specific organization or category object to look at (if the role isn't global)</param>
		/// <param name="object_type">The object type code, e.g. "fp"</param>
		/// <returns>GroupMember.List if the role matching object type code</returns>
		[OperationContract]
		[DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "roles/members/{sid}/{scope_object}/{object_sid}/removecheckobjecttype/{object_type}")]
        GroupMember.List RemoveRoleMembersCheckObjectType(IEnumerable<GroupMember> members, string sid, string scope_object, string object_sid, string object_type);

        /// <summary>
        /// Save user permissions
        /// </summary>
        /// <param name="permissions">array of permissions</param>
		/// <returns>UserPermission.List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "roles/userpermissions/save")]
        UserPermission.List SaveUserPermissions(UserPermission[] permissions);
		
		/// <summary>
		/// gets a list of roles with paging
		/// </summary>
		/// <param name="page">page</param>
		/// <param name="count">count</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">dir</param>
		/// <param name="filters">filters</param>
		/// <returns>ObjectArrayList</returns>
		[OperationContract]
		[DynamicContentType]
        [WebGet(UriTemplate = "roles/permissionslist/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        ObjectArrayList RolePermissionsList(string page, string count, string sort, string dir, string filters);

		/// <summary>
		/// Caches all of the user permissions in Redis
		/// </summary>
		/// <returns>N/A</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "roles/permissions/user/cache/redis", BodyStyle = WebMessageBodyStyle.Bare)]
		void CacheUserPerms();
        #endregion

        /*
         * SEARCH
         */
        #region Search

        /// <summary>
        /// searches the data index for processes; supports multi-term
        /// </summary>
        /// <param name="start">result page to start at, 0-indexed</param>
        /// <param name="limit">number of items to return for this page number</param>
        /// <param name="search">user entered search term</param>
        /// <param name="threshold">minimum search result score to include in the result</param>
        /// <param name="statkeys">comma delimited keys, [p][f][r] – (public, favorites, recent), leave out to not use</param>
        /// <param name="permissionType">The permission type (-mp = manage process enabled negates listing)</param>
		/// <returns>SearchItem</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "search/processes/{start}/{limit}/?search={search}&threshold={threshold}&statkeys={statkeys}&permissionType={permissionType}", BodyStyle = WebMessageBodyStyle.Bare)]
        SearchItem.List SearchProcesses(string start, string limit, string search, string threshold, string statkeys, string permissionType);

        /// <summary>
        /// searches the data index for processes; supports multi-term
        /// </summary>
        /// <param name="postSearchData">post search data</param>
		/// <returns>SearchItem</returns>
		[OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "search/processes/post", BodyStyle = WebMessageBodyStyle.Bare)]
        SearchItem.List SearchProcessesPost(IEnumerable<object[]> postSearchData);

        /// <summary>
        /// searches the data index for outside of requests: tasks, requests, recent, freeform; supports multi-term
        /// </summary>
        /// <param name="postSearchData">post search data</param>
		/// <returns>SearchItem</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "search/post", BodyStyle = WebMessageBodyStyle.Bare)]
		SearchItem.List SearchPost(IEnumerable<object[]> postSearchData);

        /// <summary>
        /// searches the data index with permission checks; supports multi-term
        /// </summary>
        /// <param name="start">result page to start at, 0-indexed</param>
        /// <param name="limit">number of items to return for this page number</param>
        /// <param name="search">user entered search term</param>
        /// <param name="threshold">minimum search result score to include in the result</param>
        /// <param name="objectType">m=messages, fp=form_process,rq2=inflight_requests,rq=finished_requests,rp=report_process,dp=data_process,dc=data_category,rc=report_category,fc=form_category,cb=system_checkboxes</param>
        /// <param name="statkeys">e.g. rq_request_id | r.applicant_sid | r.request_id | r.request_name | c.client_name | dop.instance_id_##ID##</param>
        /// <param name="permissionType">p=using process, d=designing process, f=using form, r=using report</param>
        /// <param name="viewName">used as condition for retrieving p, d, f, reports</param>
		/// <returns>SearchItem</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "search/{start}/{limit}/?search={search}&threshold={threshold}&objectType={objectType}&statkeys={statkeys}&permissionType={permissionType}&viewName={viewName}", BodyStyle = WebMessageBodyStyle.Bare)]
        SearchItem.List Search(string start, string limit, string search, string threshold, string objectType, string statkeys, string permissionType, string viewName);
		#endregion
		/*
         * SYSTEM
         */
		#region System

		/// <summary>
		/// Gets the system setting list
		/// </summary>
		/// <returns>SystemSettings ObjectArrayList</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "systemsettings/list", BodyStyle = WebMessageBodyStyle.Bare)]
		ObjectArrayList GetSystemSettingsList();

		/// <summary>
		/// Gets the system setting requested
		/// </summary>
		/// <param name="settings_guid">settings guid</param>
		/// <returns>requested system setting</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "systemsettings/select/{settings_guid}", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetSpecificSystemSetting(string settings_guid);

		/// <summary>
		/// Refreshes the datainstance cache.
		/// </summary>
		/// <returns>N/A</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "systemsettings/refreshcache", BodyStyle = WebMessageBodyStyle.Bare)]
		void RefreshDataInstanceCache();

		/// <summary>
		/// Returns the default theme as a single string. No parameters are taken, so the value does
		/// not depend on the caller's input.
		/// </summary>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "systemsettings/theme", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetDefaultTheme();

		/// <summary>
		/// saves system setting
		/// </summary>
		/// <param name="systemSetting">List of Systems settings props</param>
		/// <returns>bool</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "systemsettings/save")]
		bool SaveSystemSetting(object[][] systemSetting);

		/// <summary>
		/// Gets a list of password settings
		/// </summary>
		/// <returns>an object array with password settings list</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "systemsettings/passwordsettings", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListPasswordSettings();

		/// <summary>
		/// Tests the password strength
		/// </summary>
		/// <param name="pwdSettings">password setting object list</param>
		/// <returns>bool</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "systemsettings/passwordtest")]
		bool TestPasswordStrength(object[][] pwdSettings);

		/// <summary>
		/// saves system password setting
		/// </summary>
		/// <param name="pwdSettings">List of Systems password settings props</param>
		/// <returns>bool</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "systemsettings/SavePasswordSettings")]
		bool SavePasswordSettings(object[][] pwdSettings);
		
		/// <summary>
		/// Returns a List of System Information (environment, version, etc)
		/// </summary>
		/// <returns>An Object Data Container</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "system/information/list", BodyStyle = WebMessageBodyStyle.Bare)]
		Obvetro.Workflow.AppService.DataItemsContainer GetSystemInformation();

		/// <summary>
		/// Starts the System Update
		/// </summary>
		/// <returns>string</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "system/update")]
		string UpdateSystem(object[][] patchFileInfo);

		/// <summary>
		/// Monitors System Update
		/// </summary>
		/// <returns>An Object Data Container</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "system/update/{patch_sid}/monitor/?start={start}&limit={limit}&logtype={logtype}", BodyStyle = WebMessageBodyStyle.Bare)]
		Obvetro.Workflow.AppService.DataItemsContainer MonitorSystemUpdates(string patch_sid, string logtype, string start, string limit);

		/// <summary>
		/// Downloads the system update log
		/// </summary>
		/// <returns>Stream</returns>
		[OperationContract]
		[WebGet(UriTemplate = "system/update/{patch_sid}/log/export", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ExportSystemUpdateLog(string patch_sid);

		/// <summary>
		/// Recycles the app pool
		/// </summary>
		/// <returns>string</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "system/update/recycle", BodyStyle = WebMessageBodyStyle.Bare)]
		string RecycleApp();

		/// <summary>
		/// Returns all system updates
		/// </summary>
		/// <returns>An Object Data Container</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "system/update/logs", BodyStyle = WebMessageBodyStyle.Bare)]
		Obvetro.Workflow.AppService.DataItemsContainer SystemUpdateLogs();

		/// <returns>Object array with system update overrides</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "system/update/overrides", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetSystemUpdateOverrideSettings();
		
		/// <summary>
		/// Save system update overrides
		/// </summary>
		/// <param name="overrideSettings">list containing the system update overrides</param>
		/// <returns>N/A</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "system/update/overrides/save")]
		object[][] SaveSystemOverrideSettings(object[][] overrideSettings);
		
		#endregion

        /*
         * SYSTEM MESSAGES
         */
        #region System Messages

        /// <summary>
        /// Selects a system message
        /// </summary>
        /// <param name="sid">system message sid</param>
		/// <returns>System Message</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "systemmessages/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        SystemMessage GetSystemMessage(string sid);

        /// <summary>
        /// The filters value comes from the query string as raw text, and the implementation must
        /// parse it. If the parameter is left out, the method receives null.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "systemmessages/list/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        SystemMessage.List GetSystemMessageList(string filters);

        /// <summary>
        /// This has the same filter handling as GetSystemMessageList, but on the "active" route.
        /// The two differ only in which messages they return, not in the shape of the result.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "systemmessages/active/list/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        SystemMessage.List GetActiveSystemMessageList(string filters);
        
        /// <summary>
        /// deletes multiple system messages
        /// </summary>
        /// <param name="messageSids">a list of system messages</param>
        /// <returns>number of message deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "systemmessages/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int DeleteSystemMessages(string[] messageSids);

        /// <summary>
        /// saves system messages
        /// </summary>
        /// <param name="r">System Message</param>
        /// <returns>system message that have been saved</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "systemmessages/save", BodyStyle = WebMessageBodyStyle.Bare)]
        SystemMessage SaveSystemMessage(SystemMessage r);
        #endregion

        /*
         * TABS
         */
         #region Tabs

        /// <summary>
		/// Selects a tab and its widget list.
		/// </summary>
		/// <param name="sid">tab sid</param>
		/// <returns>Tab</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tabs/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		Tab TabGet(string sid);

		/// <summary>
		/// Lists tabs - for admin 
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filter text</param>
		/// <returns>Tab List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tabs/admin/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		Tab.List TabAdminList(string page, string count, string sort, string dir, string filters);

		/// <summary>
		/// Lists tabs - for user 
		/// </summary>
		/// <returns>Tab List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tabs/user/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		Tab.List TabUserList(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Lists tabs - for user 
        /// </summary>
		/// <returns>Tab List</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "tabs/user/all", BodyStyle = WebMessageBodyStyle.Bare)]
        Tab.List TabUserListAll();

		/// <summary>
		/// Lists all tabs with widgets. 
		/// </summary>
		/// <param name="instance">instance (ex customerx_user_nbr)</param>
		/// <returns>all tabs with widgets</returns>
		[OperationContract]
		[EndpointAccess(Accessible = EndpointAccessible.Open)]
		[DynamicContentType]
		[WebGet(UriTemplate = "tabs/all/{instance}", BodyStyle = WebMessageBodyStyle.Bare)]
		Tab.List ListAllTabs(string instance);

		/// <summary>
		/// Deletes the tab.
		/// </summary>
		/// <param name="sid"></param>
		/// <returns>number of tabs deleted</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "tabs/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		int TabDelete(string sid);

		/// <summary>
		/// Saves (creates/updates) the passed Tab object
		/// </summary>
		/// <param name="w">Tab data object</param>
		/// <returns>A Tab object of the tab that was saved</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "tabs/save", BodyStyle = WebMessageBodyStyle.Bare)]
		Tab TabSave(Tab w);

		/// <summary>
		/// Saves the order of tabs.
		/// </summary>
		/// <param name="tabSids">sorted list of tab sids</param>
		/// <returns>number of tabs with changed order</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "tabs/reorder", BodyStyle = WebMessageBodyStyle.Bare)]
		int TabsReorder(string[] tabSids);

        /// <summary>
        /// Saves all tabwidgets configurations together in one method.
        /// </summary>
        /// <param name="widgets">tabwidget data objects</param>
		/// <returns>array of widgets</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "tabs/widgets/save", BodyStyle = WebMessageBodyStyle.Bare)]
		TabWidget[] TabWidgetsSave(TabWidget[] widgets);

		/// <summary>
		/// deletes a tab widget
		/// </summary>
		/// <param name="tabWidget">tab widget object</param>
		/// <returns>int for number of rows deleted</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "tabs/widgets/delete", BodyStyle = WebMessageBodyStyle.Bare)]
		int TabWidgetDelete(TabWidget tabWidget);

		/// <summary>
		/// Saves all tabwidgets configurations together in one method.
		/// </summary>
		/// <param name="widgets">list of edited tabwidgets</param>
		/// <param name="tabsid">ID of tab</param>
		/// <returns>array of widgets for tab</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(Method = "POST", UriTemplate = "tabs/widgets/saveall/{tabsid}", BodyStyle = WebMessageBodyStyle.Bare)]
		TabWidget[] TabWidgetsSaveAll(TabWidget[] widgets, string tabsid);

		#endregion

		/*
		 * TASKFLOW
		 */
		#region Taskflow

		/// <summary>
		/// Gets a serialized admin graph (taskflow design)
		/// </summary>
		/// <param name="process_sid">process sid</param>
		/// <param name="displayRules">display the rules in taskflow graph?</param>
		/// <param name="displayRecips">display the recipients in taskflow graph?</param>
		/// <returns>A graphic taskflow configuration ready for display</returns>
		[OperationContract]
        [DynamicContentType]
		[WebGet(UriTemplate = "taskflow/graph/{process_sid}/?displayRules={displayRules}&displayRecips={displayRecips}", BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAdminGraph(string process_sid, string displayRules, string displayRecips);

		/// <summary>
		///	gets the serialized instance graph 
		/// </summary>
		/// <param name="instance_sid">request instance sid</param>
		/// <param name="process_sid">process sid used to get serialized taskflow diagram</param>
		/// <returns>A graphic taskflow configuration represented by the instance's state</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "taskflow/graph/instance/{instance_sid}/{process_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetInstanceGraph(string process_sid, string instance_sid);

        /// <summary>
        /// saves a taskflow diagram
        /// </summary>
        /// <param name="process_sid">process sid used to get serialized taskflow diagram</param>
        /// <param name="flowXml">xml for taskflow diagram</param>
		/// <returns>whether or not the saving has been successful</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "taskflow/graph/{process_sid}/save", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream SaveAdminGraph(string process_sid, Stream flowXml);

		#endregion

		#region Token/Auth System

        /// <summary>
		/// Request for a signed api request token. This API header needs to be specified in the headers to allow a user to authenticate.
		/// </summary>
		/// <returns>For the API user to then send the Api-Auth header to authenticate with the authenticate method.</returns>
        [OperationContract]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
        [WebGet(UriTemplate = "request_token", BodyStyle = WebMessageBodyStyle.Bare)]
        string RequestToken();

        /// <summary>
        /// Request for a signed api request token. This API header needs to be specified in the headers to allow a user to authenticate.
        /// </summary>
        /// <returns>For the API user to then send the Api-Auth header to authenticate with the authenticate method.</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
        [WebGet(UriTemplate = "auth/request_token", BodyStyle = WebMessageBodyStyle.Bare)]
        string Auth_RequestToken();

        /// <summary>
		/// Request a unique token (expires after 2 quick uses or an hour) to chain guest api token calls.
		/// </summary>
		/// <param name="di">The instance di authentication token</param>
		/// <returns>A json array of user_id (null coming from C# but is really just the temporary guest user), expires in number of seconds from call, and the _t auth tkoen used by the application.</returns>
		[OperationContract]
		[EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
		[WebGet(UriTemplate = "request_temp_guest_token?di={di}", BodyStyle = WebMessageBodyStyle.Bare)]
		string RequestTempGuestToken(string di);

		/// <summary>
		/// Gets the actual guest user's temporary token (which expires in 5 minutes).
		/// </summary>
		/// <param name="di">instance di auth token</param>
		/// <returns>A json array of user_id (nbr), expires in number of seconds from call, and the _t auth tkoen used by the application untill expired.</returns>
		[OperationContract]
		[EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
		[WebGet(UriTemplate = "request_guest_token/{di}", BodyStyle = WebMessageBodyStyle.Bare)]
		string RequestGuestToken(string di);

		/// <summary>
		/// Request an api token from a valid user id. This method requires a signed request token to use.
		/// </summary>
		/// <param name="user_id">user id</param>
		/// <returns>The appliction expected authenticiation token.</returns>
		[OperationContract]
		[EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
		[WebGet(UriTemplate = "request_api_token?user_id={user_id}", BodyStyle = WebMessageBodyStyle.Bare)]
		string RequestAPIToken(string user_id);
		
		/// <summary>
		/// Exchange an api token to this method to get the rest of the headers needed to authenticate via the other methods.
		/// </summary>
		/// <returns>A json array of user_id (nbr), expires in number of seconds from call, and the _t auth tkoen used by the application.</returns>
		[OperationContract]
		[EndpointAccess(Accessible = EndpointAccessible.ByConsumerToken)]
		[WebGet(UriTemplate = "exchange_token", BodyStyle = WebMessageBodyStyle.Bare)]
		string ExchangeToken();

        /// <summary>
        /// Exchange an api token to this method to get the rest of the headers needed to authenticate via the other methods.
        /// </summary>
        /// <returns>A json array of user_id (nbr), expires in number of seconds from call, and the _t auth tkoen used by the application.</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
        [WebGet(UriTemplate = "auth/exchange_token", BodyStyle = WebMessageBodyStyle.Bare)]
        string Auth_ExchangeToken();
		
		/// <summary>
		/// Get a token verifier based on all expected request token headers.
		/// </summary>
		/// <param name="token">token</param>
		/// <param name="secret">secret</param>
		/// <returns>json object with verifier</returns>
		[OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumer)]
        [WebGet(UriTemplate = "token-verifier/?token={token}&_a={secret}", BodyStyle = WebMessageBodyStyle.Bare)]
		string GetTokenVerifier(string token, string secret);

		/// <summary>
		/// Allows the API application to check if a user login is authenticated.
		/// </summary>
        /// <param name="credentials">encoded email (not encrypted; Base64) and password</param>
        /// <returns>Relevant user information.</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumerSigned)]
        [WebInvoke(UriTemplate = "authenticate", BodyStyle = WebMessageBodyStyle.Bare)]
		string Authenticate(object[][] credentials);

        /// <summary>
        /// Allows the API application to login another user with a valid token for the session.
        /// Usefull for completely integrating applications through API's by allowing auth through another application.
        /// Example: your application logs into the End-User's application with your application's information.
        /// </summary>
        /// <param name="user">encoded user</param>
        /// <param name="token">session auth token</param>
        /// <param name="secret">session auth secret</param>
        /// <param name="expires">expiration</param>
        /// <returns>Relevant user information.</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.ByConsumer)]
        [WebGet(UriTemplate = "remoteauth/?user={user}&token={token}&_a={secret}&expires={expires}", BodyStyle = WebMessageBodyStyle.Bare)]
		string RemoteAuthenticate(string user, string token, string secret, int expires);

		/// <summary>
		/// Logs the user out of the API.
		/// </summary>
		/// <returns>Relevant logged out information.</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "logout", BodyStyle = WebMessageBodyStyle.Bare)]
		string Logout();
		
		#endregion

		/*
         * TASKS
         */
		#region Tasks

		/// <summary>
		/// Lists all tasks for admin.
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filters</param>
		/// <returns>Instance Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "alltasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List AllTasks(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Pre-cache methods that are useful
        /// 
        /// Methods currently capable of being precached:
        /// 
        /// * notification-custom - The method that pre-caches notification settings for requests that are sent out, default expires in two years or 730 days. 
        /// * file - Useful because when a file is found, it intiailizes a whole library of features and can take about 1-3 seconds. 
        /// 
        /// </summary>
        /// <param name="data_instance_id">Your Customer ___ User ___</param>
        /// <param name="cachetype">The method (see above)</param>
        /// <returns>Status (200)</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
        [WebGet(UriTemplate = "boot/precache/{data_instance_id}/{cachetype}", BodyStyle = WebMessageBodyStyle.Bare)]
        int Precache(string data_instance_id, string cachetype);

        /// <summary>
        /// Healthcheck API endpoint
        /// </summary>
        [OperationContract]
		[DynamicContentType]
		[EndpointAccess(Accessible = EndpointAccessible.Open)]
		[WebGet(UriTemplate = "healthcheck", BodyStyle = WebMessageBodyStyle.Bare)]
		string Healthcheck();

		/// <summary>
		/// Opens a task.
		/// </summary>
		/// <param name="ireciptask_sid">instance recipient task sid</param>
		/// <returns>Instance Recipient Task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/open/{ireciptask_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask OpenTask(string ireciptask_sid);

		/// <summary>
		/// Reassigns a task.
		/// </summary>
        /// <param name="ireciptask_sid">instance recipient task sid</param>
        /// <param name="member_sid">member sid</param>
		/// <returns>Return data</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/{ireciptask_sid}/reassign/?member_sid={member_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        ReturnData ReassignTask(string ireciptask_sid, string member_sid);

        /// <summary>
        /// Reassigns multiple tasks.
        /// </summary>
        /// <param name="member_sid">member sid</param>
        /// <param name="irtSIDs">reciept sids</param>
        /// <returns></returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "task/bulkreassign/?member_sid={member_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        int ReassignMultipleTasks(string member_sid, string[] irtSIDs);

		/// <summary>
		/// Cancels a task.
		/// </summary>
		/// <param name="ireciptask_sid">instancerecipienttask sid</param>
		/// <returns>Return data</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/{ireciptask_sid}/cancel", BodyStyle = WebMessageBodyStyle.Bare)]
		ReturnData CancelTask(string ireciptask_sid);

		/// <summary>
		/// Sets the state of a task.
		/// </summary>
		/// <param name="ireciptask_sid">instancerecipienttask sid</param>
		/// <param name="status">status</param>
		/// <returns>success</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.GuestUser })]
        [WebInvoke(UriTemplate = "task/setstate/{ireciptask_sid}/{status}", BodyStyle = WebMessageBodyStyle.Bare)]
        string SetState(string ireciptask_sid, string status);

		/// <summary>
		/// Gets data for a single instance recipient task.
		/// </summary>
		/// <param name="ireciptask_sid">instance recipient task sid</param>
		/// <returns>Instance Recipient Task</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/select/{ireciptask_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask Select(string ireciptask_sid);

        /// <summary>
        /// Gets a data-responsive stream for a task form-from-task execution
        /// </summary>
        /// <param name="sid">Initial recipient task sid</param>
        /// <param name="complete_mode">true to complete the recipient task</param>
        /// <param name="operation">Form question workflow event</param>
        /// <param name="data">A list of data to pass to the request</param>
        /// <returns></returns>
        [OperationContract]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
        [WebGet(UriTemplate = "task/execute-stream/{sid}/{complete_mode}/?op={operation}&data={data}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ExecuteTaskActionStream(string sid, string complete_mode, string operation, string data);

        /// <summary>
		/// Gets a data-responsive form-from-task execution
		/// </summary>
		/// <param name="sid">Initial recipient task sid</param>
		/// <param name="complete_mode">true to complete the recipient task</param>
        /// <param name="operation">Form question workflow event</param>
		/// <param name="data">A list of data to pass to the request</param>
		/// <returns></returns>
		[OperationContract]
		[DynamicContentType]
		[EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebGet(UriTemplate = "task/execute/{sid}/{complete_mode}/?op={operation}&data={data}", BodyStyle = WebMessageBodyStyle.Bare)]
		ReturnData ExecuteTaskAction(string sid, string complete_mode, string operation, string data);

		/// <summary>
        /// Posts a data-responsive form-from-task execution
		/// </summary>
		/// <param name="sid">Initial recipient task sid</param>
		/// <param name="complete_mode">true to complete the recipient task</param>
		/// <param name="request_name">request name</param>
		/// <param name="client_sid">client sid</param>
		/// <param name="operation">Form question workflow event and data</param>
		/// <returns></returns>
		[OperationContract]
		[DynamicContentType]
        [EndpointAccess(new[] { EndpointContext.DefaultUser })]
		[WebInvoke(UriTemplate = "task/execute-submit/{sid}/{complete_mode}/?request_name={request_name}&client_sid={client_sid}")]
		ReturnData ExecutePostTaskAction(string sid, string complete_mode, string request_name, string client_sid, PostData operation);


        /// <summary>
        /// Method to create a result with a large post body (such as form submission with many questions).
        /// 
        /// Anonymous objects are casted to JSON objects.
        /// </summary>
        /// <param name="streamPost">posted form data</param>
        /// <returns>On the root of the tree "result" key with "success" and "data" keys with the associated data</returns>
        [OperationContract]
        [EndpointAccess(Accessible = EndpointAccessible.Open)]
        [WebInvoke(UriTemplate = "task/poststream")]
        Stream ExecutePostStream(Stream streamPost);

		/// <summary>
		/// Instance mapping to return a mapped list of data. Specific to Mapping Widget
		/// </summary>
		/// <param name="taskprefills">task prefill to get mapping values</param>
		/// <param name="instance_sid">instance evaluated</param>
		/// <param name="reciptask_sid">task evaluated</param>
        /// <param name="client_sid">client evaluated</param>
		/// <returns>array of values</returns>
		[OperationContract]
		[DynamicContentType]
		[WebInvoke(UriTemplate = "instance/mapping-values/?instance_sid={instance_sid}&reciptask_sid={reciptask_sid}&client_sid={client_sid}")]
        [EndpointAccess(AccessLevels = new[] { EndpointContext.ApiUser }, Accessible = EndpointAccessible.ByUser)]
		TaskPrefill[] GetTaskPrefillValues(TaskPrefill[] taskprefills, string instance_sid, string reciptask_sid, string client_sid);

        /// <summary>
        /// Returns the top record value based on tabletypes priority order
        /// </summary>
        /// <param name="processtask_sid">task sid</param>
        /// <param name="reciptask_sid">recipient task sid</param>
        /// <param name="client_sid">client sid</param>
		/// <returns>a single value from the record</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "instance/{processtask_sid}/{reciptask_sid}/prefillvalues/?clientSid={client_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		PrefillValue[] GetTaskPrefillValuesByPriority(string processtask_sid, string reciptask_sid, string client_sid);

        /// <summary>
        /// Returns the top record value from a copied parent instance with priority order
        /// </summary>
        /// <param name="processtask_sid">task sid</param>
        /// <param name="reciptask_sid">recipient task sid</param>
        /// <param name="copiedparent_sid">copy from instance sid</param>
		/// <returns>a single value from the record</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "instance/{processtask_sid}/{reciptask_sid}/prefillvaluesfromcopy/{copiedparent_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		PrefillValue[] GetTaskPrefillValuesFromCopiedParent(string processtask_sid, string reciptask_sid, string copiedparent_sid);

		/// <summary>
		/// Gets the Task's Condition or Source Data Column
		/// </summary>
		/// <param name="sid">sid of task</param>
		/// <param name="operation">pass op with a value of rule/source to filter data with data objects only vs. forms only</param>
		/// <returns>Task Rule Options</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/config/ruleoptions/{sid}/?op={operation}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetTaskRuleOptions(string sid, string operation);

		/// <summary>
		/// Gets the Task's Condition or Source Data Column for approval tasks
		/// </summary>
		/// <param name="sid">sid of task</param>
		/// <param name="original_sid">original sid of task to copy source forms from</param>
		/// <param name="operation">pass op with a value of rule/source to filter data with data objects only vs. forms only</param>
		/// <returns>Task Rule Options</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/config/approvalruleoptions/{sid}/{original_sid}/?op={operation}", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] GetApprovalTaskRuleOptions(string sid, string original_sid, string operation);

		/// <summary>
		/// Get a recipient task's name (has to use a itask.recept_task_sid or task sid, not an instance recipient task sid)
		/// </summary>
		/// <param name="task_sid">task sid</param>
		/// <returns>Task Name</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/name/{task_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		string TaskName(string task_sid);

		/// <summary>
        /// Lists all tasks for contact_sid
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
		/// <returns>Task List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/processlist/{contact_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		Task.List ListProcessTasksByUser(string contact_sid);

        /// <summary>
        /// Lists all tasks for contact_sid
        /// </summary>
        /// <param name="contact_sid">contact sid</param>
		/// <returns>Instance Recipient List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "task/openlist/{contact_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List ListOpenTasksByUser(string contact_sid);

        /// <summary>
        /// Discovers the appropriate task configuration.
        /// </summary>
        /// <param name="process_sid">process sid</param>
        /// <param name="task_sid">task sid</param>
        /// <param name="ireciptask_sid">instance recepient task SID</param>
        /// <param name="contenttype">content type</param>
		/// <returns>Task Configuration</returns>
		[OperationContract]
        [WebGet(UriTemplate = "processes/tasks/configuration/discover/{contenttype}?process_sid={process_sid}&task_sid={task_sid}&ireciptask_sid={ireciptask_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
		System.IO.Stream DiscoverTaskConfiguration(string process_sid, string task_sid, string ireciptask_sid, string contenttype);

		/// <summary>
		/// Gets a representation of an instance's task detail.
		/// </summary>
		/// <param name="ireciptask_sid">instance recipient task sid</param>
		/// <param name="contenttype">resource or form_data content type</param>
		/// <returns>Detail</returns>
		[OperationContract]
        [WebGet(UriTemplate = "requests/tasks/{ireciptask_sid}/detail/{contenttype}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetRecipientTaskDetail(string ireciptask_sid, string contenttype);

        /// <summary>
        /// The request body arrives as a raw Stream, so WCF does not deserialize it. The
        /// contenttype path segment tells the implementation how to read the body and how to shape
        /// the response. For a Bare invoke with a Stream body, the stream must be the only body
        /// parameter. Everything else has to come from the URI, which is why request_name and
        /// client are in the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "processes/{process_sid}/requests/new/{contenttype}?request_name={request_name}&client={client_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream StartRequestWithData(string process_sid, string client_sid, string request_name, string contenttype, Stream taskData);

        /// <summary>
        /// This is the same input as StartRequestWithData, on a route with an extra "detail"
        /// literal. The literal keeps the two templates distinct, because otherwise "detail" would
        /// be read as {contenttype}.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "processes/{process_sid}/requests/new/detail/{contenttype}?request_name={request_name}&client={client_sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream StartRequestWithDataReturnDetail(string process_sid, string client_sid, string request_name, string contenttype, Stream taskData);

        /// <summary>
        /// The task data is posted as a raw stream and interpreted according to the contenttype
        /// segment. The response is also a Stream, so the implementation writes the output and its
        /// content type directly.
        /// </summary>
        [OperationContract]
		[WebInvoke(UriTemplate = "requests/tasks/{ireciptask_sid}/complete/{contenttype}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream CompleteTask(string ireciptask_sid, string contenttype, Stream taskData);

		/// <summary>
		/// Approves the task from the emailer - makes sure the user is in the group or the group is dynamic based on the current db-ised token
		/// </summary>
		/// <param name="ireciptask_sid">instance recipient task sid</param>
		/// <param name="choice_sid">choice sid</param>
		/// <param name="authtoken">The pseduo auth token and verification (shared secret and !verify = openssl_random_pseduo_bytes(20);) that was sent with the approver's mail</param>
		/// <remarks>Note that the strings generated by openssl_random_pseduo_bytes may break .. when using them in the url.  We urlsafeB64encode the token and send it to the end user</remarks>
		/// <returns>Stream</returns>
		[OperationContract]
        [EndpointAccess(new[] { EndpointContext.ApprovalTokenTask }, Accessible = EndpointAccessible.ByUserUnsigned, AuthorizeFailMessage = "Approval selection already recorded or you do not have access to this link.")]
		[WebGet(UriTemplate = "requests/tasks/{ireciptask_sid}/approve/?choice={choice_sid}&approval_token={authtoken}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ApproveTask(string ireciptask_sid, string choice_sid, string authtoken);

		/// <summary>
		/// This method is used when an emailed approval response leads to the request workbench with comments.
		/// We add comments to the comments stream.
		/// We then proceed to take the selected approval button and make the approval in the user's behalf with a link in the comment thread to the comment spot.
		/// </summary>
		/// <param name="ireciptask_sid">instance recipient task sid</param>
		/// <param name="choice_sid">choice sid</param>
		/// <param name="comments_to_add">comment(s) to add to the approve/reject actions</param>
		/// <param name="authtoken">The pseduo auth token and verification (shared secret and !verify = openssl_random_pseduo_bytes(20);) that was sent with the approver's mail</param>
		/// <remarks>Note that the strings generated by openssl_random_pseduo_bytes may break .. when using them in the url.  We urlsafeB64encode the token and send it to the end user</remarks>
		/// <returns>Stream</returns>
		[OperationContract]
        [EndpointAccess(new[] { EndpointContext.ApprovalTokenTask }, Accessible = EndpointAccessible.ByUserUnsigned, AuthorizeFailMessage = "Approval selection already recorded or you do not have access to this link.")]
		[WebGet(UriTemplate = "requests/tasks/{ireciptask_sid}/commentapprove/?choice={choice_sid}&comments={comments_to_add}&approval_token={authtoken}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream ApproveTaskWithComments(string ireciptask_sid, string choice_sid, string comments_to_add, string authtoken);

		/// <summary>
		/// Lists instance recipient tasks in the system for current user with permission filtering. 
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filters</param>
		/// <returns>instance recipient task list</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "mytasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserTasks(string page, string count, string sort, string dir, string filters);

		/// <summary>
		/// List instance recipient tasks of statuses symbolizing that the task hasn’t been completed yet for the current user.
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filters</param>
		/// <returns>instance recipient task list</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "myopentasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserOpenTasks(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// List instance recipient tasks of statuses symbolizing that users must take a specific action on them for the current user.
        /// </summary>
        /// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filters</param>
		/// <returns>instance recipient task list</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "myprioritytasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserPriorityTasks(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Lists instance recipient tasks of statuses symbolizing that the task has been completed for the current user. 
        /// </summary>
        /// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filters</param>
		/// <returns>instance recipient task list</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "mytaskhistory/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserCompletedTasks(string page, string count, string sort, string dir, string filters);

		/// <summary>
		/// Past Due Tasks
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filters</param>
		/// <returns>Past Due Tasks</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "mypastduetasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserPastDueTasks(string page, string count, string sort, string dir, string filters);

		/// <summary>
		/// My Due Tasks
		/// </summary>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
		/// <param name="filters">filters</param>
		/// <returns>My Due Tasks</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "myduetasks/{page}/{count}/{sort}/{dir}/?filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
		InstanceRecipientTask.List UserDueTasks(string page, string count, string sort, string dir, string filters);       
        
		#region DeepDiveGrid
	    /// <summary>
		/// Get user tasks deep dive summary
		/// </summary>
		/// <param name="status">status</param>
		/// <param name="page">page, 1 indexed</param>
		/// <param name="count">number of items to fetch</param>
		/// <param name="sort">field to sort by</param>
		/// <param name="dir">direction</param>
        /// <param name="filters">filters</param>
        /// <param name="total">total</param>
        /// <param name="persistent">persistent</param>
		/// <returns>Deep dive tasks summary</returns>
		[OperationContract]
	    [DynamicContentType]
	    [WebGet(UriTemplate = "mytasks/{status}/{page}/{count}/{sort}/{dir}/?total={total}&filters={filters}&persistent={persistent}", BodyStyle = WebMessageBodyStyle.Bare)]
		DataItemsContainer GetUserTasksArray(string status, string page, string count, string sort, string dir, string filters, string total, string persistent);

		#endregion DeepDiveGrid
        #endregion

        /*
         * UTILITIES
         */
        #region Utilities

        /// <summary>
        /// Enum Timezones
        /// </summary>
        /// <returns>Array of Timezones</returns>
        [OperationContract]
        [DynamicContentType]
        [EndpointAccess(new []{EndpointContext.DefaultUser})]
		[WebGet(UriTemplate = "utilities/timezone", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListTimeZones();

		/// <summary>
		/// Enum Languages
		/// </summary>
		/// <returns>Array of Languages</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "utilities/languages", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListLanguages();

		/// <summary>
		/// Enum Locales
		/// </summary>
		/// <returns>Array of Locales</returns>
		[OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "utilities/locales", BodyStyle = WebMessageBodyStyle.Bare)]
		object[][] ListLocales();

        /// <summary>
        /// Get tree structured data from XML data
        /// </summary>
        /// <returns>Array of Nodes</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(UriTemplate = "xpath/nodetree", BodyStyle = WebMessageBodyStyle.Bare)]
        XPathTreeNode GenerateNodeTree(string xml);

        #endregion

        /*
         * WIDGET
         */
        #region Widgets

        /// <summary>
        /// Selects a widget
        /// </summary>
        /// <param name="sid">Wdget sid</param>
		/// <returns>Widget</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "widgets/{sid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Widget WidgetGet(string sid);

        /// <summary>
        /// Lists Widgets - for admin 
        /// </summary>
        /// <param name="page">page, 1 indexed</param>
        /// <param name="count">number of items to fetch</param>
        /// <param name="sort">field to sort by</param>
        /// <param name="dir">direction</param>
        /// <param name="filters">filter text</param>
		/// <returns>Widget List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "widgets/admin/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Widget.List WidgetAdminList(string page, string count, string sort, string dir, string filters);

        /// <summary>
        /// Lists Widgets - for user 
        /// </summary>
        /// <returns>Widget List</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "widgets/user/?start={page}&count={count}&sort={sort}&dir={dir}&filters={filters}", BodyStyle = WebMessageBodyStyle.Bare)]
        Widget.List WidgetUserList(string page, string count, string sort, string dir, string filters);

        /// <summary>
		/// Lists Widgets - for user 
		/// </summary>
		/// <returns>Widget List</returns>
		[OperationContract]
		[DynamicContentType]
		[WebGet(UriTemplate = "widgets/user/all", BodyStyle = WebMessageBodyStyle.Bare)]
		Widget.List WidgetUserListAll();

        /// <summary>
        /// Deletes a widget
        /// </summary>
        /// <param name="sid">widget sid</param>
        /// <returns>rows deleted</returns>
        [OperationContract]
        [DynamicContentType]
        [WebGet(UriTemplate = "widgets/{sid}/delete", BodyStyle = WebMessageBodyStyle.Bare)]
        int WidgetDelete(string sid);

        /// <summary>
        /// Saves a widget.
        /// </summary>
        /// <returns>A widget</returns>
        [OperationContract]
        [DynamicContentType]
        [WebInvoke(Method = "POST", UriTemplate = "widgets/save", BodyStyle = WebMessageBodyStyle.Bare)]
        Widget WidgetSave(Widget w);
        #endregion
    }
}
