using System.Collections.Generic;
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
    /// the launchpad's categories while the catalogue loads (the rest of 005 names WPF types).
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
    }
}
