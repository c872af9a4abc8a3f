/*
 * Groups components and utilities under a named series and offers a display form of the name:
 * underscores become spaces and hyphens become dots, e.g. "AB_12-3" becomes "AB 12.3". A null or
 * empty name gives an empty string.
 */
using System;
using System.Collections.Generic;

namespace WebInstaller.Model
{

    public class DeviceSeries
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<Component> Components { get; set; }
        public IList<Utility> Utilities { get; set; }
        public string CleanName
        {
            get
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return "";
                }

                return Name.Replace("_", " ").Replace("-", ".");
            }
        }

        public bool Equals(DeviceSeries other)
        {
            if (other == null)
            {
                return false;
            }

            return this.Name.Equals(other.Name) && this.CleanName.Equals(other.CleanName);
        }
    }
}
