/*
 * Describes a click-tracking record that carries a dictionary of custom string fields. The
 * attribute maps the property to the tracking field name "custom", and the setter raises a change
 * notification.
 */
using System.Collections.Generic;
using Dashboard.Mixpanel.ClickDataObject;
using Dashboard.Mixpanel.TrackingFramework.Attributes;

namespace WebInstaller.Tracking.Events
{
    public class WebInstallerClickData : BaseClickDataObject
    {
        private Dictionary<string, string> _custom;

        [TrackingServerName("custom", true, true)]
        public Dictionary<string, string> Custom
        {
            get => _custom;
            set
            {
                // Only a change of reference raises the notification. Changing entries inside the
                // same dictionary raises nothing.
                if (Equals(_custom, value))
                    return;
                _custom = value;
                OnPropertyChanged("Custom");
            }
        }
    }
}
