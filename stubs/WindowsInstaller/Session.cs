// Stand-in for the Windows Installer host API (Microsoft.Deployment.WindowsInstaller). The installer
// that loads the custom actions doesn't run here, so a Session is a plain set of properties, and
// DoAction does the installer's part for the list and combo box actions the custom actions ask for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure,
        MsiError,
    }

    public class Session
    {
        // The property each control action reads its "PROPERTY|item|item…" data from.
        static readonly Dictionary<string, string> ControlDataProperties = new Dictionary<string, string>
        {
            ["PopulateListBox"] = "AI_LISTBOX_DATA",
            ["PopulateComboBox"] = "AI_COMBOBOX_DATA",
        };

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The item lists of the list and combo boxes, by the property each control is bound to.
        /// </summary>
        public Dictionary<string, List<string>> ControlItems { get; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// An unset property reads as an empty string.
        /// </summary>
        public string this[string property]
        {
            get => Properties.TryGetValue(property, out var value) ? value : "";
            set => Properties[property] = value;
        }

        /// <summary>
        /// The whole "CustomActionData" property is the key of the only entry; empty data gives none.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> CustomActionData
        {
            get
            {
                string data = this["CustomActionData"];
                if (!string.IsNullOrEmpty(data))
                    yield return new KeyValuePair<string, string>(data, "");
            }
        }

        public void Log(string message) => Console.WriteLine(message);

        /// <summary>
        /// Replaces the control's items with those in the data property (a name alone clears them),
        /// then sets the data property to SUCCESS.
        /// </summary>
        public void DoAction(string action)
        {
            string dataProperty = ControlDataProperties[action];
            var fields = this[dataProperty].Split('|');
            ControlItems[fields[0]] = fields.Skip(1).ToList();
            this[dataProperty] = "SUCCESS";
        }
    }
}
