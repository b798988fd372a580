/*
 * Dialog that lets the user name the device from the current host name, a server-mapped name or a
 * name template, with a live resolved example for templates. The caller sets the template source,
 * display member, mapped and host names, template and variable data, then DefaultNameType, whose
 * radio change fills the text box through the CheckedChanged handlers, and last countdown. A
 * one-second timer counts down and closes the dialog with OK at zero, and any radio or text change
 * stops it. finalDeviceName gives the text captured on OK, or the text box's current text after a
 * timeout.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;


namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    public partial class DeviceNameForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Ticks once per second to drive the auto-accept countdown.
        /// </summary>
        private Timer timeoutTimer;
        /// <summary>
        /// Preview resolver, so the example label shows a resolved template without asking the
        /// server for real sequence numbers.
        /// </summary>
        private ClientDeviceNameResolver resolver;

        private string _bannerPath;
        /// <summary>
        /// Seconds left before the dialog accepts itself; OnTimedEvent decrements it.
        /// </summary>
        private int _countdown;
        private DefaultType _DefaultNameType;

        private String _NameTemplate;
        private String _finalDeviceName;

        private String _LDHostName;

        private String _mappedHostName;

        public DeviceNameForm()
        {
            InitializeComponent();
            timeoutTimer = new Timer();
            //Every second
            timeoutTimer.Interval = 1000;
            //tell the timer what to run
            timeoutTimer.Tick += new EventHandler(OnTimedEvent);
            // Runs before any radio button is checked, so the template combo starts disabled.
            EnableComboBoxNameTemplates();
            resolver = new ClientDeviceNameResolver();
            resolver.preview = true;
        }

        public CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary.VariableData varData { set { resolver.varData = value; } }

        public String bannerPath
        {
            set
            {
                _bannerPath = value;
                // A path that doesn't exist leaves the designer's banner image in place.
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
                // Values below 5 become 5, so a timeout of 0 or -3 still gives a 5-second
                // countdown. Set this after DefaultNameType: the radio handlers call DisableTimer,
                // which would stop the timer started here.
                if(value < 5)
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

        public DefaultType DefaultNameType 
        {
            set 
            {
                _DefaultNameType = value;
                switch(_DefaultNameType)
                {
                    case DefaultType.MappedHostName:
                        // Falls back to the host name when no mapped name was given, so
                        // mappedHostName must be set before this property.
                        if(String.IsNullOrEmpty(this.mappedHostName))
                        {
                            this.radioButtonHostName.Checked = true;
                        }
                        else
                        {
                            this.radioButtonMapped.Checked = true;
                        }
                        break;
                    case DefaultType.NameTemplate:
                        this.radioButtonTemplate.Checked = true;
                        break;
                    case DefaultType.HostName:
                    default:
                        this.radioButtonHostName.Checked = true;
                        break;
                }
            }
        }

        public String NameTemplate
        {
            set
            {
                _NameTemplate = value;
                // Puts the default template into the combo's text, which
                // radioButtonTemplate_CheckedChanged copies into the text box.
                comboBoxNameTemplates.Text = _NameTemplate;
            }
        }

        public String finalDeviceName 
        {
            get
            {
                // After OK the captured text is returned. After a timeout nothing was captured, so
                // the text box's current text is used, and an empty box gives String.Empty.
                if(String.IsNullOrEmpty(this._finalDeviceName))
                {
                    if(String.IsNullOrEmpty(this.textBoxDeviceName.Text))
                    {
                        return String.Empty;
                    }
                    return textBoxDeviceName.Text;
                }
                return _finalDeviceName;
            }
           
        }

        public String LDHostName
        {
            set { _LDHostName = value; }
            get { return _LDHostName; }
        }

        public String mappedHostName
        {
            set 
            { 
                _mappedHostName = value;
                // With no mapped name, the Mapped option moves its check to Host name and is
                // disabled; a later non-empty value doesn't enable it again.
                if(String.IsNullOrEmpty(_mappedHostName))
                {
                    if(radioButtonMapped.Checked)
                    {
                        radioButtonHostName.Checked = true;
                    }
                    radioButtonMapped.Enabled = false;
                }
            }
            get { return _mappedHostName; }
        }

        public DataTable comboNameTemplatesDataSource
        {
            set { this.comboBoxNameTemplates.DataSource = value; }
        }

        public String comboNameTemplatesDisplayMemberName
        {
            set 
            {
                // An empty display member means no template table came back, so template naming is
                // switched off.
                if(String.IsNullOrEmpty(value))
                {
                    this.comboBoxNameTemplates.Enabled = false;
                    this.radioButtonTemplate.Enabled = false;
                }
                else
                {
                    this.comboBoxNameTemplates.DisplayMember = value;
                }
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
            // Trace with _countdown 5: ticks one to five show 00h:00m:05s down to 00h:00m:01s, and
            // the sixth tick sees 0 and closes with OK. The dialog therefore stays open about
            // countdown + 1 seconds.
            if (_countdown <= 0)
            {
                timeoutTimer.Enabled = false;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                // A value of 300 shows as 00h:05m:00s.
                TimeSpan t = TimeSpan.FromMilliseconds(_countdown * 1000);

                updateCountLabel(String.Format("{0:D2}h:{1:D2}m:{2:D2}s", t.Hours, t.Minutes, t.Seconds));
            }
            _countdown--;
        }

        private void EnableComboBoxNameTemplates()
        {
            if(radioButtonTemplate.Checked)
            {
                this.comboBoxNameTemplates.Enabled = true;
            }
            else
            {
                this.comboBoxNameTemplates.Enabled = false;
            }
        }

        /// <summary>
        /// Any text change stops the countdown, including changes the radio handlers make in code.
        /// The text is then resolved through the preview resolver for the example label.
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            DisableTimer();
            labelTheExample.Text = resolver.resolveTemplate( textBoxDeviceName.Text);
            // Shows the warning when the resolved example is longer than 15 characters.
            if(labelTheExample.Text.Length > 15)
            {
                labelLengthWarning.Visible = true;
                pictureBoxWarning.Visible = true;
            }
            else
            {
                labelLengthWarning.Visible = false;
                pictureBoxWarning.Visible = false;
            }
        }

       
        private void radioButtonHostName_CheckedChanged(object sender, EventArgs e)
        {
            DisableTimer();
            if (radioButtonHostName.Checked)
            {
                // The example is hidden here; the text box stays editable because the template
                // handler clears ReadOnly when it is unchecked.
                textBoxDeviceName.Text = this.LDHostName;
                labelExample.Visible = false;
                labelTheExample.Visible = false;
            }
        }

        private void radioButtonMapped_CheckedChanged(object sender, EventArgs e)
        {
            DisableTimer();
            if (radioButtonMapped.Checked)
            {
                textBoxDeviceName.Text = this.mappedHostName;
                labelExample.Visible = false;
                labelTheExample.Visible = false;
            }
        }

        private void radioButtonTemplate_CheckedChanged(object sender, EventArgs e)
        {
            DisableTimer();
            EnableComboBoxNameTemplates();
            if (radioButtonTemplate.Checked)
            {
                // Template mode copies the combo's text and locks the text box, so the name
                // changes only through the combo.
                textBoxDeviceName.Text = comboBoxNameTemplates.Text;
                labelExample.Visible = true;
                labelTheExample.Visible = true;
                textBoxDeviceName.ReadOnly = true;
            }
            else
            {
                textBoxDeviceName.ReadOnly = false;
            }
        }

        private void comboBoxNameTemplates_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Follows the combo only in template mode, so picking a template doesn't overwrite a
            // host or mapped name.
            if (radioButtonTemplate.Checked)
            {
                textBoxDeviceName.Text = comboBoxNameTemplates.Text;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Captures the name before the dialog closes; Cancel and the timeout leave
            // _finalDeviceName unset.
            this._finalDeviceName = textBoxDeviceName.Text;
            this.DialogResult = DialogResult.OK;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
