using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler;
using Xunit;

namespace CyviVia.Tests
{
    public class MappedSoftwareHandlerTests
    {
        static Product P(int id, bool critical, bool selected, bool customizable)
        {
            return new Product { Name = "P" + id, PackageID = id, Critical = critical, Selected = selected, Customizable = customizable };
        }

        [Fact]
        public void FormPackagesKeepsCriticalSelectedAndChangesCriticalOnlyWhereCustomizable()
        {
            using (var form = new FormPackages())
            {
                // fixed critical, customizable critical, customizable optional, fixed optional
                form.setPackageDataSource(new[] { P(1, true, false, false), P(2, true, true, true), P(3, false, true, true), P(4, false, false, false) });
                var grid = (DataGridView)typeof(FormPackages).GetField("dataGridViewPackages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal(new[] { "P1", "P2", "P3", "P4" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                Assert.True(grid.Rows[0].Cells[0].ReadOnly);
                Assert.False(grid.Rows[2].Cells[0].ReadOnly);
                Assert.True(grid.Rows[3].Cells[2].ReadOnly);

                grid.Rows[0].Cells[0].Value = false; // deselect a critical package: refused
                grid.Rows[0].Cells[2].Value = false; // not customizable: stays critical
                grid.Rows[1].Cells[2].Value = false; // customizable: no longer critical...
                grid.Rows[1].Cells[0].Value = false; // ...so it can be deselected
                grid.Rows[2].Cells[2].Value = true;  // made critical: selected and locked
                grid.Rows[3].Cells[0].Value = true;  // plain selection
                grid.Rows[3].Cells[2].Value = true;  // not customizable: stays optional

                var products = form.GetProducts().Cast<Product>().ToArray();
                Assert.Equal(new[] { 1, 2, 3, 4 }, products.Select(p => p.PackageID));
                Assert.Equal(new[] { true, false, true, true }, products.Select(p => p.Selected));
                Assert.Equal(new[] { true, false, true, false }, products.Select(p => p.Critical));
                Assert.True(grid.Rows[2].Cells[0].ReadOnly);
            }
        }
    }
}
