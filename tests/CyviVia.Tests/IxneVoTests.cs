/*
 * Checks two pieces of the IxneVo library that need no WPF runtime: how HostParams rewrites a
 * program path assigned to it, and which culture and file-name prefix L10n takes from the language
 * value in the registry. The language tests run L10n in a separate application domain pointed at
 * the test's own registry folder. That domain passes its answer back through a named data slot.
 */
using System;
using System.IO;
using IxneVo;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// 006's rules that need no WPF type at run time: HostParams' path rule and L10n's language choice.
    /// </summary>
    public class IxneVoTests
    {
        [Fact]
        public void ProgramPathIsQuotedOnlyForLowerCaseExeAndNamesComeFromTheUnquotedPath()
        {
            // A path with a space that ends in lower-case .exe reads back wrapped in double
            // quotes. ProgramEXE and ProgramEXENoExtension are taken from the path without the
            // quotes.
            var app = new HostParams { ProgramFileFullPath = Path.Combine("Tools", "a b.exe") };
            Assert.Equal("\"" + Path.Combine("Tools", "a b.exe") + "\"", app.ProgramFileFullPath);
            Assert.Equal("a b.exe", app.ProgramEXE);
            Assert.Equal("a b", app.ProgramEXENoExtension);

            // An upper-case .EXE path and a .dll path both come back exactly as given.
            var upper = new HostParams { ProgramFileFullPath = "TOOL.EXE" };
            Assert.Equal("TOOL.EXE", upper.ProgramFileFullPath);

            var library = new HostParams { ProgramFileFullPath = "CymeVia.dll" };
            Assert.Equal("CymeVia.dll", library.ProgramFileFullPath);
            Assert.Equal("CymeVia", library.ProgramEXENoExtension);
        }

        [Fact]
        public void LanguageCodeFromTheRegistryChoosesTheCultureAndPrefixesFileNames()
        {
            using (var env = new TestEnv())
            {
                // The three-letter code deu gives the culture de-DE and is put unchanged in front
                // of file names, so Help.pdf becomes deuHelp.pdf.
                env.SetMachineValue(@"Software\Cyvivia\ManagementSuite", "CurrentLanguage", "deu");
                Assert.Equal("de-DE|deuHelp.pdf", LanguageIn(env));
            }
        }

        [Fact]
        public void NoLanguageSettingGivesUsEnglishAndUnchangedFileNames()
        {
            using (var env = new TestEnv())
            {
                // With no CurrentLanguage value the culture is en-US and no prefix is added.
                Assert.Equal("en-US|Help.pdf", LanguageIn(env));
            }
        }

        // Mono fixes its registry store on first use in an application domain, so L10n runs in a
        // fresh domain that reads the test's own store.
        private static string LanguageIn(TestEnv env)
        {
            // The variable is set before the domain is created, so the new domain reads this
            // test's store. It is cleared in finally so it does not outlast the call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", env.RegistryDir);
            AppDomain domain = AppDomain.CreateDomain("L10n", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack takes a static method with no arguments. ReadLanguage therefore
                // stores its answer with SetData inside the new domain, and GetData reads it from
                // here before the domain is unloaded.
                domain.DoCallBack(ReadLanguage);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
            }
        }

        private static void ReadLanguage()
        {
            // The culture name and the localized file name are joined with | so a single data slot
            // carries both.
            AppDomain.CurrentDomain.SetData("result", L10n.GetCurrentCulture().Name + "|" + L10n.GetLocalizedFileName("Help.pdf"));
        }
    }
}
