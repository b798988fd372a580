using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    /// <summary>
    /// Lets the user choose the mapped packages to install. A critical package cannot be
    /// deselected; its critical setting can be changed only where the package is customizable.
    /// </summary>
    public partial class FormPackages : System.Windows.Forms.Form
    {
        private Timer timeoutTimer;
        private Product[] _products = new Product[0];

        private string _bannerPath;
        private int _countdown;

        public FormPackages()
        {
            InitializeComponent();
            // A one-second interval makes countdown a count of seconds.
            timeoutTimer = new Timer();
            timeoutTimer.Interval = 1000;
            timeoutTimer.Tick += new EventHandler(OnTimedEvent);
        }

        public String bannerPath
        {
            set
            {
                _bannerPath = value;
                // A missing file keeps the blank banner.
                if (System.IO.File.Exists(_bannerPath))
                {
                    pictureBoxBanner.Image = new Bitmap(_bannerPath);
                }
            }
            get { return _bannerPath; }
        }

        public int countdown
        {
            set
            {
                this.TimeoutLabel.Visible = true;
                this.CountLabel.Visible = true;
                // Anything below 5 seconds becomes 5, as in the device name dialog.
                if (value < 5)
                {
                    _countdown = 5;
                }
                else
                {
                    _countdown = value;
                }
                this.timeoutTimer.Enabled = true;
            }

            get { return _countdown; }
        }

        /// <summary>
        /// Shows the products. The grid edits these objects in place.
        /// </summary>
        public void setPackageDataSource(Product[] products)
        {
            _products = products;
            dataGridViewPackages.Rows.Clear();
            foreach (Product product in _products)
            {
                // A critical package is always installed.
                if (product.Critical)
                {
                    product.Selected = true;
                }
                int i = dataGridViewPackages.Rows.Add(product.Selected, product.Name, product.Critical, product.Running);
                ApplyRules(i);
            }
        }

        /// <summary>
        /// The products as the user left them.
        /// </summary>
        public ArrayList GetProducts()
        {
            return new ArrayList(_products);
        }

        private void ApplyRules(int row)
        {
            Product product = _products[row];
            dataGridViewPackages.Rows[row].Cells[ColumnSelected.Index].Value = product.Selected;
            dataGridViewPackages.Rows[row].Cells[ColumnCritical.Index].Value = product.Critical;
            dataGridViewPackages.Rows[row].Cells[ColumnSelected.Index].ReadOnly = product.Critical;
            dataGridViewPackages.Rows[row].Cells[ColumnCritical.Index].ReadOnly = !product.Customizable;
        }

        private void dataGridViewPackages_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Check boxes take effect on the click, not when the cell is left.
            if (dataGridViewPackages.IsCurrentCellDirty)
            {
                dataGridViewPackages.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void dataGridViewPackages_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _products.Length
                || (e.ColumnIndex != ColumnSelected.Index && e.ColumnIndex != ColumnCritical.Index))
            {
                return;
            }
            bool value = Convert.ToBoolean(dataGridViewPackages.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            Product product = _products[e.RowIndex];
            if (e.ColumnIndex == ColumnSelected.Index && value != product.Selected)
            {
                DisableTimer();
                product.Selected = value || product.Critical;
                ApplyRules(e.RowIndex);
            }
            else if (e.ColumnIndex == ColumnCritical.Index && value != product.Critical)
            {
                DisableTimer();
                if (product.Customizable)
                {
                    product.Critical = value;
                    product.Selected |= value;
                }
                ApplyRules(e.RowIndex);
            }
        }

        public void updateCountLabel(String str)
        {
            this.CountLabel.Text = str;
        }

        private void DisableTimer()
        {
            timeoutTimer.Enabled = false;
            TimeoutLabel.Visible = false;
            CountLabel.Visible = false;
        }

        private void OnTimedEvent(Object source, EventArgs e)
        {
            // When the count runs out the packages as shown are accepted.
            if (_countdown <= 0)
            {
                timeoutTimer.Enabled = false;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                TimeSpan t = TimeSpan.FromMilliseconds(_countdown * 1000);

                updateCountLabel(String.Format("{0:D2}h:{1:D2}m:{2:D2}s", t.Hours, t.Minutes, t.Seconds));
            }
            _countdown--;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
