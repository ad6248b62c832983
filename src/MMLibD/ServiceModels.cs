/*
 * Data shapes passed to and from the web services; every property has an initial value, so unset
 * strings are empty, ids are -1, lists are empty and each reply carries its own new common session
 * object.
 */
using System.Collections.Generic;
using MMLibW;

/*
 * Request and reply models of the ApplicationLookup, Installation and Database services; their
 * property names are the wire format.
*/

namespace MMLibD
{
    public class ApplicationLookupModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public string ApplicationKeyword { get; set; } = "";
        public int ApplicationId { get; set; } = -1;
    }

    public class WebServiceInstallationRequestModel
    {
        public string ApplicationKeyword { get; set; } = "";
        public string ExecutableKeyword { get; set; } = "";
    }

    public class WebServiceInstallationReturnModel
    {
        /// <summary>
        /// Install is a list of keyword/value items rather than fixed properties.
        /// </summary>
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<SetupInstallationModel> Install { get; set; } = new List<SetupInstallationModel>();
    }

    /// <summary>
    /// One item of an installation profile, e.g. Keyword "database" with the database's name.
    /// </summary>
    public class SetupInstallationModel
    {
        public string Keyword { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class WebServiceDatabaseRequestModel
    {
        public string ApplicationKeyword { get; set; } = "";
        public string ExecutableKeyword { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        /// <summary>
        /// DbLookupTableFunctions.LookupTables sets DatabaseName and TableId for each table it
        /// finds missing; the -1 default stays if TableId is not set.
        /// </summary>
        public int TableId { get; set; } = -1;
    }

    public class WebServiceDatabaseReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public string DatabaseName { get; set; } = "";
        public List<int> TableIdList { get; set; } = new List<int>();
        public List<string> TableNameList { get; set; } = new List<string>();
        /// <summary>
        /// LookupTables runs TableScript unchanged as one command on its open connection.
        /// </summary>
        public string TableScript { get; set; } = "";
    }
}
