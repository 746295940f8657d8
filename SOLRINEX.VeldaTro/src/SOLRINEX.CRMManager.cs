/*
 * Gives the rest of the program one set of CRM operations over either ActiveCampaign or Pipedrive:
 * users, contact search, deals, pipelines, activities, notes, field mappings and addresses. The
 * constructor fixes the per-CRM settings from settings.CRMName, and the APIToken setter then
 * builds the matching client. Most public methods check CRM and hand off to an AC_ or PD_ private
 * method, which calls the libraries' entity services and converts their objects into this
 * program's shared types. ConnectionOK must run before any ActiveCampaign activity call, because
 * it fills the task-type cache those calls read and throw without. Other state shared across calls
 * includes the current-user id, the Pipedrive default currency, the address-subfield state used
 * while listing Pipedrive fields, and the cancellation source.
 */
using ActiveCampaignApi;
using SOLRINEX.PipedriveApi;
using SOLRINEX.PipedriveApi.EntityServices;
using SOLRINEXComLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ACAccount = ActiveCampaignApi.ACAccount;
using ACPipeline = ActiveCampaignApi.ACPipeline;
using ACStage = ActiveCampaignApi.ACStage;
using ACTask = ActiveCampaignApi.ACTask;
using ACUser = ActiveCampaignApi.ACUser;
using Resources = SOLRINEX.VeldaTro.App_LocalResources;
using Task = System.Threading.Tasks.Task;
using Organization = SOLRINEX.PipedriveApi.Organization;
using OrganizationSearchResult = SOLRINEX.PipedriveApi.OrganizationSearchResult;
using Person = SOLRINEX.PipedriveApi.Person;
using PersonSearchResult = SOLRINEX.PipedriveApi.PersonSearchResult;
using File = SOLRINEX.PipedriveApi.File;
using System.Resources;

namespace SOLRINEX.VeldaTro
{
    /// <summary>
    /// One instance serves one CRM, chosen at construction. The enum CRM picks the branch in the
    /// dispatching methods, while APIToken and ClearCancellationToten test the CRMName string
    /// instead. With an unrecognised name, CRM keeps its default value, Pipedrive, so dispatch goes
    /// down the Pipedrive path.
    /// </summary>
    public class CRMManager
    {
        /// <summary>
        /// How the API token reaches the CRM. The constructor sets HTTPHeader for ActiveCampaign
        /// and QueryParameter for Pipedrive. The clients built in APIToken receive only the token
        /// and the URL.
        /// </summary>
        public enum APITokenType { QueryParameter, HTTPHeader };
        public enum ConnectedCRM { Pipedrive, ActiveCampaign};
        public enum MappingDirection { BothWays, FromQuoteWerksOnly, ToQuoteWerksOnly};
        /// <summary>
        /// Base API URL handed to the client constructors in APIToken. For ActiveCampaign it
        /// includes the account name; for Pipedrive it is the fixed base URL from the resources.
        /// </summary>
        private string _url;
        private string _DealURL;
        private string _CompanyURL;
        private string _ContactURL;
        private string _AC_Account;
        private string _PD_CompanyDomain;
        /// <summary>
        /// Caches account id to account name for AC_GetOrgName, so each account is fetched at most
        /// once for the life of the instance. Entries are never removed or refreshed.
        /// </summary>
        private Dictionary<Int32, string> _AC_orgLookup = new Dictionary<Int32, string>();
        /// <summary>
        /// Maps ActiveCampaign task type id to title. It is filled by ConnectionOK and read by
        /// AC_GetTaskType and AC_GetTaskTypeID, which throw while it is still empty.
        /// </summary>
        private Dictionary<Int32, string> _AC_TaskTypes = new Dictionary<Int32, string>();

        /// <summary>
        /// Created by SetCancellationToken and cancelled by CancelAsyncTasks. It stays null until
        /// SetCancellationToken has been called.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// _AddressFieldKey and _AddressFieldName carry state between successive SetCRMFieldName
        /// calls while PD_GetFields walks the Pipedrive fields in order. They remember the last
        /// address field so that the subfields following it can be named after it.
        /// </summary>
        private string _AddressFieldKey = "";
        private string _AddressFieldName = "";
        /// <summary>
        /// Fallback resource set used by ResourceHandler and ResourceObjectHandler when the
        /// CRM-specific ResourceManager has no entry for a key.
        /// </summary>
        private ResourceManager GeneralResourceManager = Resources.General.ResourceManager;

        /// <summary>
        /// All per-CRM configuration is fixed here from settings.CRMName. An unrecognised name only
        /// sets the LocalResources resources and leaves the clients, URLs and filters unset.
        /// </summary>
        public CRMManager(VeldaTroSettings settings)
        {
            CRMName = settings.CRMName;
            // -1 marks the current user as not yet looked up. GetCurrentUser replaces it on its
            // first call and returns the cached value after that.
            CRMUserId = -1;
            switch (CRMName)
            {
                case "ActiveCampaign":
                    ResourceManager = Resources.ActiveCampaign.ResourceManager;
                    _AC_Account = settings.Account;
                    // The ActiveCampaign API host is per account, so the account name sits between
                    // the scheme and the txtBaseURL resource text.
                    _url = "https://" + _AC_Account + ResourceManager.GetString("txtBaseURL");
                    APITokenProvidedAs = APITokenType.HTTPHeader;
                    CRM = ConnectedCRM.ActiveCampaign;
                    UploadPDFtoDeal = false;
                    // These entity names are the CRMEntity values that the ActiveCampaign mapping
                    // and update methods filter on: "Account", "Contact" and "Deal".
                    Entities = new string[] { "Account", "Contact", "Deal" };
                    // StringFilterText, NumberFilterText and DateFilterText are DataTable
                    // expressions over a CRMFieldType column. They select which CRM fields qualify
                    // for string, number and date data. ActiveCampaign lists the allowed types one
                    // by one.
                    StringFilterText = "(CRMFieldType = 'text' OR CRMFieldType = 'textarea' OR CRMFieldType = 'radio' OR CRMFieldType = 'dropdown' " +
                        "OR CRMFieldType = 'multiselect' OR CRMFieldType = 'listbox' OR CRMFieldType = 'checkbox')";
                    NumberFilterText = "(CRMFieldType = 'Number' OR CRMFieldType = 'Currency')";
                    DateFilterText = "CRMFieldType = 'date'";
                    AddressGroupsEnabled = true;
                    CloseDateEnabled = false;
                    ProbabilityEnabled = false;
                    PinnedNotes = false;
                    // Default address group XML holding one group on the Account entity, with a
                    // field-name attribute and a value for each address part. Pipedrive gets an
                    // empty default.
                    AddressGroupDefault = "<AddressGroups><AddressGroup><Name>*Account Main Address</Name><Entity>Account</Entity><Address1 Field=\"Address 1\">2</Address1><Address2 Field=\"Address 2\">3</Address2><Address3 Field=\" * **None * **\">***None***</Address3><City Field=\"City\">4</City><State Field=\"State / Province\">5</State><PostalCode Field=\"Postal Code\">6</PostalCode><Country Field=\"Country\">7</Country></AddressGroup></AddressGroups>";
                    DefaultSearchSelection = false;
                    // ActiveCampaign tasks carry their time inside the due date, and their end
                    // date is built as due date plus duration in AC_AddTask and AC_EditTask.
                    // Duration is therefore marked as required.
                    activityTimeType = ActivityTimeType.DueDateAsDateTime;
                    ActivityDurationRequired = true;
                    // Base web addresses for opening deals, accounts and contacts in the
                    // ActiveCampaign web app. Each is built from the account, the txtCRMURL
                    // resource and an entity path.
                    _DealURL = "https://" + _AC_Account + ResourceManager.GetString("txtCRMURL") + "deals/";
                    _CompanyURL = "https://" + _AC_Account + ResourceManager.GetString("txtCRMURL") + "accounts/";
                    _ContactURL = "https://" + _AC_Account + ResourceManager.GetString("txtCRMURL") + "contacts/";
                    break;
                case "Pipedrive":
                    ResourceManager = Resources.Pipedrive.ResourceManager;
                    // The Pipedrive API URL does not depend on the account. The company domain
                    // from settings is used only for the web addresses further down.
                    _url = "https://" + ResourceManager.GetString("txtBaseURL");
                    APITokenProvidedAs = APITokenType.QueryParameter;
                    CRM = ConnectedCRM.Pipedrive;
                    UploadPDFtoDeal = true;
                    // Pipedrive string fields are chosen by excluding the listed types, not by
                    // listing the allowed ones, so any type not named here counts as a string
                    // field.
                    StringFilterText = "CRMFieldType <> 'daterange' AND CRMFieldType <> 'org' AND CRMFieldType <> 'people' AND " +
                        "CRMFieldType <> 'set' AND CRMFieldType <> 'user'" ;
                    NumberFilterText = "CRMFieldType = 'double' OR CRMFieldType = 'monetary'";
                    DateFilterText = "CRMFieldType = 'date'";
                    Entities = new string[] { "Organization", "Person", "Deal" };
                    AddressGroupsEnabled = true;
                    CloseDateEnabled = true;
                    ProbabilityEnabled = true;
                    PinnedNotes = true;
                    AddressGroupDefault = "";
                    DefaultSearchSelection = true;
                    // Pipedrive takes the due date and the due time as separate values.
                    // PD_AddActivity and PD_EditActivity write them as separate strings.
                    activityTimeType = ActivityTimeType.DueDateandDueTimeAsSeparate;
                    ActivityDurationRequired = false;
                    _PD_CompanyDomain = settings.Account;
                    // With an empty company domain, all three web addresses stay empty rather than
                    // pointing at an incomplete host.
                    _DealURL = _PD_CompanyDomain != "" ? "https://" + _PD_CompanyDomain + ResourceManager.GetString("txtCRMURL") + "deal/" : "";
                    _CompanyURL = _PD_CompanyDomain != "" ? "https://" + _PD_CompanyDomain + ResourceManager.GetString("txtCRMURL") + "organization/" : "";
                    _ContactURL = _PD_CompanyDomain != "" ? "https://" + _PD_CompanyDomain + ResourceManager.GetString("txtCRMURL") + "person/" : "";
                    break;
                default:
                    // With any other name, only the resources and the address default are set. CRM
                    // keeps its default value, Pipedrive, and the filters, entities and URLs stay
                    // null.
                    ResourceManager = Resources.LocalResources.ResourceManager;
                    AddressGroupDefault = "";
                    break;
            }
        }
        /// <summary>
        /// Set only in the constructor. It decides which client APIToken builds and which client
        /// ClearCancellationToten calls.
        /// </summary>
        public string CRMName { get;}
        public ResourceManager ResourceManager { get; set; }
        /// <summary>
        /// Write-only. Setting it builds a new client for the current CRMName with the token and
        /// _url, replacing any earlier client. Any name other than "ActiveCampaign" gets a
        /// PipedriveClient. It must be set before any method that talks to the CRM.
        /// </summary>
        public string APIToken
        {
            set
            {
                if (CRMName == "ActiveCampaign")
                {
                    ActiveCampaignClient = new ActiveCampaignClient(value, _url);
                }
                else
                {
                    PipedriveClient = new PipedriveClient(value, _url);
                }
            }
        }

        /// <summary>
        /// Forwards to the matching client's ClearCancellationToken. An unrecognised CRMName does
        /// nothing. The matching client must already exist through APIToken, or the call throws a
        /// NullReferenceException.
        /// </summary>
        public void ClearCancellationToten()
        {
            switch (CRMName)
            {
                case "ActiveCampaign":
                    ActiveCampaignClient.ClearCancellationToken();
                    break;
                case "Pipedrive":
                    PipedriveClient.ClearCancellationToken();
                    break;
                default:
                 break;
            }
        }
        /// <summary>
        /// Only one of the two clients is set, according to CRMName. AddFileToDeal always uses
        /// PipedriveClient and AddEvent always uses ActiveCampaignClient, whatever the CRM.
        /// </summary>
        public PipedriveClient PipedriveClient { get; set; }
        public ActiveCampaignClient ActiveCampaignClient { get; set; }

        #region Configuration Properties
        public ConnectedCRM CRM { get; set; }
        public APITokenType APITokenProvidedAs { get; set; }
        /// <summary>
        /// The count last stored by NumberOfCRMUsers. A failed lookup leaves the previous value in
        /// place.
        /// </summary>
        public int CRMUsers { get; set; }
        public bool UploadPDFtoDeal { get; set; }
        public string StringFilterText { get; set; }
        public string NumberFilterText { get; set; }
        public string DateFilterText { get; set; }
        public string WritableFilterText { get; set; }
        public string[] Entities { get; set; }
        public bool AddressGroupsEnabled { get; set; }
        public bool CloseDateEnabled { get; set; }
        public bool ProbabilityEnabled { get; set; }
        public bool PinnedNotes { get; set; }
        public string AddressGroupDefault { get; set; }
        /// <summary>
        /// Cached id of the current CRM user. -1 means not fetched yet; see GetCurrentUser.
        /// </summary>
        public int CRMUserId { get; set; }
        /// <summary>
        /// Set only by PD_GetCurrentUser, so it stays null for ActiveCampaign and until the first
        /// Pipedrive current-user lookup.
        /// </summary>
        public string DefaultCurrency { get; set; }
        public bool DefaultSearchSelection { get; set; }
        public ActivityTimeType activityTimeType { get; set;}
        public bool ActivityDurationRequired { get; set; }
        public string OpenDealURL { get { return _DealURL; } }
        public string OpenCompanyURL { get { return _CompanyURL; } }
        public string OpenContactURL { get { return _ContactURL; } }

