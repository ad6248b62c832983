using System.Collections.Generic;
using MMLibD;
using MMLibL;
using MMLibW;

/*
 * These models are duplicated in WebBlock - there is no direct access to them as they are incorporated into a function
 * which runs directly from executable or web service startup.  To avoid  needing direct access to WebBlock (and thus 
 * having two different entry points for web services) changes in models need to be first compared against an identical 
 * model with the same name in both projects and synchronized.
*/

namespace ObbeVel
{
    /// <summary>
    /// Serialized to JSON for the StartBuild service, so property names are part of the wire format
    /// and must match the WebBlock copy.
    /// </summary>
    internal class StartupFileRequestModel
    {
        /// <summary>
        /// -1 marks an id that has not been set; the service receives it as is if the caller does
        /// not fill it in.
        /// </summary>
        public int ApplicationId { get; set; } = -1;
        public int ExecutableId { get; set; } = -1;
        public int LicenseTypeId { get; set; } = -1;
        public string Host { get; set; } = "";
        public string StartVersion { get; set; } = "";
        public bool AdminFile { get; set; }
    }
    internal class StartupFileReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        /// <summary>
        /// A public field rather than a property; Newtonsoft.Json still deserializes it by name, so
        /// renaming it breaks deserialization.
        /// </summary>
        public List<string> StartupLines = new List<string>();
    }
}
