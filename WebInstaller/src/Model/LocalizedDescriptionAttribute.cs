/*
 * A DescriptionAttribute whose text is looked up by key in a resource type each time Description
 * is read, so it follows the current UI culture. A missing or blank entry returns the key wrapped
 * as "[[key]]".
 */
using System;
using System.ComponentModel;
using System.Resources;

namespace WebInstaller.Model
{
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private ResourceManager _resourceManager;
        private string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
        {
            _resourceManager = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        public override string Description
        {
            get
            {
                string displayName = _resourceManager.GetString(_resourceKey);

                return string.IsNullOrWhiteSpace(displayName) ? string.Format("[[{0}]]", _resourceKey) : displayName;
            }
        }
    }
}
