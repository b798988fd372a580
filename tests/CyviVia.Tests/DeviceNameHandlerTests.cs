/*
 * Tests the device-name handler in two ways. End to end, a request is piped to the executable
 * through TestEnv.Answer while a StandInCore answers its calls. In process, DeviceNameForm is
 * driven through its properties and a resolver is created by reflection. Request always puts
 * ldHostname PC-OLD, site NYC, computer-id 1 and ldtask-idn 2 into the request, so every expected
 * name in the asserts can be traced from those values. Tests that show the dialog either let its
 * countdown run out or send keys with MappedSoftwareHandlerTests.TypeIntoDialog.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyviVia.Provisioning.TargetServer.Common;
using CyviVia.Provisioning.TargetServer.DeviceNameHandler;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>003 DeviceNameHandler, run from its start (mono DeviceNameHandler.exe) against the stand-in core; the form and the resolver in process.</summary>
    public class DeviceNameHandlerTests
    {
        private const string Exe = "DeviceNameHandler.exe";
        /// <summary>
        /// These two texts are compared for equality with what resolveTemplate returns, so they
        /// must match the resolver's wording character for character.
        /// </summary>
        private const string UnknownVariable = "Unknown variable in the name template";
        private const string Unterminated = "A % in the name template is not closed";

        /// <summary>
        /// Builds the request XML the handler reads on standard input. With showUI false the
        /// session gets _ShowClientUI False. With showUI true that variable is left out and the
        /// dialog comes up. nameTemplate is omitted when null. timeout is copied as given into
        /// DeviceNamePrompt, so "5" gives a five-second countdown.
        /// </summary>
        private static string Request(string defaultType, string nameTemplate = null, bool showUI = false, string timeout = "5")
        {
            return "<request><session><variable name=\"ldHostname\">PC-OLD</variable><variable name=\"site\">NYC</variable>"
                + (showUI ? "" : "<variable name=\"_ShowClientUI\">False</variable>") + "</session>"
                + "<handler><variable name=\"computer-id\">1</variable><variable name=\"ldtask-idn\">2</variable></handler>"
                + "<DeviceNamePrompt><timeout>" + timeout + "</timeout><default>" + defaultType + "</default>"
                + (nameTemplate == null ? "" : "<nameTemplate>" + nameTemplate + "</nameTemplate>") + "</DeviceNamePrompt></request>";
        }

        /// <summary>
        /// Asserting on the whole variable element checks that ldHostname was written back and that
        /// its value matches exactly.
        /// </summary>
        private static string HostName(string name) => "<variable name=\"ldHostname\">" + name + "</variable>";

        [Fact]
        public void DialogCountdownAcceptsTheTemplateName()
        {
            // Each test creates its own TestEnv and StandInCore and disposes them, and in these
            // tests the first number the core hands out is 1.
            using (var env = new TestEnv())
            using (new StandInCore(env))
            {
                // Nobody answers the dialog: after 5 seconds it accepts the name it shows.
                string output = env.Answer(Exe, Request("NameTemplate", "*ldHostname*-*seq*", showUI: true));
                Assert.Contains("<status>SUCCESS</status>", output);
                // PC-OLD-1: *ldHostname* takes the session's PC-OLD and *seq* the core's first
                // number, with * marking the variables instead of %.
                Assert.Contains(HostName("PC-OLD-1"), output);
            }
        }

        [Fact]
        public void WithoutUITheDefaultChoiceIsResolved()
        {
            using (var env = new TestEnv())
            using (new StandInCore(env))
            {
                // The core hands out the next number of the template on each run.
                Assert.Contains(HostName("NYC-1"), env.Answer(Exe, Request("nametemplate", "*site*-*seq*")));
                // The choice is matched without regard to case, so NAMETEMPLATE acts like
                // nametemplate. % delimiters work the same as *, and the core's number moves on to
                // 2.
                Assert.Contains(HostName("NYC-2"), env.Answer(Exe, Request("NAMETEMPLATE", "%site%-%seq%")));
                // computer 1 is mapped to WS-0001 in the stand-in's data
                Assert.Contains(HostName("WS-0001"), env.Answer(Exe, Request("mappedHostName")));
                // The HostName choice ignores the template given beside it and keeps the session's
                // ldHostname.
                Assert.Contains(HostName("PC-OLD"), env.Answer(Exe, Request("HostName", "*site*")));
                // A default that names no choice stops the parse: the host name stays.
                string output = env.Answer(Exe, Request("Serial", "*site*"));
                // The status is SUCCESS all the same, so an unknown default is not reported as an
                // error.
                Assert.Contains("<status>SUCCESS</status>", output);
                Assert.Contains(HostName("PC-OLD"), output);
            }
        }

        [Fact]
        public async Task CancelInTheDialogKeepsTheHostName()
        {
            using (var env = new TestEnv())
            using (new StandInCore(env))
            {
                // The typing task starts before the handler, because Answer blocks until the
                // dialog closes. The 60-second timeout leaves time for Escape to arrive before the
                // countdown would accept the name.
                Task typing = MappedSoftwareHandlerTests.TypeIntoDialog("Escape");
                string output = env.Answer(Exe, Request("NameTemplate", "*site*-*seq*", showUI: true, timeout: "60"));
                // Awaited only after the handler has returned, so an exception on the typing
                // thread still fails the test.
                await typing;
                Assert.Contains("<status>SUCCESS</status>", output);
                // After Escape the session keeps PC-OLD instead of the template's NYC-n.
                Assert.Contains(HostName("PC-OLD"), output);
            }
        }

        [Fact]
        public void WithoutACoreTheDefaultChoiceIsStillResolved()
        {
            using (var env = new TestEnv())
            {
                // CoreServer points at a free local port with nothing listening on it, so every
                // attempt to reach the core fails to connect.
                env.SetMachineValue(StandInCore.CoreKey, "CoreServer", "127.0.0.1:" + StandInCore.FreePort());
                // The HostName choice needs nothing from the core.
                Assert.Contains(HostName("PC-OLD"), env.Answer(Exe, Request("HostName")));
                // no number from the core: the sequence is 0
                Assert.Contains(HostName("NYC-0"), env.Answer(Exe, Request("NameTemplate", "*site*-*seq*")));
            }
        }

        [Fact]
        public void AFailedRunFromTheCommandLineEndsWithANonZeroCode()
        {
            using (var env = new TestEnv())
            using (new StandInCore(env))
            {
                // From the command line there is no request, so no session to put the name in.
                Assert.Equal(1, env.Run(Exe, "-prompt").ExitCode);
            }
        }

        [Fact]
        public void TheFormsChoicesFillTheName()
        {
            var vars = new VariableData();
            vars.SetValue("site", "NYC");
            // The table has one column, and its name is also given as
            // comboNameTemplatesDisplayMemberName, so the combo box lists the template strings.
            var templates = new DataTable();
            templates.Columns.Add("NameTemplate");
            templates.Rows.Add("LAB-%seq%");
            templates.Rows.Add("%site%-%seq%");
            using (var form = new DeviceNameForm())
            {
                // All data is in place before DefaultNameType is set, and finalDeviceName is read
                // straight after it. Setting the default is therefore what picks a choice and
                // fills the name.
                form.comboNameTemplatesDisplayMemberName = "NameTemplate";
                form.comboNameTemplatesDataSource = templates;
                form.mappedHostName = "WS-0001";
                form.LDHostName = "PC-OLD";
                form.NameTemplate = "%site%-%seq%";
                form.varData = vars;
                form.DefaultNameType = DefaultType.NameTemplate;
                // For the template choice, finalDeviceName holds the raw template. Only the
                // example label shows a resolved name.
                Assert.Equal("%site%-%seq%", form.finalDeviceName);
                // the example previews with a local sequence, the core is not asked
                Assert.Equal("NYC-1", form.Controls["labelTheExample"].Text);
                // The name box is read-only while the template choice is active and becomes
                // editable once the mapped choice is checked.
                Assert.True(((TextBox)form.Controls["textBoxDeviceName"]).ReadOnly);
                ((RadioButton)form.Controls["radioButtonMapped"]).Checked = true;
                // Checking another radio button updates finalDeviceName at once, with no other
                // call.
                Assert.Equal("WS-0001", form.finalDeviceName);
                Assert.False(((TextBox)form.Controls["textBoxDeviceName"]).ReadOnly);
                ((RadioButton)form.Controls["radioButtonHostName"]).Checked = true;
                Assert.Equal("PC-OLD", form.finalDeviceName);
            }
            using (var form = new DeviceNameForm())
            {
                // No mapped name: that choice is off and its default falls back to the host name;
                // no templates: the template choice is off.
                form.comboNameTemplatesDisplayMemberName = "";
                form.mappedHostName = "";
                form.LDHostName = "PC-OLD";
                form.DefaultNameType = DefaultType.MappedHostName;
                Assert.Equal("PC-OLD", form.finalDeviceName);
                Assert.False(form.Controls["radioButtonMapped"].Enabled);
                Assert.False(form.Controls["radioButtonTemplate"].Enabled);
            }
        }

        /// <summary>
        /// Creates ClientDeviceNameResolver from its full name in the form's assembly and sets its
        /// varData property and public preview field by reflection. The instance is then used
        /// through its DeviceNameResolver type. With preview true, %seq% is counted locally; with
        /// false and no handler to ask the core, it resolves to 0.
        /// </summary>
        private static DeviceNameResolver Resolver(bool preview)
        {
            Type type = typeof(DeviceNameForm).Assembly.GetType("CyviVia.Provisioning.TargetServer.DeviceNameHandler.ClientDeviceNameResolver");
            var resolver = (DeviceNameResolver)Activator.CreateInstance(type);
            var vars = new VariableData();
            vars.SetValue("site", "NYC");
            vars.SetValue("ldHostname", "PC-OLD");
            type.GetProperty("varData").SetValue(resolver, vars);
            type.GetField("preview").SetValue(resolver, preview);
            return resolver;
        }

        [Fact]
        public void ResolverReplacesVariablesAndTheSequence()
        {
            DeviceNameResolver preview = Resolver(true);
            // A name with no % in it comes back unchanged.
            Assert.Equal("PLAIN-NAME", preview.resolveTemplate("PLAIN-NAME"));
            // one number per template, a new one for the next
            Assert.Equal("NYC-PC-OLD-1-1", preview.resolveTemplate("%site%-%ldHostname%-%seq%-%SEQ%"));
            // %SEQ% matched %seq% whatever its case, and %ldHostname% was read from varData like
            // %site%. This next template gets 2.
            Assert.Equal("LAB2", preview.resolveTemplate("LAB%seq%"));
            // not a preview and no handler to ask the core: 0
            Assert.Equal("NYC-0", Resolver(false).resolveTemplate("%site%-%seq%"));
        }

        [Fact]
        public void ResolverGivesTheErrorTextForWhatItCannotResolve()
        {
            DeviceNameResolver resolver = Resolver(true);
            // Failures come back as the return value, not as exceptions. An unknown name, an empty
            // %% pair, a % left open after a name, and a lone trailing % each give one of the two
            // fixed texts.
            Assert.Equal(UnknownVariable, resolver.resolveTemplate("%site%-%nosuch%"));
            Assert.Equal(UnknownVariable, resolver.resolveTemplate("PC%%"));
            Assert.Equal(Unterminated, resolver.resolveTemplate("%site%-%seq"));
            Assert.Equal(Unterminated, resolver.resolveTemplate("50%"));
        }
    }
}
