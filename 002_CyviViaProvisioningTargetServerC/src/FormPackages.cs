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
        /// Shows the products. The user's choices change these objects in place.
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
                dataGridViewPackages.Rows.Add(product.Selected, product.Name, product.Critical, product.Running);
            }
        }

        /// <summary>
        /// The products as the user left them.
        /// </summary>
        public ArrayList GetProducts()
        {
            return new ArrayList(_products);
        }

        private void ShowProduct(int row)
        {
            Product product = _products[row];
            dataGridViewPackages.Rows[row].Cells[ColumnSelected.Index].Value = product.Selected;
            dataGridViewPackages.Rows[row].Cells[ColumnCritical.Index].Value = product.Critical;
        }

        /// <summary>
        /// The user clicked a check box, or pressed space on it. A critical package stays
        /// selected; only a customizable package changes its critical setting.
        /// </summary>
        private void Toggle(int row, int column)
        {
            if (row < 0 || row >= _products.Length)
            {
                return;
            }
            Product product = _products[row];
            if (column == ColumnSelected.Index)
            {
                DisableTimer();
                product.Selected = !product.Selected || product.Critical;
            }
            else if (column == ColumnCritical.Index && product.Customizable)
            {
                DisableTimer();
                product.Critical = !product.Critical;
                product.Selected |= product.Critical;
            }
            ShowProduct(row);
        }

        private void dataGridViewPackages_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A check box cell raises this for space as well as for the mouse.
            Toggle(e.RowIndex, e.ColumnIndex);
        }

        private void updateCountLabel(String str)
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
