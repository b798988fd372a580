/*
 * Fetches the software packages mapped to a computer and task from the core, shows them in a
 * package dialog and posts the user's selection back. doAction drives the flow: it stops early
 * when session data forbids UI, calls GetAllMappedSoftware, fills and styles a FormPackages
 * dialog, and on OK calls UpdateMappedSoftware. Both web methods build a request element in the
 * tempuri namespace carrying computerId and ldTaskIdn, send it through CallProvisioningWebService,
 * take the content of the soap:Body from the reply and read their result element from it.
 * parseActionData sets the countdown that doAction copies into the dialog, so it only takes effect
 * when it runs first.
 */
namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    using CyviVia.ClientRollingLog;
    using CyviVia.Provisioning.TargetServer.Common;
    using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Reads computerId, ldTaskIdn, sessionData and response from its ProvisionHandler base, and
    /// overrides doAction and parseActionData.
    /// </summary>
    public class CustomizeMappedSoftwareHandler : ProvisionHandler
    {
        /// <summary>
        /// A new dialog is created on every doAction call and held here until the next one.
        /// </summary>
        private FormPackages packageForm;
        /// <summary>
        /// Countdown handed to the dialog; it starts at 300 and parseActionData replaces it.
        /// </summary>
        private int timeout { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CustomizeMappedSoftwareHandler()
        {
            // Matches the type attribute of the action element shown in the parseActionData
            // summary.
            actionType = "Customize_Mapped_Software";
            timeout = 300;
            // Log files go to the process's current working directory.
            RollingLog.LogPath = ".\\";
        }

        /// <summary>
        /// Present dialog to user to select packages to install and allow customization of critical
        /// software settings. 
        /// Required params: computerIdn, taskIdn passed in base ProvisionHandler
        /// </summary>
        public override void doAction()
        {
            RollingLog.Log("doAction: Starting Customize Mapped Software");
            // Only the exact text "False" suppresses the UI; a null sessionData or any other value
            // shows the dialog. Returning here leaves the response status untouched.
            if (sessionData != null && sessionData.GetValue("_ShowClientUI") == "False")
            {
                RollingLog.Log("doAction: No UI allowed, all done.");
                return;
            }

            RollingLog.Log("doAction: Contacting core to get list of software. computerid: {0} taskid: {1}", computerId, ldTaskIdn);
            var packages = GetAllMappedSoftware();

            // Null covers every fetch failure: an empty reply, an unparseable body or any
            // exception while deserializing.
            if(packages == null)
            {
                RollingLog.Log("doAction: GetAllMappedSoftware() return null");
                response.Status(ProvisionCodes.PROVISION_STATUS_FAILED);
                return;
            }

            // A result without a Products array counts as a failure, not as an empty list to
            // display.
            if (packages.Products == null)
            {
                RollingLog.Log("doAction: Recieved no software to display, verify that Install Mapped Software action is included in the template.");
                response.Status(ProvisionCodes.PROVISION_STATUS_FAILED);
                return;
            }

            packageForm = new FormPackages();
            packageForm.setPackageDataSource(packages.Products);
            packageForm.countdown = timeout;

            if (sessionData != null)
            {
                if (!string.IsNullOrEmpty(sessionData.GetValue("_provBanner")))
                {
                    packageForm.bannerPath = sessionData.GetValue("_provBanner");
                }

                if (!string.IsNullOrEmpty(sessionData.GetValue("_provBgColor")))
                {
                    // An unparseable color string makes ColorTranslator throw, and doAction does
                    // not catch it.
                    packageForm.BackColor = System.Drawing.ColorTranslator.FromHtml(sessionData.GetValue("_provBgColor"));
                }

                if (!string.IsNullOrEmpty(sessionData.GetValue("_provFgColor")))
                {
                    packageForm.ForeColor = System.Drawing.ColorTranslator.FromHtml(sessionData.GetValue("_provFgColor"));
                }
            }
            
            RollingLog.Log("doAction: Spawning UI.");
            // ShowDialog blocks until the form closes; any result other than OK skips the update
            // and does not mark the action as failed.
            if (packageForm.ShowDialog() == DialogResult.OK)
            {
                RollingLog.Log("doAction: User commited changes, update data on core.");
                // GetProducts must return Product items, because UpdateMappedSoftware casts each
                // element to Product.
                if (!UpdateMappedSoftware(packageForm.GetProducts()))
                {
                    RollingLog.Log("doAction: Failed to update data on core.");
                    response.Status(ProvisionCodes.PROVISION_STATUS_FAILED);
                    return;
                }
            }
            else
            {
                RollingLog.Log("Changes cancelled or no input recieved, not updating core.");
            }
        }

        /// <summary>
        /// Parse specific xml node for this action
        /// <action type="Customize_Mapped_Software">
        ///   <params>
        ///     <timeout>forced timeout</timeout>
        ///   </params>
        ///</action>
        /// </summary>
        public override void parseActionData()
        {
            // The first child is taken as the params element whatever its name; with no children
            // ChildNodes[0] yields null.
            XmlNode actionXml = actionXMLNode.ChildNodes[0];
            // The timeout sits in the action element itself or in its params element, the first
            // child. Convert.ToInt32 throws on non-numeric text.
            timeout = Convert.ToInt32((actionXMLNode["timeout"] ?? actionXml["timeout"]).InnerText);
        }

        /// <summary>
        /// Makes call to webservice using ProxyhostLibWrapper.dll
        /// </summary>
        /// <param name="sBodyXml">Request body XML</param>
        /// <returns>XML of web response</returns>
        private string CallProvisioningWebService(string sBodyXml)
        {
            // Frame 1 is the calling method, for example GetAllMappedSoftware, and it is used only
            // in the log message.
            string sMethod = new StackTrace().GetFrame(1).GetMethod().Name;
            string sRet = string.Empty;
            // Wraps the request element in a SOAP 1.2 envelope so the core's asmx service can
            // dispatch it.
            string sBodyRequest = string.Format("" +
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">\r\n" +
                "  <soap12:Body>\r\n" + sBodyXml + "\r\n  </soap12:Body>\r\n" +
                "</soap12:Envelope>\r\n");
            string sCoreName = CoreInfo.GetCoreName();
            try
            {
                // The native call's integer return value is ignored; the reply text comes back
                // through sRet. On an exception sRet stays empty, which both callers treat as
                // failure.
                ProxyhostLibWrapperUnmanaged.PostToCoreWrapper(sCoreName, sBodyRequest, "text/xml; charset=utf-8",
                    "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx", "", "", true, out sRet);
            }
            catch (Exception e)
            {
                RollingLog.Log("{0} called CallProvisioningWebService - Exception calling ProxyhostLibWrapperUnmanaged: {1}",
                    sMethod, e.ToString());
            }

            return sRet;
        }

        /// <summary>
        /// Contacts LD core, reads in and unserializes mapped software XML to be parsed 
        /// into content model
        /// </summary>
        protected GetAllMappedSoftwareResult GetAllMappedSoftware()
        {
            try
            {
                // With the value 1 the request goes through CallProvisioningWebService rather than
                // the Webservices helper.
                int iUseNativeCall = 1; //Use 1 for native interface call and 0 for Soap Call

                XmlDocument xResponse = new XmlDocument();
                // sUrl is read only by the Webservices helper branch.
                string sUrl = "http://" + CyviVia.Provisioning.TargetServer.Common.CoreInfo.GetCoreName() + "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx";

                XmlDocument xRequest = new XmlDocument();
                XmlElement xReqRoot = xRequest.CreateElement("GetAllMappedSoftware"); //Request Method
                xReqRoot.SetAttribute("xmlns", "http://tempuri.org/");
                xRequest.AppendChild(xReqRoot);

                XmlElement cidn = xRequest.CreateElement("computerIdn"); //Param 1
                cidn.InnerXml = (computerId).ToString();
                xReqRoot.AppendChild(cidn);

                XmlElement tidn = xRequest.CreateElement("taskIdn"); //Param 2
                tidn.InnerXml = (ldTaskIdn).ToString();
                xReqRoot.AppendChild(tidn);

                if (iUseNativeCall == 0)
                {
                    Webservices helper = new Webservices();
                    xResponse = helper.MakeSoapRequest(xRequest, sUrl, "GetAllMappedSoftware");
                }
                else //Use custom Native Interface method
                {
                    //Make Call to ProxyhostLibWrapper.dll to Post to LD Core
                    string sPostMessage = string.Empty;
                    // InnerXml of the document is just the root element's markup, with no XML
                    // declaration, which fits inside the envelope body.
                    sPostMessage = CallProvisioningWebService(xRequest.InnerXml);

                    if (string.IsNullOrEmpty(sPostMessage))
                    {
                        RollingLog.Log("GetAllMappedSoftware - Error for response XML");
                        return null;
                    }

                    try
                    {
                        XmlDocument xmPostMessageBody = new XmlDocument();
                        xmPostMessageBody.LoadXml(sPostMessage);

                        // Matches only a reply that uses the literal "soap" prefix. With no match,
                        // bodyNodes[0] is null and the catch below returns null.
                        XmlNodeList bodyNodes = xmPostMessageBody.GetElementsByTagName("soap:Body");

                        // The body content is loaded as a document of its own so that the XPath
                        // query below searches only the reply payload.
                        xResponse.LoadXml(bodyNodes[0].InnerXml);
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log("GetAllMappedSoftware - Exception parsing response body: " + e.ToString());
                        return null;
                    }
                }

                ArrayList productArray = new ArrayList();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xResponse.NameTable);
                nsmgr.AddNamespace("ab", "http://tempuri.org/");
                // XPath cannot match default-namespace elements without a prefix, hence the "ab"
                // mapping. If the element is missing, node is null and the outer catch returns
                // null.
                XmlNode node = xResponse.SelectSingleNode("//ab:GetAllMappedSoftwareResponse", nsmgr);
                // The result arrives entity-escaped inside the response element, so it is decoded
                // back into markup before deserializing. For example, "&lt;Products&gt;" becomes
                // "<Products>".
                String innerXml = WebUtility.HtmlDecode(node.InnerXml);

                GetAllMappedSoftwareResult gamsr = new GetAllMappedSoftwareResult();
                // The serializer expects a GetAllMappedSoftwareResult root in the tempuri
                // namespace, as declared by the XmlRoot attribute on that class.
                XmlSerializer s = new XmlSerializer(gamsr.GetType());
                System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(innerXml));
                gamsr = (GetAllMappedSoftwareResult)s.Deserialize(stream);
                return gamsr;
            }
            catch(Exception e)
            {
                // Only the exception message is logged here, unlike the inner catch, which logs
                // the full exception.
                RollingLog.Log("GetAllMappedSoftware: exception - {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends XML representation of user specified packages back to LD core, then instructs
        /// LD core to mark package needing install
        /// </summary>
        protected bool UpdateMappedSoftware(ArrayList products)
        {
            try
            {
                Boolean useNativeCall = true;
                XmlDocument xResponse = new XmlDocument();
                string sUrl = "http://" + CyviVia.Provisioning.TargetServer.Common.CoreInfo.GetCoreName() + "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx";

                XmlDocument xRequest = new XmlDocument();
                XmlElement xReqRoot = xRequest.CreateElement("UpdateMappedSoftware"); //Request Method
                xReqRoot.SetAttribute("xmlns", "http://tempuri.org/");
                xRequest.AppendChild(xReqRoot);

                XmlElement cidn = xRequest.CreateElement("computerIdn"); //Param 1
                cidn.InnerXml = (computerId).ToString();
                xReqRoot.AppendChild(cidn);

                XmlElement tidn = xRequest.CreateElement("taskIdn"); //Param 2
                tidn.InnerXml = (ldTaskIdn).ToString();
                xReqRoot.AppendChild(tidn);

                XmlElement innerProduct = xRequest.CreateElement("products");
                xReqRoot.AppendChild(innerProduct);
                
                // Unselected products are left out of the request. An element that is not a
                // Product throws a cast exception, and the catch returns false.
                foreach(Product product in products)
                {
                    if (!product.Selected)
                    {
                        continue;
                    }

                    // Each selected package becomes, for example,
                    // <UpdateProduct><PackageID>12</PackageID><Critical>true</Critical></UpdateProduct>
                    // inside the products element.
                    XmlElement wrapper = xRequest.CreateElement("UpdateProduct");
                    innerProduct.AppendChild(wrapper);

                    XmlElement packageId = xRequest.CreateElement("PackageID");
                    packageId.InnerXml = (product.PackageID).ToString();
                    wrapper.AppendChild(packageId);

                    XmlElement critical = xRequest.CreateElement("Critical");
                    // Lowercase literals are written because bool.ToString would produce "True" or
                    // "False".
                    if (product.Critical)
                    {
                        critical.InnerXml = "true";
                    } else
                    {
                        critical.InnerXml = "false";
                    }
                    wrapper.AppendChild(critical);
                }

                if (useNativeCall==false)
                {
                    Webservices helper = new Webservices();
                    xResponse = helper.MakeSoapRequest(xRequest, sUrl, "UpdateMappedSoftware");
                }
                else //Use custom Native Interface method
                {
                    //Make Call to ProxyhostLibWrapper.dll to Post to LD Core
                    string sPostMessage = string.Empty;
                    // Uses the same transport and envelope as GetAllMappedSoftware.
                    sPostMessage = CallProvisioningWebService(xRequest.InnerXml);

                    if (string.IsNullOrEmpty(sPostMessage))
                    {
                        RollingLog.Log("UpdateMappedSoftware - Error for response XML");
                        return false;
                    }

                    try
                    {
                        XmlDocument xmPostMessageBody = new XmlDocument();
                        xmPostMessageBody.LoadXml(sPostMessage);

                        // As in GetAllMappedSoftware, only a reply using the literal "soap" prefix
                        // matches; otherwise the indexing fails and the catch returns false.
                        XmlNodeList bodyNodes = xmPostMessageBody.GetElementsByTagName("soap:Body");

                        xResponse.LoadXml(bodyNodes[0].InnerXml);
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log("UpdateMappedSoftware - Exception parsing response body: " + e.ToString());
                        return false;
                    }
                }

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xResponse.NameTable);
                nsmgr.AddNamespace("ab", "http://tempuri.org/");
                // A missing result element makes this throw, and the outer catch turns that into
                // false.
                String resultText = xResponse.SelectSingleNode("//ab:UpdateMappedSoftwareResult", nsmgr).InnerText;

                // Only the exact text "Success" yields true; empty or any other text returns false
                // without a log entry.
                if (resultText!=System.String.Empty)
                {
                    if (resultText != "Success")
                    {
                        return false;
                    }
                } else
                {
                    return false;
                }
                return true;
            }
            catch(Exception e)
            {
                RollingLog.Log("UpdateMappedSoftware: exception - {0}", e.Message);
                return false;
            }
        }
    }
}
