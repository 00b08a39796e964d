/*
 * Gives the Tester service a plain HTTP form endpoint. A GET returns a fixed HTML page. A POST
 * names a Tester method in the "method" field and its argument in the "params" field. Each POST
 * creates a Tester instance, calls the chosen method, and writes the returned StatusInfo as JSON.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Reflection;
using log4net;
using Common;
using Newtonsoft.Json;

namespace Service
{
    public class Tester1 : System.Web.UI.Page
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string requestMethodName = "method";
        private const string requestParamsName = "params";

        protected void Page_Load(object sender, EventArgs e)
        {
            // GET works only as a reachability check; no method is dispatched.
            if (Request.HttpMethod == "GET")
            {
                Response.Write("<html><body>YAY</body></html>");
                return;
            }

            var method = Request.Form[requestMethodName];
            var paramsString = Request.Form[requestParamsName];

            log.DebugFormat("Tester aspx -> request received: {0}", paramsString);

            using (Tester service = new Tester())
            {
                Response.StatusCode = 200;
                Response.ContentType = "application/json; charset=utf-8";
                Response.Cache.SetCacheability(HttpCacheability.NoCache);

                // A missing or unrecognised method leaves the body empty while the status stays
                // 200.
                switch (method)
                {
                    case "Run":
                        // For Run, params holds a JSON ExecutionParametersWrapper; the named batch
                        // methods take params as the raw batch name.
                        Response.Write(JsonConvert.SerializeObject(service.Run(JsonConvert.DeserializeObject<ExecutionParametersWrapper>(paramsString))));
                        break;
                    case "GetBatchStatus":
                        Response.Write(JsonConvert.SerializeObject(service.GetBatchStatus()));
                        break;
                    case "GetNamedBatchStatus":
                        Response.Write(JsonConvert.SerializeObject(service.GetNamedBatchStatus(paramsString)));
                        break;
                    case "CancelBatch":
                        Response.Write(JsonConvert.SerializeObject(service.CancelBatch()));
                        break;
                    case "NewBatch":
                        Response.Write(JsonConvert.SerializeObject(service.NewBatch()));
                        break;
                    case "CancelNamedBatch":
                        Response.Write(JsonConvert.SerializeObject(service.CancelNamedBatch(paramsString)));
                        break;
                    case "NewNamedBatch":
                        Response.Write(JsonConvert.SerializeObject(service.NewNamedBatch(paramsString)));
                        break;
                    case "SayHello":
                        Response.Write(JsonConvert.SerializeObject(service.SayHello()));
                        break;
                    case "SetScreenshotLevel":
                        // params holds the numeric ScreenshotLevel value, and this call writes no
                        // response body.
                        service.SetScreenshotLevel((ScreenshotLevel)Convert.ToInt32(paramsString));
                        break;
                }
            }
        }
    }
}
