/*
 * Connects over TCP to a local service on the loopback address at `portNum` and exchanges
 * length-prefixed UTF-8 XML messages with it. Each received command opens, updates or closes a WPF
 * window: a permission prompt (or a Windows notification), an identifier prompt, an error box, a
 * PIN window, a floater and one border per display. Closing a window sends its result back over
 * the same socket. A WinForms timer drives everything: its first tick connects and waits for an
 * "ack", and each later tick reads and handles at most one message. `portNum` must be set and
 * `SetupTimer` called before the first tick, because `Shutdown` disposes the timer and then ends
 * the whole WPF application.
 */
namespace rcuser;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using CyviVia.ClientRollingLog;
using rcuser.Properties;

/// <summary>
/// One instance owns the socket, the timer and at most one live reference to each kind of window.
/// The window fields are cleared by their Closing handlers or by Shutdown.
/// </summary>
public class Rc_Gui_Ipc
{
    /// <summary>
    /// Sent as `&lt;response&gt;&lt;started&gt;true&lt;/started&gt;&lt;/response&gt;` right after
    /// connecting, to open the handshake.
    /// </summary>
    private static string RESPONSE_STARTED = "started";
    private static string RESPONSE_UNHANDLED = "unhandled";
    /// <summary>
    /// Element name inside a `&lt;servercommand&gt;` message, sent when the user or an error ends
    /// the sessions.
    /// </summary>
    private static string TAG_UI_TERMINATE = "terminatesessions";
    public static string TAG_UI_RESULT = "result";
    /// <summary>
    /// Sent with "true" in reply to "exit", and matched as an incoming command that is echoed back
    /// with "OK".
    /// </summary>
    private static string TAG_ISCLOSED = "IsClosed";
    private static string TAG_USER = "user";
    private static string TAG_DEFAULT = "default";
    private static string TAG_MONITOR = "monitor";
    private static string TAG_ALLOWCANCEL = "allowCancel";
    private static string TAG_MESSAGEKEY = "messagekey";
    private static string TAG_TIMEOUT = "timeout";
    private static string TAG_PARAMETER = "parameter";
    private static string TAG_IDENTIFIER = "identifier";
    private static string TAG_PINCODE = "pincode";
    private static string TAG_RECORD_ON = "record_on";
    private static string TAG_CUSTOM_MESSAGE = "custom_message";
    /// <summary>
    /// Kept from the last show_floater so a later show_record_indicator can build a floater with
    /// the same cancel setting; it stays false if show_floater never arrived.
    /// </summary>
    private bool showFloaterAllowCancel;
    /// <summary>
    /// Null until the first show_floater; ParseShowFloaterParameters always assigns a list, so
    /// ShowFloaterWindow can read Count safely.
    /// </summary>
    private List<UserItem> showFloaterUserList;
    /// <summary>
    /// Created by SetupTimer and disposed by Shutdown; Shutdown dereferences it, so SetupTimer must
    /// run first.
    /// </summary>
    private Timer socketTimer;
    /// <summary>
    /// Null until SetupSocket connects; Shutdown and a failed setup set it back to null.
    /// </summary>
    private Socket m_Socket;
    private PermissionRequired permWindow;
    private AskIdentifier askIdentifierWindow;
    private PinWindow pinWindow;
    private ErrorWindow errWindow;
    private RCFloater floater;
    /// <summary>
    /// Border windows matched to screens by `nativeDisplayID`, so repeated show_border commands
    /// reuse the same window.
    /// </summary>
    private List<BorderWindow> borders;
    /// <summary>
    /// Set by Shutdown so OnSocketTimer does not re-enable a timer that has already been disposed.
    /// </summary>
    private Boolean m_Shutdown;

    /// <summary>
    /// Must be set by the caller before the first tick; while it is 0, SetupSocket sleeps 500 ms
    /// and fails, and the first tick then shuts the application down.
    /// </summary>
    public int portNum = 0;

    public Rc_Gui_Ipc()
    {
        borders = new List<BorderWindow>();
    }

