/*
 * Wraps each service call the same way: it serializes a request model to JSON, puts it into the
 * query string of a GET on the shared endpoint, and reduces the reply to a bool plus a message.
 * Every method clears message first and returns false on a request error, an empty body, a caught
 * exception, or a reply whose CommonSession flags an exception or no success. Server messages are
 * logged even when the call succeeds. UpgradeService differs from the rest: it sends no model and
 * hands back the raw response text without deserializing it.
 */
using System;
using MMLibD;
using MMLibL;
using MMLibW;
using Newtonsoft.Json;

namespace ObbeVel
{
    /// <summary>
    /// Coding around calls to the service, and management of the data packets
    /// </summary>
    public class WebCall
    {
        /// <summary>
        /// Read once for each WebCall instance; every route below is appended to this base.
        /// </summary>
        private string endPoint = MMLibW.Constants.webEndpoint;

        /// <summary>
        /// Fallback text, used only when the client reports failure or an empty body without
        /// supplying its own message.
        /// </summary>
        private const string failedMsg = "Service call failed!";

        //some  services calls are just plain  'Database' calls, but may have different names
        internal bool DatabaseService(string function, WebServiceDatabaseRequestModel inModel, ref WebServiceDatabaseReturnModel outModel, out string message)
        {
            // Cleared first so the out parameter is empty on the success path.
            message = "";
            string inPacket;
            string returnPacket;
            // Passed by ref to GetRequest, which raises it to report a failed request.
            bool errorInd = false;

            try
            {
                inPacket = JsonConvert.SerializeObject(inModel);
                WebServiceRestClient client = new WebServiceRestClient();
                // The JSON travels escaped in the query string, so characters such as '&', '#'
                // or '+' in model values reach the server as they are; large models can still
                // exceed URL length limits.
                client.endPoint = endPoint + "/Database/" + function + "?Json=" + Uri.EscapeDataString(inPacket);
                returnPacket = client.GetRequest("", "", ref errorInd, ref message);
                // An empty body is treated as a failure as well as a reported error, because
                // deserializing it would give no model to check.
                if (errorInd || returnPacket == "")
                {
                    if (message == "")
                    {
                        message = failedMsg;
                    }
                    return false;
                }
                // outModel is replaced only here, so on any false return before this line the
                // caller's object is left as it was passed in.
                outModel = JsonConvert.DeserializeObject<WebServiceDatabaseReturnModel>(returnPacket);
                // Server text is logged even on success, so informational messages reach the log;
                // the same text becomes the returned message only on failure.
                if (outModel.CommonSession.Message != "")
                {
                    LogToFile.LogActivity(outModel.CommonSession.Message);
                }
                // Both flags must agree: ExceptionInd false with CallSuccessInd false still
                // returns false.
                if (outModel.CommonSession.ExceptionInd || !outModel.CommonSession.CallSuccessInd)
                {
                    message = outModel.CommonSession.Message;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one from serializing, from the request, or
                // from a reply with no CommonSession. This path timestamps and logs its message,
                // while the earlier failure paths only return theirs.
                message = DateTime.Now + " - Error connecting to web services: " + ex.Message;
                LogToFile.LogActivity(message);
                return false;
            }
        }

        //all service calls for Functions are named "UpgradeTable" as a historical artifact
        internal bool UpgradeService(string function, ref string response, out string message)
        {
            message = "";
            bool errorInd = false;

            try
            {
                WebServiceRestClient client = new WebServiceRestClient();
                // No Json parameter is sent; the function name alone selects the route.
                client.endPoint = endPoint + "/UpgradeTable/" + function;
                // response is assigned before the check, so when GetRequest returns normally the
                // caller sees the raw text even if false is returned.
                response = client.GetRequest("", "", ref errorInd, ref message);
                if (errorInd || response == "")
                {
                    if (message == "")
                    {
                        message = failedMsg;
                    }
                    return false;
                }
                // Success here means only a non-empty body; its content is never parsed or
                // checked.
                return true;
            }
            catch (Exception ex)
            {
                message = DateTime.Now + " - Error connecting to web services: " + ex.Message;
                LogToFile.LogActivity(message);
                return false;
            }
        }

        //service name matches model name- almost.
        internal bool InstallationService(WebServiceInstallationRequestModel inModel, ref WebServiceInstallationReturnModel outModel, out string message)
        {
            message = "";
            string inPacket;
            string returnPacket;
            bool errorInd = false;

            try
            {
                inPacket = JsonConvert.SerializeObject(inModel);
                WebServiceRestClient client = new WebServiceRestClient();
                // This route has no function segment; the request model alone says what is wanted.
                client.endPoint = endPoint + "/Installation?Json=" + Uri.EscapeDataString(inPacket);
                returnPacket = client.GetRequest("", "", ref errorInd, ref message);
                if (errorInd || returnPacket == "")
                {
                    if (message == "")
                    {
                        message = failedMsg;
                    }
                    return false;
                }
                outModel = JsonConvert.DeserializeObject<WebServiceInstallationReturnModel>(returnPacket);
                if (outModel.CommonSession.Message != "")
                {
                    LogToFile.LogActivity(outModel.CommonSession.Message);
                }
                if (outModel.CommonSession.ExceptionInd || !outModel.CommonSession.CallSuccessInd)
                {
                    message = outModel.CommonSession.Message;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                message = DateTime.Now + " - Error connecting to web services: " + ex.Message;
                LogToFile.LogActivity(message);
                return false;
            }
        }

        //service name matches model name
        internal bool ApplicationLookup(string applicationKeyword, ref ApplicationLookupModel outModel, out string message)
        {
            ApplicationLookupModel inModel = new ApplicationLookupModel();
            bool errorInd = false;
            message = "";

            try
            {
                // The request takes its session from MMLibW.Variables rather than from the caller,
                // so that shared value is what the server receives.
                inModel.CommonSession = MMLibW.Variables.sessionCommon;
                inModel.ApplicationKeyword = applicationKeyword;

                string inPacket = JsonConvert.SerializeObject(inModel);
                WebServiceRestClient client = new WebServiceRestClient();
                client.endPoint = endPoint + "/ApplicationLookup?Json=" + Uri.EscapeDataString(inPacket);
                string returnPacket = client.GetRequest("", "", ref errorInd, ref message);
                if (errorInd || returnPacket == "")
                {
                    if (message == "")
                    {
                        message = failedMsg;
                    }
                    return false;
                }
                // A successful lookup replaces outModel with the server's copy, including its
                // CommonSession.
                outModel = JsonConvert.DeserializeObject<ApplicationLookupModel>(returnPacket);
                if (outModel.CommonSession.Message != "")
                {
                    LogToFile.LogActivity(outModel.CommonSession.Message);
                }
                if (outModel.CommonSession.ExceptionInd || !outModel.CommonSession.CallSuccessInd)
                {
                    message = outModel.CommonSession.Message;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                message = DateTime.Now + " - Error connecting to web services: " + ex.Message;
                LogToFile.LogActivity(message);
                return false;
            }
        }

        //service name matches named models - these models are served exclusively by webBlock
        internal bool StartupFileService(StartupFileRequestModel inModel, ref StartupFileReturnModel outModel, out string message)
        {
            message = "";
            string inPacket;
            string returnPacket;
            bool errorInd = false;

            try
            {
                inPacket = JsonConvert.SerializeObject(inModel);
                WebServiceRestClient client = new WebServiceRestClient();
                // This route ends in a slash before the query string, unlike the others, and its
                // reply carries the StartupLines list.
                client.endPoint = endPoint + "/StartBuild/?Json=" + Uri.EscapeDataString(inPacket);
                returnPacket = client.GetRequest("", "", ref errorInd, ref message);
                if (errorInd || returnPacket == "")
                {
                    if (message == "")
                    {
                        message = failedMsg;
                    }
                    return false;
                }
                // Deserializes into the local StartupFileReturnModel, so the reply must match it
                // field for field; fields absent from the reply keep their initializer defaults,
                // such as an empty StartupLines list.
                outModel = JsonConvert.DeserializeObject<StartupFileReturnModel>(returnPacket);
                if (outModel.CommonSession.Message != "")
                {
                    LogToFile.LogActivity(outModel.CommonSession.Message);
                }
                if (outModel.CommonSession.ExceptionInd || !outModel.CommonSession.CallSuccessInd)
                {
                    message = outModel.CommonSession.Message;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                message = DateTime.Now + " - Error connecting to web services: " + ex.Message;
                LogToFile.LogActivity(message);
                return false;
            }
        }
    }
}
