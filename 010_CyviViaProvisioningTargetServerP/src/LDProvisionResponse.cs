/*
 * Collects the outcome of a provisioning handler and turns it into the XML reply. Callers set
 * state through Status, FromException, saveOutput and the two parameter lists, then call toXML
 * once the work is done. toXML chooses the child elements of <response> from _status. Success-like
 * statuses copy the caller's session variables into the reply. FAILED and unrecognised statuses
 * write an <error> block instead. Command output is appended last, whatever the status.
 */
using System;
using System.Collections;
using System.Xml;

namespace CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary
{
    /// <summary>
    /// Summary description for LDProvisionResponse.
    /// </summary>
    public class LDProvisionResponse
    {
        /// <summary>
        /// 0 equals ProvisionCodes.PROVISION_STATUS_SUCCESS, so a response that is never given a
        /// status is serialized as SUCCESS.
        /// </summary>
        private int _status;             // _status = 0 by default
        /// <summary>
        /// Written as &lt;error&gt;&lt;code&gt; only in the PROVISION_STATUS_FAILED branch; Status
        /// copies the status into it, FromException replaces it with an explicit error code.
        /// </summary>
        private int _exitCode;
        private string _errorFile;        // error file
        private int _errorLine;           // error line
        private bool _hasExecuteInfo;     // whether to include <execute> element in xml string
        private int _commandExitCode;    // exit code returned by _execute
        private string _commandOutput;    // output returned by _execute
        public const string TAG_STATUS = "status";
        public const string TAG_SESSION = "session";

        public string ActionType { get; set; }
        /// <summary>
        /// Each entry adds an element to &lt;error&gt;, in order; for example, the entries "a" and
        /// "b" give &lt;StrParas&gt;a&lt;/StrParas&gt;&lt;StrParas&gt;b&lt;/StrParas&gt;.
        /// </summary>
        public ArrayList stringParameters = new ArrayList();
        /// <summary>
        /// Each entry becomes an &lt;IntParas&gt; element through ToString, placed after all
        /// StrParas elements in the order added.
        /// </summary>
        public ArrayList intParameters = new ArrayList();


        /// <summary>
        /// Handler Response helper class.
        /// </summary>
        public LDProvisionResponse()
        {
            _exitCode = 0;
            // _status is still 0 at this point, so the exit code starts at 0.
            _exitCode = _status;
            _errorFile = String.Empty;
            _errorLine = 0;
            _hasExecuteInfo = false;
            _commandExitCode = 0;
            _commandOutput = String.Empty;
        }

        /// <summary>
        /// Overwrites both status and exit code, so calling it after FromException discards the
        /// stored error code: FromException(f, l, 42) then Status(5) gives
        /// &lt;code&gt;5&lt;/code&gt;.
        /// </summary>
        public void Status(int Status)
        {
            _status = Status;
            _exitCode = _status;
        }

