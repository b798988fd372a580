/*
 * Runs the mapped-software handler end to end: each test writes a request to its standard input
 * with TestEnv.Run, then lets the dialog time out, types keys into it through X11 and XTest, or
 * leaves the UI off. Afterwards the test checks the status in the answer and asks the core over
 * SOAP what selection it now holds. CoreSelection turns that reply into id:selected/critical
 * pairs, so a single string compares all three packages. TypeIntoDialog is also used by
 * DeviceNameHandlerTests. The last test drives FormPackages directly, reaching its grid and Toggle
 * method through reflection.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using CyviVia.Provisioning.TargetServer.Common;
using CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// CustomizeMappedSoftwareHandler (002) run from its start against the stand-in core
    /// (stubs/CoreServer, whose data maps Office 11 critical+selected, Acrobat Reader 12 selected,
    /// 7-Zip 13 not selected); the dialog is driven with keys sent to the X display.
    /// </summary>
    public class MappedSoftwareHandlerTests
    {
        const string Exe = "CustomizeMappedSoftwareHandler.exe";

        /// <summary>
        /// Builds a request with _ShowClientUI set to the given text, plus computer-id 1 and
        /// ldtask-idn 2, the same ids CoreSelection sends. It also sets a 300-second timeout, which
        /// TheTimeoutInAParamsElementIsTheCountdown rewrites.
        /// </summary>
        static string Request(string showClientUI)
        {
            return "<request><session><variable name=\"_ShowClientUI\">" + showClientUI + "</variable></session>" +
                "<handler><variable name=\"computer-id\">1</variable><variable name=\"ldtask-idn\">2</variable></handler>" +
                "<Customize_Mapped_Software><timeout>300</timeout></Customize_Mapped_Software></request>";
        }

        /// <summary>PackageID -> (Selected, Critical) as the core now holds them.</summary>
        static string CoreSelection(StandInCore core)
        {
            // The GetAllMappedSoftware call for computer 1 and task 2, sent with the library's
            // Webservices helper to the core's provisioning web service path.
            var request = new XmlDocument();
            request.LoadXml("<GetAllMappedSoftware xmlns=\"http://tempuri.org/\"><computerIdn>1</computerIdn><taskIdn>2</taskIdn></GetAllMappedSoftware>");
            XmlDocument body = new Webservices().MakeSoapRequest(request, "http://" + core.Address + "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx", "GetAllMappedSoftware");
            // The result element's text is itself XML, so InnerText is parsed a second time to
            // reach the Product elements. The pairs keep the core's order and are joined by
            // spaces; for example, 12:true/false means selected but not critical.
            return string.Join(" ", XElement.Parse(body.DocumentElement.InnerText).Elements("Product")
                .Select(p => (string)p.Element("PackageID") + ":" + (string)p.Element("Selected") + "/" + (string)p.Element("Critical")));
        }

        /// <summary>
        /// Native entry points: X11 to open the display, find the window under the pointer and turn
        /// key names into key codes, and XTest to fake key presses on that display.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int rootX, out int rootY, out int x, out int y, out uint mask);
        [DllImport("libX11.so.6")] static extern UIntPtr XStringToKeysym(string name);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

        /// <summary>Waits for the dialog under the pointer (the screen's centre), then types the keys into it.</summary>
        internal static Task TypeIntoDialog(params string[] keys)
        {
            // Runs on a worker task so the caller can start the handler, which blocks until its
            // dialog closes, while the keys are waited on and sent.
            return Task.Run(() =>
            {
                // IntPtr.Zero opens the display named by the DISPLAY environment variable.
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                try
                {
                    IntPtr root, child;
                    int rx, ry, x, y;
                    uint mask;
                    // Polls every 100 ms, up to 600 times (about a minute), until the root window
                    // reports a child under the pointer. If none appears, the keys are typed
                    // anyway.
                    for (int i = 0; i < 600 && (!XQueryPointer(display, XDefaultRootWindow(display), out root, out child, out rx, out ry, out x, out y, out mask) || child == IntPtr.Zero); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(1000);
                    foreach (string key in keys)
                    {
                        // Each name is an X keysym name such as Down, space or Return, mapped to
                        // this display's key code. Press and release are sent as a pair and
                        // flushed, with 200 ms between keys.
                        uint code = XKeysymToKeycode(display, XStringToKeysym(key));
                        XTestFakeKeyEvent(display, code, true, UIntPtr.Zero);
                        XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
                        XFlush(display);
                        Thread.Sleep(200);
                    }
                }
                finally
                {
                    // The display is closed in finally, so it is released even if a call throws.
                    XCloseDisplay(display);
                }
            });
        }

        [Fact]
        public async Task TheUsersChoiceInTheDialogReachesTheCore()
        {
            using (var env = new TestEnv())
            using (var core = new StandInCore(env))
            {
                // Acrobat Reader off; 7-Zip on and made critical; OK.
                Task typing = TypeIntoDialog("Down", "space", "Down", "space", "Right", "Right", "space", "Tab", "Return");
                // The keys go, from the first row: Down and space toggle row two's selection; Down
                // and space toggle row three's; Right twice reaches the critical column, where
                // space marks it; then Tab and Return. Only the output half of Run's tuple is
                // kept.
                var (_, output) = env.Run(Exe, stdin: Request("True"));
                await typing;
                Assert.Contains("<status>SUCCESS</status>", output);
                // Against the starting data that CancelLeavesTheCoreUntouched reads back, 12 lost
                // its selection, 13 gained both selection and critical, and 11 is unchanged.
                Assert.Equal("11:true/true 12:false/false 13:true/true", CoreSelection(core));
            }
        }

        [Fact]
        public async Task CancelLeavesTheCoreUntouched()
        {
            using (var env = new TestEnv())
            using (var core = new StandInCore(env))
            {
                // The toggle typed before Escape is dropped, so the core still holds 12 as
                // selected.
                Task typing = TypeIntoDialog("Down", "space", "Escape");
                var (_, output) = env.Run(Exe, stdin: Request("True"));
                await typing;
                // Cancel is still reported as SUCCESS, and the core shows exactly its starting
                // selection.
                Assert.Contains("<status>SUCCESS</status>", output);
                Assert.Equal("11:true/true 12:true/false 13:false/false", CoreSelection(core));
            }
        }

        [Fact]
        public void TheTimeoutInAParamsElementIsTheCountdown()
        {
            using (var env = new TestEnv())
            using (var core = new StandInCore(env))
            {
                // Nobody answers: after 5 seconds (not 300) the dialog accepts the core's selection.
                var (_, output) = env.Run(Exe, stdin: Request("True").Replace("<timeout>300</timeout>", "<params><timeout>5</timeout></params>"));
                // The whole timeout element was swapped for a params element holding 5. Nothing is
                // typed, so the dialog closes only by its countdown.
                Assert.Contains("<status>SUCCESS</status>", output);
                Assert.Equal("11:true/true 12:true/false 13:false/false", CoreSelection(core));
            }
        }

        [Fact]
        public void WithoutClientUINothingIsAskedOrPosted()
        {
            using (var env = new TestEnv())
            {
                // No core listens there: any call to it would fail the action.
                env.SetMachineValue(StandInCore.CoreKey, "CoreServer", "127.0.0.1:" + StandInCore.FreePort());
                var (_, output) = env.Run(Exe, stdin: Request("False"));
                Assert.Contains("<status>SUCCESS</status>", output);
                // From the command line an id that is no number is not taken, and the run goes on.
                Assert.Equal(0, env.Run(Exe, "-taskid two").ExitCode);
                Assert.Equal(0, env.Run(Exe, "-computerid one").ExitCode);
                // A request without its <handler> element is answered FAILED, not run.
                output = env.Run(Exe, stdin: Regex.Replace(Request("False"), "<handler>.*</handler>", "")).Output;
                // The pattern removes the handler element together with both ids it holds.
                Assert.Contains("<status>FAILED</status><error><code>5</code>", output);
            }
        }

        /// <summary>
        /// SOAP 1.2 envelope (the 2003/05 namespace); a reply body is placed into it with
        /// string.Format.
        /// </summary>
        const string Soap = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>{0}</soap:Body></soap:Envelope>";

        [Theory]
        [InlineData(null)] // the core down
        [InlineData("<html><body>Service Unavailable</body></html>")] // no soap:Body
        [InlineData("<soap:Fault><soap:Reason><soap:Text>no task</soap:Text></soap:Reason></soap:Fault>")] // no GetAllMappedSoftwareResponse
        [InlineData("<GetAllMappedSoftwareResponse xmlns=\"http://tempuri.org/\"><GetAllMappedSoftwareResult /></GetAllMappedSoftwareResponse>")] // no Products
        public void ACoreThatGivesNoProductsFailsTheAction(string reply)
        {
            // The port is chosen first so that the core address in the registry and the listener
            // prefix agree. With a null reply nothing listens on it.
            int port = StandInCore.FreePort();
            using (var env = new TestEnv())
            using (var listener = new HttpListener())
            {
                env.SetMachineValue(StandInCore.CoreKey, "CoreServer", "127.0.0.1:" + port);
                if (reply != null)
                {
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    // Only one request is served, since BeginGetContext is not called again after
                    // the first context.
                    listener.BeginGetContext(ar =>
                    {
                        HttpListenerContext context = listener.EndGetContext(ar);
                        // The html reply is sent as it is; every other reply is wrapped in the
                        // envelope's Body.
                        byte[] bytes = Encoding.UTF8.GetBytes(reply.StartsWith("<html") ? reply : string.Format(Soap, reply));
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }, null);
                }
                var (_, output) = env.Run(Exe, stdin: Request("True"));
                // Each reply, and no reply at all, must give FAILED with error code 5.
                Assert.Contains("<status>FAILED</status><error><code>5</code>", output);
            }
        }

        /// <summary>
        /// Names each product P followed by its id, so the grid's name column reads P1 to P4.
        /// </summary>
        static Product P(int id, bool critical, bool selected, bool customizable)
        {
            return new Product { Name = "P" + id, PackageID = id, Critical = critical, Selected = selected, Customizable = customizable };
        }

        [Fact]
        public void FormPackagesKeepsCriticalSelectedAndChangesCriticalOnlyWhereCustomizable()
        {
            using (var form = new FormPackages())
            {
                // fixed critical (sent unselected), customizable critical, customizable optional, fixed optional
                form.setPackageDataSource(new[] { P(1, true, false, false), P(2, true, true, true), P(3, false, true, true), P(4, false, false, false) });
                // The grid field and Toggle(row, column) are private, so they are reached by
                // reflection; click calls Toggle on the form with a row and a column index.
                var grid = (DataGridView)typeof(FormPackages).GetField("dataGridViewPackages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                MethodInfo toggle = typeof(FormPackages).GetMethod("Toggle", BindingFlags.NonPublic | BindingFlags.Instance);
                Action<int, int> click = (row, column) => toggle.Invoke(form, new object[] { row, column });
                // Column 1 holds the name, and the rows keep the order the products were given in.
                Assert.Equal(new[] { "P1", "P2", "P3", "P4" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));

                click(0, 0); // deselect a critical package: refused
                click(0, 2); // not customizable: stays critical
                click(1, 2); // customizable: no longer critical...
                click(1, 0); // ...so it can be deselected
                click(2, 2); // made critical: selected and locked
                click(2, 0);
                click(3, 0); // plain selection
                click(3, 2); // not customizable: stays optional
                click(3, 1); // the name is no check box

                // GetProducts hands back the edited products. P1 is selected and critical though
                // it arrived unselected; P2 loses both; P3 gains both; P4 is selected only.
                var products = form.GetProducts().Cast<Product>().ToArray();
                Assert.Equal(new[] { 1, 2, 3, 4 }, products.Select(p => p.PackageID));
                Assert.Equal(new[] { true, false, true, true }, products.Select(p => p.Selected));
                Assert.Equal(new[] { true, false, true, false }, products.Select(p => p.Critical));
                // The grid cells agree with the product objects: column 0 holds the selection and
                // column 2 the critical flag.
                Assert.Equal(new object[] { true, false, true, true }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                Assert.Equal(new object[] { true, false, true, false }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value));
            }
        }
    }
}
