/*
 * Model of a package's setup.json: an ordered list of pre-install steps. Equals is order-sensitive
 * through ActionStep.Equals, and it returns false when either list is null, even when both are.
 */
using System.Collections.Generic;
using System.Linq;

namespace SetupUtilities
{
    public class PackageSetupConfiguration
    {
        public List<ActionStep> Preinstaller { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is PackageSetupConfiguration p))
                return false;

            if (Preinstaller == null || p.Preinstaller == null || !Preinstaller.SequenceEqual(p.Preinstaller))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
