/*
 * Executable name and argument list for one pre-install step, read from setup.json. Two commands
 * are equal when the names match and the argument lists are both null or match element by element
 * in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace SetupUtilities
{
    public class ActionCommand
    {
        public string Name { get; set; }
        public List<string> Params { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ActionCommand a
                   && string.Equals(Name, a.Name)
                   && (Params != null && a.Params != null && Params.SequenceEqual(a.Params)
                       || Params == null && a.Params == null);
        }
    }
}