        /// <summary>
        /// Provision Response to Xml string.
        /// </summary>
        /// <returns>xml string</returns>
        public string toXML(VariableData sessionData)
        {
            // A fresh document is built on every call, so toXML can be called repeatedly and each
            // result starts with its own XML declaration.
            XmlDocument doc = new XmlDocument();
            XmlNode dcl = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            doc.AppendChild(dcl);

            XmlElement response = doc.CreateElement(String.Empty, "response", String.Empty);
            doc.AppendChild(response);

            XmlElement statusNode;
            XmlElement errorNode;
            XmlElement errorCodeNode;
            XmlElement errorOutputNode;

            // Status 0, 3, 4 and 7 write a <status> element plus a session block. Status 5 writes
            // an <error> block. Any other value, such as 1, 2 or 6, goes to default.
            switch (_status)
            {
                case ProvisionCodes.PROVISION_STATUS_SUCCESS:
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_SUCCESS;
                    response.AppendChild(statusNode);
                    // sessionData must be non-null for the four success-like statuses; the failed
                    // and default branches never use it.
                    sessionData.AddSessionDAtaToXmlTree(ref doc, ref response, TAG_SESSION);
                    break;
                case ProvisionCodes.PROVISION_STATUS_REBOOTING:
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_REBOOTING;
                    response.AppendChild(statusNode);
                    sessionData.AddSessionDAtaToXmlTree(ref doc, ref response, TAG_SESSION);
                    break;
                case ProvisionCodes.PROVISION_STATUS_NEED_REBOOT:
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_NEED_REBOOT;
                    response.AppendChild(statusNode);
                    sessionData.AddSessionDAtaToXmlTree(ref doc, ref response, TAG_SESSION);
                    break;
                case ProvisionCodes.PROVISION_STATUS_SWD_WAITING:
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_SWD_WAITING;
                    response.AppendChild(statusNode);
                    sessionData.AddSessionDAtaToXmlTree(ref doc, ref response, TAG_SESSION);
                    break;
                case ProvisionCodes.PROVISION_STATUS_FAILED:
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_FAILED;
                    response.AppendChild(statusNode);

                    errorNode = doc.CreateElement(String.Empty, "error", String.Empty);
                    response.AppendChild(errorNode);

                    errorCodeNode = doc.CreateElement(String.Empty, "code", String.Empty);
                    // For example, after FromException(file, line, 42) this is 42, and after
                    // Status(5) alone it is 5.
                    errorCodeNode.InnerText = _exitCode.ToString();
                    errorNode.AppendChild(errorCodeNode);

                    XmlElement errorParam = null;

                    foreach (String stringParameter in stringParameters)
                    {
                        errorParam = doc.CreateElement(String.Empty, "StrParas", String.Empty);
                        errorParam.InnerText = stringParameter;
                        errorNode.AppendChild(errorParam);
                    }

                    foreach (object intParameter in intParameters)
                    {
                        errorParam = doc.CreateElement(String.Empty, "IntParas", String.Empty);
                        errorParam.InnerText = intParameter.ToString();
                        errorNode.AppendChild(errorParam);
                    }

                    break;
                default:
                    // Unknown _status, just fall to using generic FAILED status to report unknown current _status error code
                    statusNode = doc.CreateElement(String.Empty, TAG_STATUS, String.Empty);
                    statusNode.InnerText = ProvisionCodes.STATUS_VALUE_FAILED;
                    response.AppendChild(statusNode);

                    errorNode = doc.CreateElement(String.Empty, "error", String.Empty);
                    response.AppendChild(errorNode);

                    errorCodeNode = doc.CreateElement(String.Empty, "code", String.Empty);
                    // The code here is always 5 (PROVISION_STATUS_FAILED) rather than the
                    // unrecognised status; status 6 therefore produces <status>FAILED</status>
                    // with <code>5</code>.
                    errorCodeNode.InnerText = ProvisionCodes.PROVISION_STATUS_FAILED.ToString();
                    errorNode.AppendChild(errorCodeNode);

                    errorParam = null;

                    foreach (String stringParameter in stringParameters)
                    {
                        errorParam = doc.CreateElement(String.Empty, "StrParas", String.Empty);
                        errorParam.InnerText = stringParameter;
                        errorNode.AppendChild(errorParam);
                    }

                    foreach (object intParameter in intParameters)
                    {
                        errorParam = doc.CreateElement(String.Empty, "IntParas", String.Empty);
                        errorParam.InnerText = intParameter.ToString();
                        errorNode.AppendChild(errorParam);
                    }

                    break;
            }

            // add _execute info when neccesary
            if (_hasExecuteInfo)
            {
                // Appended after the status, error or session elements, so <execute> is always the
                // last child of <response>.
                XmlElement executeNode = doc.CreateElement(String.Empty, "execute", String.Empty);
                response.AppendChild(executeNode);

                XmlElement exitCodeNode = doc.CreateElement(String.Empty, "code", String.Empty);
                exitCodeNode.InnerText = _commandExitCode.ToString();
                XmlElement outputNode = doc.CreateElement(String.Empty, "output", String.Empty);
                // ToString is called on the stored output, so the string passed to saveOutput must
                // not be null.
                outputNode.InnerText = _commandOutput.ToString();
                executeNode.AppendChild(exitCodeNode);
                executeNode.AppendChild(outputNode);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Record the info when Exception happens.
        /// </summary>
        /// <param name="file">symbol file</param>
        /// <param name="line">symbol line</param>
        /// <param name="error">exception error code</param>
        public void FromException(string file, int line, int error)
        {
            // Setting FAILED here sends toXML down the error branch, where error becomes the
            // <code> value; file and line are stored but not written to the XML.
            this._status = ProvisionCodes.PROVISION_STATUS_FAILED;
            this._exitCode = error;
            this._errorFile = file;
            this._errorLine = line;
        }

        /// <summary>
        /// Write the output of a call to _execute().
        /// </summary>
        /// <param name="ret">return value of _execute()</param>
        /// <param name="output">output of _execute()</param>
        public void saveOutput(int ret, string output)
        {
            // Each call replaces the previous command result; once set, the flag stays true, so
            // <execute> is emitted on every later toXML call.
            this._hasExecuteInfo = true;
            this._commandExitCode = ret;
            this._commandOutput = output;
        }

        /// <summary>
        /// Record the error happened with non-zero return value of _execute().
        /// Note: this function will modify the error symbol file/line, so use it carefully
        /// </summary>
        /// <param name="ErrorLine">symbol line </param>
        /// <param name="ErrorFile">symbol file</param>
        public void saveError(int ErrorLine, string ErrorFile)
        {
            // Changes only the stored file and line; status and exit codes stay as they were, so a
            // failure must still be set through Status or FromException.
            this._errorFile = ErrorFile;
            this._errorLine = ErrorLine;
        }
    }

}