        #endregion
        #region CRM Standard Methods
        //Token Cancelation Methods
        public CancellationTokenSource SetCancellationToken()
        {
            // Each call makes a new source and overwrites the field. An earlier source is neither
            // cancelled nor disposed here, so CancelAsyncTasks reaches only the newest one.
            cancellationTokenSource = new CancellationTokenSource();
            return cancellationTokenSource;
        }
        /// <summary>
        /// Cancels the source last made by SetCancellationToken. If that method has never been
        /// called, the field is null and this throws.
        /// </summary>
        public void CancelAsyncTasks(CancellationToken cancellationToken)
        {
            cancellationTokenSource.Cancel();
        }
        //Connection Methods
        public async Task<int> NumberOfCRMUsers()
        {
            // ActiveCampaign counts every user GetUsers returns, while Pipedrive counts only
            // active users. Any exception is swallowed and reported as 0, which ConnectionOK reads
            // as a failed connection.
            try
            {
                if (CRM == ConnectedCRM.ActiveCampaign)
                {
                    var service = new ACUserEntityService<ACUser>(ActiveCampaignClient);
                    var users = await service.GetUsers();
                    CRMUsers = users.Count;
                }
                else
                {
                    var service = new UserEntityService<SOLRINEX.PipedriveApi.User>(PipedriveClient);
                    var users = await service.GetActiveUsers();
                    CRMUsers = users.Count;
                }
                return CRMUsers;
            }
            catch
            {
                return 0;
            }
        }
        public async Task<bool> ConnectionOK()
        {
            // Counting users doubles as the connection test, since an invalid token or URL makes
            // the user call throw and yields 0.
            int users = await NumberOfCRMUsers();
            if (users != 0)
            {
                if (CRM == ConnectedCRM.ActiveCampaign)
                {
                    // For ActiveCampaign, the task-type cache is loaded here. Later task reads and
                    // writes translate between type ids and names through it, so this must succeed
                    // before they run.
                    _AC_TaskTypes = await AC_GetAllTaskTypes();
                    if (_AC_TaskTypes.Count == 0)
                    {
                        // An account with no task types is treated as an error, not as a failed
                        // connection. ConnectionOK can therefore throw as well as return false,
                        // and AC_GetAllTaskTypes throws its own exception on a fetch failure.
                        throw new Exception("Unexpexted Error: No Task Types found in ActiveCampaign");
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        public async Task<List<User>> GetAllUsers(CancellationToken cancellationToken)
        {
            // ActiveCampaign returns all users; Pipedrive returns only those whose ActiveFlag is
            // true.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetAllUsers(cancellationToken);
            }
            else
            {
                return await PD_GetAllUsers(cancellationToken);
            }
        }
        public async Task<List<ContactSearchResult>> ContactSearch(string SearchField, LookupType SearchType, CancellationToken cancellationToken)
        {
            // ActiveCampaign always searches contacts and ignores SearchType and the token.
            // Pipedrive uses SearchType to choose an organization search, which is expanded into
            // its people, or a person search.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_SearchByContact(SearchField);
            }
            else
            {
                switch (SearchType)
                {
                    case LookupType.Company:
                        return await PD_SearchByOrg(SearchField, cancellationToken);
                    case LookupType.Contact:
                        return await PD_SearchByPerson(SearchField, cancellationToken);
                    default:
                        // Only Company and Contact are handled for Pipedrive. Any other LookupType
                        // throws with the enum name in the message.
                        throw new Exception("Invalid Search Type: " + Enum.GetName(typeof(LookupType), SearchType));
                }
            }
        }
        public async Task<List<DealOpportunity>> GetDealsOpps(int CompanyId, int ContactId, CancellationToken cancellationToken)
        {
            // ActiveCampaign looks deals up by contact only, and CompanyId is not read. Pipedrive
            // merges organization deals with person deals; see PD_GetDeals.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetDeals(ContactId, cancellationToken);
            }
            else
            {
                return await PD_GetDeals(CompanyId, ContactId, cancellationToken);
            }
        }
        public async Task<DealOpportunity> AddDealOpp(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            // Both branches return the same DealOpportunity instance that was passed in, with Id
            // filled from the created deal.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_AddDeal(dealOpportunity, cancellationToken);
            }
            else
            {
                return await PD_AddDeal(dealOpportunity, cancellationToken);
            }
        }
        public async Task<bool> EditDealOpp(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_EditDeal(dealOpportunity, cancellationToken);
            }
            else
            {
                return await PD_EditDeal(dealOpportunity, cancellationToken);
            }
        }
        public async Task<DealOpportunity> GetDealOppById(int DealId, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetDeal(DealId, cancellationToken);
            }
            else
            {
                return await PD_GetDeal(DealId, cancellationToken);
            }
        }
        public async Task<List<QWAddress>> GetAllAddresses(int CompanyId, int ContactId, int DealId, AddressGroups addressGroups, CancellationToken cancellationToken)
        {
            // ActiveCampaign reads addresses only from address-group custom fields. Pipedrive also
            // parses its native address fields; see PD_GetAllAddresses.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetAllAddresses(CompanyId, ContactId, DealId, addressGroups);
            }
            else
            {
                return await PD_GetAllAddresses(CompanyId, ContactId, DealId, addressGroups, cancellationToken);
            }
        }
        public async Task<List<Pipeline>> GetAllPipelines(CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetAllPipelines(cancellationToken);
            }
            else
            {
                return await PD_GetAllPipelines(cancellationToken);
            }
        }
        public async Task<List<Stage>> GetStagesForPipeline(int PipelineId, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetStagesForPipeline(PipelineId, cancellationToken);
            }
            else
            {
                return await PD_GetStagesForPipeline(PipelineId, cancellationToken);
            }
        }
        public async Task<List<Activity>> GetActivitiesForDeal(int DealId, CancellationToken cancellationToken)
        {
            // ActiveCampaign tasks and Pipedrive activities are both converted to Activity. For
            // ActiveCampaign the type name comes from the task-type cache loaded by ConnectionOK.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetTasksForDeal(DealId, cancellationToken);
            }
            else
            {
                return await PD_GetActivitiesForDeal(DealId, cancellationToken);
            }
        }
        public async Task<bool> DeleteActivity(int ActivityId, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_DeleteTask(ActivityId, cancellationToken);
            }
            else
            {
                return await PD_DeleteActivity(ActivityId, cancellationToken);
            }
        }
        public async Task<int> AddActivity(Activity activity, CancellationToken cancellationToken)
        {
            // Returns whatever integer the CRM service returns for the new task or activity.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_AddTask(activity, cancellationToken);
            }
            else
            {
                return await PD_AddActivity(activity, cancellationToken);
            }
        }
        public async Task<bool> EditActivity(Activity activity, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_EditTask(activity, cancellationToken);
            }
            else
            {
                return await PD_EditActivity(activity, cancellationToken);
            }
        }
        public async Task<Activity> GetActivity(int ActivityId, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetTask(ActivityId, cancellationToken);
            }
            else
            {
                return await PD_GetActivity(ActivityId, cancellationToken);
            }
        }
        public async Task<List<ActivityType>> GetActivityTypes(CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetTaskTypes(cancellationToken);
            }
            else
            {
                return await PD_GetActivityTypes(cancellationToken);
            }
        }
        public async Task<bool> AddNote(Note note, CancellationToken cancellationToken)
        {
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_AddNote(note, cancellationToken);
            }
            else
            {
                return await PD_AddNote(note, cancellationToken);
            }
        }
        public async Task<bool> QuoteLinkNoteCreated(int DealId, string DocNo, CancellationToken cancellationToken)
        {
            // ActiveCampaign always reports true without any lookup. Only Pipedrive checks the
            // deal's notes for a quote link.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return true;
            }
            else
            {
                return await PD_QuoteLinkNoteCreated(DealId, DocNo, cancellationToken);
            }

        }
        public async Task<List<Field>> GetFields(CancellationToken cancellationToken)
        {
            // ActiveCampaign lists account, contact and deal fields, and Pipedrive lists
            // organization, person and deal fields. The entity names match the Entities array set
            // in the constructor.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetFields();
            }
            else
            {
                return await PD_GetFields(cancellationToken);
            }
        }
        public async Task<List<Mapping>> GetMappedFields(DataLink dlm, int CompanyId, int ContactId, int DealId, CancellationToken cancellationToken)
        {
            // Only mapping rows whose Action starts with "Retrieve" are read. An id of 0 skips
            // that entity.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_GetMappedFields(dlm, CompanyId, ContactId, DealId);
            }
            else
            {
                return await PD_GetMappedFields(dlm, CompanyId, ContactId, DealId, cancellationToken);
            }
        }
        public async Task<bool> UpdateMappedFieldsToCRM(List<Mapping> mappings, int CompanyId, int ContactId, int DealId, CancellationToken cancellationToken)
        {
            // Both paths return false for an empty mapping list. ActiveCampaign sends every entity
            // and ANDs the results, while Pipedrive stops at the first entity that fails.
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                return await AC_UpdateMappedFields(mappings, CompanyId, ContactId, DealId, cancellationToken);
            }
            else
            {
                return await PD_UpdateMappedFields(mappings, CompanyId, ContactId, DealId, cancellationToken);
            }
        }
        public async Task<bool> AddFileToDeal(int dealId, string filepath, CancellationToken cancellationToken)
        {
            // Uses PipedriveClient whatever the CRM is, so it needs a Pipedrive token.
            // UploadPDFtoDeal is true only for Pipedrive.
            PipedriveClient.SetCancellationToken(cancellationToken);
            var pdFileService = new FileEntityService<File>(PipedriveClient);
            return await pdFileService.AddFileToDeal(dealId, filepath);
        }
        public async Task<bool> AddEvent(string eventName, CancellationToken cancellationToken)
        {
            // Always uses the ActiveCampaign client, whatever the CRM is.
            return await AC_AddEvent(eventName, cancellationToken);
        }
        public async Task<int> GetCurrentUser(CancellationToken cancellationToken)
        {
            // The user id is fetched once per instance and then cached. Under Pipedrive the first
            // fetch also sets DefaultCurrency, and later calls do not refresh it.
            if (CRMUserId == -1)
            {
                if (CRM == ConnectedCRM.ActiveCampaign)
                {
                    CRMUserId = await AC_GetCurrentUser(cancellationToken);
                }
                else
                {
                    CRMUserId = await PD_GetCurrentUser(cancellationToken);
                }
            }
            return CRMUserId;
        }
        #endregion
        public bool ValidContactIDs(string CMCompanyRecID, string CMContactRecId)
        {
            int id;
            if (CRM == ConnectedCRM.ActiveCampaign)
            {
                // Both CRMs apply the same rule: both record ids must parse as Int32. For example,
                // "12" with "" gives false, and "12" with "7" gives true.
                return int.TryParse(CMCompanyRecID, out id) == true && int.TryParse(CMContactRecId, out id) == true;
            }
            else
            {
                return int.TryParse(CMCompanyRecID, out id) == true && int.TryParse(CMContactRecId, out id) == true;
            }
        }

        #region ActiveCampaign Methods

        private async Task<int> AC_GetCurrentUser(CancellationToken cancellationToken)
        {
            // Returns the Id that the user service reports for the current user. The token
            // argument is not passed to the client here.
            var service = new ACUserEntityService<ACUser>(ActiveCampaignClient);
            var user = await service.GetCurrentUser();
            return user.Id;
        }
        /// <summary>
        /// Returns at most the first 20 matches (offset 0, limit 20). A contact without an Orgid
        /// has company 0. Any failure returns whatever was collected so far instead of an error.
        /// </summary>
        private async Task<List<ContactSearchResult>> AC_SearchByContact(string SearchField)
        {
            // The list is created before the try block, so the catch can return whatever was added
            // before the failure.
            List<ContactSearchResult> results = new List<ContactSearchResult>();

            try
            {
                var acContactService = new ACContactEntityService<ACContact>(ActiveCampaignClient);
                var filter = new SearchTerm("search", SearchField);
                var contactSearchResults = await acContactService.FindAsync(filter, 0, 20);
                if (contactSearchResults.Count > 0)
                {
                    foreach (ACContact c in contactSearchResults)
                    {
                        var result = new ContactSearchResult();
                        result.CompanyId = (c.Orgid == null) ? 0 : c.Orgid.Value;
                        result.CompanyName = c.OrgName;
                        // The name is first and last name joined with a single space, so a missing
                        // part leaves a leading or trailing space.
                        result.ContactName = c.FirstName + " " + c.LastName;
                        result.ContactId = c.Id;
                        result.PrimaryEmail = c.Email;
                        result.PrimaryPhone = c.Phone;
                        results.Add(result);
                    }
                }
            }
            catch
            {
                return results;
            }
            return results;
        }
        private async Task<string> AC_GetOrgName(int orgID)
        {
            // A cache hit returns without a call. On a miss, the name is fetched and stored, and
            // since ContainsKey was checked first, the Add cannot meet a duplicate key.
            if (_AC_orgLookup.ContainsKey(orgID))
            {
                return _AC_orgLookup[orgID];
            }
            var service = new ACAccountEntityService<ACAccount>(ActiveCampaignClient);
            var acorg = await service.GetByID(orgID);
            _AC_orgLookup.Add(orgID, acorg.Name);
            return acorg.Name;
        }
        private async Task<List<QWAddress>> AC_GetAllAddresses(int AccountId, int ContactId, int DealId, AddressGroups addressGroups)
        {
            // Builds one QWAddress per address-group row for Account, then for Contact, then for
            // Deal when DealId is not 0. The row's *FieldKey columns hold numeric custom-field
            // ids, and a key that does not parse reads as "". The cancellation token is not used
            // on this path.
            List<QWAddress> qwAddressList = new List<QWAddress>();
            try
            {
                DataTable addressGroupTable = addressGroups.AddressGroupTable;
                // Account custom-field values are looked up by filtering on the account id.
                SearchTerm searchTerm = new SearchTerm("filters[customerAccountId]", AccountId.ToString());

                var fieldValueService = new ACAccountFieldValueEntityService<ACAccountFieldValue>(ActiveCampaignClient);
                // Only the first 20 account field values are fetched (offset 0, limit 20). A group
                // key pointing at a field outside those values reads as "".
                var acFields = await fieldValueService.FindAsync(searchTerm, 0, 20);
                // As in the Contact and Deal checks below, an address with only a country is
                // kept.
                foreach (DataRow r in addressGroupTable.Select($"Entity = 'Account'"))
                {
                    QWAddress append = new QWAddress();
                    append.Address1 = AccountFieldValue(acFields, r["Address1FieldKey"]);
                    append.Address2 = AccountFieldValue(acFields, r["Address2FieldKey"]);
                    append.Address3 = AccountFieldValue(acFields, r["Address3FieldKey"]);
                    append.City = AccountFieldValue(acFields, r["CityFieldKey"]);
                    append.State = AccountFieldValue(acFields, r["StateFieldKey"]);
                    append.PostalCode = AccountFieldValue(acFields, r["PostalCodeFieldKey"]);
                    append.Country = AccountFieldValue(acFields, r["CountryFieldKey"]);
                    append.Phone = AccountFieldValue(acFields, r["PhoneFieldKey"]);
                    append.PhoneExt = AccountFieldValue(acFields, r["PhoneExtFieldKey"]);
                    append.Mobile = AccountFieldValue(acFields, r["MobileFieldKey"]);
                    append.Fax = AccountFieldValue(acFields, r["FaxFieldKey"]);
                    append.FaxExt = AccountFieldValue(acFields, r["FaxExtFieldKey"]);
                    if (append.Address1 + append.Address2 + append.Address3 + append.City + append.PostalCode + 
                        append.State + append.Country + append.Phone + append.PhoneExt + append.Mobile + append.Fax + append.FaxExt != "")
                    {
                        // ActiveCampaign labels each address with the plain entity name, unlike
                        // Pipedrive group addresses, which carry the group name and the entity
                        // initial.
                        append.AddressType = "Account";
                        qwAddressList.Add(append);
                    }
                }
                var service = new ACContactEntityService<ACContact>(ActiveCampaignClient);
                // Fetches the contact's custom-field values once, and every Contact group row
                // reads from that one list through ContactFieldValue.
                var acContact = await service.GetCustomFieldsByID(ContactId);

                foreach (DataRow r in addressGroupTable.Select($"Entity = 'Contact'"))
                {
                    QWAddress append = new QWAddress();
                    append.Address1 = ContactFieldValue(acContact, r["Address1FieldKey"]);
                    append.Address2 = ContactFieldValue(acContact, r["Address2FieldKey"]);
                    append.Address3 = ContactFieldValue(acContact, r["Address3FieldKey"]);
                    append.City = ContactFieldValue(acContact, r["CityFieldKey"]);
                    append.State = ContactFieldValue(acContact, r["StateFieldKey"]);
                    append.PostalCode = ContactFieldValue(acContact, r["PostalCodeFieldKey"]);
                    append.Country = ContactFieldValue(acContact, r["CountryFieldKey"]);
                    append.Phone = ContactFieldValue(acContact, r["PhoneFieldKey"]);
                    append.PhoneExt = ContactFieldValue(acContact, r["PhoneExtFieldKey"]);
                    append.Mobile = ContactFieldValue(acContact, r["MobileFieldKey"]);
                    append.Fax = ContactFieldValue(acContact, r["FaxFieldKey"]);
                    append.FaxExt = ContactFieldValue(acContact, r["FaxExtFieldKey"]);
                    if (append.Address1 + append.Address2 + append.Address3 + append.City + append.PostalCode +
                        append.State + append.Country + append.Phone + append.PhoneExt + append.Mobile +
                        append.Fax + append.FaxExt != "")
                    {
                        append.AddressType = "Contact";
                        qwAddressList.Add(append);
                    }
                }
                // A DealId of 0 means no deal, so Deal groups are skipped without a call.
                if (DealId != 0)
                {
                    searchTerm = new SearchTerm("filters[dealId]", DealId.ToString());
                    var dealService = new ACDealFieldValueEntityService<ACDealFieldValue>(ActiveCampaignClient);
                    // Unlike the account lookup, the deal lookup has no 20-value limit;
                    // GetAllDealFields receives only the deal filter.
                    var dealFields = await dealService.GetAllDealFields(searchTerm);
                    foreach (DataRow r in addressGroupTable.Select($"Entity = 'Deal'"))
                    {
                    QWAddress append = new QWAddress();
                    append.Address1 = DealFieldValue(dealFields, r["Address1FieldKey"]);
                    append.Address2 = DealFieldValue(dealFields, r["Address2FieldKey"]);
                    append.Address3 = DealFieldValue(dealFields, r["Address3FieldKey"]);
                    append.City = DealFieldValue(dealFields, r["CityFieldKey"]);
                    append.State = DealFieldValue(dealFields, r["StateFieldKey"]);
                    append.PostalCode = DealFieldValue(dealFields, r["PostalCodeFieldKey"]);
                    append.Country = DealFieldValue(dealFields, r["CountryFieldKey"]);
                    append.Phone = DealFieldValue(dealFields, r["PhoneFieldKey"]);
                    append.PhoneExt = DealFieldValue(dealFields, r["PhoneExtFieldKey"]);
                    append.Mobile = DealFieldValue(dealFields, r["MobileFieldKey"]);
                    append.Fax = DealFieldValue(dealFields, r["FaxFieldKey"]);
                    append.FaxExt = DealFieldValue(dealFields, r["FaxExtFieldKey"]);
                    if (append.Address1 + append.Address2 + append.Address3 + append.City + append.PostalCode +
                        append.State + append.Country + append.Phone + append.PhoneExt + append.Mobile +
                        append.Fax + append.FaxExt != "")
                    {
                        append.AddressType = "Deal";
                        qwAddressList.Add(append);
                    }
                }
            }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a new Exception carrying only the original message
                // text, not the original exception object.
                throw new Exception("Oops, it didn't work: " + e.Message);
            }
            return qwAddressList;
        }
        private string AccountFieldValue(IReadOnlyList<ACAccountFieldValue> customFields, object fieldKey)
        {
            // A field key that is not a whole number, such as DBNull or a placeholder text, gives
            // "". For a match, the value list is joined with ", ", so ["a","b"] gives "a, b", the
            // same form FormatFieldValue splits when writing.
            long fieldId;
            if (long.TryParse(fieldKey.ToString(), out fieldId))
            {
                var acField = customFields.Where(a => a.CustomFieldId == fieldId).FirstOrDefault();
                if (acField != null)
                {
                    return string.Join(", ",acField.FieldValue);
                }
            }
            return "";
        }
        private string ContactFieldValue(List<ACContactFieldValue> customFields, object fieldKey)
        { 
            // Matches the contact value whose Field id equals the parsed key. A null value string
            // gives "".
            long fieldId;
            if (long.TryParse(fieldKey.ToString(),out fieldId))
            {
                var acField = customFields.Where(a => a.Field == fieldId).FirstOrDefault();
                if (acField != null)
                {
                    // Multi-value contact fields come as "||a||b||". The outer bars are cut and
                    // the inner ones turned into ", ". For example, "||Red||Blue||" has length 13,
                    // Substring(2, 9) gives "Red||Blue", and the result is "Red, Blue".
                    // AC_UpdateMappedFields builds this form in reverse.
                    if (acField.Value.String != null && acField.Value.String.StartsWith("||"))
                    {
                        return acField.Value.String.Substring(2, acField.Value.String.Length - 4).Replace("||", ", ");
                    }else if (acField.Value.String != null)
                        {
                        return acField.Value.String;
                    }
                }
            }
            return "";
        }
        private string DealFieldValue(DealOpportunity dealOpportunity, object fieldKey)
        {
            // Reads the standard deal fields whose keys AC_GetFields adds with fixed text keys.
            // Other keys give "". The switch matches only when fieldKey is a string equal to a
            // case label. A null Value prints as "", which AC_GetMapping then drops.
            switch (fieldKey)
            {
                case "id":
                    return dealOpportunity.Id.ToString();
                case "title":
                    return dealOpportunity.Title;
                case "description":
                    return dealOpportunity.Description;
                case "value":
                    return dealOpportunity.Value.ToString();
                case "currency":
                    return dealOpportunity.Currency;
            }
            return "";
        }
        private string DealFieldValue(IReadOnlyList<ACDealFieldValue> customFields, object fieldKey)
        {
            // Returns the single string value when there is one, and otherwise the array values
            // joined with ", ". A key that is not numeric, or one that matches no field, gives "".
            long fieldId;
            if (long.TryParse(fieldKey.ToString(), out fieldId))
            {
                var acField = customFields.Where(a => a.CustomFieldId == fieldId).FirstOrDefault();
                if (acField != null)
                {
                    if (acField.FieldValue.String != null)
                    {
                        return acField.FieldValue.String;
                    }
                    else
                    {
                        return string.Join(", ", acField.FieldValue.StringArray);
                    }
                }
            }
            return "";
        }
        private async Task<List<DealOpportunity>> AC_GetDeals(int contact_id, CancellationToken cancellationToken)
        {
            List<DealOpportunity> result = new List<DealOpportunity>();
            // The token is set on the shared client before the two calls that follow, so both use
            // it.
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACContactEntityService<ACContact>(ActiveCampaignClient);
            // The contact is fetched first only to confirm it exists. A null contact returns an
            // empty list without asking for deals.
            var acContact = await service.GetByID(contact_id);
            if (acContact != null)
            {
                var dealservice = new ACDealEntityService<ACDeal>(ActiveCampaignClient);
                var acDeals = await dealservice.OpenDealsForContact(contact_id);

                foreach (ActiveCampaignApi.ACDeal acDeal in acDeals)
                {
                    DealOpportunity append = new DealOpportunity();
                    append.CompanyId = acDeal.Account;
                    append.Id = acDeal.Id;
                    // ActiveCampaign stores deal values in cents, so the value is divided by 100;
                    // for example, 12345 becomes 123.45. The currency is upper-cased here and
                    // lower-cased again when writing.
                    append.Value = ((decimal)acDeal.Value / 100);
                    append.Title = acDeal.Title;
                    append.Currency = acDeal.Currency.ToUpper();
                    append.AddTime = acDeal.Cdate;
                    // ActiveCampaign deals have no cc address, so it is set to an empty string,
                    // not left null. The description is not read here, only in AC_GetDeal.
                    append.cc_email = "";
                    append.PipelineId = acDeal.Group;
                    append.StageId = acDeal.Stage;
                    append.ContactId = contact_id;
                    append.UserId = acDeal.Owner;
                    result.Add(append);
                }
            }
            return result;
        }
        private async Task<List<Field>> AC_GetFields()
        {
            // Lists fields in a fixed order: account custom fields, contact custom fields, five
            // standard deal fields, then deal custom fields. Custom fields use their numeric id as
            // Key, which the value readers parse back with long.TryParse.
            List<Field> fields = new List<Field>();

            var Orgservice = new ACAccountFieldEntityService<ACAccountField>(ActiveCampaignClient);
            IReadOnlyList<ACAccountField> OrgFields = await Orgservice.GetAllAsync();
            foreach (ACAccountField f in OrgFields)
            {
                Field append = new Field();
                append.Entity = "Account";
                append.Key = f.Id.ToString();
                append.Name = f.FieldLabel;
                append.FieldType = f.FieldType;
                // Every ActiveCampaign custom field is marked writable. AC_GetMapping likewise
                // sets CRMWritable to true.
                append.Writable = true;
                fields.Add(append);
            }

            var Contactservice = new ACContactFieldEntityService<ACContactField>(ActiveCampaignClient);
            IReadOnlyList<ACContactField> ContactFields = await Contactservice.GetAllAsync();
            foreach(ACContactField f in ContactFields)
            {
                Field append = new Field();
                append.Entity = "Contact";
                append.Key = f.Id.ToString();
                append.Name = f.Title;
                // A contact field with an empty type is treated as "text", so it passes the
                // ActiveCampaign StringFilterText.
                append.FieldType = (f.Type == "") ? "text" : f.Type;
                append.Writable = true;
                fields.Add(append);
            }

            // The standard deal fields use text keys such as "title". These are read from the deal
            // record through DealFieldValue(DealOpportunity), not from custom-field values.
            fields.Add(new Field("Deal", "id", "Id", "number", false, false));
            fields.Add(new Field("Deal", "title", "Title", "text", false, false));
            fields.Add(new Field("Deal", "description", "Description", "text", false, false));
            fields.Add(new Field("Deal", "value", "Value", "currency", false, false));
            fields.Add(new Field("Deal", "currency", "Currency", "text", false, false));

            var Dealservice = new ACDealFieldEntityService<ACDealField>(ActiveCampaignClient);
            IReadOnlyList<ACDealField> DealFields = await Dealservice.GetAllAsync();
            foreach (ACDealField f in DealFields)
            {
                Field append = new Field();
                append.Entity = "Deal";
                append.Key = f.Id.ToString();
                append.Name = f.FieldLabel;
                append.FieldType = f.FieldType;
                append.Writable = true;
                fields.Add(append);
            }
            return fields;
        }
        private async Task<List<Mapping>> AC_GetMappedFields(DataLink dlm, int AccountId, int ContactId, int DealId)
        {
            // Each entity is read only when its id is not 0 and it returned at least one value.
            // Rows yielding an empty or unparsable value are dropped by AC_GetMapping. No
            // cancellation token reaches this path, and the deal is fetched with
            // CancellationToken.None.
            List<Mapping> result = new List<Mapping>();
            if (AccountId != 0)
            {
                SearchTerm searchTerm = new SearchTerm("filters[customerAccountId]", AccountId.ToString());

                var accountfieldvalueService = new ACAccountFieldValueEntityService<ACAccountFieldValue>(ActiveCampaignClient);
                var acFields = await accountfieldvalueService.FindAsync(searchTerm, 0, 20);
                if (acFields != null && acFields.Count != 0)
                {
                    // In DataTable expressions, LIKE with '%' matches any Action that begins with
                    // "Retrieve".
                    foreach (DataRow m in dlm.MappingTable.Select("Action like 'Retrieve%' and CRMEntity = 'Account'").ToArray())
                    {
                        Mapping append = AC_GetMapping(m, AccountFieldValue(acFields, m["CRMKey"]), "Account");
                        if (append != null)
                        { result.Add(append); }
                    }
                }
            }

            if (ContactId != 0)
            {
                var service = new ACContactEntityService<ACContact>(ActiveCampaignClient);
                var acContact = await service.GetCustomFieldsByID(ContactId);
                if (acContact != null && acContact.Count != 0)
                {
                    foreach (DataRow m in dlm.MappingTable.Select("Action like 'Retrieve%' and CRMEntity = 'Contact'").ToArray())
                    {
                        Mapping append = AC_GetMapping(m, ContactFieldValue(acContact, m["CRMKey"]), "Contact");
                        if (append != null)
                        { result.Add(append); }
                    }
                }
            }

            if (DealId != 0)
            {
                // Standard deal rows (CustomField = false) trigger a fetch of the deal record, and
                // only when at least one such row exists.
                DataRow[] dr = dlm.MappingTable.Select("Action like 'Retrieve%' and CRMEntity = 'Deal' and CustomField = false").ToArray();
                if (dr.Length != 0)
                {
                    DealOpportunity dealOpportunity = await AC_GetDeal(DealId, CancellationToken.None);

                    foreach (DataRow m in dr)
                    {
                        Mapping append = AC_GetMapping(m, DealFieldValue(dealOpportunity, m["CRMKey"]), "Deal");
                        if (append != null)
                        { result.Add(append); }
                    }
                }
                // Deal custom fields are read separately from the field-value list. Their rows are
                // examined only when that list is not empty.
                SearchTerm searchTerm = new SearchTerm("filters[dealId]", DealId.ToString());
                var dealservice = new ACDealFieldValueEntityService<ACDealFieldValue>(ActiveCampaignClient);
                var acFields = await dealservice.GetAllDealFields(searchTerm);
                if (acFields != null && acFields.Count != 0)
                {
                    dr = dlm.MappingTable.Select("Action like 'Retrieve%' and CRMEntity = 'Deal' and CustomField = true").ToArray();
                    foreach (DataRow m in dr)
                    {
                        Mapping append = AC_GetMapping(m, DealFieldValue(acFields, m["CRMKey"]), "Deal");
                        if (append != null)
                        { result.Add(append); }
                    }
                }

            }
            return result;
        }
        /// <summary>
        /// Returns null for an empty value or one that cannot be parsed as the mapped DataType.
        /// </summary>
        private Mapping AC_GetMapping(DataRow m, string stringValue, string Entity)
        {
            // Row metadata is copied only for a non-empty value. Enum.Parse throws when the
            // DataType text is not a qwType name, and Int32.Parse throws on a non-numeric Id.
            bool valueParsed = true;
            Mapping append = new Mapping();
            append.StringValue = stringValue;
            if (append.StringValue != "")
            {
                append.QuoteWerksField = m["QuoteWerksField"].ToString();
                append.CRMEntity = Entity;
                append.CRMFieldName = m["CRMFieldName"].ToString();
                append.CRMFieldType = m["CRMFieldType"].ToString();
                append.CRMKey = m["CRMKey"].ToString();
                // Set to true for every ActiveCampaign mapping without reading the row.
                append.CRMWritable = true;
                append.Action = m["Action"].ToString();
                append.DataType = (qwType)Enum.Parse(typeof(qwType), m["DataType"].ToString());
                append.Id = Int32.Parse(m["Id"].ToString());
                append.QuoteWerksLabel = m["QuoteWerksLabel"].ToString();
                switch (append.DataType)
                {
                    case qwType.qwString:
                        append.DecimalValue = 0;
                        // Non-date mappings get the current time as a filler DateValue, and
                        // non-number mappings get DecimalValue 0.
                        append.DateValue = DateTime.Now;
                        break;
                    case qwType.qwDecimal:
                        decimal decval;
                        // Parsing uses NumberStyles.Any with the invariant culture, so "1,234.50"
                        // gives 1234.50 and "(5)" gives -5. Text that fails to parse makes the
                        // whole mapping null.
                        if (decimal.TryParse(append.StringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out decval))
                        {
                            append.DecimalValue = decval;
                            append.DateValue = DateTime.Now;
                        }
                        else
                        {
                            valueParsed = false;
                        }
                        break;
                    case qwType.qwDate:
                        DateTime dateval;
                        // Parsing uses the current culture. A result without an offset has
                        // Unspecified kind, which ToLocalTime treats as UTC and shifts by the
                        // local offset. A result parsed with an offset is already local and is
                        // left unchanged.
                        if (DateTime.TryParse(append.StringValue, out dateval))
                        {
                            append.DateValue = dateval.ToLocalTime();
                            append.DecimalValue = 0;
                        }
                        else
                        {
                            valueParsed = false;
                        }
                        break;
                }
                if (valueParsed)
                {
                    return append;
                }
            }
            return null;
        }

        private async Task<DealOpportunity> AC_GetDeal(int DealId, CancellationToken cancellationToken)
        {
            // Sets the caller's token on the shared ActiveCampaign client, which stays set for
            // later calls until something replaces or clears it.
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var dealservice = new ACDealEntityService<ACDeal>(ActiveCampaignClient);
            var acDeal = await dealservice.GetByID(DealId);
            DealOpportunity append = new DealOpportunity();
            append.Id = acDeal.Id;
            append.AddTime = acDeal.Cdate;
            append.Title = acDeal.Title;
            append.Description = acDeal.Description;
            // Cents to currency units; for example, 250000 becomes 2500.00.
            append.Value = (decimal)acDeal.Value/100;
            append.Currency = acDeal.Currency.ToUpper();
            append.PipelineId = acDeal.Group;
            append.StageId = acDeal.Stage;
            append.CompanyId = acDeal.Account;
            append.ContactId = acDeal.Contact;
            append.Probability = acDeal.Percent;
            append.UserId = acDeal.Owner;
            // ActiveCampaign status 0 is Open, 1 is Won and 2 is Lost. Any other number is also
            // reported as Lost.
            switch (acDeal.Status)
            {
                case 0:
                    append.Status = DealOppStatus.Open;
                    break;
                case 1:
                    append.Status = DealOppStatus.Won;
                    break;
                case 2:
                    append.Status = DealOppStatus.Lost;
                    break;
                default:
                    append.Status = DealOppStatus.Lost;
                    break;
            }

            return append;
        }
        private async Task<List<Pipeline>> AC_GetAllPipelines(CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACPipelineEntityService<ACPipeline>(ActiveCampaignClient);
            IReadOnlyCollection<ACPipeline> pipelines = await service.GetAll();
            List<Pipeline> result = new List<Pipeline>();
            foreach (ACPipeline p in pipelines)
            {
                Pipeline AddPipeline = new Pipeline();
                AddPipeline.Id = p.Id;
                AddPipeline.Name = p.Title;
                // Every ActiveCampaign pipeline is flagged as using deal probability, while each
                // of its stages gets a probability of 0.
                AddPipeline.DealProbability = true;
                result.Add(AddPipeline);
            }

            return result;
        }
        private async Task<List<Stage>> AC_GetStagesForPipeline(int PipelineId, CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACStageEntityService<ACStage>(ActiveCampaignClient);
            IReadOnlyCollection<ACStage> stages = await service.GetStagesForPipeline(PipelineId);
            List<Stage> result = new List<Stage>();
            foreach (ACStage s in stages)
            {
                Stage AddStage = new Stage();
                AddStage.Id = s.Id;
                AddStage.Name = s.Title;
                AddStage.DealProbability = 0;
                result.Add(AddStage);
            }
            return result;
        }
        private async Task<DealOpportunity> AC_AddDeal(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            ACDeal newDeal = new ACDeal();
            newDeal.Title = dealOpportunity.Title;
            // Missing pipeline, company or contact ids are sent as 0.
            newDeal.Group = dealOpportunity.PipelineId ?? 0;
            newDeal.Stage = dealOpportunity.StageId;
            newDeal.Account = dealOpportunity.CompanyId ?? 0;
            newDeal.Contact = dealOpportunity.ContactId ?? 0;
            // Sent in cents, with the (int) cast cutting any fraction; for example, 19.999 becomes
            // 1999.9 and then 1999. A value above Int32.MaxValue cents throws an
            // OverflowException.
            newDeal.Value = (dealOpportunity.Value == null) ? 0 : (int)((decimal)dealOpportunity.Value * 100);
            newDeal.Currency = dealOpportunity.Currency.ToLower();
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            // A new deal is always owned by the current user, whatever UserId the caller set. The
            // id comes from the cache when available.
            newDeal.Owner = await GetCurrentUser(cancellationToken);
            var addService = new ACDealEntityService<ACDeal>(ActiveCampaignClient);
            var addedDeal = await addService.AddDeal(newDeal);
            // Only Id is filled from the created deal, and the caller's object is returned rather
            // than a copy.
            dealOpportunity.Id = addedDeal.Id;

            return dealOpportunity;
        }
        private async Task<bool> AC_EditDeal(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            ACDeal deal = new ACDeal();
            deal.Id = dealOpportunity.Id;
            deal.Title = dealOpportunity.Title;
            // Unlike AC_AddDeal, the pipeline id must have a value here, because casting a null
            // int? throws an InvalidOperationException.
            deal.Group = (int)dealOpportunity.PipelineId;
            deal.Stage = dealOpportunity.StageId;
            deal.Account = dealOpportunity.CompanyId ?? 0;
            deal.Contact = dealOpportunity.ContactId ?? 0;
            deal.Value = (dealOpportunity.Value == null) ? 0 : (int)((decimal)dealOpportunity.Value * 100);
            deal.Currency = dealOpportunity.Currency.ToLower();
            // On edit, the owner comes from the caller's UserId, not from the current user.
            deal.Owner = dealOpportunity.UserId;
            // Maps Open, Won and Lost back to 0, 1 and 2, the reverse of AC_GetDeal. Any other
            // status leaves the ACDeal's default.
            switch (dealOpportunity.Status)
            {
                case DealOppStatus.Open:
                    deal.Status = 0;
                    break;
                case DealOppStatus.Won:
                    deal.Status = 1;
                    break;
                case DealOppStatus.Lost:
                    deal.Status = 2;
                    break;
            }
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var editService = new ACDealEntityService<ACDeal>(ActiveCampaignClient);
            return await editService.EditDeal(deal);
        }
        private async Task<List<Activity>> AC_GetTasksForDeal(int DealId, CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACTaskEntityService<ACTask>(ActiveCampaignClient);
            // A null task list gives an empty result, not an error.
            var acTasks = await service.GetTasksForDeal(DealId);
            var activities = new List<SOLRINEX.VeldaTro.Activity>();
            if (acTasks != null)
            {
                foreach (ACTask acTask in acTasks)
                {
                    var activity = new SOLRINEX.VeldaTro.Activity();
                    activity.Id = acTask.Id;
                    activity.Title = acTask.Title;
                    // The due date is kept as ActiveCampaign returned it, while AC_GetTask
                    // converts it to local time.
                    activity.DueDate = acTask.DueDate;
                    activity.Type = AC_GetTaskType((int)acTask.DealTasktype);
                    // Any non-zero status counts as done.
                    activity.Done = acTask.Status == 0 ? false : true;
                    activity.UserId = acTask.User;
                    activities.Add(activity);
                }
            }
            return activities;

        }
        private async Task<List<ActivityType>> AC_GetTaskTypes(CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            // Fetches the task types fresh on each call and does not touch the _AC_TaskTypes
            // cache.
            var service = new ACTaskTypeEntityService<ACTaskType>(ActiveCampaignClient);
            IReadOnlyCollection<ACTaskType> tasktypes = await service.GetAll();
            List<ActivityType> result = new List<ActivityType>();
            foreach (ACTaskType t in tasktypes)
            {
                ActivityType AddTaskType = new ActivityType();
                AddTaskType.Id = t.Id;
                AddTaskType.Name = t.Title;
                result.Add(AddTaskType);
            }
            return result;
        }
        private async Task<List<User>> AC_GetAllUsers(CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var userservice = new ACUserEntityService<ACUser>(ActiveCampaignClient);
            // ActiveCampaign users are not filtered on any active flag, while PD_GetAllUsers is.
            var acUsers = await userservice.GetAllAsync();
            var users = new List<User>();
            foreach (ACUser acuser in acUsers)
            {
                var user = new User();
                user.Id = acuser.Id;
                user.Name = acuser.FirstName + " " + acuser.LastName;
                user.Email = acuser.Email;
                user.Phone = acuser.Phone;
                users.Add(user);
            }
            return users;

        }
        private async Task<Activity> AC_GetTask(int TaskId, CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACTaskEntityService<ACTask>(ActiveCampaignClient);
            var acActivity = await service.GetTask(TaskId);
            var activity = new SOLRINEX.VeldaTro.Activity();
            activity.Id = acActivity.Id;
            activity.Title = acActivity.Title;
            // Converted to local time, with DueTimeSet set to true, because ActiveCampaign task
            // due dates always carry a time.
            activity.DueDate = ((DateTime)acActivity.DueDate).ToLocalTime();
            activity.DueTimeSet = true;
            activity.Type = AC_GetTaskType((int)acActivity.DealTasktype);
            activity.Done = acActivity.Status == 0 ? false : true;
            activity.UserId = acActivity.User;
            if (acActivity.Edate != null)
            {
                // The duration is the gap from due date to end date, rounded up to whole 15-minute
                // steps and capped at 480 minutes. For example, 22 minutes gives ceil(1.47) = 2,
                // which is 30 minutes, and 50 minutes gives 4 steps, which is 60 minutes. 600
                // minutes is capped at 480. Without an end date, duration stays unset.
                TimeSpan ts = (TimeSpan)(acActivity.Edate - acActivity.DueDate);
                int AddMinutes = (int)(Math.Ceiling((decimal)ts.TotalMinutes / 15) * 15);
                activity.duration = new TimeSpan(0, AddMinutes > 480 ? 480 : AddMinutes, 0);
            }
            activity.Note = acActivity.Note;
            return activity;
        }
        private string AC_GetTaskType(int TaskTypeID)
        {
            // Throws when the id is not in the cache, which includes every id when ConnectionOK
            // has not run.
            if (_AC_TaskTypes.ContainsKey(TaskTypeID))
            {
                return _AC_TaskTypes[TaskTypeID];
            }
            else
            {
                throw new Exception("TaskTypeID: (" + TaskTypeID.ToString() + ") Not found in ActiveCampaign");
            }
        }
        private int AC_GetTaskTypeID(string TaskType)
        {
            // Reverse lookup by exact, case-sensitive title. If two ids share a title, the first
            // one met in the dictionary's enumeration wins. An unknown title throws.
            if (_AC_TaskTypes.ContainsValue(TaskType))
            {
                return _AC_TaskTypes.FirstOrDefault(x => x.Value == TaskType).Key;
            }
            else
            {
                throw new Exception("TaskType: (" + TaskType + ") Not found in ActiveCampaign");
            }
        }
        private async Task<Dictionary<int, string>> AC_GetAllTaskTypes()
        {
            try
            {
                // A duplicate id from the service would make Add throw. Like any other failure, it
                // is replaced by one generic message that drops the cause.
                Dictionary<int, string> result = new Dictionary<int, string>();
                var service = new ACTaskTypeEntityService<ACTaskType>(ActiveCampaignClient);
                var tasktypes = await service.GetAll();
                foreach (ACTaskType t in tasktypes)
                {
                    result.Add(t.Id, t.Title);
                }
                return result;
            }
            catch
            {
                throw new Exception("Unexpected Error Retrieving Task Types from ActiveCampaign");
            }
        }
        private async Task<bool> AC_EditTask(Activity Activity, CancellationToken cancellationToken)
        {
            ACTask acTask = new ACTask();
            acTask.Id = Activity.Id;
            // Only Activity fields that are not null are copied, so an unset field is left at the
            // ACTask default.
            if (Activity.DueDate != null)
            {
                // The local due date becomes UTC, and the end date is due plus duration; for
                // example, a 30-minute duration puts Edate 30 minutes after the UTC due date. An
                // Unspecified DateTime is treated as local by ToUniversalTime.
                var duedate = ((DateTime)Activity.DueDate).ToUniversalTime();
                acTask.DueDate = duedate;
                if (Activity.duration != null)
                {
                    acTask.Edate = duedate.Add((TimeSpan)Activity.duration);
                }
            }
            if (Activity.Done != null)
            {
                acTask.Status = (bool)Activity.Done ? 1 : 0;
            }
            if (Activity.Type != null)
            {
                // The type name is turned back into its id through the cache, and a name not in it
                // throws.
                acTask.DealTasktype = AC_GetTaskTypeID(Activity.Type);
            }
            if (Activity.Title != null)
            {
                acTask.Title = Activity.Title;
            }
            if (Activity.Note != null)
            {
                acTask.Note = Activity.Note;
            }
            if (Activity.UserId != null)
            {
                acTask.User = Activity.UserId;
            }
            if (Activity.AssigneeId != null)
            {
                acTask.Assignee = Activity.AssigneeId;
            }
            if (Activity.AssignedDate != null)
            {
                acTask.AssignedDate = Activity.AssignedDate;
            }

            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACTaskEntityService<ACTask>(ActiveCampaignClient);
            var result = await service.EditTask(acTask);
            // The method returns true or throws with the service's message. It never returns
            // false.
            if (result.Success)
            {
                return result.Success;
            }
            else
            {
                throw new Exception(result.Message);
            }
        }
        private async Task<int> AC_AddTask(Activity Activity, CancellationToken cancellationToken)
        {
            ACTask acTask = new ACTask();
            // The same copying as AC_EditTask, plus Relid set from DealId, which attaches the new
            // task to the deal. Id is copied as given even for a new task.
            acTask.Id = Activity.Id;
            if (Activity.DueDate != null)
            {
                var duedate = ((DateTime)Activity.DueDate).ToUniversalTime();
                acTask.DueDate = duedate;
                if (Activity.duration != null)
                {
                    acTask.Edate = duedate.Add((TimeSpan)Activity.duration);
                }
            }
            if (Activity.Done != null)
            {
                acTask.Status = (bool)Activity.Done ? 1 : 0;
            }
            if (Activity.Type != null)
            {
                acTask.DealTasktype = AC_GetTaskTypeID(Activity.Type);
            }
            if (Activity.Title != null)
            {
                acTask.Title = Activity.Title;
            }
            if (Activity.Note != null)
            {
                acTask.Note = Activity.Note;
            }
            if (Activity.UserId != null)
            {
                acTask.User = Activity.UserId;
            }
            if (Activity.AssigneeId != null)
            {
                acTask.Assignee = Activity.AssigneeId;
            }
            if (Activity.AssignedDate != null)
            {
                acTask.AssignedDate = Activity.AssignedDate;
            }
            acTask.Relid = Activity.DealId;

            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACTaskEntityService<ACTask>(ActiveCampaignClient);
            return await service.AddTask(acTask);
        }
        private async Task<bool> AC_DeleteTask(int TaskId, CancellationToken cancellationToken)
        {
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACTaskEntityService<ACTask>(ActiveCampaignClient);
            return await service.DeleteTask(TaskId);
        }
        private async Task<bool> AC_AddNote(Note note, CancellationToken cancellationToken)
        {
            ACNote acNote = new ACNote();
            acNote.Note = note.Content;
            // The note is attached through Relid to the deal. DealId must have a value, because
            // the int cast of a null int? throws. PinnedToDealFlag is not sent for ActiveCampaign.
            acNote.Relid = (int)note.DealId;

            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACNoteEntityService<ACNote>(ActiveCampaignClient);
            // The method returns true on success and otherwise throws with the service message. It
            // never returns false.
            var results = await service.AddNote(acNote);
            if (results.Success)
            {
                return true;
            }
            else
            {
                throw new Exception("Unexpected Error Adding Note: " + results.Message);
            }
        }
        private async Task<bool> AC_AddEvent(string eventName, CancellationToken cancellationToken)
        {
            // Sends the named tracking event. The method returns true or throws with the event
            // name and the service message.
            ACEventTrackingEvent acEvent = new ACEventTrackingEvent(eventName);
            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            var service = new ACEventTrackingEntityService<ACEventTrackingEvent>(ActiveCampaignClient);
            var results = await service.AddEvent(acEvent);
            if (results.Success)
            {
                return true;
            }
            else
            {
                throw new Exception("Unexpected Error Adding Event " + eventName + ":" + results.Message);
            }
        }
        /// <summary>
        /// Returns false for an empty list. The overall result is the AND of all three entity
        /// results; an entity with no mappings sends nothing and counts as succeeded.
        /// </summary>
        private async Task<bool> AC_UpdateMappedFields(List<Mapping> mappings, int AccountId, int ContactId, int DealId, CancellationToken cancellationToken)
        {
            // All field values of one entity go out in a single call. Accounts and deals use
            // BulkCreate, and contacts use CreateUpdate. Every CRMKey must be a numeric
            // custom-field id, since Int32.Parse throws on anything else.
            if (mappings.Count == 0)
            { return false; }

            List<Mapping> AccountMappings = mappings.Where(a => a.CRMEntity == "Account").ToList();
            List<Mapping> ContactMappings = mappings.Where(a => a.CRMEntity == "Contact").ToList();
            List<Mapping> DealMappings = mappings.Where(a => a.CRMEntity == "Deal").ToList();
            bool AccountResult = true;
            bool ContactResult = true;
            bool DealResult = true;
            List<ACAccountFieldValue> customFields = new List<ACAccountFieldValue>();
            List<ACContactFieldValue> fieldValues = new List<ACContactFieldValue>();
            List<ACDealFieldValue> dealFieldValues = new List<ACDealFieldValue>();

            ActiveCampaignClient.SetCancellationToken(cancellationToken);
            foreach (Mapping mapping in AccountMappings)
            {
                ACAccountFieldValue acField = new ACAccountFieldValue();
                acField.AccountId = AccountId;
                acField.CustomFieldId = Int32.Parse(mapping.CRMKey);
                // Multi-value account fields (listbox, checkbox, multiselect) are sent as an array,
                // as FormatFieldValue lists them.
                acField.MultiValue = (mapping.CRMFieldType == "listbox" || mapping.CRMFieldType == "checkbox" || mapping.CRMFieldType == "multiselect") ? true : false;
                // FormatFieldValue gives the value list: split values for multi-value types, cents
                // for currency, and the plain string otherwise.
                acField.FieldValue = FormatFieldValue(mapping);
                customFields.Add(acField);
            }
            if (AccountMappings.Count > 0)
            {
                var fieldValueService = new ACAccountFieldValueEntityService<ACAccountFieldValue>(ActiveCampaignClient);
                AccountResult = await fieldValueService.BulkCreate(AccountId, customFields);
            }

            foreach (Mapping mapping in ContactMappings)
            {
                ACContactFieldValue acField = new ACContactFieldValue();
                acField.Contact = ContactId;
                acField.Field = Int32.Parse(mapping.CRMKey);
                FieldValue acValue = new FieldValue();
                // For checkbox and listbox contact fields, the value is written as "||a||b||". For
                // example, "Red, Blue" becomes "Red|| Blue", then "Red||Blue", then
                // "||Red||Blue||", the form ContactFieldValue reads back.
                if ((mapping.CRMFieldType == "checkbox") || (mapping.CRMFieldType == "listbox"))
                {
                    acValue.String = "||" + mapping.StringValue.Replace(",", "||").Replace("|| ", "||") + "||";
                }
                else
                {
                    acValue.String = mapping.StringValue;
                }
                acField.Value = acValue;
                fieldValues.Add(acField);
            }
            if (ContactMappings.Count > 0)
            {
                var fieldValueService = new ACContactFieldValueEntityService<ACContactFieldValue>(ActiveCampaignClient);
                ContactResult = await fieldValueService.CreateUpdate(ContactId, fieldValues);
            }

            

            foreach (Mapping mapping in DealMappings)
            {
                ACDealFieldValue field = new ACDealFieldValue();
                field.DealId = DealId;
                field.CustomFieldId = Int32.Parse(mapping.CRMKey);
                FieldValue fValue = new FieldValue();
                if ((mapping.CRMFieldType == "checkbox") || (mapping.CRMFieldType == "multiselect"))
                {
                    // The space left after each comma is removed, so "a, b" gives "a" and "b".
                    fValue.StringArray = mapping.StringValue.Replace(", ", ",").Split(',');
                }
                else
                {
                    // Newlines are removed before the value is sent; quotes are left to the JSON
                    // writer, which escapes them itself.
                    fValue.String = mapping.StringValue.Replace("\n", "");
                }
                // Each deal value carries either String or StringArray, never both, matching the
                // two cases DealFieldValue reads.
                field.FieldValue = fValue;
                dealFieldValues.Add(field);
            }
            if (DealMappings.Count > 0)
            {
                var fieldValueService = new ACDealFieldValueEntityService<ACDealFieldValue>(ActiveCampaignClient);
                DealResult = await fieldValueService.BulkCreate(DealId, dealFieldValues);
            }
            // All three entities are sent even when an earlier call failed; the result only
            // combines them afterwards.
            return AccountResult && ContactResult && DealResult;
        }
        /// <summary>
        /// Currency is sent in cents with the fraction dropped. For example, "12.345" gives 1234.5,
        /// which becomes "1234". A value that does not parse sends an empty list. Parsing uses the
        /// current culture; the cents are written in the invariant one.
        /// </summary>
        private List<string> FormatFieldValue(Mapping mappedField)
        {
            // Dispatches on the mapping's CRM field type, and any type not listed sends the string
            // unchanged as a one-item list.
            switch (mappedField.CRMFieldType)
            {
                case "listbox":
                case "checkbox":
                case "multiselect":
                    // A list value is split on commas after ", " is collapsed, so "a, b,c" gives
                    // ["a","b","c"]. An empty string gives [""].
                    return new List<string>(mappedField.StringValue.Replace(", ", ",").Split(','));
                case "currency":
                    decimal dval;
                    if (decimal.TryParse(mappedField.StringValue, out dval))
                    {
                        // A negative value keeps its sign, so "-3.5" gives "-350".
                        string sval = (dval * 100).ToString(CultureInfo.InvariantCulture);
                        return new List<string>() { sval.IndexOf('.') >= 0 ? sval.Substring(0, sval.IndexOf('.')) : sval };
                    }
                    return new List<string>();
                default:
                    return new List<string>() { mappedField.StringValue };
            }
        }




        #endregion
        #region PipeDrive Methods



        private async Task<int> PD_GetCurrentUser(CancellationToken cancellationToken)
        {
            var service = new UserEntityService<SOLRINEX.PipedriveApi.User>(PipedriveClient);
            // The service object is built before the token is set, but the token is set on the
            // shared client before the call is made.
            PipedriveClient.SetCancellationToken(cancellationToken);
            var user = await service.GetCurrentUser();
            // Stores the user's default currency as a side effect, so DefaultCurrency stays empty
            // until the current user has been fetched through this path.
            DefaultCurrency = user.DefaultCurrency;
            return user.Id;
        }
        private async Task<List<User>> PD_GetAllUsers(CancellationToken cancellationToken)
        {
            var service = new UserEntityService<SOLRINEX.PipedriveApi.User>(PipedriveClient);
            PipedriveClient.SetCancellationToken(cancellationToken);
            IReadOnlyList<SOLRINEX.PipedriveApi.User> pdUsers = await service.GetAllAsync();

            List<User> users = new List<User>();
            foreach (SOLRINEX.PipedriveApi.User pdUser in pdUsers)
            {
                // Only active users are returned. A null ActiveFlag counts as inactive.
                if (pdUser.ActiveFlag == true)
                {
                    User user = new User();
                    user.Id = pdUser.Id;
                    user.Name = pdUser.Name;
                    user.Email = pdUser.Email;
                    user.Phone = pdUser.Phone;
                    users.Add(user);
                }
            }
            return users;
        }
        private async Task<List<ContactSearchResult>> PD_SearchByOrg(string SearchField, CancellationToken cancellationToken)
        {
            // Each organization found is expanded into one result row per person in it. The outer
            // try returns an empty list on any failure, including a cancelled token.
            try
            {
                var orgService = new OrganizationSearchEntityService<OrganizationSearchResult>(PipedriveClient);
                PipedriveClient.SetCancellationToken(cancellationToken);
                var orgSearchResults = await orgService.Search(SearchField);
                List<ContactSearchResult> results = new List<ContactSearchResult>();
                foreach (var org in orgSearchResults.Items)
                {
                    try
                    {
                        var personService = new PersonsInOrganizationEntityService<OrganizationPerson>(PipedriveClient);
                        // Lists at most the first 100 people of each organization (offset 0, limit
                        // 100).
                        var orgPersons = await personService.ListAinB(org.Item.Id, 0, 100);
                        foreach (var orgPerson in orgPersons)
                        {
                            ContactSearchResult contact = new ContactSearchResult();
                            contact.CompanyId = org.Item.Id;
                            contact.CompanyName = orgPerson.OrgName;
                            contact.ContactName = orgPerson.Name;
                            contact.ContactId = orgPerson.Id;
                            // If several emails or phones are marked primary, the last one in the
                            // list wins. With none marked, the field stays null.
                            foreach (var email in orgPerson.Email)
                            {
                                if (email.Primary)
                                {
                                    contact.PrimaryEmail = email.Value;
                                }

                            }
                            foreach (var phone in orgPerson.Phone)
                            {
                                if (phone.Primary)
                                {
                                    contact.PrimaryPhone = phone.Value;
                                }
                            }
                            results.Add(contact);
                        }
                    }
                    catch
                    {
                        // When listing an organization's people fails, a row with only the company
                        // id and name is added, so the organization still appears in the results.
                        ContactSearchResult contact = new ContactSearchResult();
                        contact.CompanyId = org.Item.Id;
                        contact.CompanyName = org.Item.Name;
                        results.Add(contact);
                    }
                }
                return results;
            }
            catch
            {
                return (new List<ContactSearchResult>());
            }
        }
        private async Task<List<ContactSearchResult>> PD_SearchByPerson(string SearchField, CancellationToken cancellationToken)
        {
            try
            {
                var service = new PersonSearchEntityService<PersonSearchResult>(PipedriveClient);
                PipedriveClient.SetCancellationToken(cancellationToken);
                // Each found person becomes one row. A missing organization gives company "" and
                // id 0, and email and phone are the first list entries or "".
                var personSearchResults = await service.Search(SearchField, false);
                List<ContactSearchResult> results = new List<ContactSearchResult>();
                foreach (var person in personSearchResults.Items)
                {
                    ContactSearchResult contact = new ContactSearchResult();
                    contact.ContactName = person.Item.Name;
                    contact.ContactId = person.Item.Id;
                    contact.CompanyName = (person.Item.Organization == null) ? "" : person.Item.Organization.Name;
                    contact.CompanyId = (person.Item.Organization == null) ? 0 : person.Item.Organization.Id;
                    contact.PrimaryEmail = (person.Item.Emails.Count > 0) ? person.Item.Emails[0] : "";
                    contact.PrimaryPhone = (person.Item.Phones.Count > 0) ? person.Item.Phones[0] : "";
                    results.Add(contact);
                }
                return results;
            }
            catch
            {
                return new List<ContactSearchResult>();
            }
        }
        private async Task<List<DealOpportunity>> PD_GetDeals(int org_id, int person_id, CancellationToken cancellationToken)
        {
            List<DealOpportunity> result = new List<DealOpportunity>();
            // Both lookups share the token, since it is set once on the shared client.
            PipedriveClient.SetCancellationToken(cancellationToken);
            // Organization deals are kept when they belong to this person or to no person. Person
            // deals are then added unless their id is already present. For example, org deals A
            // (person 7), B (person 9) and C (none) with person 7's deals A and D give A, C, D.
            if (org_id != 0)
            {
                var orgservice = new OrganizationDealsAssociatedEntityService<Deal>(PipedriveClient);
                var orgDeals = await orgservice.GetOpenDeals(org_id);
                foreach (Deal orgDeal in orgDeals)
                {
                    if (orgDeal.person_id == (PersonId)person_id || orgDeal.person_id == null)
                    {
                        result.Add(PD_AssignDealFields(orgDeal, person_id));
                    }
                }
            }
            if (person_id != 0)
            {
                var personservice = new PersonDealsAssociatedEntityService<Deal>(PipedriveClient);
                var personDeals = await personservice.GetOpenDeals(person_id);
                foreach (Deal personDeal in personDeals)
                {
                    // Deduplicates by deal id, so a deal linked to both the organization and the
                    // person appears once.
                    if (result.Exists(x => x.Id == personDeal.id) == false)
                    {
                        result.Add(PD_AssignDealFields(personDeal, person_id));
                    }
                }
            }
            return result;
        }
        private DealOpportunity PD_AssignDealFields(Deal d, int ContactId)
        {
            DealOpportunity append = new DealOpportunity();
            // A deal without an organization gets company 0. A deal without a person takes the
            // ContactId passed in, so deals found through the organization without a person still
            // show the searched contact.
            append.CompanyId = (d.org_id == null) ? 0 : d.org_id.Id;
            append.Id = d.id;
            append.Value = d.value;
            append.Title = d.title;
            append.AddTime = d.AddTime;
            append.cc_email = d.cc_email;
            append.PipelineId = d.pipeline_id;
            append.StageId = d.stage_id;
            append.ContactId = (d.person_id == null) ? ContactId : d.person_id.Id;
            return append;
        }
        private async Task<DealOpportunity> PD_GetDeal(int DealId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new DealEntityService<Deal>(PipedriveClient);
            var pdDeal = await service.GetByID(DealId);
            DealOpportunity append = new DealOpportunity();
            append.Id = pdDeal.id;
            append.AddTime = pdDeal.AddTime;
            append.Title = pdDeal.title;
            append.Value = pdDeal.value;
            append.PipelineId = pdDeal.pipeline_id;
            append.StageId = pdDeal.stage_id;
            append.CompanyId = (pdDeal.org_id == null) ? 0 : pdDeal.org_id.Id;
            append.ContactId = (pdDeal.person_id == null) ? 0 : pdDeal.person_id.Id;
            append.Probability = pdDeal.probability;
            // UserId must be present on the fetched deal, since its Id is read without a null
            // check.
            append.UserId = pdDeal.UserId.Id;
            append.Currency = pdDeal.Currency.ToUpper();
            append.ExpectedCloseDate = pdDeal.expected_close_date;
            // Pipedrive status strings "open", "won" and "lost" map to the enum. Anything else is
            // reported as Lost.
            switch (pdDeal.status)
            {
                case "open":
                    append.Status = DealOppStatus.Open;
                    break;
                case "won":
                    append.Status = DealOppStatus.Won;
                    break;
                case "lost":
                    append.Status = DealOppStatus.Lost;
                    break;
                default:
                    append.Status = DealOppStatus.Lost;
                    break;
            }

            return append;
        }
        private async Task<DealOpportunity> PD_AddDeal(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            NewDeal newDeal = new NewDeal();
            newDeal.title = dealOpportunity.Title;
            newDeal.pipeline_id = dealOpportunity.PipelineId;
            newDeal.stage_id = dealOpportunity.StageId;
            newDeal.org_id = dealOpportunity.CompanyId;
            newDeal.person_id = dealOpportunity.ContactId;
            newDeal.expected_close_date = dealOpportunity.ExpectedCloseDate;
            newDeal.probability = dealOpportunity.Probability;
            // Pipedrive takes the value in currency units as it is, with no cents conversion as in
            // ActiveCampaign. Currency and owner are not sent.
            newDeal.value = dealOpportunity.Value;

            var writeService = new DealEntityService<Deal>(PipedriveClient);
            PipedriveClient.SetCancellationToken(cancellationToken);
            var addedDeal = await writeService.AddDeal(newDeal);
            // Id, owner and cc address are copied back from the created deal onto the caller's
            // object, which is then returned.
            dealOpportunity.Id = addedDeal.id;
            dealOpportunity.UserId = addedDeal.UserId.Id;
            dealOpportunity.cc_email = addedDeal.cc_email;
            return dealOpportunity;
        }
        private async Task<bool> PD_EditDeal(DealOpportunity dealOpportunity, CancellationToken cancellationToken)
        {
            EditedDeal editedDeal = new EditedDeal();
            PipedriveClient.SetCancellationToken(cancellationToken);

            editedDeal.id = dealOpportunity.Id;
            editedDeal.title = dealOpportunity.Title;
            // The pipeline id must have a value, because casting a null int? throws. A null Value
            // is sent as 0.
            editedDeal.pipeline_id = (int)dealOpportunity.PipelineId;
            editedDeal.stage_id = dealOpportunity.StageId;
            editedDeal.org_id = dealOpportunity.CompanyId;
            editedDeal.person_id = dealOpportunity.ContactId;
            editedDeal.expected_close_date = dealOpportunity.ExpectedCloseDate;
            editedDeal.value = dealOpportunity.Value ?? 0;
            // The enum name is lower-cased, so Won becomes "won", the same strings PD_GetDeal
            // reads.
            editedDeal.status = dealOpportunity.Status.ToString().ToLower();
            editedDeal.Currency = dealOpportunity.Currency;

            // When both the pipeline and the probability change and a probability is given, the
            // deal is written twice. The first EditDeal runs before probability is assigned, so it
            // carries the pipeline move without it, and a false there stops. The second write then
            // includes the probability. In every other case there is one write.
            if (dealOpportunity.PipelineChange && dealOpportunity.ProbablityChange)
            {
                if (dealOpportunity.Probability != null)
                {
                    var dealService = new DealEntityService<Deal>(PipedriveClient);
                    var result = await dealService.EditDeal(editedDeal);
                    if (result == false)
                    {
                        return result;
                    }
                }
            }
            editedDeal.probability = dealOpportunity.Probability;
            var editService = new DealEntityService<Deal>(PipedriveClient);
            return await editService.EditDeal(editedDeal);
        }
        private async Task<List<Pipeline>> PD_GetAllPipelines(CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            // Pipeline-level deal probability comes from Pipedrive itself, while ActiveCampaign
            // reports true for every pipeline.
            var service = new PipelineEntityService<SOLRINEX.PipedriveApi.Pipeline>(PipedriveClient);
            IReadOnlyCollection<SOLRINEX.PipedriveApi.Pipeline> pipelines = await service.GetAll();
            List<Pipeline> result = new List<Pipeline>();
            foreach (SOLRINEX.PipedriveApi.Pipeline p in pipelines)
            {
                SOLRINEX.VeldaTro.Pipeline AddPipeline = new SOLRINEX.VeldaTro.Pipeline();
                AddPipeline.Id = p.id;
                AddPipeline.Name = p.name;
                AddPipeline.DealProbability = p.deal_probability;
                result.Add(AddPipeline);
            }

            return result;
        }
        private async Task<List<Stage>> PD_GetStagesForPipeline(int PipelineId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new StageEntityService<SOLRINEX.PipedriveApi.Stage>(PipedriveClient);
            IReadOnlyCollection<SOLRINEX.PipedriveApi.Stage> pstages = await service.GetStagesForPipeline(PipelineId);
            List<Stage> result = new List<Stage>();
            foreach (SOLRINEX.PipedriveApi.Stage s in pstages)
            {
                Stage AddStage = new Stage();
                AddStage.Id = s.id;
                AddStage.Name = s.name;
                // Stage probability is copied from Pipedrive, while ActiveCampaign stages always
                // get 0.
                AddStage.DealProbability = s.deal_probability;
                result.Add(AddStage);
            }
            return result;
        }
        private async Task<List<Activity>> PD_GetActivitiesForDeal(int DealId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityEntityService<SOLRINEX.PipedriveApi.Activity>(PipedriveClient);
            // A null activity list gives an empty result.
            var pdActivities = await service.GetActivities(DealId);
            var activities = new List<SOLRINEX.VeldaTro.Activity>();
            if (pdActivities != null)
            {
                foreach (SOLRINEX.PipedriveApi.Activity activity in pdActivities)
                {
                    var tgActivity = new SOLRINEX.VeldaTro.Activity();

                    tgActivity.Id = activity.id;
                    tgActivity.Title = activity.subject;
                    if (activity.due_date != null)
                    {
                        DateTime dueDateTime = (DateTime)activity.due_date;
                        if (activity.due_time != null)
                        {
                            TimeSpan dueTime = (TimeSpan)activity.due_time;
                            // Due date plus due time (UTC) is converted to local time. With no due
                            // time the date is a calendar day and is kept as it is.
                            dueDateTime = dueDateTime.Add(dueTime).ToLocalTime();
                        }
                        // DueTimeSet is not set on this path, while PD_GetActivity sets it. A due
                        // time of 14:30 UTC is shown as 14:30 plus the local offset.
                        tgActivity.DueDate = dueDateTime;
                    }
                    tgActivity.Type = activity.type;
                    tgActivity.Done = activity.done;
                    tgActivity.UserId = activity.user_id;
                    activities.Add(tgActivity);
                }
            }
            return activities;
        }
        private async Task<bool> PD_DeleteActivity(int ActivityId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityEntityService<SOLRINEX.PipedriveApi.Activity>(PipedriveClient);
            return await service.DeleteActivity(ActivityId);
        }
        private async Task<int> PD_AddActivity(SOLRINEX.VeldaTro.Activity Activity, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityEntityService<SOLRINEX.PipedriveApi.Activity>(PipedriveClient);
            NewActivity newActivity = new NewActivity();
            if (Activity.DueDate != null)
            {
                // The local due time is converted to UTC and then split into a "yyyy-MM-dd" date
                // and an "HH:mm" time. The date is taken after conversion, so at UTC+10 a local
                // 09:15 becomes 23:15 on the previous UTC day. Without DueTimeSet the time is sent
                // as "".
                DateTime utcDate = (DateTime)Activity.DueDate;
                utcDate = utcDate.ToUniversalTime();
                newActivity.due_date = utcDate.ToString("yyyy-MM-dd");
                newActivity.due_time = (Activity.DueTimeSet) ? utcDate.ToString("HH:mm") : "";
            }
            newActivity.duration = Activity.duration;
            if (Activity.Done != null)
            {
                newActivity.done = (bool)Activity.Done;
            }
            // Type must not be null, because it is lower-cased without a check. Pipedrive receives
            // the lower-cased type name.
            newActivity.type = Activity.Type.ToLower();
            newActivity.subject = Activity.Title;
            newActivity.note = Activity.Note;
            if (Activity.UserId != null)
            {
                newActivity.user_id = Activity.UserId;
            }
            if (Activity.DealId != null)
            {
                newActivity.deal_id = Activity.DealId;
            }
            // New activities are always sent as active.
            newActivity.active_flag = true;
            return await service.AddActivity(newActivity);
        }
        private async Task<bool> PD_EditActivity(SOLRINEX.VeldaTro.Activity Activity, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityEditEntityService<EditedActivity>(PipedriveClient);
            EditedActivity newActivity = new EditedActivity();
            newActivity.id = Activity.Id;
            // Converts the due date the same way as PD_AddActivity. Here, empty strings for type,
            // subject and note are treated like null and not sent. The deal link is not part of an
            // edit.
            if (Activity.DueDate != null)
            {
                DateTime utcDate = (DateTime)Activity.DueDate;
                utcDate = utcDate.ToUniversalTime();
                newActivity.due_date = utcDate.ToString("yyyy-MM-dd");
                newActivity.due_time = (Activity.DueTimeSet) ? utcDate.ToString("HH:mm") : "";
            }
            newActivity.duration = Activity.duration;
            if (Activity.Done != null)
            {
                newActivity.done = (bool)Activity.Done;
            }
            if (Activity.Type != null && Activity.Type != "")
            {
                newActivity.type = Activity.Type.ToLower();
            }
            if (Activity.Title != null && Activity.Title != "")
            {
                newActivity.subject = Activity.Title;
            }
            if (Activity.Note != null && Activity.Note != "")
            {
                newActivity.note = Activity.Note;
            }
            if (Activity.UserId != null)
            {
                newActivity.user_id = Activity.UserId;
            }
            newActivity.active_flag = true;
            return await service.EditActivity(newActivity);
        }
        private async Task<SOLRINEX.VeldaTro.Activity> PD_GetActivity(int ActivityId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityEntityService<SOLRINEX.PipedriveApi.Activity>(PipedriveClient);
            var activity = await service.GetActivity(ActivityId);
            SOLRINEX.VeldaTro.Activity Result = new SOLRINEX.VeldaTro.Activity();
            Result.Id = activity.id;
            Result.Title = activity.subject;
            // DueDate is first copied raw and then replaced below when a due date exists.
            // DueTimeSet is true only when Pipedrive returned a due time, which is also the only
            // case where the value is shifted to local time.
            Result.DueDate = activity.due_date;
            Result.Type = activity.type;
            Result.Done = activity.done;
            Result.UserId = activity.user_id;
            if (activity.due_date != null)
            {
                DateTime dueDateTime = (DateTime)activity.due_date;
                Result.DueTimeSet = false;
                if (activity.due_time != null)
                {
                    TimeSpan dueTime = (TimeSpan)activity.due_time;
                    dueDateTime = dueDateTime.Add(dueTime).ToLocalTime();
                    Result.DueTimeSet = true;
                }
                Result.DueDate = dueDateTime;
            }
            // Duration is copied as Pipedrive gives it. The ActiveCampaign path instead derives it
            // from start and end.
            Result.duration = activity.duration;
            return Result;
        }
        private async Task<List<ActivityType>> PD_GetActivityTypes(CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new ActivityTypeEntityService<SOLRINEX.PipedriveApi.ActivityType>(PipedriveClient);
            var pdActivityTypes = await service.GetAll();
            var activityTypes = new List<SOLRINEX.VeldaTro.ActivityType>();
            foreach (SOLRINEX.PipedriveApi.ActivityType activityType in pdActivityTypes)
            {
                var tgActivityType = new SOLRINEX.VeldaTro.ActivityType();
                tgActivityType.Id = activityType.Id;
                tgActivityType.Name = activityType.Name;
                activityTypes.Add(tgActivityType);
            }
            return activityTypes;
        }
        private async Task<bool> PD_AddNote(SOLRINEX.VeldaTro.Note note, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var service = new NoteEntityService<SOLRINEX.PipedriveApi.Note>(PipedriveClient);
            var pdNote = new SOLRINEX.PipedriveApi.Note();
            pdNote.content = note.Content;
            pdNote.deal_id = note.DealId;
            pdNote.pinned_to_deal_flag = note.PinnedToDealFlag;
            // Returns true whenever AddNote does not throw, since the service's result is not
            // inspected.
            await service.AddNote(pdNote);
            return true;
        }
        private async Task<bool> PD_QuoteLinkNoteCreated(int DealId, string DocNo, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            var noteService = new NoteEntityService<SOLRINEX.PipedriveApi.Note>(PipedriveClient);
            // Returns true at the first note that contains both the quote-link host text and
            // DocNo. The checks are ordinal substring tests, so "Q1" also matches a note holding
            // "Q10".
            var notes = await noteService.NotesByDeal(DealId, true);
            foreach (var note in notes)
            {
                if (note.content.Contains("www.qwcontent.com") && note.content.Contains(DocNo))
                {
                    return true;
                }
            }
            return false;
        }
        private async Task<List<Field>> PD_GetFields(CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            // Fields are listed in organization, person, deal order. Address subfields are named
            // from the address field before them, so this order, and the order within each list,
            // affects the names.
            List<Field> fields = new List<Field>();
            var orgservice = new OrganizationFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
            IReadOnlyList<SOLRINEX.PipedriveApi.Field> orgFields = await orgservice.GetAllAsync();
            foreach (SOLRINEX.PipedriveApi.Field f in orgFields)
            {
                fields.Add(PD_AssignField("Organization", f));
            }

            var pservice = new PersonFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
            IReadOnlyList<SOLRINEX.PipedriveApi.Field> pFields = await pservice.GetAllAsync();
            foreach (SOLRINEX.PipedriveApi.Field f in pFields)
            {
                // A phone field becomes four entries, one per resource label. If txtPhoneWork
                // resolves to Work, the key becomes "phone+work" and the name "Phone (Work)",
                // forms that GetPhoneType and GetPhoneTypeByKey read back.
                if (f.FieldType == "phone")
                {
                    fields.Add(PD_AssignField("Person", f, "txtPhoneWork"));
                    fields.Add(PD_AssignField("Person", f, "txtPhoneHome"));
                    fields.Add(PD_AssignField("Person", f, "txtPhoneMobile"));
                    fields.Add(PD_AssignField("Person", f, "txtPhoneOther"));
                }
                else
                {
                    fields.Add(PD_AssignField("Person", f));
                }
            }

            var dservice = new DealFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
            IReadOnlyList<SOLRINEX.PipedriveApi.Field> dFields = await dservice.GetAllAsync();
            foreach (SOLRINEX.PipedriveApi.Field f in dFields)
            {
                fields.Add(PD_AssignField("Deal", f));
            }
            return fields;
        }
        private Field PD_AssignField(string Entity, SOLRINEX.PipedriveApi.Field f, string phoneResourceKey = "")
        {
            // Writable follows the field's EditFlag. For a phone label, the key gets "+" and the
            // lower-cased label text appended.
            return new Field()
            {
                Entity = Entity,
                Key = (phoneResourceKey == "") ? f.Key : f.Key + "+" + ResourceManager.GetString(phoneResourceKey).ToLower(),
                Name = (phoneResourceKey == "") ? SetCRMFieldName(f) : SetCRMFieldName(f, phoneResourceKey),
                FieldType = f.FieldType,
                Writable = f.EditFlag
            };
        }
        private string SetCRMFieldName(SOLRINEX.PipedriveApi.Field f, string phoneResourceKey)
        {
            // Appends the resource label in parentheses, the pattern GetPhoneType searches for.
            return f.Name + " (" + ResourceManager.GetString(phoneResourceKey) + ")";
        }
        private string SetCRMFieldName(SOLRINEX.PipedriveApi.Field f)
        {
            // An address field is remembered. A following subfield whose key, up to its first "_",
            // equals that field's key is named "Address/Sub"; for example, address "abc" named
            // Site and subfield "abc_locality" named City give "Site/City". Any other field clears
            // the memory.
            string crmFieldName = "";
            if (f.FieldType == "address")
            {
                _AddressFieldKey = f.Key;
                _AddressFieldName = f.Name;
                crmFieldName = f.Name;
            }
            else
            {
                int i = f.Key.IndexOf("_");
                if (_AddressFieldKey != "" && f.IsSubfield == true && i != -1 && _AddressFieldKey == f.Key.Substring(0, i))
                {
                    crmFieldName = _AddressFieldName + "/" + f.Name;
                }
                else
                {
                    _AddressFieldName = "";
                    _AddressFieldKey = "";
                    crmFieldName = f.Name;
                }
            }
            return crmFieldName;
        }
        private async Task<List<Mapping>> PD_GetMappedFields(DataLink dlm, int CompanyId, int ContactId, int DealId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            List<Mapping> result = new List<Mapping>();
            string entity = "";
            JObject JFields = null;
            // Rows are sorted by CRMEntity so the record of each entity is fetched once, when the
            // entity name changes. A row whose entity is unknown, or whose id is 0, leaves JFields
            // null and is skipped.
            var Mappings = dlm.MappingTable.Select("Action like 'Retrieve%'").OrderBy(e => e["CRMEntity"]).ToArray();
            foreach (DataRow m in Mappings)
            {
                if (entity != m["CRMEntity"].ToString())
                {
                    entity = m["CRMEntity"].ToString();
                    JFields = null;
                    switch (entity)
                    {
                        case "Organization":
                            if (CompanyId != 0)
                            {
                                var service = new OrganizationEntityService<Organization>(PipedriveClient);
                                JFields = await service.GetJsonByID(CompanyId);
                                // Only a success value of "True" keeps the payload. A failure or
                                // an id of 0 leaves JFields null, so the entity's rows read nothing.
                                if ((string)JFields["success"] != "True")
                                {
                                    JFields = null;
                                }
                            }
                            break;
                        case "Person":
                            if (ContactId != 0)
                            {
                                var service = new PersonEntityService<Person>(PipedriveClient);
                                JFields = await service.GetJsonByID(ContactId);
                                if ((string)JFields["success"] != "True")
                                {
                                    JFields = null;
                                }
                            }
                            break;
                        case "Deal":
                            if (DealId != 0)
                            {
                                var service = new DealEntityService<Deal>(PipedriveClient);
                                JFields = await service.GetJsonByID(DealId);
                                if ((string)JFields["success"] != "True")
                                {
                                    JFields = null;
                                }
                            }
                            break;
                    }
                }
                if (JFields != null)
                {
                    // Every mapping reads from the "data" object of the fetched record JSON.
                    Mapping append = await PD_GetMapping(JFields, m, cancellationToken);
                    if (append != null)
                    { result.Add(append); }
                }
            }
            return result;
        }
        private async Task<Mapping> PD_GetMapping(JObject JFields, DataRow m, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            Mapping qWMapping = new Mapping();
            // A null result means the value was missing or did not parse as the row's DataType.
            // Enum.Parse throws on an unknown DataType name.
            switch ((qwType)Enum.Parse(typeof(qwType), m["DataType"].ToString()))
            {
                case qwType.qwString:
                    // Phone rows, whose key is "phone" or begins "phone+", take the phone type
                    // label from the field name instead of a data value. Other rows read
                    // data[CRMKey] as a string, and a missing key gives null, which drops the row.
                    string rawvalue = (m["CRMKey"].ToString().Contains("+") ? m["CRMKey"].ToString().Substring(0, 5) : m["CRMKey"].ToString()) == "phone" ?
                        GetPhoneType(m["CRMFieldName"].ToString()) : (string)JFields["data"][m["CRMKey"].ToString()];
                    if (rawvalue != null)
                    {
                        qWMapping.Action = m["Action"].ToString();
                        qWMapping.QuoteWerksField = m["QuoteWerksField"].ToString();
                        qWMapping.QuoteWerksLabel = m["QuoteWerksLabel"].ToString();
                        qWMapping.DataType = qwType.qwString;
                        switch (m["CRMFieldType"].ToString())
                        {
                            case "enum":
                                // Enum fields store an option id, which is turned into the
                                // option's label. Each call fetches the entity's field list again.
                                qWMapping.StringValue = await GetEnumText(m["CRMEntity"].ToString(), m["CRMKey"].ToString(), rawvalue, cancellationToken);
                                break;
                            case "phone":
                                // The key is rewritten as "phone+" plus the lower-cased type, and
                                // the number is looked up in the record's phone array by that
                                // type.
                                qWMapping.CRMKey = "phone+" + rawvalue.ToLower();
                                qWMapping.StringValue = GetPhoneNumber(JFields, rawvalue);
                                break;
                            default:
                                qWMapping.StringValue = rawvalue;
                                break;
                        }
                        qWMapping.DecimalValue = 0;
                        qWMapping.DateValue = DateTime.Now;
                        return qWMapping;
                    }
                    break;
                case qwType.qwDecimal:
                    decimal decval;
                    // A missing key reads as null and fails TryParse. Parsing is invariant, but
                    // the StringValue below is printed in the current culture.
                    if (decimal.TryParse((string)JFields["data"][m["CRMKey"]], NumberStyles.Any, CultureInfo.InvariantCulture, out decval))
                    {
                        qWMapping.Action = m["Action"].ToString();
                        qWMapping.StringValue = decval.ToString();
                        qWMapping.DecimalValue = decval;
                        qWMapping.QuoteWerksField = m["QuoteWerksField"].ToString();
                        qWMapping.QuoteWerksLabel = m["QuoteWerksLabel"].ToString();
                        qWMapping.DataType = qwType.qwDecimal;
                        qWMapping.DateValue = DateTime.Now;
                        return qWMapping;
                    }
                    break;
                case qwType.qwDate:
                    DateTime dval;
                    // Parsing uses the current culture, and the date is kept as parsed, without
                    // the local-time shift the ActiveCampaign path applies.
                    if (DateTime.TryParse((string)JFields["data"][m["CRMKey"]], out dval))
                    {
                        qWMapping.Action = m["Action"].ToString();
                        // Dates are shown in long date format.
                        qWMapping.StringValue = dval.ToString("D");
                        qWMapping.DateValue = dval;
                        qWMapping.QuoteWerksField = m["QuoteWerksField"].ToString();
                        qWMapping.QuoteWerksLabel = m["QuoteWerksLabel"].ToString();
                        qWMapping.DataType = qwType.qwDate;
                        qWMapping.DecimalValue = 0;
                        return qWMapping;
                    }
                    break;
            }
            return null;
        }
        private string GetPhoneType(string crmFieldName)
        {
            // Looks for "(label)" in the field name, as built by SetCRMFieldName. Work, Home and
            // Mobile are tried in that order, and anything else counts as Other.
            if (crmFieldName.Contains("(" + ResourceManager.GetString("txtPhoneWork") + ")"))
            { return ResourceManager.GetString("txtPhoneWork"); }
            if (crmFieldName.Contains("(" + ResourceManager.GetString("txtPhoneHome") + ")"))
            { return ResourceManager.GetString("txtPhoneHome"); }
            if (crmFieldName.Contains("(" + ResourceManager.GetString("txtPhoneMobile") + ")"))
            { return ResourceManager.GetString("txtPhoneMobile"); }
            return ResourceManager.GetString("txtPhoneOther");
        }
        private string GetPhoneNumber(JObject jFields, string phoneType)
        {
            // Returns the value of the first entry whose label equals the lower-cased type; for
            // example, type "Work" matches label "work". An entry with an empty value ends the
            // search with "", even if a matching entry comes later.
            foreach (JToken phone in jFields["data"]["phone"].ToArray())
            {
                if (phone["value"].ToString() == "")
                { return ""; }
                if (phone["label"].ToString() == phoneType.ToLower())
                {
                    return phone["value"].ToString();
                }
            }
            return "";
        }
        private async Task<string> GetEnumText(string resource, string FieldId, string sval, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            IReadOnlyList<SOLRINEX.PipedriveApi.Field> pdFields;
            // The field list is fetched for the entity named by resource, and any name other than
            // the three listed throws.
            switch (resource)
            {
                case "Organization":
                    var orgservice = new OrganizationFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
                    pdFields = await orgservice.GetAllAsync();
                    break;
                case "Person":
                    var perservice = new PersonFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
                    pdFields = await perservice.GetAllAsync();
                    break;
                case "Deal":
                    var dealservice = new DealFieldEntityService<SOLRINEX.PipedriveApi.Field>(PipedriveClient);
                    pdFields = await dealservice.GetAllAsync();
                    break;
                default:
                    throw new Exception("Resource Not Supported");
            }

            // Finds the field by key and returns the label of the option whose id equals the
            // stored value. When no match is found it returns the text "Not Found", not null.
            foreach (SOLRINEX.PipedriveApi.Field f in pdFields)
            {
                if (f.Key == FieldId)
                {
                    foreach (SOLRINEX.PipedriveApi.Option option in f.options)
                    {
                        if (option.id == sval)
                        {
                            return option.label;
                        }
                    }
                }
            }

            return "Not Found";
        }
        private async Task<bool> PD_UpdateMappedFields(List<Mapping> mappings, int CompanyId, int ContactId, int DealId, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            if (mappings.Count == 0)
            { return false; }
            // Sorting groups the mappings by entity, so each entity's fields go out in one JSON
            // edit.
            mappings = mappings.OrderBy(m => m.CRMEntity).ToList();
            string CRMEntity = "";
            string jsonfields = "{";
            bool result = false;
            // Builds a JSON object per entity as text. For example, mappings for Deal title "A"
            // and Person name B"x" give {"title": "A"} and then {"name": "B\"x\""}.
            // JsonConvert.ToString quotes and escapes each value, so every value is sent as a JSON
            // string. Keys are inserted unescaped. The first failed entity returns false at once.
            foreach (Mapping mapping in mappings)
            {
                if (mapping.CRMEntity != CRMEntity)
                {
                    if (CRMEntity != "")
                    {
                        result = await UpdatePDEntity(CRMEntity, CompanyId, ContactId, DealId, jsonfields, cancellationToken);
                        if (result == false)
                        { return result; }
                        jsonfields = "{";
                    }
                    CRMEntity = mapping.CRMEntity;
                }

                if (jsonfields != "{")
                { jsonfields += ","; }
                jsonfields += "\"" + mapping.CRMKey + "\": " + JsonConvert.ToString(mapping.StringValue);
            }
            // The last entity's fields are sent after the loop, since entity changes only flush
            // the previous group.
            result = await UpdatePDEntity(CRMEntity, CompanyId, ContactId, DealId, jsonfields, cancellationToken);

            return result;
        }
        private async Task<bool> UpdatePDEntity(string Entity, int CompanyId, int ContactId, int DealId, string jsonfields, CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);
            // The caller builds the object without its closing brace, and it is added here. Any
            // entity name other than the three listed returns false, which ends
            // PD_UpdateMappedFields.
            jsonfields += "}";
            switch (Entity)
            {
                case "Organization":
                    var orgservice = new OrganizationEntityService<Organization>(PipedriveClient);
                    return await orgservice.EditOrgByJson(CompanyId, jsonfields);
                case "Person":
                    var perservice = new PersonEntityService<Person>(PipedriveClient);
                    return await perservice.EditPersonByJson(ContactId, jsonfields);
                case "Deal":
                    var dealservice = new DealEntityService<Deal>(PipedriveClient);
                    return await dealservice.EditDealByJson(DealId, jsonfields);
                default:
                    return false;
            }
        }
        private async Task<List<QWAddress>> PD_GetAllAddresses(int CompanyId, int ContactId, int DealId, AddressGroups addressGroups,
            CancellationToken cancellationToken)
        {
            PipedriveClient.SetCancellationToken(cancellationToken);

            // Native Pipedrive addresses are parsed first. Address-group addresses follow in
            // organization, person, deal order, each only when its id is not 0 and the group table
            // has rows for that entity.
            var addressDetails = await new AllAddresses(PipedriveClient).GetAddresses(CompanyId, ContactId, DealId);
            List<QWAddress> qwAddressList = new List<QWAddress>();
            foreach (AddressDetails item in addressDetails)
            {
                var append = ParseAddress(item);
                qwAddressList.Add(append);
            }
            DataTable addressGroupTable = addressGroups.AddressGroupTable;
            if (CompanyId != 0 && (addressGroupTable.Select($"Entity = 'Organization'")).Length > 0)
            {
                // The record JSON is used without checking its success value, unlike
                // PD_GetMappedFields.
                var JFields = await new OrganizationEntityService<Organization>(PipedriveClient).GetJsonByID(CompanyId);
                qwAddressList.AddRange(GetAGAddresses(JFields, "Organization", addressGroupTable));
            }
            if (ContactId != 0 && (addressGroupTable.Select($"Entity = 'Person'")).Length > 0)
            {
                var JFields = await new PersonEntityService<Person>(PipedriveClient).GetJsonByID(ContactId);
                qwAddressList.AddRange(GetAGAddresses(JFields, "Person", addressGroupTable));
            }
            if (DealId != 0 && (addressGroupTable.Select($"Entity = 'Deal'")).Length > 0)
            {
                var JFields = await new DealEntityService<Deal>(PipedriveClient).GetJsonByID(DealId);
                qwAddressList.AddRange(GetAGAddresses(JFields, "Deal", addressGroupTable));
            }
            return qwAddressList;
        }
        private List<QWAddress> GetAGAddresses(JObject JFields, string Entity, DataTable agt)
        {
            List<QWAddress> result = new List<QWAddress>();
            // Each group row reads its parts from the record's "data" by key. A missing key gives
            // null, and since concatenating nulls gives "", a row with every part missing is
            // dropped.
            foreach (DataRow r in agt.Select($"Entity = '{Entity}'"))
            {
                QWAddress append = new QWAddress();
                append.Address1 = (string)JFields["data"][r["Address1FieldKey"].ToString()];
                append.Address2 = (string)JFields["data"][r["Address2FieldKey"].ToString()];
                append.Address3 = (string)JFields["data"][r["Address3FieldKey"].ToString()];
                append.City = (string)JFields["data"][r["CityFieldKey"].ToString()];
                append.State = (string)JFields["data"][r["StateFieldKey"].ToString()];
                append.PostalCode = (string)JFields["data"][r["PostalCodeFieldKey"].ToString()];
                append.Country = (string)JFields["data"][r["CountryFieldKey"].ToString()];
                // Keys containing "phone+" are phone-type entries, resolved through the record's
                // phone array. Other keys are read directly from data.
                append.Phone = r["PhoneFieldKey"].ToString().Contains("phone+") ?
                    GetPhoneNumber(JFields, GetPhoneTypeByKey(r["PhoneFieldKey"].ToString())) : (string)JFields["data"][r["PhoneFieldKey"].ToString()];
                append.PhoneExt = (string)JFields["data"][r["PhoneExtFieldKey"].ToString()];
                append.Mobile = r["MobileFieldKey"].ToString().Contains("phone+") ?
                    GetPhoneNumber(JFields, GetPhoneTypeByKey(r["MobileFieldKey"].ToString())) : (string)JFields["data"][r["MobileFieldKey"].ToString()];
                append.Fax = r["FaxFieldKey"].ToString().Contains("phone+") ?
                    GetPhoneNumber(JFields, GetPhoneTypeByKey(r["FaxFieldKey"].ToString())) : (string)JFields["data"][r["FaxFieldKey"].ToString()];
                append.FaxExt = (string)JFields["data"][r["FaxExtFieldKey"].ToString()];
                if (append.Address1 + append.Address2 + append.Address3 + append.City + append.PostalCode + append.State +
                    append.Country + append.Phone + append.PhoneExt + append.Mobile + append.Fax + append.FaxExt != "")
                {
                    // The label is the group name plus the entity's first letter, so group
                    // "Billing" on Organization gives "Billing (O)".
                    append.AddressType = $"{r["AddressGroupName"].ToString()} ({Entity.First().ToString()})";
                    result.Add(append);
                }
            }
            return result;
        }
        private string GetPhoneTypeByKey(string crmFieldKey)
        {
            // Matches the "+label" suffix that PD_AssignField puts on phone keys. Work, Home and
            // Mobile are tried in order, and anything else is Other.
            if (crmFieldKey.Contains("+" + ResourceManager.GetString("txtPhoneWork").ToLower()))
            { return ResourceManager.GetString("txtPhoneWork"); }
            if (crmFieldKey.Contains("+" + ResourceManager.GetString("txtPhoneHome").ToLower()))
            { return ResourceManager.GetString("txtPhoneHome"); }
            if (crmFieldKey.Contains("+" + ResourceManager.GetString("txtPhoneMobile").ToLower()))
            { return ResourceManager.GetString("txtPhoneMobile"); }
            return ResourceManager.GetString("txtPhoneOther");
        }
        /// <summary>
        /// Picks the parser by how complete the geocoding is. Any exception falls back to splitting
        /// the raw text into 40-character lines, cut at 40 and 80.
        /// </summary>
        private QWAddress ParseAddress(AddressDetails addressDetails)
        {
            QWAddress append = new QWAddress();
            try
            {
                // The raw address is split first, and the three paths are tried in order: no
                // formatted address means positional parsing; no route and no street number means
                // partial geocoding; anything else means full matching.
                var addressParts = BreakIntoParts(addressDetails);

                if (AddressNotGeoSynched(addressDetails))
                {
                    append = ParseNonGeoSynchedAddress(addressParts);
                    append.AddressType = addressDetails.AddressType;
                    append.FormattedAddress = addressDetails.FormattedAddress;
                    append.OriginalAddress = addressDetails.Address;
                    return append;
                }

                if (AddressPartGeoSynched(addressDetails))
                {
                    // With partial geocoding, Address1 is the raw text before the sub-locality or
                    // locality. For example, "12 Main Rd, Springfield" with locality Springfield
                    // gives "12 Main Rd, ", comma included. City is reset to Locality below in
                    // every case.
                    if (addressDetails.SubLocality != null)
                    {
                        append.Address1 = SetAddress1(addressDetails.SubLocality, addressDetails);
                        append.Address3 = addressDetails.SubLocality;
                    }
                    else if (addressDetails.Locality != null)
                    {
                        append.Address1 = SetAddress1(addressDetails.Locality, addressDetails);
                        append.City = addressDetails.Locality;
                    }
                    append.AddressType = addressDetails.AddressType;
                    append.FormattedAddress = addressDetails.FormattedAddress;
                    append.OriginalAddress = addressDetails.Address;
                    append.City = addressDetails.Locality;
                    append.State = GetStateCode(addressDetails.AdminAreaLevel1);
                    append.PostalCode = addressDetails.PostalCode;
                    append.Country = addressDetails.Country;
                    return append;
                }
                return ParseGeoSynchedAddress(addressDetails, addressParts);
            }
            catch
            {
                append.AddressType = addressDetails.AddressType;
                append.FormattedAddress = addressDetails.FormattedAddress;
                append.OriginalAddress = addressDetails.Address;
                // Fixed-width fallback: 39 characters fill Address1, 60 give 40 and 20, and 100
                // give 40, 40 and 20, where Address3 keeps everything beyond 80.
                if (addressDetails.Address.Length < 40)
                {
                    append.Address1 = addressDetails.Address;
                }
                else if (addressDetails.Address.Length < 80)
                {
                    append.Address1 = addressDetails.Address.Substring(0, 40);
                    append.Address2 = addressDetails.Address.Substring(40);
                }
                else
                {
                    append.Address1 = addressDetails.Address.Substring(0, 40);
                    append.Address2 = addressDetails.Address.Substring(40, 40);
                    append.Address3 = addressDetails.Address.Substring(80);
                }
                return append;
            }
        }
        /// <summary>
        /// One piece of the raw address text. AddressField holds a label string that starts as
        /// "SubPremise" or "Unknown" and is updated by ParseGeoSynchedAddress. NextPos is the index
        /// just after the piece's separator, and -1 for the last piece.
        /// </summary>
        internal class AddressPart
        {
            internal string Value;
            internal string AddressField;
            internal int PosInAddress;
            internal int LengthInAddress;
            internal int NextPos;
        }
        private List<AddressPart> BreakIntoParts(AddressDetails addressDetails)
        {
            List<AddressPart> addressParts = new List<AddressPart>();
            AddressPart ap = new AddressPart();
            // A "/" after the first character marks the text before it as a sub-premise. Comma
            // splitting then starts after the slash; for example, "3/12 Main St, Springfield, VIC
            // 3000" gives "3", "12 Main St", "Springfield" and "VIC 3000".
            int lastIndex = addressDetails.Address.IndexOf('/');
            int index = 0;
            if (lastIndex > 0)
            {
                ap.Value = addressDetails.Address.Substring(0, lastIndex);
                ap.AddressField = "SubPremise";
                ap.PosInAddress = 0;
                ap.LengthInAddress = lastIndex;
                ap.NextPos = lastIndex + 1;
                addressParts.Add(ap);
            }
            for (int commaIndex = addressDetails.Address.IndexOf(",", lastIndex + 1); commaIndex != -1; commaIndex = addressDetails.Address.IndexOf(",", commaIndex + 1))
            {
                ap = new AddressPart();
                if (addressParts.Count > 0)
                {
                    // Each comma piece starts where the previous piece ended. The first piece
                    // starts at 0 when there was no sub-premise.
                    index = addressParts[addressParts.Count - 1].NextPos;
                }
                ap.Value = addressDetails.Address.Substring(index, commaIndex - index).Trim();
                ap.AddressField = "Unknown";
                ap.PosInAddress = index;
                ap.LengthInAddress = commaIndex - index;
                ap.NextPos = commaIndex + 1;
                addressParts.Add(ap);
            }
            ap = new AddressPart();
            // The trailing text after the last separator becomes a final piece when it is not
            // blank. With neither a "/" nor a comma, the list is still empty here, so reading its
            // last element throws and ParseAddress takes its fixed-width fallback.
            ap.Value = addressDetails.Address.Substring(addressParts[addressParts.Count - 1].NextPos).Trim();
            if (ap.Value != "")
            {
                ap.AddressField = "Unknown";
                ap.PosInAddress = addressParts[addressParts.Count - 1].NextPos;
                ap.LengthInAddress = ap.Value.Length;
                ap.NextPos = -1;
                addressParts.Add(ap);
            }
            return addressParts;
        }
        private QWAddress ParseNonGeoSynchedAddress(List<AddressPart> addressParts)
        {
            QWAddress qWAddress = new QWAddress();
            // A sub-premise part is joined to the next part with "/" and the two count as one
            // part, so each part is used once, in order.
            if (addressParts[0].AddressField == "SubPremise")
            {
                addressParts[1].Value = addressParts[0].Value + "/" + addressParts[1].Value;
                addressParts.RemoveAt(0);
            }
            // Pieces are assigned by position to Address1, Address2, Address3, City, State,
            // PostalCode and Country, and pieces past the seventh are ignored. The example "3/12
            // Main St, Springfield, VIC 3000" gives Address1 "3/12 Main St", Address2
            // "Springfield", Address3 "VIC 3000" and no City.
            qWAddress.Address1 = addressParts[0].Value;

            if (addressParts.Count > 1)
            {
                qWAddress.Address2 = addressParts[1].Value;
            }

            if (addressParts.Count > 2)
            {
                qWAddress.Address3 = addressParts[2].Value;
            }

            if (addressParts.Count > 3)
            {
                qWAddress.City = addressParts[3].Value;
            }

            if (addressParts.Count > 4)
            {
                qWAddress.State = addressParts[4].Value;
            }

            if (addressParts.Count > 5)
            {
                qWAddress.PostalCode = addressParts[5].Value;
            }

            if (addressParts.Count > 6)
            {
                qWAddress.Country = addressParts[6].Value;
            }

            return qWAddress;
        }
        private QWAddress ParseGeoSynchedAddress(AddressDetails addressDetails, List<AddressPart> addressParts)
        {
            QWAddress qWAddress = new QWAddress();
            qWAddress.AddressType = addressDetails.AddressType;
            qWAddress.FormattedAddress = addressDetails.FormattedAddress;
            qWAddress.OriginalAddress = addressDetails.Address;
            // A sub-premise from the "/" split starts Address1 as "3/", and the street piece found
            // below is appended to it, giving "3/12 Main St".
            AddressPart subPremise = addressParts.Find(ap => ap.AddressField == "SubPremise");
            if (subPremise != null)
            {
                qWAddress.Address1 = subPremise.Value + "/";
            }
            foreach (AddressPart p in addressParts.Where(ap => ap.AddressField == "Unknown"))
            {
                // Each unclassified piece is tested against the geocoded parts in a fixed order,
                // and the first test that matches labels it. A blank piece ends this pass, so
                // later pieces stay unclassified for the passes below.
                if (p.Value.Trim() == "")
                {
                    break;
                }
                else if (addressDetails.StreetNumber != "" && addressDetails.StreetNumber != null && p.Value.IndexOf(addressDetails.StreetNumber) != -1)
                {
                    p.AddressField = "AddressLine1";
                    qWAddress.Address1 += p.Value;
                }
                else if (addressDetails.SubPremise != "" && addressDetails.SubPremise != null
                    && p.Value.IndexOf(addressDetails.SubPremise) != -1 && DontHaveSubPremiseYet(addressParts))
                {
                    p.AddressField = "SubPremise";
                    qWAddress.Address2 = p.Value;
                }
                else if (p.Value == addressDetails.SubLocality)
                {
                    p.AddressField = "SubLocality";
                    qWAddress.Address3 = p.Value;
                }
                else if (p.Value == addressDetails.Locality)
                {
                    p.AddressField = "City";
                    qWAddress.City = p.Value;
                }
                else if (p.Value == GetStateCode(addressDetails.AdminAreaLevel1))
                {
                    p.AddressField = "State";
                    qWAddress.State = p.Value;
                }
                else if (p.Value == addressDetails.PostalCode)
                {
                    p.AddressField = "PostCode";
                    qWAddress.PostalCode = p.Value;
                }
                else if (p.Value == addressDetails.Country)
                {
                    p.AddressField = "Country";
                    qWAddress.Country = p.Value;
                }
                else if (addressDetails.Locality != "" && addressDetails.Locality != null && p.Value.IndexOf(addressDetails.Locality) != -1)
                {
                    p.AddressField = "CityStatePostCode";
                    qWAddress.City = addressDetails.Locality;
                    qWAddress.State = GetStateCode(addressDetails.AdminAreaLevel1);
                    qWAddress.PostalCode = addressDetails.PostalCode;
                }
                else if (addressDetails.PostalCode != "" && addressDetails.PostalCode != null && p.Value.IndexOf(addressDetails.PostalCode) != -1)
                {
                    // A piece containing the postcode and more than four other characters holds
                    // the city as well. If the state code is VIC, "Cremorne VIC 3121" gives City
                    // "Cremorne " (text before the code) and State "VIC". "VIC 3121" has only 8
                    // characters, not more than 4 + 4, so it gives state and postcode only.
                    if (p.Value.Length > addressDetails.PostalCode.Length + 4)
                    {
                        p.AddressField = "CityStatePostCode";
                        if (p.Value.IndexOf(GetStateCode(addressDetails.AdminAreaLevel1)) == -1)
                        {
                            qWAddress.City = p.Value.Substring(0, p.Value.IndexOf(addressDetails.PostalCode));
                        }
                        else
                        {
                            qWAddress.City = p.Value.Substring(0, p.Value.IndexOf(GetStateCode(addressDetails.AdminAreaLevel1)));
                            qWAddress.State = GetStateCode(addressDetails.AdminAreaLevel1);
                        }
                        qWAddress.PostalCode = addressDetails.PostalCode;
                    }
                    else
                    {
                        p.AddressField = "StatePostCode";
                        qWAddress.State = GetStateCode(addressDetails.AdminAreaLevel1);
                        qWAddress.PostalCode = addressDetails.PostalCode;
                    }
                }
            }

            // When no piece matched the country, the geocoded country is used. Common
            // abbreviations for five countries are marked as the country, so they do not end up in
            // an address line below.
            if (addressParts.Where(add => add.AddressField == "Country").Count() == 0)
            {
                qWAddress.Country = addressDetails.Country;
                foreach (AddressPart p in addressParts.Where(ap => ap.AddressField == "Unknown"))
                {
                    if (addressDetails.Country == "United States")
                    {
                        if (p.Value == "USA" || p.Value == "U.S.A" || p.Value == "U.S.A." || p.Value == "US" || p.Value == "U.S.")
                        {
                            p.AddressField = "Country";
                        }
                    }
                    else if (addressDetails.Country == "Australia")
                    {
                        if (p.Value == "Aust" || p.Value == "Aust." || p.Value == "AU")
                        {
                            p.AddressField = "Country";
                        }
                    }
                    else if (addressDetails.Country == "Canada")
                    {
                        if (p.Value == "CA")
                        {
                            p.AddressField = "Country";
                        }
                    }
                    else if (addressDetails.Country == "United Kingdom")
                    {
                        if (p.Value == "UK" || p.Value == "U.K" || p.Value == "U.K.")
                        {
                            p.AddressField = "Country";
                        }
                    }
                    else if (addressDetails.Country == "New Zealand")
                    {
                        if (p.Value == "NZ" || p.Value == "N.Z" || p.Value == "N.Z.")
                        {
                            p.AddressField = "Country";
                        }
                    }
                }
            }

            foreach (AddressPart p in addressParts.Where(ap => ap.AddressField == "Unknown"))
            {
                // Pieces still unclassified fill the first free line, in the order Address1,
                // Address2, Address3. A sub-premise found earlier blocks Address2, and pieces left
                // after all three are taken are dropped.
                if (addressParts.Where(add => add.AddressField == "AddressLine1").Count() == 0)
                {
                    p.AddressField = "AddressLine1";
                    qWAddress.Address1 = p.Value;
                }
                else if (addressParts.Where(add => add.AddressField == "SubPremise").Count() == 0)
                {
                    p.AddressField = "SubPremise";
                    qWAddress.Address2 = p.Value;
                }
                else if (addressParts.Where(add => add.AddressField == "SubLocality").Count() == 0)
                {
                    p.AddressField = "SubLocality";
                    qWAddress.Address3 = p.Value;
                }
            }

            // Any of city, state, postcode or country still missing is taken from the geocode,
            // with the state given as a code where one is known.
            qWAddress.City = (qWAddress.City == null) ? addressDetails.Locality : qWAddress.City;
            qWAddress.State = (qWAddress.State == null) ? GetStateCode(addressDetails.AdminAreaLevel1) : qWAddress.State;
            qWAddress.PostalCode = (qWAddress.PostalCode == null) ? addressDetails.PostalCode : qWAddress.PostalCode;
            qWAddress.Country = (qWAddress.Country == null) ? addressDetails.Country : qWAddress.Country;

            return qWAddress;
        }
        private string GetStateCode(string StateName)
        {
            // Looks up the country that has a state by this name, then that state's code. When
            // either lookup returns "Not Found", the input name is returned unchanged.
            StateCodes stateCodes = new StateCodes();
            string country = stateCodes.GetCountry(StateName);
            if (country != "Not Found")
            {
                string stateCode = stateCodes.GetStateCode(country, StateName);
                if (stateCode == "Not Found")
                { return StateName; }
                else
                { return stateCode; }
            }
            return StateName;
        }
        private bool DontHaveSubPremiseYet(List<AddressPart> addressParts)
        {
            return (addressParts.Where(ap => ap.AddressField == "SubPremise").Count() == 0) ? true : false;
        }
        private string SetAddress1(string Locality, AddressDetails addressDetails)
        {
            // Returns the raw text before the first occurrence of Locality. A locality that is
            // missing or found at index 0 gives "".
            var index = addressDetails.Address.IndexOf(Locality);
            if (index > 0)
            {
                return addressDetails.Address.Substring(0, index);
            }
            else
            {
                return "";
            }
        }
        private bool AddressNotGeoSynched(AddressDetails addressDetails)
        {
            // An empty formatted address means the address was not geocoded. A null formatted
            // address does not count as empty here.
            return (addressDetails.FormattedAddress == "") ? true : false;
        }
        private bool AddressPartGeoSynched(AddressDetails addressDetails)
        {
            // A geocode without route and without street number is treated as partial, so only the
            // locality level is trusted.
            return (addressDetails.Route == null && addressDetails.StreetNumber == null) ? true : false;
        }
        #endregion
        public string ResourceHandler(string resourcekey)
        {
            // ResourceManager.GetString returns null for a missing key, so the CRM-specific
            // resources are tried first, then the general ones, and a key in neither gives "".
            string result = ResourceManager.GetString(resourcekey);
            if (result == null)
            {
                result = GeneralResourceManager.GetString(resourcekey);

            }
            if (result != null)
            { return result; }
            return "";
        }
        public object ResourceObjectHandler(string resourcekey)
        {
            // Same fallback order as ResourceHandler, but returns null when neither resource set
            // has the key.
            object result = ResourceManager.GetObject(resourcekey);
            if (result == null)
            {
                result = GeneralResourceManager.GetObject(resourcekey);

            }
            return result;
        }
    }
}
