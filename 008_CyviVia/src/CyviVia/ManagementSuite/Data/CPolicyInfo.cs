using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// This class holds basic policy info
    /// </summary>
    public class CPolicyInfo
    {
        private bool _bPushTask; //added to support push tasks (long running autofix tasks)
        /// <summary>
        /// Each entry is written as a &lt;p&gt; element in the XML.
        /// </summary>
        [XmlArrayItem("p", typeof(NameValuePair))]
        public NameValueList PortalInfo = new NameValueList();
        public PolicyOperationMode Mode { get; set; }
        public PolicyItemType ItemType { get; set; }
        public int? TaskIdn { get; set; }
        public bool LeaveInPortal { get; set; }
        public PolicyPeriodicInterval Interval { get; set; }
        public string PolicyHash { get; set; }
        public string TaskName { get; set; }

        /// <summary>
        /// Converts the policy interval to hours
        /// </summary>
        public int IntervalHours
        {
            get
            {
                if (Interval == PolicyPeriodicInterval.Hourly)
                    return 1;
                if (Interval == PolicyPeriodicInterval.Daily)
                    return 24;
                if (Interval == PolicyPeriodicInterval.Weekly)
                    return 24 * 7;
                // Integer math: 24 * 365 / 12 is 730 hours.
                if (Interval == PolicyPeriodicInterval.Monthly)
                    return 24 * 365 / 12;

                // Any other interval value counts as hourly.
                return 1;
            }
        }
        public bool IsLinkPolicy
        {
            get
            {
                try
                {
                    // Case-sensitive: only the exact value "LINK" counts, and a lookup error gives
                    // false.
                    return "LINK" == this.PortalInfo.GetSetting("Type");
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// The initializer runs before deserialization, so XML without this element leaves it true.
        /// </summary>
        private bool _multiTaskProtection = true; //by default common tasks will not run concurrently
        /// <summary>
        /// If true and use running task GUID keeps us from running multiple tasks in parallel
        /// </summary>
        public bool MultiTaskProtection
        {
            get { return _multiTaskProtection; }
            set { _multiTaskProtection = value; }
        }
        /// <summary>
        /// To detect stale tasks from the portal
        /// </summary>
        public string TaskLastSavedDate { get; set; }
        public bool PushTask { get { return _bPushTask; } set { _bPushTask = value; } }
    }
}
