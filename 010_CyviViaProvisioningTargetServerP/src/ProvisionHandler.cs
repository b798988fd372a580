using System;
using System.IO;
using System.Xml;

using CyviVia.ClientRollingLog;

namespace CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary
{
    /// <summary>
    /// Summary description for ProvisionHandler.
    /// NOTE:
    /// This class provides infrastructure facilities for Handlers.
    /// It take actions('doAction') following defined interface and provides functions of building and sending Xml response.
    /// </summary>
    public class ProvisionHandler
    {
        /// <summary>
        /// This is null when the request has no &lt;session&gt; element; toXML dereferences it for
        /// every status that writes session data.
        /// </summary>
        protected VariableData sessionData;
        protected VariableData handlerData;
        protected XmlDocument inputXMLDocument;
        protected XmlNode actionXMLNode;
        protected XmlNode requestXMLNode;
        protected String actionType;

        protected int actionId;
        protected int nextActionId;
        protected String core = null;
        protected String tempDirectory = null;
        protected int computerId;
        protected int ldTaskIdn;           // the Idn (major key) to the ldTask in cb database
        protected String preBootOs = null;

        public string xmlInputDocPath;

        // Xml output document, response will be stored and performed fully in this class.
        protected LDProvisionResponse response = new LDProvisionResponse();

        /// <summary>
        /// Handle Session Data
        /// </summary>
        private void handleSessionData()
        {
            core = handlerData.GetValue("core");                 // Core is optional input parameter
            computerId = Convert.ToInt32(handlerData.GetValue("computer-id"));
            ldTaskIdn = Convert.ToInt32(handlerData.GetValue("ldtask-idn"));
            preBootOs = handlerData.GetValue("ProbootOS");

            actionId = Convert.ToInt32(handlerData.GetValue("action-id"));
            nextActionId = Convert.ToInt32(handlerData.GetValue("next-action-id"));

            tempDirectory = handlerData.GetValue("TempDir");
        }

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "SetStdHandle", SetLastError = true)]
        public static extern int SetStdHandle(int device, IntPtr handle);

        /// <summary>
        /// Handler's run procedure, do actions and send response.
        /// Use xmlInputDocPath string if not empty, otherwise read from std input.
        /// </summary>
        public void run()
        {
            try
            {
                String xmlInputData = getInput();
                // ParseInput rethrows when the request itself cannot be read (malformed XML, no
                // <request> or <handler>), so that is answered FAILED below without doAction.
                ParseInput(xmlInputData);

                //Set the status of Provision to SUCCESS by default
                response.Status(ProvisionCodes.PROVISION_STATUS_SUCCESS);
                response.ActionType = actionType;

                // Do actions
                doAction();

                sendOutput();
            }
            catch (Exception e)
            {
                // This is last stop, should be last resort caught exceptions
                RollingLog.Log("Exception during handler run(): {0}", (e.InnerException ?? e).ToString());
                response.Status(ProvisionCodes.PROVISION_STATUS_FAILED);
                // If toXML threw the first time, for example because sessionData is null, this
                // second call can throw again and leave run().
                sendOutput();
            }
        }

        private String getInput()
        {
            String strInput = null;
            if (String.IsNullOrEmpty(xmlInputDocPath))
            {
                using (Stream std_in = Console.OpenStandardInput())
                {
                    StreamReader reader = new StreamReader(std_in);
                    strInput = reader.ReadToEnd();
                }
            }
            else
            {
                using (StreamReader reader = new StreamReader(xmlInputDocPath))
                {
                    strInput = reader.ReadToEnd();
                }
            }

            return strInput;
        }

        private void ParseInput(String input)
        {
            // Set once the request's session and handler data are read. A handler's own
            // parseActionData failure after that is only logged, and its defaults stay.
            bool requestRead = false;
            try
            {
                inputXMLDocument = new XmlDocument();

                inputXMLDocument.LoadXml(input);

                requestXMLNode = inputXMLDocument.SelectSingleNode("request");

                // get Nodes of Session, Handler, Action
                actionXMLNode = requestXMLNode.SelectSingleNode(actionType);

                XmlNode sessionXMLNode = requestXMLNode.SelectSingleNode("session");
                if (sessionXMLNode != null)
                {
                    sessionData = new VariableData();
                    sessionData.parseVariableData(sessionXMLNode);
                }

                XmlNode handlerXMLNode = requestXMLNode.SelectSingleNode("handler");
                if (handlerXMLNode != null)
                {
                    handlerData = new VariableData();
                    handlerData.parseVariableData(handlerXMLNode);
                }

                // handleSessionData needs handlerData, so a request without <handler> throws here
                // and parseActionData is skipped.
                handleSessionData();
                requestRead = true;
                parseActionData();
            }
            catch (Exception e)
            {
                // A request that cannot be read is passed on for run() to answer FAILED.
                RollingLog.Log("Exception when parsing input xml: {0}", (e.InnerException ?? e).ToString());
                if (!requestRead)
                {
                    throw;
                }
            }
        }

        private void sendOutput()
        {
            Console.Write(response.toXML(sessionData));
        }

        public virtual void parseActionData()
        {
        }

        public virtual void doAction()
        {
        }
    }
}
