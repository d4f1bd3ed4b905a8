/*
 * One pre-install step in setup.json. Equals compares Silent, Log and ActionCommand only, so two
 * steps that differ only in IsMoveFolder or AppFolder are equal.
 */
namespace SetupUtilities
{
    public class ActionStep
    {
        public bool Silent { get; set; }
        public bool Log { get; set; }
        public bool IsMoveFolder { get; set; }
        public string AppFolder { get; set; }
        public ActionCommand ActionCommand { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ActionStep a
                   && Silent == a.Silent
                   && Log == a.Log
                   && Equals(ActionCommand, a.ActionCommand);
        }
    }
}
