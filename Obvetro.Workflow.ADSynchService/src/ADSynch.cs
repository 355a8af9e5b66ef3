/*
 * Synchronises contact profiles with Active Directory: for each ActiveDirectory element in the
 * instance configuration, it searches the directory, filters the results by allowed and blocked
 * groups, and inserts or updates a matching contact through ContactService. RunADSynch drives the
 * whole run, and IsInGroup, GetGroups and GetSynchGroups support its group test. The caller's
 * allUsers list is shared state: matches are looked up in it, new profiles are added to it, and
 * each synchronised entry gets IsSynched set to true. Once the last ActiveDirectory element has
 * been processed, an optional deletion pass removes contacts whose IsSynched flag is still false.
 * Progress goes to LogMessage and to an XML detail log, which is written through LogToFile at the
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Xml;
using System.Configuration;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Contact;
namespace Obvetro.Workflow.ADSynchService
{
	/// <summary>
	/// Class represents the functionality for a specific type of LDAP synch
	/// </summary>
	
	class ADSynch : SynchBase
	{
		/// <summary>
		/// Constructor passes a token so that resources, such as logging can be obtained
		/// </summary>
		/// <param name="token"></param>
		public ADSynch(Token token)
		{
			// The token is stored before anything else, and LogMode is read from the logMode app
			// setting. A value of "Full" makes RunADSynch also record each user's raw group names
			// in the detail log.
			t = token;
			LogMode = ConfigurationManager.AppSettings["logMode"];
		}

		/// <summary>
		/// RunADSynch method executes the AD synch based on instance data passed to it. Note that nodes specified in the
		/// instance data will be operated upon only if the node is an LDAP synch node.
		/// </summary>
		/// <param name="di">DataInstance specifies the set of configuration information for the service.</param>
		public void RunADSynch(DataInstance di, Token t, ContactService contactService,ContactList allUsers)
		{
			// These counters add up across every ActiveDirectory element in the run. They feed the
			// closing summary line and the users_added, users_updated and users_deleted elements
			// of the detail log.
			int numInserted = 0;
			int numDeleted = 0;
			int numUpdated = 0;
			string usernameParameter = string.Empty;
			string passwordParameter = string.Empty;
			// Secure is the binding type unless a node has both a username attribute and an
			// authenticationtype attribute. The credential variables are declared outside the node
			// loop, so they keep whatever values an earlier node set.
			AuthenticationTypes at = AuthenticationTypes.Secure;
		
			DateTime startDate = DateTime.Now;
			DateTime endDate = DateTime.MinValue;
			SearchResultCollection src;
			XmlNode userMappings;
			ArrayList allowedGroups;
			ArrayList blockedGroups;
			// This next line gets all of the active directory nodes. This allows the service to 
			// support multiple active directory synchs.
			foreach (XmlNode configNode in di.UserSynchs.SelectNodes("ActiveDirectory"))
			{
				// Each iteration handles one ActiveDirectory element, from binding and searching
				// through to the optional deletion pass.
				LogMessage(DateTime.Now.ToString() + "\tChecking synch nodes...");
				if (configNode.Attributes["searchRoot"] == null || configNode.Attributes["searchRoot"].Value == "ldap://")
				{
					// This break leaves the whole node loop, not just the current node. Any
					// ActiveDirectory elements that follow, and the deletion pass, are skipped,
					// and the run goes straight to the summary.
					LogMessage(DateTime.Now.ToString() + "\tNo search root found.");
					break;
				}
				// MemberOf compares bare group names read from the user's memberOf values.
				// IsMember compares full group paths through IsInGroup. Any groupTestMode value
				// other than "ismember" (compared case-insensitively) keeps MemberOf.
				GroupTestMode groupTestMode = GroupTestMode.MemberOf;
				if (configNode.Attributes["groupTestMode"] != null && configNode.Attributes["groupTestMode"].Value.ToLower() == "ismember")
				{
					groupTestMode = GroupTestMode.IsMember;
				}

				if (configNode.Attributes["username"] != null)
				{
					usernameParameter = configNode.Attributes["username"].Value;
					if (configNode.Attributes["password"] != null)
					{
						passwordParameter = configNode.Attributes["password"].Value;
					}
					if (configNode.Attributes["authenticationtype"] != null)
					{
						// An authenticationtype value that is not listed, or differs in case from
						// a listed one, falls to the default and binds with Secure.
						switch (configNode.Attributes["authenticationtype"].Value)
						{
							case "Anonymous":
								at = AuthenticationTypes.Anonymous;
								break;
							case "Delegation":
								at = AuthenticationTypes.Delegation;
								break;
							case "Encryption":
								at = AuthenticationTypes.Encryption;
								break;
							case "FastBind":
								at = AuthenticationTypes.FastBind;
								break;
							case "None":
								at = AuthenticationTypes.None;
								break;
							case "ReadonlyServer":
								at = AuthenticationTypes.ReadonlyServer;
								break;
							case "Sealing":
								at = AuthenticationTypes.Sealing;
								break;
							case "Secure":
								at = AuthenticationTypes.Secure;
								break;
							case "SecureSocketsLayer":
								at = AuthenticationTypes.Encryption;
								break;
							case "ServerBind":
								at = AuthenticationTypes.ServerBind;
								break;
							case "Signing":
								at = AuthenticationTypes.Signing;
								break;
							default:
								at = AuthenticationTypes.Secure;
								break;
						}
					}
				}

				DirectoryEntry de;
				DirectorySearcher ds;
				try
				{
					LogMessage(DateTime.Now.ToString() + "\tExamining search root.");
					if (usernameParameter == string.Empty)
					{
						de = new DirectoryEntry(configNode.Attributes["searchRoot"].Value.ToString().Replace("ldap://", "LDAP://"));
					}
					else
					{
						de = new DirectoryEntry(configNode.Attributes["searchRoot"].Value.ToString().Replace("ldap://", "LDAP://"), usernameParameter, passwordParameter, at);
					}

					ds = new DirectorySearcher(de);
					if (configNode.Attributes["filter"] == null)
					{
						// With no filter attribute, the search returns person user objects that
						// have both a mail and an sn value.
						ds.Filter = "(&(objectClass=user)(objectCategory=person)(mail=*)(sn=*))";
					}
					else
					{
						ds.Filter = configNode.Attributes["filter"].Value;
					}

					// Set the user mappings. Basically this gets the allowed and blocked groups lists initialized.
					userMappings = configNode.SelectSingleNode("UserMappings");
					// A missing allowedGroups or blockedGroups element gives an empty list, and
					// when both lists are empty no group test is run for any user.
					allowedGroups = GetSynchGroups(configNode.SelectSingleNode("allowedGroups"));
					blockedGroups = GetSynchGroups(configNode.SelectSingleNode("blockedGroups"));
					AppendDetailLog("<ADBasePath>" + CommentXML(ds.SearchRoot.Path) + "</ADBasePath>");
					AppendDetailLog("<ADFilter>" + CommentXML(ds.Filter) + "</ADFilter>");

					// Set the searcher properties.
					if (configNode.Attributes["pagesize"] == null)
					{
						// A missing pagesize sets a page size of 1000000. A value of "0" leaves
						// the searcher's own default in place. Any other value is parsed as an
						// integer, and a non-numeric value throws into the catch below.
						ds.PageSize = 1000000;
					}
					else if (configNode.Attributes["pagesize"].Value != "0")
					{
						ds.PageSize = Int32.Parse(configNode.Attributes["pagesize"].Value);
					}

					// A missing searchscope means Subtree. "0", or any value other than the exact
					// strings SubTree, OneLevel or Base, leaves the searcher's default scope
					// unchanged.
					if (configNode.Attributes["searchscope"] == null)
					{
						ds.SearchScope = SearchScope.Subtree;
					}
					else if (configNode.Attributes["searchscope"].Value != "0")
					{
						switch (configNode.Attributes["searchscope"].Value)
						{
							case "SubTree":
								ds.SearchScope = SearchScope.Subtree;
								break;
							case "OneLevel":
								ds.SearchScope = SearchScope.OneLevel;
								break;
							case "Base":
								ds.SearchScope = SearchScope.Base;
								break;
						}
					}

					if (configNode.Attributes["referralchasing"] != null)
					{
						switch (configNode.Attributes["referralchasing"].Value)
						{
							case "All":
								ds.ReferralChasing = ReferralChasingOption.All;
								break;
							case "External":
								ds.ReferralChasing = ReferralChasingOption.External;
								break;
							case "None":
								ds.ReferralChasing = ReferralChasingOption.None;
								break;
							case "Subordinate":
								ds.ReferralChasing = ReferralChasingOption.Subordinate;
								break;
						}
					}

					// Perform the search.
					src = ds.FindAll();
					// This opens the ADSearchResults element, which is closed after the result
					// loop. Each result adds one user element inside it.
					AppendDetailLog("<ADSearchResultCount>" + src.Count.ToString() + "</ADSearchResultCount>");
					AppendDetailLog("<ADSearchResults>");

					LogMessage(DateTime.Now.ToString() + "\tSync parameters initialized.");
				}
				catch (Exception e)
				{
					// Any failure while binding, configuring or searching is logged, the detail
					// log gathered so far is discarded, and the loop ends. Later nodes and the
					// deletion pass are then skipped.
					LogMessage(DateTime.Now.ToString() + "\tSync parameter initialization failed.");
					new BaseService(t).LogError(e);
					DetailLog = string.Empty;
					break;
				}
				foreach (SearchResult sr in src)
				{
					LogMessage("Starting sync for " + sr.Path);
					LogMessage("Properties retrieved from SearchResult:");
					ResultPropertyCollection rpc = sr.Properties;
					// Every property of the result is logged, one value per line, to show what the
					// mapping below has to work with.
					foreach (string propertyKey in rpc.PropertyNames)
					{
						string propertyIndent = "    ";
						LogMessage(propertyKey + " = ");
						foreach (object value in rpc[propertyKey])
						{
							LogMessage(propertyIndent + value);
						}
					}

					AppendDetailLog("<user>" + "<adpath>" + CommentXML(sr.Path) + "</adpath>");
					bool passedGroupTest = false;
					// A user passes when there are no group lists at all. Otherwise the user
					// passes only by matching an allowed group, so a non-empty blocked list on its
					// own with an empty allowed list lets no one through.
					if (allowedGroups.Count == 0 && blockedGroups.Count == 0)
					{
						passedGroupTest = true;
					}
					else
					{
						LogMessage("checking groups for user: " + sr.Path);
						// In this mode the configured group entries are compared with the bare
						// names that GetGroups extracts. For example, an entry of Sales matches a
						// memberOf value of CN=Sales,OU=Groups,DC=x.
						if (groupTestMode == GroupTestMode.MemberOf)
						{
							// Get the groups of the user.
							ArrayList userADGroups = GetGroups(sr);
							if (LogMode == "Full")
							{
								AppendDetailLog("<ADGroups>");
								foreach (string groupName in userADGroups)
								{
									AppendDetailLog("<group>" + CommentXML(groupName) + "</group>");
								}
								AppendDetailLog("</ADGroups>");
							}

							if (allowedGroups.Count > 0)
							{
								foreach (string allowedGroupName in allowedGroups)
								{
									if (userADGroups.Contains(allowedGroupName))
									{
										passedGroupTest = true;
										AppendDetailLog("<UserInAllowedGroup>true</UserInAllowedGroup>");
										break;
									}
								}
							}

							// The blocked check runs after the allowed check and can reset the
							// result to false. A user who is in both an allowed group and a
							// blocked group is therefore excluded.
							if (blockedGroups.Count > 0)
							{
								foreach (string blockedGroupName in blockedGroups)
								{
									if (userADGroups.Contains(blockedGroupName))
									{
										passedGroupTest = false;
										AppendDetailLog("<UserInBlockedGroup>true</UserInBlockedGroup>");
										break;
									}
								}
							}
						}
						else
						{
							// In IsMember mode the configured entries have to be full group paths,
							// because IsInGroup matches each path's ending against the user's
							// memberOf distinguished names.
							DirectoryEntry user = sr.GetDirectoryEntry();
							if (allowedGroups.Count > 0)
							{
								AppendDetailLog("<AllowedADGroups>");
								foreach (string allowedGroupName in allowedGroups)
								{
									LogMessage("Testing group: " + allowedGroupName);
									bool groupTest = IsInGroup(allowedGroupName, user);
									if (groupTest)
									{
										passedGroupTest = true;
										AppendDetailLog("<Group isMember=\"" + groupTest + "\">" + allowedGroupName + "</Group>");
										break;
									}
								}
								AppendDetailLog("</AllowedADGroups>");
							}

							if (blockedGroups.Count > 0)
							{
								AppendDetailLog("<BlockedADGroups>");
								foreach (string blockedGroupName in blockedGroups)
								{
									LogMessage("Testing group: " + blockedGroupName);
									// A blocked-group check that fails counts as membership, so a
									// user whose groups cannot be read is kept out.
									bool groupTest = IsInGroup(blockedGroupName, user, true);
									if (groupTest)
									{
										passedGroupTest = false;
										AppendDetailLog("<Group isMember=\"" + groupTest + "\">" + blockedGroupName + "</Group>");
										break;
									}
								}
								AppendDetailLog("</BlockedADGroups>");
							}
						}

					}

					if (passedGroupTest)
					{
						LogMessage(sr.Path + " passed group membership test");
						try
						{
							ContactProfile cp = null;

							Contact tempUser = null;
							// The lookup key follows the same rules as the UserName mapping below:
							// samaccountname by default, otherwise the mapped attribute, with an
							// optional prefix joined by a backslash. For example, a prefix of PFX
							// and a value of jdoe give PFX\jdoe. A missing attribute, or a
							// UserMappings element without a UserName child, throws into the
							// per-user catch, and that user is skipped.
							if (allUsers.Count > 0)
							{

								string userName;
                                if (userMappings == null)
                                {
                                    LogMessage("Mapping UserName to samaccountname");
                                    userName = sr.Properties["samaccountname"][0].ToString();
                                }
                                else if (userMappings.SelectSingleNode("UserName").Attributes["prefix"] != null)
                                {
                                    userName = userMappings.SelectSingleNode("UserName").Attributes["prefix"].Value +
                                    "\\" + sr.Properties[userMappings.SelectSingleNode("UserName").InnerText][0].ToString();
                                    LogMessage("Mapping UserName to " +  userMappings.SelectSingleNode("UserName").Attributes["prefix"].ToString() + "\\" + userMappings.SelectSingleNode("UserName").InnerText);
                                }
                                else
                                {
                                    userName = sr.Properties[userMappings.SelectSingleNode("UserName").InnerText][0].ToString();
                                    LogMessage("Mapping UserName to " +  userMappings.SelectSingleNode("UserName").InnerText);
                                }

									// Usernames are compared case-insensitively by lowering both
									// sides. When allUsers is empty, no lookup is made and the
									// user is treated as new.
									tempUser = allUsers.Find( c => c.UserName.ToLower() == userName.ToLower() );
								
							}

								// A matching existing contact is updated in place; otherwise a new
								// profile is built. This choice decides between insert and update
								// further down.
								if (tempUser != null)
								{
									cp = (ContactProfile)tempUser;
								}
								else
								{
									cp = new ContactProfile(t);
								}

								// Default mappings are used when there is no special config for this service.
								if (userMappings == null)	{
									LogMessage("using default AD mappings");
									ContactProfile tempProfile = new ContactProfile();
									if (sr.Properties.Contains("samaccountname"))
									{
										cp.UserName = sr.Properties["samaccountname"][0].ToString();
									}
									if (sr.Properties.Contains("samaccountname"))
									{
										cp.NetworkID = sr.Properties["samaccountname"][0].ToString();
									}
									if (sr.Properties.Contains("mail"))
									{
										cp.Email = sr.Properties["mail"][0].ToString();
									}
									if (sr.Properties.Contains("givenname"))
									{
										cp.NameFirst = sr.Properties["givenname"][0].ToString();
									}
									if (sr.Properties.Contains("sn"))
									{
										cp.NameLast = sr.Properties["sn"][0].ToString();
									}
									if (sr.Properties.Contains("initials"))
									{
										cp.NameMiddle = sr.Properties["initials"][0].ToString();
									}
									if (sr.Properties.Contains("streetaddress"))
									{
										cp.AddressLine1 = sr.Properties["streetaddress"][0].ToString();
									}
									if (sr.Properties.Contains("l"))
									{
										cp.City = sr.Properties["l"][0].ToString();
									}
									if (sr.Properties.Contains("physicaldeliveryofficename"))
									{
										cp.Location = sr.Properties["physicaldeliveryofficename"][0].ToString();
									}
									if (sr.Properties.Contains("co"))
									{
										cp.Country = sr.Properties["co"][0].ToString();
									}
									if (sr.Properties.Contains("department"))
									{
										cp.Department = sr.Properties["department"][0].ToString();
									}
									if (sr.Properties.Contains("company"))
									{
										cp.Division = sr.Properties["company"][0].ToString();
									}
									if (sr.Properties.Contains("telephonenumber"))
									{
										cp.Phone = sr.Properties["telephonenumber"][0].ToString();
									}
									if (sr.Properties.Contains("postalcode"))
									{
										cp.Postal = sr.Properties["postalcode"][0].ToString();
									}
									if (sr.Properties.Contains("st"))
									{
										cp.State = sr.Properties["st"][0].ToString();
									}
									if (sr.Properties.Contains("title"))
									{
										cp.Title = sr.Properties["title"][0].ToString();
									}
								}
								else
								{
									LogMessage("Useing mappings from datainstance.config");
									// Each child element's name selects the profile field, and its
									// inner text names the LDAP attribute to copy. Element names
									// are matched case-sensitively, and names not in the switch,
									// such as Manager, are ignored here.
									foreach (XmlNode propertyNode in userMappings.ChildNodes)
									{
										LogMessage("Mapping LDAP values for " + cp.Name + 
											" Prop is " + propertyNode.Name);
										switch (propertyNode.Name)
										{
											case "AddressLine1":
												LogMessage("Mapping AddressLine1 to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.AddressLine1 = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "AddressLine2":
												LogMessage("Mapping AddressLine2 to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.AddressLine2 = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "City":
												LogMessage("Mapping City to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.City = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Country":
												LogMessage("Mapping Country to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Country = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "CostCenter":
												LogMessage("Mapping Cost Center to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.CostCenter = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Custom1":
												LogMessage("Mapping Custom1 to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Custom1 = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Custom2":
												LogMessage("Mapping Custom2 to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Custom2 = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Department":
												LogMessage("Mapping Department to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Department = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Division":
												LogMessage("Mapping Division to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Division = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Email":
												LogMessage("Mapping Email to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Email = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "LanguageID":
												LogMessage("Mapping LanguageID to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.LanguageID = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Location":
												LogMessage("Mapping Location to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Location = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "NameFirst":
												LogMessage("Mapping NameFirst to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.NameFirst = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "NameLast":
												LogMessage("Mapping NameLast to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.NameLast = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "NameMiddle":
												LogMessage("Mapping NameMiddle to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.NameMiddle = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "NetworkID":
												LogMessage("Mapping NetworkID to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.NetworkID = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Phone":
												LogMessage("Mapping Phone to " + propertyNode.InnerText);													
											if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Phone = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Postal":
												LogMessage("Mapping Postal to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Postal = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "State":
												LogMessage("Mapping State to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.State = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "Title":
												LogMessage("Mapping Title to " + propertyNode.InnerText);
												if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.Title = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "TimeZone":
												LogMessage("Mapping TimeZone to " + propertyNode.InnerText);													
											if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.TimeZone = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												break;
											case "UserName":
												LogMessage("Mapping UserName to " + propertyNode.InnerText);													
											if (sr.Properties.Contains(propertyNode.InnerText))
												{
													cp.UserName = sr.Properties[propertyNode.InnerText][0].ToString();
												}
												// The prefix is added after the value is copied,
												// which produces the same PFX\value form as the
												// lookup key above.
												if (propertyNode.Attributes["prefix"] != null)
												{
													cp.UserName = propertyNode.Attributes["prefix"].Value + "\\" + cp.UserName;
												}
												break;
										}
									}
								}

								// Fields that neither mapping filled get defaults: a fixed
								// language identifier and the TimeZoneIndex app setting.
								if (cp.LanguageID == null)
								{
									cp.LanguageID = "2A803D80-DE6D-4ADC-A642-4E3D831F5460";
								}

								if (cp.TimeZone == null)
								{
									cp.TimeZone = ConfigurationManager.AppSettings["TimeZoneIndex"];
								}

								try
								{
									// Manager resolution has its own try block, so a failure here
									// is logged and the user is still inserted or updated.
									string propertyName;
									// Try to resolve the manager first.
									if (userMappings != null && userMappings.SelectSingleNode("Manager") != null)
									{
										propertyName = userMappings.SelectSingleNode("Manager").InnerText;
									}
									else
									{
										propertyName = "manager";
									}
									// Because && binds tighter than ||, this reads as two
									// alternatives. With default mappings, a manager attribute is
									// used when present. With configured mappings, the Manager
									// child must exist and the result must contain the attribute
									// it names.
									if (userMappings == null && sr.Properties.Contains("manager") || userMappings != null && userMappings.SelectSingleNode("Manager") != null && sr.Properties.Contains(propertyName))
									{
										LogMessage("Attempting to resolve manager " + sr.Properties[propertyName][0].ToString());
										string managerPath = "LDAP://" + new Uri(configNode.Attributes["searchRoot"].Value).Authority + "/" + sr.Properties[propertyName][0].ToString();
										if (configNode.Attributes["searchRoot"].Value.ToString().ToUpper().StartsWith("GC://"))
										{
											managerPath = managerPath.Replace("LDAP://", "GC://");
										}
										DirectoryEntry managerUser = usernameParameter == string.Empty ? new DirectoryEntry(managerPath) : new DirectoryEntry(managerPath, usernameParameter, passwordParameter, at);
										if (managerUser != null)
										{
											XmlNode userNameMapping = userMappings == null ? null : userMappings.SelectSingleNode("UserName");
											string loginProp = "samaccountname";
											if (userNameMapping != null)
											{
												loginProp = userNameMapping.InnerText;
											}
											// When a prefix is set, loginProp stays the attribute
											// name, and the prefix is added to the value read below.
											if (userNameMapping != null && userNameMapping.Attributes["prefix"]!= null)
											{
												loginProp = userNameMapping.InnerText;
											}
											LogMessage("Attempting to get Manager from Obvetro on matching " + loginProp);
											// The manager's login is read from the same attribute
											// used for users and gets the same prefix. That keeps
											// it comparable with contact usernames in the lookup
											// that follows.
											string managerPropVal = managerUser.Properties[loginProp][0].ToString();
											if (userNameMapping != null && userNameMapping.Attributes["prefix"]!= null)
											{
												managerPropVal = userNameMapping.Attributes["prefix"].Value
													+ "\\" + managerPropVal;
											}
											// Get the user from Obvetro that matches the active directory manager.
											ContactList managers = contactService.List(managerPropVal, false, ContactSelectType.ByUsername, null);
											// ManagerSID is set only when exactly one contact
											// matches. No match, or several matches, leaves the
											// existing manager unchanged.
											if (managers.Count == 1)
											{
												LogMessage("Setting manager to " + managers[0].Name);
												cp.ManagerSID = managers[0].SID;
											}
											else
											{
												LogMessage("Cannot match manager "
													+ managerPropVal + ", count=" + managers.Count);
											}
										}
									}
								}
								catch (Exception e)
								{
									new BaseService(t).LogError(e);
									LogMessage("Error mapping manager: " + e.Message);
									DetailLog = string.Empty;
								}

								// Tag the active directory synched user as 'isSynched = true'
								// this will protect them from deletion on synch in the deletion phase.
								if (tempUser == null)
								{
									// The new profile is added to allUsers before it is inserted.
									// A later result with the same username then finds it and is
									// updated instead of inserted again, and its IsSynched flag
									// protects it from the deletion pass.
									cp.IsSynched = true;
									allUsers.Add(cp);
									AppendDetailLog("<UserInserted>true</UserInserted>");
									contactService.InsertProfile(cp);

									cp.IsSynched = true;
									LogMessage("User Inserted");
									numInserted++;
								}
								else
								{
									// Updated contacts are also flagged, because the deletion pass
									// removes only contacts whose flag is still false.
									cp.IsSynched = true;
									AppendDetailLog("<UserUpdated>true</UserUpdated>");
									contactService.UpdateProfile(cp);
									LogMessage("User Updated");
									numUpdated++;
								}
						}
						catch (Exception e)
						{
							// A failure while mapping or saving one user discards the detail log,
							// but processing goes on with the next search result.
							new BaseService(t).LogError(e);
							LogMessage("Error mapping user: " + e.Message);
							DetailLog = string.Empty;
						}

					}
					AppendDetailLog("</user>");
				}
				AppendDetailLog("</ADSearchResults>");
				// The search results, searcher and root entry are disposed once per node, before
				// the deletion check.
				src.Dispose();
				ds.Dispose();
				de.Dispose();

				// Deletion runs only after the last ActiveDirectory node, when its UserMappings
				// element exists and deleteNonADUsers is exactly "true" with that case. With the
				// default mappings, no users are ever deleted.
				if (userMappings != null && userMappings.Attributes["deleteNonADUsers"] != null &&
					userMappings.Attributes["deleteNonADUsers"].Value.ToString() == "true" &&
					configNode.SelectSingleNode("following-sibling::ActiveDirectory") == null)
				{
					// Now look to see if any users in the database were not synchronized.
					// Those users are not represented in the AD tree specified.
					// Therefore they are being removed from the Obvetro system.
					foreach (Contact user in allUsers)
					{
						try
						{
							// When preserveUsersWithPasswords is exactly "true", contacts with a
							// non-empty password are kept. A contact whose password cannot be read
							// throws into the per-user catch and is not deleted.
							bool preserveUserWithPasswords = false;
							if (userMappings.Attributes["preserveUsersWithPasswords"] != null && 
								userMappings.Attributes["preserveUsersWithPasswords"].Value.ToString() == "true" &&
								user.Password.Length > 0)
							{
								preserveUserWithPasswords = true;
							}
							// Unflagged contacts are deleted unless their SID matches one of the
							// three fixed identifiers, compared case-insensitively, or they are
							// preserved for having a password. Each deletion is attempted
							// separately, so one failure does not stop the rest.
							if (!user.IsSynched &&
								!string.Equals(user.SID, "D8C469C3-F781-4179-A09C-6D148885FB30", StringComparison.OrdinalIgnoreCase) &&
								!string.Equals(user.SID, "4E99E0DD-B3B3-4D5D-826D-3D5AE62A16CF", StringComparison.OrdinalIgnoreCase) &&
								!string.Equals(user.SID, "64EC8FC9-B426-4376-A1A4-3AD16F0F9906", StringComparison.OrdinalIgnoreCase) &&
								!preserveUserWithPasswords)
							{
								contactService.Delete(user);
								numDeleted++;
								LogMessage("User Deleted");
							}
						}
						catch (Exception e)
						{
							new BaseService(t).LogError(e);
						}
					}
				}
			}
			endDate = DateTime.Now;
			LogMessage("Inserted: " + numInserted + Environment.NewLine + "Updated: " + numUpdated + Environment.NewLine +
				"Deleted: " + numDeleted);
			LogMessage("End Sync");

			// The summary element is built from the run's start and end times and the three
			// counters. Whatever DetailLog still holds is appended to it, which is nothing after
			// any logged failure, and the result is handed to LogToFile.
			string detailLogEntry = "<synch_type>Active Directory</synch_type><start_date>" + startDate.ToString() + "</start_date><end_date>" + endDate.ToString() +
				"</end_date><users_added>" + numInserted.ToString() + "</users_added><users_updated>" +
				numUpdated.ToString() + "</users_updated>" + "<users_deleted>" + numDeleted.ToString() + "</users_deleted>";

			detailLogEntry += DetailLog;

			detailLogEntry = LogToFile(t, detailLogEntry);
		}

		/// <summary>
		/// Tests whether a user is in a group.
		/// </summary>
		/// <param name="groupPath">Must be LDAP:// or GC:// root path of group.</param>
		/// <param name="user">Must be a user object.</param>
		/// <param name="onError">The answer when the check fails: true for a blocked group.</param>
		/// <returns></returns>
		public bool IsInGroup(string groupPath, DirectoryEntry user, bool onError = false)
		{
			try
			{
				// Any error here gives onError, so a failing blocked-group check keeps the user out.
				// The group's path ends with one of the user's memberOf values when the user is a
				// member.
				user.RefreshCache();
				foreach (string memberOf in user.Properties["memberOf"])
					if (groupPath.EndsWith("/" + memberOf, StringComparison.OrdinalIgnoreCase)) return true;
				return false;
			}
			catch (Exception e)
			{
				LogMessage("Error checking group membership for group " + groupPath + 
					" " + e.Message);
				return onError;
			}
		}


		/// <summary>
		/// Given a search result determine and return the groups that to which the user
		/// belongs.
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		private ArrayList GetGroups(SearchResult result)
		{
			ArrayList groupNames = new ArrayList();
			try
			{
				DirectoryEntry oDE = result.GetDirectoryEntry();
				oDE.RefreshCache();

				// The user entry is re-read so that memberOf reflects the directory, not the
				// search result. Each raw value is recorded inside rawADGroups.
				int iGroupCount = oDE.Properties["memberOf"].Count;
				AppendDetailLog("<rawADGroups count=\"" + iGroupCount.ToString() + "\">");
				string sADGroupName;
				int iPos;
				int iPos2;
				
				for (int iCount = 0; iCount < iGroupCount; iCount++)
				{
					// This variable will hold the actual group name.
					sADGroupName = (string)oDE.Properties["memberOf"][iCount];
					AppendDetailLog("<rawADGoup>" + CommentXML(sADGroupName) + "</rawADGoup>");
					// The group name is the text between the first '=' and the first ',', trimmed.
					// For CN=Sales,OU=Groups,DC=x this gives iPos 2 and iPos2 8, so Substring(3,
					// 5) returns Sales. A value without '=' makes the whole method return null.
					iPos = sADGroupName.IndexOf("=", 1);
					iPos2 = sADGroupName.IndexOf(",", 1);
					if (-1 == iPos)
					{
						return null;
					}
					groupNames.Add(sADGroupName.Substring(iPos + 1, (iPos2 - iPos - 1)).Trim());
				}
				AppendDetailLog("</rawADGroups>");
			}
			catch (Exception ex)
			{
				AppendDetailLog("<exception>" + CommentXML(ex.StackTrace) + "</exception>");
				AppendDetailLog("</rawADGroups>");
				// The failure is recorded, the open rawADGroups element is closed, and the
				// exception is rethrown with a shorter message. RunADSynch calls this method
				// outside its per-user try, so the exception leaves RunADSynch.
				throw new Exception("Error obtaining group names. " + ex.Message);
			}
			return groupNames;
		}

		/// <summary>
		/// Gets the groups that are specified in the configuration node as permissible
		/// synchronization candidates.
		/// </summary>
		/// <param name="groupNode">The node containing the list of groups.</param>
		/// <returns></returns>
		private ArrayList GetSynchGroups(XmlNode groupNode)
		{
			ArrayList groups = new ArrayList();
			if (groupNode != null)
			{
				// Only direct group children are read. Their text is trimmed, and empty entries
				// are skipped, so an element with only blank groups acts like a missing list.
				foreach (XmlNode group in groupNode.SelectNodes("group"))
				{
					if (group.InnerText != string.Empty)
					{
						groups.Add(group.InnerText.Trim());
					}
				}
			}
			return groups;
		}
	}
}
