/*
 * Models a package setup as an ordered list of preinstaller steps, each wrapping a named command
 * with parameters. All three types override Equals so that two configurations compare step by
 * step, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SetupUtilities
{
   public class PackageSetupConfiguration
   {
      public List<ActionStep> Preinstaller { get; set; }

      public override bool Equals(Object obj)
      {
         PackageSetupConfiguration pkg = obj as PackageSetupConfiguration;
         if (pkg == null)
            return false;
         // Two configurations whose lists are both null still compare unequal. Otherwise the lists
         // are compared element by element, in order, through ActionStep.Equals.
         if (Preinstaller == null || pkg.Preinstaller == null)
            return false;
         return Preinstaller.SequenceEqual(pkg.Preinstaller);
      }

      public override Int32 GetHashCode()
      {
         return base.GetHashCode();
      }

   }

   public class ActionStep
   {
      public Boolean Silent { get; set; }
      public Boolean Log { get; set; }
      public Boolean IsMoveFolder { get; set; }
      public String AppFolder { get; set; }
      public ActionCommand ActionCommand { get; set; }

      public override Boolean Equals(Object obj)
      {
         ActionStep ac = obj as ActionStep;
         if (ac == null)
            return false;

         // IsMoveFolder and AppFolder take no part in equality. The static Equals call handles a
         // null ActionCommand on either side.
         return Silent == ac.Silent && Log == ac.Log && Equals(this.ActionCommand, ac.ActionCommand);
      }

   }

   public class ActionCommand
   {
      public String Name { get; set; }
      public List<String> Params { get; set; }

      public override Boolean Equals(Object obj)
      {
         ActionCommand ac = obj as ActionCommand;
         if (ac == null)
            return false;

         // Params match when both are null or both hold the same strings in the same order; a null
         // list and an empty list differ.
         return String.Equals(Name, ac.Name) && ((Params != null && ac.Params != null && Params.SequenceEqual(ac.Params)) || (Params == null && ac.Params == null));
      }

   }

}
