using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using CymeVia;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// 005's classes that load without WPF: Category's order and CategoryCollection, which gathers
    /// the launchpad's categories while the catalogue loads, and LocalFavorites' move of the
    /// favourites file (the rest of 005 names WPF types).
    /// </summary>
    public class CymeViaTests
    {
        // The collection behind CategoryCollection.Categories, whose view needs WPF.
        private static List<Category> Categories()
        {
            return ((IEnumerable<Category>)typeof(CategoryCollection)
                .GetField("_categories", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToList();
        }

        private static List<string> CategoryNames()
        {
            return Categories().Select(c => c.Name).ToList();
        }

        [Fact]
        public void CategoriesCompareByCultureNotByCharacterCode()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                var list = new List<Category> { new Category("Utilities"), new Category("browsers"), new Category("Office"), new Category("apps") };
                list.Sort();
                Assert.Equal(new[] { "apps", "browsers", "Office", "Utilities" }, list.Select(c => c.Name));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void CollectionKeepsTheFirstOfEachNameSortsAndClears()
        {
            CategoryCollection.UnitTestReset();
            var office = new Category("Office");
            CategoryCollection.Add(office);
            CategoryCollection.Add(new Category("Browsers"));
            CategoryCollection.Add(new Category("Office"));
            CategoryCollection.Add(new Category("Tools"));
            CategoryCollection.Add(new Category("Accessories"));
            Assert.Equal(new[] { "Office", "Browsers", "Tools", "Accessories" }, CategoryNames());

            CategoryCollection.Sort();
            Assert.Equal(new[] { "Accessories", "Browsers", "Office", "Tools" }, CategoryNames());
            Assert.Same(office, Categories()[2]);

            CategoryCollection.Clear();
            CategoryCollection.Sort();
            Assert.Empty(CategoryNames());
        }

        [Fact]
        public void FavoritesMoveKeepsTheFileAlreadyInTheNewPlace()
        {
            using (var env = new TestEnv())
            {
                // The old file in the client's Data folder and the current one in the user's
                // application data, named as LocalFavorites names them.
                string client = Path.Combine(env.Dir, "client");
                string oldFile = client + "\\Data\\EndUserWorkspaceFavorites.json";
                string newFile = Path.Combine(env.Dir, "CyviVia\\PortalManager") + "\\EndUserWorkspaceFavorites.json";
                Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
                Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                File.WriteAllText(oldFile, "[{\"Name\":\"Stale\",\"Path\":\"CP.1.xml\"}]");
                File.WriteAllText(newFile, "[{\"Name\":\"Current\",\"Path\":\"CP.2.xml\"}]");
                env.SetMachineValue(@"SOFTWARE\cyvivia\managementsuite\WinClient", "Path", client);

                // Mono fixes its registry store on first use in a domain, so the store is built in a fresh one.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", env.RegistryDir);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", env.Dir);
                AppDomain domain = AppDomain.CreateDomain("Favorites", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.DoCallBack(() => LocalFavorites.Instance());
                }
                finally
                {
                    AppDomain.Unload(domain);
                    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                }
                Assert.Contains("Current", File.ReadAllText(newFile));
                Assert.False(File.Exists(oldFile));
            }
        }
    }
}
