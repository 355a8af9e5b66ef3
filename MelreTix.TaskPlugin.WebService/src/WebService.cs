/*
 * Calls an external web service over SOAP 1.1, SOAP 1.2, HTTP POST or HTTP GET, and turns values
 * from its XML reply, or from a later inbound message, into runtime data rows. At design time the
 * Post* methods store connection settings, message templates, request parameters and data
 * mappings, and the Get* methods hand them back. SaveSettings flattens everything into config data
 * rows, and LoadConfigData rebuilds it, including two older storage formats. At run time
 * LoadCurrentTaskInfo supplies the task id, and ExecuteServiceRequest merges parameter values into
 * the post template, sends it through WebServicePost and extracts mapped values with AssignData.
 * PostDataFromSOAP runs the same extraction on an inbound message. Both runtime paths set
 * _taskState, which CompleteTask returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using MelreTix.TaskPlugin;

/// <summary>
/// Relies on Task_Base for config-data storage, _mappingParams, _processTasks, _configData and
/// runtime-data export, none of which are declared here.
/// </summary>
public class WebService : Task_Base
{
    #region Old Variables
    /// <summary>
    /// Endpoint address; for HttpGet the merged message is appended to it verbatim to form the
    /// request URL.
    /// </summary>
    protected string _wsUrl;
    /// <summary>
    /// Matched exactly against "Soap 1.1", "Soap 1.2", "HttpPost" and "HttpGet" in
    /// CreateWebRequest; GetConfigSettings reports "Soap 1.1" when it is null.
    /// </summary>
    protected string _postType;
    protected string _soapAction;
    protected string _useProxy;
    /// <summary>
    /// A non-empty value routes requests through a WebProxy and also turns off the XmlResolver when
    /// replies are parsed.
    /// </summary>
    protected string _proxyAddress;
    /// <summary>
    /// Either a single name or two parts split at a backslash; CreateWebRequest turns it into
    /// NetworkCredential arguments.
    /// </summary>
    protected string _proxyUsername;
    protected string _proxyPassword;
    /// <summary>
    /// Request template; each parameter name found in it is replaced with the parameter's escaped
    /// value.
    /// </summary>
    private string _postMsg;
    /// <summary>
    /// Returned as the MessageXml cell by GetResponseDataMappings; the request itself is not built
    /// from it.
    /// </summary>
    private string _getMsg;
    /// <summary>
    /// When non-empty, a successful call leaves the task in Started, waiting for PostDataFromSOAP.
    /// </summary>
    private string _inboundMsg;
    private string _tasksid;
    private string _itasksid;
    private string _ireciptasksid;
    /// <summary>
    /// Read from the config key spelled "Paramters"; stored data must use that spelling.
    /// </summary>
    private string _legacyParamsXml;

    /// <summary>
    /// Keyed by the old column name, such as "Response: _Name", with the XPath as the value; filled
    /// only by the legacy branch of LoadConfigData.
    /// </summary>
    private Dictionary<string, string> _legacyMappings;
    #endregion

    #region New Variables
    /// <summary>
    /// Holds both reply mappings and inbound mappings in one list; MessageSource ("Response" or
    /// "Inbound") separates them.
    /// </summary>
    protected List<InboundDataMapping> _inboundDataMappings;
    protected TaskState _taskState;
    /// <summary>
    /// Rebuilt on every DetectNamespaces call, with entries shaped "prefix: uri".
    /// </summary>
    protected ArrayList _DetectedNamespaces;
    /// <summary>
    /// "Yes" strips namespaces before XPath runs, and "No" builds a namespace manager; AssignData
    /// turns null or empty into "No".
    /// </summary>
    protected string _ignoreNamespaces = "No";

    #endregion

    #region Implementation - Task_Base
    /// <summary>
    /// Takes an array of config data that specifies the data points to load.
    /// </summary>
    /// <param name="configData"></param>
    public void LoadConfigData(object[][] configData)
    {
        // Compatibilty with old config data
        if (configData != null)
        {
            // The older format is recognised by any column name containing ": _". Row 0 holds
            // names, row 1 values, and row 2 fallback values.
            if (configData[0].Where(o => (o as string).IndexOf(": _") != -1).Count() > 0)
            {
                for (int c = 0; c < configData[0].Length; c++)
                {
                    if ((configData[0][c] as string).IndexOf(": _") != -1)
                    {
                        _legacyMappings = _legacyMappings ?? new Dictionary<string, string>();
                        // Dictionary.Add throws on a repeated column name, so legacy data with
                        // duplicate mapping names fails to load.
                        _legacyMappings.Add(configData[0][c] as string, configData[1][c] as string);
                    }

                    // Every column, not only the mapping columns, takes its row-2 value when row 1
                    // is null, e.g. [null] over ["x"] becomes "x".
                    if(configData[1][c] == null)
                    {
                        configData[1][c] = configData[2][c];
                    }
                }

                // Keeps only the name and value rows once the fallback row has been folded into
                // the value row.
                configData = configData.Take(2).ToArray();
            }
        }


        // Base parsing must run before any GetConfigVal call, and HasConfigData then guards every
        // read below.
        base.InitializeConfigData(configData);

        if (base.HasConfigData)
        {
            _wsUrl = base.GetConfigVal("WSUrl") as string;
            _postType = base.GetConfigVal("PostType") as string;
            _soapAction = base.GetConfigVal("SoapAction") as string;
            _proxyPassword = base.GetConfigVal("ProxyPassword") as string;
            _proxyUsername = base.GetConfigVal("ProxyUsername") as string;
            _proxyAddress = base.GetConfigVal("ProxyUrl") as string;
            _ignoreNamespaces = base.GetConfigVal("IgnoreNamespaces") as string;

            _postMsg = base.GetConfigVal("PostMsg") as string;
            _getMsg = base.GetConfigVal("GetMsg") as string;
            _inboundMsg = base.GetConfigVal("InboundMsg") as string;

            _legacyParamsXml = base.GetConfigVal("Paramters") as string;
            if (!string.IsNullOrEmpty(_legacyParamsXml))
            {
                // Fills _mappingParams from the serialized condition list before the ParameterName
                // rows are checked.
                LoadSerializedParams(_legacyParamsXml);
            }

            if(_legacyMappings != null)
            {
                // Order matters: legacy mappings are loaded first, and LoadInboundParamMappings,
                // if InboundParam rows exist, assigns a new list that replaces them.
                LoadLegacyMappings();
            }

            if (ConfigSettingExists("ParameterName"))
            {
                LoadParametersFromConfig();
            }

            if (ConfigSettingExists("InboundParam"))
            {
                LoadInboundParamMappings();
            }
        }

    }

    /// <summary>
    /// Load the mapping rules defined for the inbound message
    /// </summary>
    public void LoadInboundParamMappings()
    {
        // Builds one mapping per config row c, reading the four Inbound* columns of that row;
        // these are the columns SaveSettings writes.
        _inboundDataMappings = _configData
            .Where(c => GetConfigVal("InboundParam") != null)
            .Select(c => new InboundDataMapping()
            {
                ParamName = GetConfigVal("InboundParam", c) as string,
                Path = GetConfigVal("InboundPath", c) as string,
                DataType = GetConfigVal("InboundDataType", c) as string,
                MessageSource = GetConfigVal("InboundMsgSource", c) as string
            }).ToList();
    }

    /// <summary>
    /// Post web service connection settings from design time
    /// </summary>
    /// <param name="taskSettings"></param>
    public void PostTaskSettings(IEnumerable<object[]> taskSettings)
    {
        // Each entry is a [name, value] pair; ToDictionary throws when a name appears twice.
        var setting = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);

        if (setting.ContainsKey("WSUrl"))
        {
            //Detail data
            _wsUrl = setting["WSUrl"] as string;
            // When WSUrl is present the indexer also requires PostType and UseProxy keys, or it
            // throws KeyNotFoundException.
            _postType = setting["PostType"] as string;
            if (setting.ContainsKey("SoapAction"))
            {
                _soapAction = setting["SoapAction"] as string;
            }

            //Proxy
            if ((setting["UseProxy"] as string).Equals("Yes") && setting.ContainsKey("ProxyUrl"))
            {
                _proxyAddress = setting["ProxyUrl"] as string;
                _proxyUsername = setting.ContainsKey("ProxyUsername") ? setting["ProxyUsername"] as string : null;
                _proxyPassword = setting.ContainsKey("ProxyPassword") ? setting["ProxyPassword"] as string : null;
            }
            else
            {
                _proxyAddress = null;
                _proxyUsername = null;
                _proxyPassword = null;
            }

            // namespaces
            if (setting.ContainsKey("IgnoreNamespaces"))
            {
                // Left unchanged when the key is not posted.
                _ignoreNamespaces = setting["IgnoreNamespaces"] as string;
            }
        }
        else
            throw new Exception("A Url must be specified");
    }

    /// <summary>
    /// Post message templates from design time
    /// </summary>
    /// <param name="templateSettings"></param>
    public void PostTemplateSettings(IEnumerable<object[]> templateSettings)
    {

        // fill configuration data from design time
        var setting = templateSettings.ToDictionary(o => o[0].ToString(), o => o[1] as string);

        // A template missing from the posted set is cleared, so each post replaces all three
        // templates.
        _postMsg = setting.ContainsKey("PostMsg") ? setting["PostMsg"] : null;
        _getMsg = setting.ContainsKey("GetMsg") ? setting["GetMsg"] : null;
        _inboundMsg = setting.ContainsKey("InboundMsg") ? setting["InboundMsg"] : null;

    }

    /// <summary>
    /// Post request parameter mapping from design time
    /// </summary>
    /// <param name="parameterSettings"></param>
    public void PostParameterSettings(object[][] parameterSettings)
    {
        // Replaces the whole parameter list; each row is [name, "type|field|taskSid"].
        _mappingParams = parameterSettings.Select(o =>
        {
            MappingParameter mp = new MappingParameter();
            mp.ParameterName = o[0] as string;


            // With a null second column the prefill properties stay unset and only the name is
            // kept.
            if (o[1] != null)
            {
                // "A|B|C" gives PrefillType A, PrefillField B and TaskSID C; "A|B" leaves TaskSID
                // null; a value with no '|' throws IndexOutOfRangeException at ms[1].
                string[] ms = (o[1] as string).Split('|');
                mp.PrefillType = ms[0];
                mp.PrefillField = ms[1];
                mp.TaskSID = ms.Length > 2 ? ms[2] : null;
            }

            return mp;
        }).ToList();
    }

    /// <summary>
    /// Post Data mappings for Web services
    /// </summary>
    /// <param name="dataMappings"></param>
    public void PostResponseDataMappings(object[][] dataMappings)
    {
        PostDataMappings(dataMappings, "Response");
    }

    /// <summary>
    /// Same as PostResponseDataMappings but replaces the mappings whose source is "Inbound".
    /// </summary>
    public void PostInboundDataMappings(object[][] dataMappings)
    {
        PostDataMappings(dataMappings, "Inbound");
    }

    /// <summary>
    /// Post Data mappings
    /// </summary>
    /// <param name="inboundDataMappings"></param>
    /// <param name="type"></param>
    public void PostDataMappings(object[][] inboundDataMappings, string type)
    {
        // Rows are either [source] alone, used as an empty placeholder, or [param, path, dataType,
        // source]; MessageSource comes from the row, not from type.
        List<InboundDataMapping> updated = inboundDataMappings.Select(o =>
        {
            if (o.Length == 1)
            {
                return new InboundDataMapping()
                {
                    MessageSource = o[0] as string
                };
            }
            return new InboundDataMapping()
            {
                ParamName = o[0] as string,
                Path = o[1] as string,
                DataType = o[2] as string,
                MessageSource = o[3] as string
            };
        }).ToList();

        if (_inboundDataMappings == null)
        {
            _inboundDataMappings = new List<InboundDataMapping>();
        }

        // Exact, case-sensitive removal of every stored mapping of this type, whatever the new
        // rows contain.
        _inboundDataMappings.RemoveAll((InboundDataMapping dm) => dm.MessageSource == type);

        // The batch is added only when its first row has a Path, so a lone placeholder row simply
        // clears this type's mappings.
        if (updated != null && updated.Count() > 0 && updated[0].Path != null)
        {
            _inboundDataMappings.AddRange(updated);
        }
    }

    /// <summary>
    /// Post current tasks for source of parameter mappings
    /// </summary>
    /// <returns></returns>
    public object[][] GetPrefillTasksList()
    {
        // One [SID, Name, TaskTypeSID] row for every task of the process.
        return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Get a list of form tasks for reference by the condition (and eventually maybe inbound messages)
    /// </summary>
    /// <returns></returns>
    public object[][] GetFormTaskList()
    {
        // Keeps tasks whose TaskTypeSID equals a fixed type identifier, compared
        // case-insensitively, in the same row shape as GetPrefillTasksList.
        return _processTasks.Where(t => t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase))
            .Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Get web service connection settings at runtime
    /// </summary>
    /// <returns></returns>
    public object[][] GetConfigSettings()
    {
        // Returns an empty array when no URL has been set.
        Dictionary<string, object> setting = new Dictionary<string, object>();

        if (_wsUrl != null)
        {
            //Detail data
            setting["WSUrl"] = _wsUrl;
            setting["PostType"] = _postType ?? "Soap 1.1";
            setting["SoapAction"] = _soapAction;

            //Proxy
            if (_proxyAddress != null)
            {
                // "UseProxy" is emitted only when an address exists; without a proxy the key is
                // absent.
                setting["UseProxy"] = "Yes";
                setting["ProxyUrl"] = _proxyAddress;
                setting["ProxyUsername"] = _proxyUsername;
                setting["ProxyPassword"] = _proxyPassword;
            }

            //Namespaces
            if (_ignoreNamespaces != null)
            {
                setting["IgnoreNamespaces"] = _ignoreNamespaces;
            }
        }


        // return the array of configuration data
        return setting.Select(o => new object[] { o.Key, o.Value }).ToArray();

    }

    /// <summary>
    /// Get message templates at runtime
    /// </summary>
    /// <returns></returns>
    public object[][] GetTemplateSettings()
    {
        // Initialize the collection
        List<object[]> settings = new List<object[]>(3);

        // Add settings
        if (_postMsg != null) settings.Add(new object[] { "PostMsg", _postMsg });
        // Only non-null templates are returned, so an unset template has no row at all.
        if (_getMsg != null) settings.Add(new object[] { "GetMsg", _getMsg });
        if (_inboundMsg != null) settings.Add(new object[] { "InboundMsg", _inboundMsg });

        return settings.ToArray();
    }

    /// <summary>
    /// Get request parameter mapping at runtime
    /// </summary>
    /// <returns></returns>
    public object[][] GetRequestParams()
    {
        if (_mappingParams != null)
        {
            return _mappingParams.Select(p =>
            {
                // Reverses the PostParameterSettings format; a null TaskSID gives a trailing
                // separator, e.g. "A|B|".
                return new object[] { p.ParameterName, p.PrefillType + "|" + p.PrefillField + "|" + p.TaskSID, p.Description };
            }).ToArray();
        }

        // Null, not an empty array, when no parameters are loaded.
        return null;
    }

    /// <summary>
    /// Post Data mappings for Web Services runtime
    /// </summary>
    /// <returns></returns>
    public object[][] GetResponseDataMappings()
    {
        // Row 0 is a header naming the five columns; mapping rows follow with an empty MessageXml
        // cell.
        List<object[]> mCollection = new List<object[]>();
        mCollection.Add(new object[] { "ParamName", "Path", "DataType", "MessageSource", "MessageXml" });
        if(_inboundDataMappings != null)
        {
            mCollection.AddRange(_inboundDataMappings.Where(dm => dm.MessageSource != null && dm.MessageSource.Equals("Response", StringComparison.OrdinalIgnoreCase))
                .Select(dm => new object[] { dm.ParamName, dm.Path, dm.DataType, dm.MessageSource, null }));
        }

        if(mCollection.Count > 1)
        {
            // The reply template is carried in the MessageXml cell of the first mapping row only.
            mCollection[1][4] = _getMsg;
        } else
        {
            // With no mappings the second row is the single-element [template], the same shape
            // PostDataMappings treats as a placeholder.
            mCollection.Add(new object[] { _getMsg });
        }
        

        return mCollection.ToArray();
    }

    /// <summary>
    /// Mirror of GetResponseDataMappings for "Inbound" mappings, carrying _inboundMsg instead of
    /// _getMsg.
    /// </summary>
    public object[][] GetInboundDataMappings()
    {
        List<object[]> mCollection = new List<object[]>();
        mCollection.Add(new object[] { "ParamName", "Path", "DataType", "MessageSource", "MessageXml" });

        if (_inboundDataMappings != null)
        {
            mCollection.AddRange(_inboundDataMappings.Where(dm => dm.MessageSource != null && dm.MessageSource.Equals("Inbound", StringComparison.OrdinalIgnoreCase))
                .Select(dm => new object[] { dm.ParamName, dm.Path, dm.DataType, dm.MessageSource, null }));
        }

        if(mCollection.Count > 1)
        {
            mCollection[1][4] = _inboundMsg;
        } else
        {
            mCollection.Add(new object[] { _inboundMsg });
        }
        
        return mCollection.ToArray();
    }

    /// <summary>
    /// Query mappings for web services; none are provided
    /// </summary>
    /// <returns></returns>
    public object[][] GetQueryMappings()
    {
        // Web service tasks expose no query mappings.
        return null;
    }

    /// <summary>
    /// Gets the new ConfigData instance that will be stored in the database.
    /// </summary>
    /// <returns></returns>
    public object[][] SaveSettings()
    {
        // Determine what data to save based on the current state

        // Setup the base attribute names
        base.SetConfigDataAttributes( "WSUrl", "PostType", "SoapAction", "ProxyPassword", "ProxyUsername", "ProxyUrl",
            "GetMsg", "PostMsg", "InboundMsg", "ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field",
            "InboundParam", "InboundPath", "InboundDataType", "InboundMsgSource" , "IgnoreNamespaces");

        // Append the static column values
        base.AppendToConfigData("WSUrl", _wsUrl, "PostType", _postType,
                "SoapAction", _soapAction, "ProxyPassword", _proxyPassword, "ProxyUsername", _proxyUsername,
                "ProxyUrl", _proxyAddress, "GetMsg", _getMsg, "PostMsg", _postMsg, "IgnoreNamespaces", _ignoreNamespaces,
                "InboundMsg", _inboundMsg);

        // Append the parameters
        if (_mappingParams != null)
        {
            // Parameter i and inbound mapping i are both written to config row i, so the two lists
            // share rows and the longer one decides the row count.
            for (int i = 0; i < _mappingParams.Count; i++)
            {
                AppendToConfigData(i, "ParameterName", _mappingParams[i].ParameterName,
                    "Prefill Task", _mappingParams[i].TaskSID,
                    "Prefill Field", _mappingParams[i].PrefillField,
                    "Prefill Field Type",  _mappingParams[i].PrefillType);
            }
        }

        if (_inboundDataMappings != null)
        {
            // Placeholder mappings without a ParamName are dropped from the field itself, not only
            // from the saved data.
            _inboundDataMappings = _inboundDataMappings.Where(dm => dm.ParamName != null).ToList();
            for (int i = 0; i < _inboundDataMappings.Count; i++)
            {
                AppendToConfigData(i, "InboundParam", _inboundDataMappings[i].ParamName,
                    "InboundPath", _inboundDataMappings[i].Path,
                    "InboundDataType", _inboundDataMappings[i].DataType,
                    "InboundMsgSource", _inboundDataMappings[i].MessageSource);
            }
        }

        // The exported rows are what LoadConfigData later receives.
        return ExportConfigData().ToArray();
    }

    /// <summary>
    /// Prefill Parameters settings at runtime
    /// </summary>
    /// <param name="prefillArray"></param>
    public void LoadPrefillParamData(object[][] prefillArray)
    {
        // Delegates to Task_Base, which loads prefill values for _mappingParams.
        base.LoadMappingParamData(prefillArray);
    }

    /// <summary>
    /// At runtime loads information about the currently executing task
    /// </summary>
    /// <param name="taskInfo"></param>
    public void LoadCurrentTaskInfo(object[][] taskInfo)
    {
        // Rows are [name, value] pairs; a missing "Task", "InstanceTaskSID" or "SID" key throws
        // KeyNotFoundException.
        Dictionary<string, object> setting = taskInfo.ToDictionary(o => o[0].ToString(), o => o[1]);
        _tasksid = setting["Task"] as string;
        _itasksid = setting["InstanceTaskSID"] as string;
        _ireciptasksid = setting["SID"] as string;
    }
    #endregion

    /// <summary>
    /// Merges a dictionary of parameters / values into a message string
    /// </summary>
    /// <param name="message"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    public string MergeParametersIntoMessage(string message, Dictionary<string, string> parameters)
    {
        // Plain text substitution: every occurrence of each key is replaced, in dictionary
        // enumeration order. The value is XML-escaped by SecurityElement.Escape, so "a<b" becomes
        // "a&lt;b". A null value removes the key from the text, and an empty key makes Replace
        // throw ArgumentException.
        string mergedContent = message;

        foreach (string param in parameters.Keys)
        {
            // need to escape parameter values first
            mergedContent = mergedContent.Replace(param, System.Security.SecurityElement.Escape(parameters[param]));
        }

        return mergedContent;
    }

    #region WebService Class

    /// <summary>
    /// Creates a web request object
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    private HttpWebRequest CreateWebRequest(string url)
    {
        // Matches are exact and case-sensitive; an unrecognised post type leaves the request's
        // defaults untouched.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        if (_postType.Equals("Soap 1.1"))
        {
            // SOAP 1.1 requires the SOAPAction header, so an empty value is sent when none is
            // configured; SOAP 1.2 sends none.
            request.Headers.Add("SOAPAction", _soapAction ?? "");
            request.ContentType = "text/xml;charset=\"utf-8\"";
            request.Accept = "text/xml";
            request.Method = "POST";
        }
        else if (_postType.Equals("Soap 1.2"))
        {
            request.ContentType = "application/soap+xml; charset=utf-8";
            request.Accept = "application/soap+xml";
            request.Method = "POST";
        }
        else if (_postType.Equals("HttpPost"))
        {
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "text/xml";
            request.Method = "POST";
        }
        else if (_postType.Equals("HttpGet"))
        {
            // No content type is set because HttpGet carries its data in the URL.
            request.Accept = "text/xml";
            request.Method = "GET";
        }

        if (!string.IsNullOrEmpty(_proxyAddress))
        {
            WebProxy proxy = new WebProxy();
            // A malformed address throws UriFormatException here, which WebServicePost turns into
            // an error document.
            Uri newUri = new Uri(_proxyAddress);
            proxy.Address = newUri;
            if (!string.IsNullOrEmpty(_proxyUsername))
            {
                proxy.UseDefaultCredentials = false;

                string userName = string.Empty;
                string domain = string.Empty;
                if (_proxyUsername.Contains(@"\"))
                {
                    // For "X\Y" the part before the backslash goes into userName and the part
                    // after into domain; a name without a backslash is treated as the whole user
                    // name.
                    userName = _proxyUsername.Split('\\')[0];
                    domain = _proxyUsername.Split('\\')[1];
                }
                else
                {
                    domain = _proxyUsername;
                }

                if (!string.IsNullOrEmpty(userName))
                {
                    // NetworkCredential takes (user, password, domain), so for "X\Y" Y becomes the
                    // user name and X the domain.
                    proxy.Credentials = new NetworkCredential(domain, _proxyPassword, userName);
                }
                else
                {
                    proxy.Credentials = new NetworkCredential(domain, _proxyPassword);
                }

            }
            else
            {
                // Without a user name the proxy authenticates with the process's default
                // credentials.
                proxy.UseDefaultCredentials = true;
            }
            request.Proxy = proxy;
        }

        return request;
    }

    /// <summary>
    /// Builds a web request, appends the URL and write the project data
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="response"></param>
    /// <returns></returns>
    protected bool WebServicePost(string msg, out XmlDocument response)
    {
        // Result flag: true once any reply has been read, even if that reply was not XML.
        bool t = false;
        response = null;

        HttpWebRequest request = null;
        try
        {
            request = CreateWebRequest(_wsUrl);
            // Any post type containing "Soap", compared case-insensitively, is parsed as XML
            // first, so a malformed template fails before anything is sent.
            if (_postType.IndexOf("Soap", StringComparison.OrdinalIgnoreCase) != -1)
            {
                XmlDocument body = new XmlDocument();
                body.LoadXml(msg);
                using (Stream requestStream = request.GetRequestStream())
                {
                    body.Save(requestStream);
                }
            }
            else if (_postType.Equals("HttpPost", StringComparison.OrdinalIgnoreCase))
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    // HttpPost sends the merged text as is, so the template must already be
                    // form-encoded.
                    StreamWriter sw = new StreamWriter(requestStream);
                    sw.Write(msg);
                    sw.Flush();
                    sw.Close();
                }
            }
            else
            {
                // HttpGet and any other type rebuild the request with the message appended
                // verbatim, so a message "?a=1" becomes the URL suffix.
                request = CreateWebRequest(_wsUrl + msg);
            }
        }
        catch (Exception ex)
        {
            // Setup failures return false with an error document built from the exception.
            response = LoadError(response, ex, out t);
            return t;
        }

        string returnString = string.Empty;
        try
        {
            // Waiting on the handle right away makes the asynchronous call behave as a blocking
            // one.
            IAsyncResult r = request.BeginGetResponse(null, null);
            r.AsyncWaitHandle.WaitOne();
            WebResponse responseData = request.EndGetResponse(r);
            // The true argument lets the reader pick the encoding from a byte order mark, with
            // UTF-8 as the fallback.
            StreamReader reader = new StreamReader(responseData.GetResponseStream(), true);
            returnString = reader.ReadToEnd();
            // Closing the response frees its connection; the host's connection limit counts
            // unclosed ones, and further posts to the same host would wait for them and time out.
            responseData.Close();
            try
            {
                response = new XmlDocument();
                if (!string.IsNullOrEmpty(_proxyAddress))
                {
                    // With a proxy configured, no resolver is used, so DTDs or external references
                    // in the reply are not fetched while parsing.
                    response.XmlResolver = null;
                }

                response.LoadXml(returnString);
            }
            catch
            {
                response = new XmlDocument();
                // A non-XML reply is wrapped in a CDATA section; existing "<![CDATA[" and "]]>"
                // markers are rewritten to "CDATA(" and ")" so they cannot end the wrapper early.
                returnString = returnString.Replace("<![CDATA[", "CDATA(").Replace("]]>", ")");
                response.LoadXml("<response><![CDATA[" + returnString + "]]></response>");
            }
            t = true;
        }
        catch (Exception runerror)
        {
            // Non-success HTTP statuses surface as WebException here, and the error body may still
            // be mapped by AssignData.
            response = LoadError(response, runerror, out t);

        }

        return t;
    }

    /// <summary>
    /// Generates the error message to be included in the response XML
    /// </summary>
    /// <param name="response"></param>
    /// <param name="e"></param>
    /// <param name="ret"></param>
    /// <returns></returns>
    private XmlDocument LoadError(XmlDocument response, Exception e, out bool ret)
    {

        // ret is always false, and errorDoc stays null unless one of the branches below builds it.
        XmlDocument errorDoc = null;
        var output = string.Empty;
        ret = false;

        // A document is built only when response is null or has no content; when it already holds
        // XML, null is returned.
        if (response == null || response.InnerXml == (new XmlDocument()).InnerXml)
        {
            errorDoc = new XmlDocument();

            // Only the exact WebException type takes this branch; subclasses go to the generic
            // branch.
            if (e.GetType() == typeof(WebException))
            {
                WebException we = e as WebException;
                // An XML-typed error body, such as a SOAP fault, becomes the document itself, so
                // mappings can read fault fields.
                if (we.Response != null && we.Response.ContentType.Contains("xml"))
                {
                    StreamReader respReader = new StreamReader(we.Response.GetResponseStream());
                    output = respReader.ReadToEnd();
                    try
                    {

                        errorDoc.LoadXml(output);
                    }
                    catch
                    {
                        errorDoc.LoadXml("<error><![CDATA[" + output + "]]></error>");
                    }
                    ret = false;
                }
                else
                {
                    string xml = "<error><message><![CDATA[" + e.Message + "]]></message>";
                    xml += "<source><![CDATA[" + e.Source + "]]></source>";
                    // For web errors the stack element holds the WebException status name followed
                    // by the response content type, not a stack trace.
                    xml += "<stack><![CDATA[" + we.Status.ToString() + (we.Response != null ? we.Response.ContentType : string.Empty) + "]]></stack>";
                    xml += "<data><![CDATA[" + output + "]]></data>";
                    xml += "</error>";
                    errorDoc.LoadXml(xml);

                    ret = false;
                }
            }
            else
            {
                string xml = "<error><message><![CDATA[" + e.Message + "]]></message>";
                xml += "<source><![CDATA[" + e.Source + "]]></source>";
                xml += "<stack><![CDATA[" + e.StackTrace + "]]></stack>";
                xml += "<data><![CDATA[" + output + "]]></data>";
                xml += "</error>";
                errorDoc = new XmlDocument();
                errorDoc.LoadXml(xml);
                ret = false;
            }
        }

        return errorDoc;
    }
    #endregion

    #region Namespace Stuff
    /// <summary>
    /// Collects every xmlns declaration in the document into a namespace manager so mapping paths
    /// can use the declared prefixes, with "def" for default namespaces.
    /// </summary>
    private XmlNamespaceManager DetectNamespaces(XmlDocument doc)
    {
        _DetectedNamespaces = new ArrayList();
        XmlNode xNode = doc.DocumentElement;
        // traverse nodes and populate arraylist with namespace values
        NamespaceDiscover(xNode);


        // finally create a namespace manager from the node and return
        var values = _DetectedNamespaces.ToArray();
        var mgr = new XmlNamespaceManager(new NameTable());
        foreach (string nsVal in values)
        {
            var tOffset = nsVal.IndexOf(':');
            // Splits at the first colon only, because URIs contain colons: "ns1: urn:x" gives
            // prefix "ns1" and URI "urn:x" after trimming.
            var prefix = nsVal.Substring(0, tOffset);
            var uri = nsVal.Substring(tOffset + 1);
            mgr.AddNamespace(prefix.Trim(), uri.Trim());
        }
        return mgr;
    }
    #endregion

    #region Data Assignment

    /// <summary>
    /// Returns true with null data when no mapping exists for messagetype; otherwise success means
    /// runtime rows were produced, and failure may carry the last path error.
    /// </summary>
    public bool AssignData(XmlDocument response, string messagetype, out object[][] assignedData)
    {
        if (string.IsNullOrEmpty(_ignoreNamespaces)) _ignoreNamespaces = "No";

        if (_inboundDataMappings != null && _inboundDataMappings.Where(dm => dm.MessageSource != null && dm.MessageSource.Equals(messagetype, StringComparison.OrdinalIgnoreCase)).Count() > 0)
        {
            Exception retException = null;   

            // Every runtime row has these five columns.
            SetRuntimeDataAttributes("Property", "DataType", "Ordinal", "Value", "MetaValue2");

            var messageMappings = _inboundDataMappings.Where(dm => dm.MessageSource != null && dm.MessageSource.Equals(messagetype, StringComparison.OrdinalIgnoreCase)).ToList();
            XmlNamespaceManager mgr = null;

            if (_ignoreNamespaces == "No")
            {
                // The manager is built once per call and shared by every mapping in the loop.
                mgr = DetectNamespaces(response);
            }
        
            // Counts rows across all mappings so each matched node gets its own row index; ordinal
            // restarts at 1 for each mapping.
            int runTimeDataRows = 0;
            messageMappings.ForEach((InboundDataMapping da) =>
            {
                
                if (_ignoreNamespaces == "Yes")
                {
                    #region Legacy
                    // The response is stripped of namespaces and reparsed for every mapping, so
                    // paths here use bare local names.
                    XElement newXml = XElement.Parse(response.OuterXml);
                    newXml = RemoveAllNamespaces(newXml);
                    XmlDocument resXml = new XmlDocument();
                    resXml.LoadXml(newXml.ToString());
                    XmlNodeList resNodes = null;
                    try
                    {
                        resNodes = resXml.SelectNodes(da.Path);
                    }
                    catch (Exception dException)
                    {
                        // Path errors are kept instead of thrown; a later error overwrites an
                        // earlier one.
                        retException = dException;
                    }
                    
                    if (resNodes != null)
                    {
                        int ordinal = 1;
                        foreach (XmlNode n in resNodes)
                        {
                            // "hyperlink" is stored as DataType "string" with MetaValue2
                            // "Hyperlink". Values use InnerXml, so element content keeps its
                            // markup, while CDATA nodes give their plain text.
                            AppendToRuntimeData(runTimeDataRows, "Property", da.ParamName,
                                    "DataType", da.DataType == "hyperlink" ? "string" : da.DataType,
                                    "Ordinal", ordinal,  
                                    "Value", n.NodeType == XmlNodeType.CDATA ? n.InnerText : n.InnerXml,
                                    "MetaValue2", da.DataType == "hyperlink" ? "Hyperlink" : null);
                            runTimeDataRows++;
                            ordinal++;
                        }
                    }
                    #endregion
                }
                else
                {
                    // Paths containing "*" skip XPath and use the step-by-step walk in the else
                    // branch.
                    if (!da.Path.Contains("*"))
                    {
                       
                        #region New Stuff
                        XmlNodeList resNodes = null;
                        try
                        {
                            resNodes = response.SelectNodes(da.Path, mgr);
                        }
                        catch (Exception iException)
                        {
                            retException = iException;
                            try
                            {
                                // Retries once: "soap12:" prefixes are tried as "soap:", and
                                // otherwise the "def:" prefix is dropped.
                                if (da.Path.IndexOf("soap12:") != -1)
                                {
                                    resNodes = response.SelectNodes(da.Path.Replace("soap12:", "soap:"), mgr);
                                }
                                else
                                {
                                    resNodes = response.SelectNodes(da.Path.Replace("def:", ""), mgr);
                                }
                                // Only the local variable is cleared; retException still holds the
                                // first error even when the retry succeeds, and it is reported
                                // only if no rows are exported at all.
                                iException = null;
                            }
                            catch
                            { }
                        }
                        if (resNodes != null)
                        {
                            int ordinal = 1;
                            foreach (XmlNode n in resNodes)
                            {

                                AppendToRuntimeData(runTimeDataRows,"Property", da.ParamName,
                                        "DataType", da.DataType == "hyperlink" ? "string" : da.DataType,
                                        "Ordinal", ordinal,   
                                        "Value", n.NodeType == XmlNodeType.CDATA ? n.InnerText : n.InnerXml,
                                        "MetaValue2", da.DataType == "hyperlink" ? "Hyperlink" : null);
                                runTimeDataRows++;
                                ordinal++;
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        #region deprecated new stuff
                        // Walks the path one step at a time over an XDocument, matching local
                        // names case-insensitively and ignoring any prefix on each step.
                        XDocument parsedResponse = XDocument.Parse(response.OuterXml);
                        string[] elements = da.Path.Split('/');
                        XNode tempParentNode = parsedResponse;

                        // The last segment is the value step; every earlier segment moves the
                        // current parent down one level.
                        int el = elements.Length;
                        int pos = 0;


                        foreach (string e in elements)
                        {
                            pos++;
                            // "ns:Name" becomes "Name"; empty segments, such as the one before a
                            // leading "/", are skipped but still counted in pos.
                            string tempName = e.Contains(":") ? e.Split(':')[1] : e.Trim();


                            if (!string.IsNullOrEmpty(tempName))
                            {
                                if (pos < el)
                                {
                                    IEnumerable<XElement> currentNodesElements = null;
                                    if (tempParentNode is XDocument)
                                        currentNodesElements = ((XDocument)tempParentNode).Elements();
                                    else
                                        currentNodesElements = ((XElement)tempParentNode).Elements();
                                    // Sentinel meaning the step carries no [n] index.
                                    int node_index = int.MinValue;


                                    if (tempName.Contains("["))
                                    {
                                        string[] splitTempName = tempName.Split("[".ToCharArray());
                                        tempName = splitTempName[0];
                                        // "Item[2]" gives name "Item" and index 2; a non-numeric
                                        // index throws FormatException out of AssignData.
                                        node_index = int.Parse(splitTempName[1].Substring(0, splitTempName[1].LastIndexOf("]")));
                                    }

                                    if (node_index != int.MinValue)
                                    {
                                        // The index is zero-based over all child elements,
                                        // whatever their names, and an index past the end throws
                                        // IndexOutOfRangeException.
                                        XElement t = currentNodesElements.ToArray()[node_index];
                                        // The parent moves only when the indexed child has the
                                        // requested name; otherwise the walk stays at the current
                                        // level.
                                        if (t.Name.LocalName.Equals(tempName, StringComparison.OrdinalIgnoreCase))
                                            tempParentNode = t;
                                    }
                                    else
                                    {
                                        // Without an index the last child with a matching name
                                        // becomes the parent.
                                        foreach (XElement t in currentNodesElements)
                                        {
                                            if (t.Name.LocalName.Equals(tempName, StringComparison.OrdinalIgnoreCase)
                                                )
                                                tempParentNode = t;
                                        }
                                    }
                                }
                                else if (pos == el)
                                {
                                    if (tempName.StartsWith("@"))
                                    {
                                        // An attribute as the final step yields one row per
                                        // matching attribute, each with ordinal 1. The cast throws
                                        // InvalidCastException if the walk is still at the
                                        // document level.
                                        foreach (XAttribute t in ((XElement)tempParentNode).Attributes())
                                        {
                                            if (t.Name.LocalName.Equals(tempName.Replace("@", ""), StringComparison.OrdinalIgnoreCase))
                                            {
                                                AppendToRuntimeData(runTimeDataRows,"Property", da.ParamName,
                                                        "DataType", da.DataType == "hyperlink" ? "string" : da.DataType,
                                                        "Ordinal", 1,   
                                                        "Value", t != null ? t.Value : "",
                                                        "MetaValue2", da.DataType == "hyperlink" ? "Hyperlink" : null);
                                                runTimeDataRows++;
                                            }
                                        }
                                    }
                                    else
                                    {

                                        // A final element step yields one row per matching child.
                                        // It uses XElement.Value, the concatenated text, unlike
                                        // the InnerXml used by the XPath branches.
                                        var nodeCollection = ((XElement)tempParentNode).Elements();
                                        int ordinal = 1;
                                        foreach (XElement t in nodeCollection)
                                        {
                                            if (t.Name.LocalName.Equals(tempName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                AppendToRuntimeData(runTimeDataRows,"Property", da.ParamName,
                                                        "DataType", da.DataType == "hyperlink" ? "string" : da.DataType,
                                                        "Ordinal", ordinal,   
                                                        "Value", t != null ? t.Value : "",
                                                        "MetaValue2", da.DataType == "hyperlink" ? "Hyperlink" : null);
                                                ordinal++;
                                                runTimeDataRows++;
                                            }
                                        }
                                    }

                                }
                            }

                        }

                        #endregion
                    }
                }

            });

            // A non-null runtime buffer counts as success, however many mappings matched.
            if (_runtimeDataToExport != null)
            {
                assignedData = ExportRuntimeData().ToArray();
                return true;
            }
            else
            {
                if(retException != null)
                {
                    // Only the exception message is exported; its type and stack are not.
                    assignedData = ExportErrorMessage(retException.Message).ToArray();
                }
                else
                {
                    assignedData = null;
                }
                return false;
            }
        }

        // No mappings for this message type is treated as success.
        assignedData = null;
        return true;
    }
    #endregion

    #region Task_Instance

    /// <summary>
    /// Posts an inbound message received from a web service and assigns
    /// the mapped data from it.
    /// </summary>
    /// <param name="postData"></param>
    /// <returns></returns>
    public object[][] PostDataFromSOAP(IEnumerable<object[]> postData)
    {
        // Only the first row is used; its third cell holds the message as either an XmlNode array,
        // whose first node is taken, or a string.
        var response = postData.First();
        var rtnResponse = response[2] is System.Xml.XmlNode[] ? ((System.Xml.XmlNode[])response[2])[0].OuterXml : response[2] as string;


        XmlDocument doc = new XmlDocument();
        
        try
        {
            // Parse errors are ignored, so AssignData receives an empty document. Mappings then
            // find nothing, and the task ends in Failed when any mapping exists.
            doc.LoadXml(rtnResponse);
        
        }
        catch
        {
        }

        object[][] assignedData = null;
        // The mapping outcome alone sets the final state here; there is no Started case.
        if(AssignData(doc, "Inbound", out assignedData))
        {
            _taskState = TaskState.Completed;
        }
        else
        {
            _taskState = TaskState.Failed;
        }

        return assignedData;
    }

    public object[][] ExecuteServiceRequest()
    {
        // Starts empty, so LoadError in the catch block can build a document when the failure
        // happened before any reply arrived.
        XmlDocument response = new XmlDocument();
        object[][] assignedData = null;

        try
        {
            // A parameter with a null Value is merged as an empty string. Duplicate names throw
            // here and end in the catch block below.
            var webservicesParams = _mappingParams != null ? _mappingParams.ToDictionary(mp => mp.ParameterName, mp => mp.Value == null ? string.Empty : mp.Value.ToString()) : new Dictionary<string, string>();
            // If a configured parameter is already named "@taskid", Add throws and the task ends
            // in Failed.
            webservicesParams.Add("@taskid", _ireciptasksid);

            // With no post template nothing is sent, _taskState is left unchanged and null is
            // returned.
            if (!string.IsNullOrEmpty(_postMsg))
            {
                string body = MergeParametersIntoMessage(_postMsg, webservicesParams);
                var sendOK = WebServicePost(body, out response);
                // Runs even when sending failed, so mappings can pick values out of an error
                // document.
                var assignOK = AssignData(response, "Response", out assignedData);
                // With no inbound template, a fully successful call completes the task. When an
                // inbound message is still expected, a successful call waits in Started.
                if (string.IsNullOrEmpty(_inboundMsg) && assignOK != false && sendOK != false)
                {
                    _taskState = TaskState.Completed;
                }
                else if (!assignOK || !sendOK)
                {
                    _taskState = TaskState.Failed;
                }
                else
                {
                    _taskState = TaskState.Started;
                }
            }
        }
        catch (Exception ex)
        {
            bool ret = false;
            response = LoadError(response, ex, out ret);
            // The error document is still mapped, so reply mappings may expose error fields; the
            // returned data comes from this call.
            AssignData(response, "Response", out assignedData);
            _taskState = TaskState.Failed;
        }

        return assignedData;
    }

    /// <summary>
    /// Returns the state of the task when it is completed at runtime.
    /// </summary>
    /// <returns></returns>
    public object CompleteTask()
    {
        // _taskState is set only by PostDataFromSOAP and by ExecuteServiceRequest runs that have a
        // post template or that throw.
        return _taskState;
    }

    #endregion

    #region Old Form Data Loaders
    private void LoadSerializedParams(string xml)
    {
        // Expects ArrayOfCondition/Condition elements, each with Value, FieldType, ReferenceID and
        // Field children; a missing child throws NullReferenceException.
        XDocument parsed = XDocument.Parse(xml);
        _mappingParams = parsed.Element("ArrayOfCondition").Elements("Condition").Select(param => new MappingParameter
        {
            ParameterName = param.Element("Value").Value,
            PrefillType = param.Element("FieldType").Value,
            TaskSID = param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null,
            PrefillField = param.Element("Field").Value
        }).ToList();
        // Ordinals are zero-based and follow the order of the conditions in the XML.
        int ordinalCnt = 0;
        _mappingParams.ForEach(mp =>
        {
            mp.Ordinal = ordinalCnt;
            ordinalCnt++;
        });
    }

    public void LoadLegacyMappings()
    {
         // Replaces any existing mappings; LoadConfigData may replace this list again afterwards.
         _inboundDataMappings = new List<InboundDataMapping>();
        
        foreach(string ld in _legacyMappings.Keys)
        {
            //Response: _Task19 Important
            //Response: _Recipient Phone
            string[] regName = ld.Split(new string[] { ": _" }, StringSplitOptions.None);
            _inboundDataMappings.Add(new InboundDataMapping()
            {
                MessageSource = regName[0].Split(' ')[0],
                ParamName = regName[1],
                DataType = "string",
                Path = _legacyMappings[ld]
            });
        }
    }
    #endregion


    /// <summary>
    /// Lists all the possible rules that could be used to launch the task
    /// </summary>
    /// <returns></returns>
    public object[][] ListRuleOptions()
    {
        // Rows [name, name, dataType, null] for mappings of both sources; when no mappings are
        // loaded, _inboundDataMappings is null and this throws.
        return _inboundDataMappings.Select(dm => new object[] { dm.ParamName, dm.ParamName, dm.DataType, null }).ToArray();
    }

    #region Nested Classes
    /// <summary>
    /// One extraction rule: ParamName names the runtime property, Path is an XPath or slash path,
    /// DataType "hyperlink" gets special handling, and MessageSource picks reply or inbound.
    /// </summary>
    public class InboundDataMapping
    {
        public string ParamName { get; set; }
        public string Path { get; set; }
        public string DataType { get; set; }
        public string MessageSource { get; set; }
    }
    #endregion

    #region Helpers
    //utility function to remove namespaces from a node tree
    private static XElement RemoveAllNamespaces(XElement xml)
    {
        // A leaf keeps its local name, text value and attributes.
        if (!xml.HasElements)
        {
            XElement xElement = new XElement(xml.Name.LocalName);
            xElement.Value = xml.Value;

            xElement.ReplaceAttributes(xml.Attributes().ToArray());

            return xElement;
        }
        // Elements with children keep only their stripped child elements; their attributes and
        // direct text are not copied, so paths to those find nothing when namespaces are ignored.
        return new XElement(xml.Name.LocalName, xml.Elements().Select(el => RemoveAllNamespaces(el)));
    }
    #endregion

    #region Internal Helpers
    private void NamespaceDiscover(XmlNode xNode)
    {
        // Recurses depth-first through every element, so declarations on nested elements are
        // collected too and a prefix may be recorded more than once.
        if (xNode.NodeType == XmlNodeType.Element)
        {
            if (xNode.Attributes.Count > 0)
            {
                for (int i = 0; i < xNode.Attributes.Count; i++)
                {
                    if (xNode.Attributes[i].Name.StartsWith("xmlns"))
                    {
                        string prefix;
                        // "xmlns:ns1" yields prefix "ns1"; a bare "xmlns" default declaration is
                        // recorded under "def", which mapping paths must then use.
                        if (xNode.Attributes[i].Name.Split('=')[0] != "xmlns")
                            prefix = xNode.Attributes[i].Name.Split('=')[0].Split(':')[1]; // case xmlns:prefix="someval"
                        else
                            prefix = "def";
                        string uri = xNode.Attributes[i].Value;

                        // The ": " separator is what DetectNamespaces splits at its first colon
                        // and trims.
                        _DetectedNamespaces.Add(string.Format("{0}: {1}", prefix, uri));
                    }
                }
            }
            if (xNode.HasChildNodes)
            {
                for (int i = 0; i < xNode.ChildNodes.Count; i++)
                {
                    NamespaceDiscover(xNode.ChildNodes[i]);
                }
            }
        }
    }
    #endregion
}