    /// <summary>
    /// A 1 µs read poll is true when data is pending or when the peer has closed. Zero available
    /// bytes tells the two apart: closed gives Poll true and Available 0, so the result is false.
    /// Pending data gives Poll true and Available &gt; 0, so the result is true. An idle link gives
    /// Poll false, so the result is true. A SocketException also counts as disconnected.
    /// </summary>
    public static bool IsConnected(Socket socket)
    {
        try
        {
            return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch (SocketException) { return false; }
    }

    public void OnSocketTimer(object source, EventArgs e)
    {
        // The timer is disabled for the whole handler, so no tick can arrive while a message is
        // handled, for example while the "test" message box pumps messages.
        socketTimer.Enabled = false;

        // The connection is made lazily on the first tick; if it cannot be made or acknowledged,
        // the whole application ends.
        if (m_Socket == null && !SetupSocket())
        {
            Shutdown();
            return;
        }

        // When the service closes its end, the application ends too.
        if (!IsConnected(m_Socket))
        {
            socketTimer.Dispose();
            Shutdown();
            return;
        }

        // ReceiveMessage returns an empty string when nothing is pending, so an idle tick costs
        // one poll. Only one message is handled per 100 ms tick.
        String message = ReceiveMessage();
        if (!String.IsNullOrEmpty(message))
        {
            HandleMessage(message);
        }

        // HandleMessage or ReceiveMessage may have called Shutdown (for "exit", or after a read
        // error), and then the timer must stay off.
        if (!m_Shutdown)
        {
            socketTimer.Enabled = true;
        }
    }

    /// <summary>
    /// A WinForms timer raises Tick through the message loop of the thread that created it, so the
    /// handlers can create and show windows directly.
    /// </summary>
    public void SetupTimer()
    {
        this.socketTimer = new System.Windows.Forms.Timer();
        this.socketTimer.Interval = 100;// timer interval in milliseconds
        this.socketTimer.Tick += new System.EventHandler(this.OnSocketTimer);
        this.socketTimer.Enabled = true;
    }

    /// <summary>
    /// Returns false without connecting while `portNum` is 0. Otherwise it connects to the loopback
    /// address and sends "started". It then checks up to 10 times, 500 ms apart (about 5 s), for a
    /// message whose command is "ack". Any other message received during the wait is dropped
    /// without being handled, and an unparseable one ends the wait with false. On false the caller
    /// shuts down.
    /// </summary>
    public Boolean SetupSocket()
    {
        if (portNum == 0)
        {
            System.Threading.Thread.Sleep(500);
            return false;
        }
        // The service is reached only on the local machine.
        String hostOrIp = "127.0.0.1";
        RollingLog.Log("Setting connection socket on: {0}:{1}", hostOrIp, portNum);
        try
        {
            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint EndPoint = new IPEndPoint(IPAddress.Parse(hostOrIp), portNum);
            // Connect the socket to the end point.
            m_Socket.Connect(EndPoint);

            SendMessage(BuildResponse(RESPONSE_STARTED, "true"));
            Boolean isAcked = false;
            //Wait for an Acknowledgement.
            for (int i = 0; i < 10; i++)
            {
                // Returns an empty string when nothing has arrived yet, so that attempt just
                // sleeps.
                String message = ReceiveMessage();
                RollingLog.Log("Received message while waiting for ack: {0}.", message);
                String command = String.Empty;
                String parameters = String.Empty;
                if (!String.IsNullOrEmpty(message))
                {
                    if (!ParseMessage(message, out command, out parameters))
                    {
                        RollingLog.Log("Could not parse command.");
                        return false;
                    }
                    if (!String.IsNullOrEmpty(command))
                    {
                        if (command == "ack")
                        {
                            RollingLog.Log("Ack received proceeding from startup.");
                            isAcked = true;
                            break;
                        }
                    }
                }
                //Sleep for 1/2 a sec until getting an answer.
                System.Threading.Thread.Sleep(500);
            }
            // Reached after all 10 attempts passed without an "ack".
            if (isAcked == false)
            {
                RollingLog.Log("Did not receive a response from ISSuser after startup, not connected, shutting down.");
                return false;
            }
        }
        catch (Exception)
        {
            // Any failure, such as a refused connection, closes and clears the socket so that no
            // half-open socket is left in the field.
            if (m_Socket != null)
            {
                m_Socket.Close();
            }
            m_Socket = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns an empty string when the socket has no pending bytes. Once bytes are pending, the
    /// Receive calls block until each part is complete or the peer closes. Any exception calls
    /// Shutdown and returns an empty string.
    /// </summary>
    private String ReceiveMessage()
    {
        // The 1024-byte buffer first holds the 4-byte header and is reused for the body when the
        // body fits.
        Byte[] bytes = new Byte[1024];
        String strMsg = String.Empty;
        int bytesRec;
        try
        {
            if (m_Socket.Connected && m_Socket.Available > 0)
            {
                //Get the length of the message first.
                //The length sent is an integer and will not 
                //be more then 4bytes in .Net.
                // A message may arrive in pieces, so each part is read until it is complete or
                // the service closes the socket.
                int n;
                // bytesRec counts the header bytes read so far; the loop stops at 4 or when
                // Receive returns 0 because the peer closed.
                bytesRec = 0;
                while (bytesRec < 4 && (n = m_Socket.Receive(bytes, bytesRec, 4 - bytesRec, SocketFlags.None)) > 0) bytesRec += n;
                // The length prefix is a little-endian Int32 counting the message bytes; one extra
                // byte is read past it, so a prefix of 20 reads 21 bytes. A socket closed before
                // either part is complete leaves the message empty.
                if (bytesRec > 0)
                {
                    int msgLen = 0;
                    if (bytesRec == 4)
                    {
                        Byte[] hdr = new Byte[4];
                        Array.Copy(bytes, 0, hdr, 0, 4);
                        //In .NET an int has a 4byte range.
                        msgLen = BitConverter.ToInt32(hdr, 0) + 1;
                    }
                    // A message longer than the buffer gets a buffer of its own size; a negative
                    // prefix gives msgLen of zero or less and nothing more is read.
                    if (msgLen > 0)
                    {
                        if (msgLen > bytes.Length) bytes = new Byte[msgLen];
                        bytesRec = 0;
                        while (bytesRec < msgLen && (n = m_Socket.Receive(bytes, bytesRec, msgLen - bytesRec, SocketFlags.None)) > 0) bytesRec += n;
                        // A body cut short by a closed socket has fewer bytes than msgLen and is
                        // discarded, so the result stays empty.
                        if (bytesRec == msgLen)
                        {
                            // All msgLen bytes are decoded, including the extra byte read past the
                            // counted length.
                            strMsg = Encoding.UTF8.GetString(bytes, 0, msgLen);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // After this call the socket is null and `m_Shutdown` is set, so the tick handler
            // leaves the timer off.
            Shutdown();
        }
        return strMsg;
    }

    /// <summary>
    /// Splits a raw message into its command and parameter XML, then dispatches it; a parse failure
    /// only logs.
    /// </summary>
    private void HandleMessage(String Message)
    {
        String Command;
        String Parameter;
        if (!ParseMessage(Message, out Command, out Parameter))
        {
            RollingLog.Log("Could not parse command.");
            return;
        }

        if (!HandleCommand(Command, Parameter))
        {
            RollingLog.Log("Error handling command: {0} with parameter: {1}.", Command, Parameter);
        }
    }

    private Boolean ParseMessage(String Message, out String Command, out String Parameter)
    {
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing text from
            // the socket.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Message);

            XmlNode rootNode = xmlDoc.SelectSingleNode("message");

            XmlNode commandNode = rootNode.SelectSingleNode("command");
            XmlNode paramNode = rootNode.SelectSingleNode("parameter");

            Command = commandNode.InnerText;

            Parameter = paramNode.OuterXml;
        }
        catch (Exception)
        {
            Command = String.Empty;
            Parameter = String.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    /// All three children are required. A missing one, or a timeout that Convert.ToInt32 cannot
    /// read (such as "abc"), returns false with an empty identifier and PIN and a timeout of 0; the
    /// caller ignores the result and uses these values.
    /// </summary>
    private Boolean ParseShowPinParameters(String Parameters, out String Identifier, out String PinCode, out int timeout)
    {
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);

            XmlNode identifierNode = rootNode.SelectSingleNode(TAG_IDENTIFIER);

            XmlNode pincodeNode = rootNode.SelectSingleNode(TAG_PINCODE);

            XmlNode timeoutNode = rootNode.SelectSingleNode(TAG_TIMEOUT);

            Identifier = identifierNode.InnerText;
            PinCode = pincodeNode.InnerText;
            timeout = Convert.ToInt32(timeoutNode.InnerText);
        }
        catch (Exception)
        {
            Identifier = String.Empty;
            PinCode = String.Empty;
            timeout = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// All four children are required, custom_message included. If any one is missing, every output
    /// falls back to empty or 0, even those whose elements were present.
    /// </summary>
    private Boolean ParseShowUIParameters(String Parameters, out String User, out String MessageKey, out int Timeout, out string CustomMessage)
    {
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);

            XmlNode userNode = rootNode.SelectSingleNode(TAG_USER);

            XmlNode messagekeyNode = rootNode.SelectSingleNode(TAG_MESSAGEKEY);

            XmlNode timeoutNode = rootNode.SelectSingleNode(TAG_TIMEOUT);

            XmlNode customMessageNode = rootNode.SelectSingleNode(TAG_CUSTOM_MESSAGE);

            User = userNode.InnerText;
            MessageKey = messagekeyNode.InnerText;
            Timeout = Convert.ToInt32(timeoutNode.InnerText);
            CustomMessage = customMessageNode.InnerText;
        }
        catch (Exception)
        {
            User = String.Empty;
            MessageKey = String.Empty;
            Timeout = 0;
            CustomMessage = String.Empty;
            return false;
        }
        return true;
    }

    private Boolean ParseAskIdentifierParameters(String Parameters, out String Default)
    {
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);
            rootNode = rootNode.SelectSingleNode(TAG_DEFAULT);

            Default = rootNode.InnerText;
        }
        catch (Exception)
        {
            Default = String.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Both children are optional. A missing monitor gives an empty string, which matches no screen
    /// ID. Recording is on only for the exact, case-sensitive text "true", so "True" leaves it off.
    /// </summary>
    private Boolean ParseShowBorderParameters(String Parameters, out String Monitor, out Boolean RecordOn)
    {
        try
        {
            Monitor = String.Empty;
            RecordOn = false;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);
            XmlNode monitorNode = rootNode.SelectSingleNode(TAG_MONITOR);
            XmlNode recordNode = rootNode.SelectSingleNode(TAG_RECORD_ON);
            if (recordNode != null)
            {
                RecordOn = (recordNode.InnerText == "true");
            }
            if (monitorNode != null)
            {
                Monitor = monitorNode.InnerText;
            }
        }
        catch (Exception)
        {
            Monitor = String.Empty;
            RecordOn = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same recording rule as for borders: absent or any text but "true" means off.
    /// </summary>
    private Boolean ParseShowRecordParameters(String Parameters, out Boolean RecordOn)
    {
        try
        {
            RecordOn = false;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);
            XmlNode recordNode = rootNode.SelectSingleNode(TAG_RECORD_ON);
            if (recordNode != null)
            {
                RecordOn = (recordNode.InnerText == "true");
            }
        }
        catch (Exception)
        {
            RecordOn = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Visits every child in document order. An allowCancel child whose text is "true" turns
    /// cancelling on, and each user child adds one UserItem; other elements are ignored. The
    /// outputs are assigned before the try block, so even on failure the list is non-null and may
    /// be empty.
    /// </summary>
    private Boolean ParseShowFloaterParameters(String Parameters, out Boolean allowCancel, out List<UserItem> userList)
    {
        allowCancel = false;
        userList = new List<UserItem>();
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(Parameters);

            XmlNode rootNode = xmlDoc.SelectSingleNode(TAG_PARAMETER);
            foreach (XmlNode parameterNode in rootNode.ChildNodes)
            {
                if (parameterNode.Name == TAG_ALLOWCANCEL && parameterNode.InnerText == "true")
                {
                    allowCancel = true;
                }
                if (parameterNode.Name == TAG_USER)
                {
                    UserItem item = new UserItem();
                    item.Name = parameterNode.InnerText;
                    userList.Add(item);
                }
            }
        }
        catch (Exception)
        {
            allowCancel = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts either slash style in any case and returns what follows the 11-character prefix; for
    /// example "\\.\DISPLAY2" gives "2". Both prefixes have the same length, so one Substring
    /// serves both. Any other name gives an empty string.
    /// </summary>
    private String parseDisplayID(String displayString)
    {
        if (displayString.ToLower().StartsWith("//./display") || displayString.ToLower().StartsWith("\\\\.\\display"))
        {
            return displayString.Substring("//./display".Length);
        }
        return "";
    }
    /// <summary>
    /// Commands are compared case-sensitively. Every parse result below is ignored, so a bad
    /// parameter block leaves the defaults from the catch path (empty strings, 0, false).
    /// </summary>
    private Boolean HandleCommand(String Command, String Parameter)
    {
        if ("show_ui" == Command)
        {
            RollingLog.Log("Received command to make UI visible.");
            // The notification path is used when the system supports it; otherwise the fallback
            // window reports its result through PermWindowClosing.
            WindowsNotifications win10Notice = new WindowsNotifications(this);

            string user; string prompt; int timeout; string customMessage;
            ParseShowUIParameters(Parameter, out user, out prompt, out timeout, out customMessage);

            if (win10Notice.Win10NotificationsCapable())
            {
                win10Notice.ShowUiNotification(user, prompt, timeout, customMessage);
            }
            else
            {
                permWindow = new PermissionRequired();
                permWindow.User = user;
                permWindow.Timeout = timeout;
                permWindow.MessageKey = prompt;
                permWindow.CustomMessage = customMessage;
                permWindow.Closing += new CancelEventHandler(this.PermWindowClosing);
                permWindow.Show();
            }
        }
        else if ("ask_identifier" == Command)
        {
            RollingLog.Log("Asking for tunnel identifier.");

            String Default;
            // On a parse failure the prompt opens with an empty default identifier.
            ParseAskIdentifierParameters(Parameter, out Default);

            askIdentifierWindow = new AskIdentifier();
            askIdentifierWindow.Identifier = Default;
            askIdentifierWindow.Closing += new CancelEventHandler(this.AskIdentifierWindowClosing);
            askIdentifierWindow.Show();
        }
        else if ("tunnel_error" == Command)
        {
            RollingLog.Log("Show error connecting to the tunnel.");
            errWindow = new ErrorWindow();
            // The message comes from resources. Closing this window asks the service to terminate
            // the sessions and ends the application.
            errWindow.Error = Resources.TunnelError;
            errWindow.Closing += new CancelEventHandler(this.ErrorWindowClosing);
            errWindow.Show();
        }
        else if ("show_pin" == Command)
        {
            RollingLog.Log("Showing user pin.");
            pinWindow = new PinWindow();
            String pincode;
            String identifier;
            int timeout;
            ParseShowPinParameters(Parameter, out identifier, out pincode, out timeout);

            pinWindow.Identifier = identifier;
            pinWindow.PinCode = pincode;
            pinWindow.Timeout = timeout;
            pinWindow.Closing += new CancelEventHandler(this.PinWindowClosing);
            pinWindow.Show();

        }
        else if ("close_pin" == Command)
        {
            RollingLog.Log("Received command to close pin window.");
            // Closing runs PinWindowClosing, which terminates the session only when the window's
            // TerminateSession flag is set.
            if (pinWindow != null)
            {
                pinWindow.Close();
            }
        }
        else if ("show_floater" == Command)
        {
            RollingLog.Log("received command to show floater ui.");
            // The values are stored in fields because ShowFloaterWindow and a later
            // show_record_indicator both read them.
            ParseShowFloaterParameters(Parameter, out showFloaterAllowCancel, out showFloaterUserList);
            ShowFloaterWindow();
        }
        else if ("show_border" == Command)
        {
            String monitor;
            Boolean recordOn = false;
            ParseShowBorderParameters(Parameter, out monitor, out recordOn);
            // Only the "-1" branch sets this to true; in the single-display branch below it stays
            // false, so only the screen whose ID matches gets a border.
            Boolean allMonitors = false;
            // "-1" covers every attached screen. Each screen's derived ID is used to reuse its
            // border, or to create, register and show one, and the border is made visible after
            // its recording state is set.
            if (monitor == "-1")
            {
                RollingLog.Log("Enabling all borders.");
                allMonitors = true;
                foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
                {
                    monitor = parseDisplayID(screen.DeviceName);
                    BorderWindow currentBorder = borders.Find(x => x.nativeDisplayID == monitor);
                    if (currentBorder == null)
                    {
                        currentBorder = new BorderWindow(screen);
                        currentBorder.Visibility = System.Windows.Visibility.Hidden;
                        currentBorder.Hide();
                        currentBorder.nativeDisplayID = monitor;
                        borders.Add(currentBorder);
                        currentBorder.Show();
                    }
                    currentBorder.SetBorderRecord(recordOn);
                    currentBorder.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
                {
                    if (monitor == parseDisplayID(screen.DeviceName) | allMonitors == true)
                    {
                        BorderWindow currentBorder = borders.Find(x => x.nativeDisplayID == monitor);
                        if (currentBorder == null)
                        {
                            currentBorder = new BorderWindow(screen);
                            currentBorder.Visibility = System.Windows.Visibility.Hidden;
                            currentBorder.Hide();
                            currentBorder.nativeDisplayID = monitor;
                            currentBorder.SetBorderRecord(recordOn);
                            borders.Add(currentBorder);
                            currentBorder.Show();
                        }
                        currentBorder.SetBorderRecord(recordOn);
                        currentBorder.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }
        else if ("hide_border" == Command)
        {
            // Matches one display ID only; a monitor value that no screen yields, such as "-1" or
            // an empty string, hides nothing. Matching borders are hidden but kept in the list for
            // reuse.
            String monitor;
            Boolean dummyBool = false;
            ParseShowBorderParameters(Parameter, out monitor, out dummyBool);
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (monitor == parseDisplayID(screen.DeviceName))
                {
                    BorderWindow currentBorder = borders.Find(x => x.nativeDisplayID == monitor);
                    if (currentBorder != null)
                    {
                        currentBorder.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
            }
        }
        else if ("show_record_indicator" == Command)
        {
            // An existing floater just updates its indicator. Without one, a floater is created
            // only when recording turns on, using the cancel setting from the last show_floater.
            Boolean recordOn = false;
            ParseShowRecordParameters(Parameter, out recordOn);

            if (floater != null)
            {
                floater.SetRecord(recordOn);
            }
            else if(recordOn)
            {
                floater = new RCFloater(showFloaterAllowCancel);
                floater.Closing += new CancelEventHandler(this.FloaterWindowClosing);
                floater.Visibility = System.Windows.Visibility.Visible;
                floater.SetRecord(recordOn);
                floater.Show();
            }
        }
        else if ("cancel" == Command)
        {
            RollingLog.Log("Received command to cancel request.");
            // The result is set before Close, so PermWindowClosing reports it as a cancel. Only
            // the fallback window is affected.
            if (permWindow != null)
            {
                permWindow.Result = UI_Result.GUI_PERMISSION_CANCEL;
                permWindow.Close();
            }
        }
        else if ("exit" == Command)
        {
            // The service gets "IsClosed true" before the socket is closed by Shutdown.
            RollingLog.Log("Received command to set exit: {0}.", Parameter);

            //Maintain ABI Backwards Compatibility send back IsClosed as command.
            SendMessage(BuildResponse(TAG_ISCLOSED, "true"));

            Shutdown();

        }
        else if ("IsClosed" == Command)
        {
            //Maintain ABI Backwards Compatibility send back IsClosed as command.

            SendMessage(BuildResponse(Command, "OK"));
        }
        else if ("test" == Command)
        {
            // Opens a modal box; the timer is disabled by then, so no tick runs until it closes.
            System.Windows.MessageBox.Show("Test");
        }
        else
        {
            // Echoes the unknown command back as the element name with status "unhandled"; for
            // example "foo" gives `<response><foo>unhandled</foo></response>`. An empty name
            // cannot be an XML element, so it is replaced first.
            if (String.IsNullOrEmpty(Command))
            {
                Command = "UnknownCommand";
            }
            SendMessage(BuildResponse(Command, RESPONSE_UNHANDLED));
        }
        // Every branch returns true, including the one for unknown commands.
        return true;
    }

    /// <summary>
    /// Creates the floater only once; later calls push the latest user list and cancel setting into
    /// the existing one. An empty user list selects the constructor without users.
    /// </summary>
    private void ShowFloaterWindow()
    {
        if (floater == null)
        {
            if (showFloaterUserList.Count == 0)
            {
                RollingLog.Log("Create floater with one user.");
                floater = new RCFloater(showFloaterAllowCancel);
            }
            else
            {
                RollingLog.Log("Create floater multiple users.");
                foreach (UserItem item in showFloaterUserList)
                {
                    RollingLog.Log("\t{0}.", item.Name);
                }
                floater = new RCFloater(showFloaterAllowCancel, showFloaterUserList);
            }
            floater.Closing += new CancelEventHandler(this.FloaterWindowClosing);
            floater.Visibility = System.Windows.Visibility.Visible;
            floater.Show();
            RollingLog.Log("Showed floater.");
        }
        else
        {
            // The list from the newest show_floater replaces the one bound to the floater.
            floater.UserList.ItemsSource = showFloaterUserList;
            floater.AllowTerminate = showFloaterAllowCancel;
            floater.Show();
        }
    }

    /// <summary>
    /// Frames the message as a 4-byte length from BitConverter (host byte order) followed by the
    /// body, in one Send. For example, a 60-byte body gives a 64-byte payload. Unlike the receive
    /// side, no extra byte is added. Any exception, including one from a null socket after
    /// Shutdown, is logged, and the method still returns true.
    /// </summary>
    public Boolean SendMessage(String Message)
    {
        try
        {
            // The body is the UTF-8 text the XML declaration names, and the prefix counts its
            // bytes, as the service's own prefix does.
            Byte[] msg = System.Text.Encoding.UTF8.GetBytes(Message);
            Byte[] len = BitConverter.GetBytes(msg.Length);
            Byte[] payload = new Byte[len.Length + msg.Length];
            Buffer.BlockCopy(len, 0, payload, 0, len.Length);
            Buffer.BlockCopy(msg, 0, payload, len.Length, msg.Length);

            m_Socket.Send(payload);
        }
        catch (Exception e)
        {
            RollingLog.Log("Sending response exception: {0}", e.Message);
        }
        return true;
    }

    /// <summary>
    /// Creates an element with no namespace. An empty value leaves it without text, so it
    /// serializes as `&lt;name /&gt;`.
    /// </summary>
    private XmlElement CreateElement(XmlDocument xmldoc, String name, String value)
    {
        XmlElement elem = xmldoc.CreateElement(String.Empty, name, String.Empty);
        if (!String.IsNullOrEmpty(value))
        {
            elem.InnerText = value;
        }
        return elem;
    }

    /// <summary>
    /// For example, ("result", "X") gives an XML declaration (version 1.0, UTF-8, standalone)
    /// followed by `&lt;response&gt;&lt;result&gt;X&lt;/result&gt;&lt;/response&gt;`. Command
    /// becomes an element name, so it must be a valid XML name.
    /// </summary>
    public String BuildResponse(String Command, String Status)
    {
        XmlDocument xmlDoc = new XmlDocument();

        XmlNode node = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
        xmlDoc.AppendChild(node);

        XmlElement eltop = CreateElement(xmlDoc, "response", String.Empty);
        xmlDoc.AppendChild(eltop);

        XmlElement el = CreateElement(xmlDoc, Command, Status);
        eltop.AppendChild(el);

        return xmlDoc.OuterXml;
    }

    /// <summary>
    /// Same layout as BuildResponse but with a `&lt;servercommand&gt;` root; it is used to ask the
    /// service to terminate sessions.
    /// </summary>
    private String BuildServerCommand(String Command, String Status)
    {
        XmlDocument xmlDoc = new XmlDocument();
        XmlNode node = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
        xmlDoc.AppendChild(node);

        XmlElement eltop = CreateElement(xmlDoc, "servercommand", String.Empty);
        xmlDoc.AppendChild(eltop);

        XmlElement el = CreateElement(xmlDoc, Command, Status);
        eltop.AppendChild(el);

        return xmlDoc.OuterXml;
    }

    /// <summary>
    /// Sends the window's result once and clears the field. Shutdown removes this handler before
    /// closing the window, so no result is sent during shutdown.
    /// </summary>
    private void PermWindowClosing(object sender, CancelEventArgs e)
    {
        if (permWindow != null)
        {
            RollingLog.Log("Response for ask: {0}", permWindow.Result.ToString());
            SendMessage(BuildResponse(TAG_UI_RESULT, permWindow.Result.ToString()));
            permWindow = null;
        }
    }

    private void AskIdentifierWindowClosing(object sender, CancelEventArgs e)
    {
        // A null identifier sends nothing and leaves the field set.
        if (askIdentifierWindow != null &&
            askIdentifierWindow.Identifier != null)
        {
            RollingLog.Log("Response for ask identifier: {0}", askIdentifierWindow.Identifier.ToString());
            SendMessage(BuildResponse(TAG_IDENTIFIER, askIdentifierWindow.Identifier.ToString()));
            askIdentifierWindow = null;
        }
    }

    /// <summary>
    /// Closing the error window, whatever the reason, ends the sessions on the service side and
    /// then ends this application.
    /// </summary>
    private void ErrorWindowClosing(object sender, CancelEventArgs e)
    {
       
        if (errWindow != null)
        {
            RollingLog.Log("Experienced an error, shutting down");
            SendMessage(BuildServerCommand(TAG_UI_TERMINATE, "true"));
            Shutdown();
        }
    }

    private void PinWindowClosing(object sender, CancelEventArgs e)
    {
        if (pinWindow != null)
        {
            if (pinWindow.TerminateSession)
            {
                TerminateSession();
            }
            RollingLog.Log("Pin Window closing");
            pinWindow = null;
        }
    }

    /// <summary>
    /// When the user chose to terminate from the floater, the sessions end and the application
    /// shuts down; otherwise only the field is cleared.
    /// </summary>
    private void FloaterWindowClosing(object sender, CancelEventArgs e)
    {
        if (floater != null)
        {
            if (floater.TerminateSession)
            {
                RollingLog.Log("User requested to terminate RC sessions.");
                TerminateSession();
            }
            floater = null;
        }
    }

    /// <summary>
    /// Tells the service to terminate the sessions, closes every border and then calls Shutdown,
    /// which also ends the application.
    /// </summary>
    private void TerminateSession()
    {
        SendMessage(BuildServerCommand(TAG_UI_TERMINATE, "true"));
        foreach (BorderWindow border in borders)
        {
            border.Close();
        }
        Shutdown();
    }

    /// <summary>
    /// Closes and forgets every border, then creates and shows a new one for each current screen;
    /// these have no display ID or recording state set here.
    /// </summary>
    public void ResetBorder()
    {
        foreach (BorderWindow border in borders)
        {
            border.Close();
        }
        borders.Clear();

        foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
        {
            BorderWindow border = new BorderWindow(screen);
            borders.Add(border);
            border.Show();
        }
    }

    /// <summary>
    /// The flag is set first so the tick handler will not re-enable the timer. Closing handlers are
    /// detached before windows close, so a closing window neither reports a result nor starts
    /// another shutdown. The floater and PIN window are not closed here but are left to the
    /// application shutdown at the end.
    /// </summary>
    private void Shutdown()
    {
        m_Shutdown = true;
        if (m_Socket != null)
        {
            m_Socket.Close();
            m_Socket.Dispose();
            m_Socket = null;
        }
        // socketTimer is used without a null check, so SetupTimer must have run before any path
        // reaches here.
        socketTimer.Enabled = false;
        socketTimer.Dispose();
        if (permWindow != null)
        {
            if (permWindow.IsVisible)
            {
                permWindow.Closing -= new CancelEventHandler(this.PermWindowClosing);
                permWindow.Close();
            }
            permWindow = null;
        }
        if (floater != null)
        {
            if (floater.IsVisible)
            {
                floater.Closing -= new CancelEventHandler(this.FloaterWindowClosing);
            }
            floater = null;
        }
        if (pinWindow != null)
        {
            if (pinWindow.IsVisible)
            {
                pinWindow.Closing -= new CancelEventHandler(this.PinWindowClosing);
            }
            pinWindow = null;
        }
        if (askIdentifierWindow != null)
        {
            if (askIdentifierWindow.IsVisible)
            {
                askIdentifierWindow.Closing -= new CancelEventHandler(this.AskIdentifierWindowClosing);
                askIdentifierWindow.Close();
            }
            askIdentifierWindow = null;
        }
        foreach (BorderWindow border in borders)
        {
            if (border != null && border.IsVisible)
            {
                border.Close();
            }
        }
        borders.Clear();
        // Notification data is cleared only where notifications are supported, matching the
        // show_ui path.
        WindowsNotifications win10Notice = new WindowsNotifications(this);
        if(win10Notice.Win10NotificationsCapable())
        {
            win10Notice.removeNoticationData();
        }

        // Ends the WPF application, so this requires a running Application.
        System.Windows.Application.Current.Shutdown();
    }
}
