/*
 * Holds one prerequisite result together with a name and a help link. IsInstalled passes non-.NET
 * results through unchanged and re-evaluates .NET Framework entries locally, returning 1 when
 * satisfied; Component treats only 1 as met.
 */
using System;
using System.Linq;
using System.Windows;

namespace WebInstaller.Model
{
    public class Prerequisite
    {
        public int Result { get; set; }

        public string Name { get; set; }

        public string Link { get; set; }

        public string LinkName { get; set; }

        public static int IsInstalled(string name, int preResult)
        {
            if (!name.Contains(".NET Framework"))
            {
                return preResult;
            }

            return IsDotNetSatisfied(name) ? 1 : 8;
        }

        private static bool IsDotNetSatisfied(string name)
        {
            // For example, "Microsoft .NET Framework 4.8" becomes "NET48". If parsing fails,
            // requiredVersion keeps the enum's default value, and that default is what gets
            // checked.
            Enum.TryParse(name.Replace("Microsoft .NET Framework ", "NET").Replace(".", ""), out DotNetUtils.DotNetRelease requiredVersion);

            return DotNetUtils.IsCompatible(requiredVersion);
        }
    }
}
